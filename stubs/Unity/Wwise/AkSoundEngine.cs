// Stand-in for Wwise's AkSoundEngine (Audiokinetic sound engine): the sound device's part is kept (loaded banks with
// their reference counts, posted events, RTPC values, registered game objects); no sound is played.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public enum AKRESULT
{
	AK_Success,
	AK_Fail,
	AK_InvalidFile,
	AK_InvalidParameter,
	AK_InvalidName
}

// One PostEvent call, as the host and the tests read them back from AkSoundEngine.postedEvents.
public sealed class AkPostedEvent
{
	public uint playingId;
	public uint eventId;
	public string eventName;
	public GameObject gameObject;
	public float time;
}

public static class AkSoundEngine
{
	private sealed class Bank
	{
		internal uint id;
		internal int refCount;
	}

	private static readonly Dictionary<uint, Bank> banks = new Dictionary<uint, Bank>();
	private static readonly HashSet<GameObject> registeredObjects = new HashSet<GameObject>();
	private static uint nextPlayingId = 1;

	public static readonly List<AkPostedEvent> postedEvents = new List<AkPostedEvent>();
	// RTPC values set globally (key: the RTPC id).
	public static readonly Dictionary<uint, float> globalRtpcValues = new Dictionary<uint, float>();
	// RTPC values set on a game object (key: the RTPC id and the object).
	public static readonly Dictionary<(uint, GameObject), float> objectRtpcValues = new Dictionary<(uint, GameObject), float>();

	public static bool IsInitialized()
	{
		return true;
	}

	public static IEnumerable<uint> LoadedBankIds()
	{
		return new List<uint>(banks.Keys);
	}

	// A bank in memory: its id is read from the BKHD header; loading it again counts one more reference.
	public static AKRESULT LoadBank(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
	{
		out_bankID = 0;
		if (in_pInMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize < 16)
			return AKRESULT.AK_InvalidParameter;
		byte[] header = new byte[16];
		Marshal.Copy(in_pInMemoryBankPtr, header, 0, 16);
		if (header[0] != 'B' || header[1] != 'K' || header[2] != 'H' || header[3] != 'D')
			return AKRESULT.AK_InvalidFile;
		out_bankID = BitConverter.ToUInt32(header, 12);
		Bank bank;
		if (!banks.TryGetValue(out_bankID, out bank))
		{
			bank = new Bank();
			bank.id = out_bankID;
			banks[out_bankID] = bank;
		}
		bank.refCount++;
		return AKRESULT.AK_Success;
	}

	public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr)
	{
		Bank bank;
		if (!banks.TryGetValue(in_bankID, out bank))
			return AKRESULT.AK_Fail;
		if (--bank.refCount <= 0)
			banks.Remove(in_bankID);
		return AKRESULT.AK_Success;
	}

	public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID)
	{
		return Post(in_eventID, null, in_gameObjectID);
	}

	public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
	{
		return Post(GetIDFromString(in_pszEventName), in_pszEventName, in_gameObjectID);
	}

	private static uint Post(uint in_eventID, string in_name, GameObject in_gameObject)
	{
		AkPostedEvent posted = new AkPostedEvent();
		posted.playingId = nextPlayingId++;
		posted.eventId = in_eventID;
		posted.eventName = in_name;
		posted.gameObject = in_gameObject;
		posted.time = Time.time;
		postedEvents.Add(posted);
		return posted.playingId;
	}

	public static AKRESULT SetRTPCValue(uint in_rtpcID, float in_value)
	{
		globalRtpcValues[in_rtpcID] = in_value;
		return AKRESULT.AK_Success;
	}

	public static AKRESULT SetRTPCValue(uint in_rtpcID, float in_value, GameObject in_gameObjectID)
	{
		if (ReferenceEquals(in_gameObjectID, null))
			return SetRTPCValue(in_rtpcID, in_value);
		objectRtpcValues[(in_rtpcID, in_gameObjectID)] = in_value;
		return AKRESULT.AK_Success;
	}

	public static AKRESULT RegisterGameObj(GameObject in_gameObjectID)
	{
		if (ReferenceEquals(in_gameObjectID, null))
			return AKRESULT.AK_InvalidParameter;
		registeredObjects.Add(in_gameObjectID);
		return AKRESULT.AK_Success;
	}

	public static AKRESULT UnregisterGameObj(GameObject in_gameObjectID)
	{
		if (ReferenceEquals(in_gameObjectID, null))
			return AKRESULT.AK_InvalidParameter;
		registeredObjects.Remove(in_gameObjectID);
		foreach ((uint, GameObject) key in new List<(uint, GameObject)>(objectRtpcValues.Keys))
		{
			if (ReferenceEquals(key.Item2, in_gameObjectID))
				objectRtpcValues.Remove(key);
		}
		return AKRESULT.AK_Success;
	}

	// Wwise's name-to-id hash: 32-bit FNV-1 of the lower-case name.
	private static uint GetIDFromString(string in_name)
	{
		uint hash = 2166136261;
		foreach (char c in in_name.ToLowerInvariant())
		{
			hash *= 16777619;
			hash ^= (byte)c;
		}
		return hash;
	}
}
