/*
 * Loads Wwise sound banks from the Android streaming-assets folder into unmanaged memory and
 * registers them with AkSoundEngine. A static list holds one reference-counted BankData entry per
 * bank name. A repeat LoadBank only raises the count. The first load reads the file, copies it
 * into 16-byte-aligned memory and hands that memory to the engine. UnloadBank lowers the count,
 * and when it reaches zero it unloads the bank from the engine and then frees the memory, so each
 * successful LoadBank needs exactly one matching UnloadBank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

// The purpose of this class is to hide the differences
// between Wwise versions that use separate pool id's
// and those that do not. Changes will need to be made
// here as differences appear between Wwise versions.
public class MinorityWwise
{
	/// <summary>
	/// unmanagedData is the block returned by AllocHGlobal and is the pointer that gets freed;
	/// alignedData points a few bytes into that block and is the pointer given to the engine;
	/// length is the file size in bytes.
	/// </summary>
	public class BankData
	{
		public string name;
		public IntPtr unmanagedData;
		public IntPtr alignedData;
		public uint length;
		public uint bankId;
		public int refCount;
	};
	
	private static List< BankData > loadedBankData = new List<BankData>();
	
	/// <summary>
	/// poolId is ignored, and the out bankId is always 0; the engine's id is kept only in the
	/// BankData entry.
	/// </summary>
	public static AKRESULT LoadBank( string bankName, int poolId, out uint bankId )
	{
		bankId = 0;
		return LoadBank( bankName );
	}
	
	public static AKRESULT LoadBank( string bankName )
	{
		if ( IsBankLoaded( bankName ) )
		{
			// For an already loaded bank this only increments refCount; the engine is not called
			// again, and the call still counts as a load that needs its own UnloadBank.
			LoadBankData( bankName );
			return AKRESULT.AK_Success;
		}
		
		BankData bankData = LoadBankData( bankName );
		if ( bankData == null )
		{
			return AKRESULT.AK_Fail;
		}
		AKRESULT res = AkSoundEngine.LoadBank( bankData.alignedData, bankData.length, out bankData.bankId );
		if ( res != AKRESULT.AK_Success )
		{
			Debug.LogError( "WwiseUnity: Failed load " + bankName + " with result: " + res.ToString() );
			// A fresh entry has refCount 1, so this frees its memory and removes it from the list.
			UnloadBankData( bankName );
		}
		return res;
	}
	
	/// <summary>
	/// Obsolete.
	/// Call UnloadBank that only passes in the bankName.
	/// </summary>
	public static AKRESULT UnloadBank( string bankName, IntPtr inMemoryBankPtr )
	{
		return UnloadBank( bankName );
	}
	
	public static AKRESULT UnloadBank( string bankName )
	{
		BankData bankData = GetLoadedBankData( bankName );
		
		if ( bankData == null )
		{
			Debug.Log("UnloadBank: bank '" + bankName + "' is not currently loaded");
			return AKRESULT.AK_InvalidName;
		}
		
		AKRESULT akResult = AKRESULT.AK_Success;
		// Example: after two LoadBank calls the count is 2; the first UnloadBank drops it to 1 and
		// returns AK_Success without touching the engine.
		bankData.refCount--;
		if (bankData.refCount == 0)
		{
			akResult = AkSoundEngine.UnloadBank( bankData.bankId, bankData.alignedData );
			if (akResult != AKRESULT.AK_Success)
			{
				Debug.LogError("UnloadBank FAILED for " + bankName + " error is " + akResult);
			}
			
			// The memory is freed even when the engine reports a failure.
			UnloadBankData( bankName );
		}
		
		return akResult;
	}

	/// <summary>
	/// Returns the first entry whose name matches exactly, with a case-sensitive comparison, or
	/// null; LoadBankData reuses existing entries, so there is at most one entry per name.
	/// </summary>
	private static BankData GetLoadedBankData( string bankName )
	{
		BankData result = null;
		foreach (BankData bData in loadedBankData)
		{
			if ( bData.name.Equals( bankName ) )
			{
				result = bData;
				break;
			}
		}
		return result;
	}
	
	/// <summary>
	/// Bank names come from the GUIText of a resource prefab as a semicolon-separated string, with
	/// empty pieces skipped; for example "A;;B;" yields A and B. Only the data is loaded and
	/// counted here, not the engine registration.
	/// </summary>
	private static void LoadAllBanks()
	{
		List<string> banks = new List<string>();
		GameObject go = Resources.Load( "Prefabs/Game/WwiseBankNames" ) as GameObject;
		GUIText guiText = go ? go.GetComponent<GUIText>() : null;
		if ( guiText )
		{
			string[] split = guiText.text.Split( ';' );
			foreach (string s in split)
			{
				if ( s.Length > 0 )
				{
					banks.Add( s );
				}
			}
		}
		
		for ( int i = 0; i < banks.Count; i++ )
		{
			LoadBankData( banks[i] );
		}
	}
	
	private static bool IsBankLoaded( string bankName )
	{
		foreach (BankData bData in loadedBankData)
		{
			if ( bData.name.Equals( bankName ) )
			{
				return true;
			}
		}
		
		return false;
	}
	
	private static BankData LoadBankData( string bankName )
	{
		foreach( BankData loadedBank in loadedBankData )
		{
			if ( loadedBank.name.Equals( bankName ) )
			{
				loadedBank.refCount++;
				return loadedBank;
			}
		}
		
		string soundDataFolder = "Audio/GeneratedSoundBanks/Android/";
		string loadBankPath = System.IO.Path.Combine(Application.streamingAssetsPath, soundDataFolder + bankName + ".bnk");
		// The loop below spins until the WWW read finishes, so the calling thread blocks for the
		// whole file read.
		WWW streamReader = new WWW( loadBankPath );
		while (!streamReader.isDone) { }
		
		// On a read error nothing is added to the list and the method returns null, which LoadBank
		// turns into AK_Fail.
		if (!string.IsNullOrEmpty(streamReader.error))
		{
			Debug.Log("Error unpacking '" + loadBankPath + "'");
			Debug.Log("Error is '" + streamReader.error + "'");
			streamReader.Dispose();
		}
		else
		{
			byte[] soundBankData = streamReader.bytes;
			streamReader.Dispose();
			IntPtr unmanagedData = Marshal.AllocHGlobal( soundBankData.Length + 16 );
			// The 16 extra bytes allocated above leave room to round the address up to the next
			// multiple of 16. For example, a block at 1000 gives (1000 + 15) / 16 * 16 = 1008,
			// skipping 8 bytes. At most 15 bytes are ever skipped, so the copy always fits.
			IntPtr alignedPtr = new IntPtr( 16 * ( ( ( (long)unmanagedData ) + 15 )/16 ) );
			Marshal.Copy( soundBankData, 0, alignedPtr, soundBankData.Length );
			
			BankData bankData = new BankData();
			bankData.length = (uint)(soundBankData.Length > 0 ? soundBankData.Length : 0);
			bankData.unmanagedData = unmanagedData;
			bankData.alignedData = alignedPtr;
			bankData.name = bankName;
			bankData.refCount = 1;
			
			loadedBankData.Add( bankData );
			
			return bankData;
		}
		return null;
	}
	
	private static void UnloadBankData( string bankName )
	{
		for( int i = 0; i < loadedBankData.Count; i++ )
		{
			BankData loadedBank = loadedBankData [i];
			if ( loadedBank.name.Equals( bankName ) )
			{
				// The original AllocHGlobal pointer is the one freed, not the aligned pointer.
				Marshal.FreeHGlobal( loadedBank.unmanagedData );
				loadedBank.unmanagedData = IntPtr.Zero;
				loadedBank.alignedData = IntPtr.Zero;
				loadedBank.name = null;
				loadedBankData.RemoveAt( i );
				return;
			}
		}
	}
}
