/*
 * Stores a vehicle as three name-keyed tables of ints, floats and strings, and moves them between
 * the scene, PlayerPrefs, binary streams and Base64. SaveValues flattens every part into keys of
 * the form category_index_field. LoadValues rebuilds parts from the same keys by splitting each
 * stored name into prefab name and variation and then instantiating the prefab. WriteToStream and
 * ReadFromStream share one layout, and the static helpers load prefabs from Resources under
 * Prefabs/CarParts/ plus the parent name.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

using Minority.SerializeToFile;

public class VehicleData
{
	private Dictionary< string, int > intValues = new Dictionary<string, int>();
	private Dictionary< string, float > floatValues = new Dictionary<string, float>();
	private Dictionary< string, string > stringValues = new Dictionary<string, string>();

	public int GetInt( string in_name )
	{
		return GetInt( in_name, 0 );
	}
	
	public int GetInt( string in_name, int in_default )
	{
		if( intValues.ContainsKey( in_name ) )
			return intValues[in_name];
		return in_default;
	}
	
	public float GetFloat( string in_name )
	{
		return GetFloat( in_name, 0 );
	}
	
	public float GetFloat( string in_name, float in_default )
	{
		if( floatValues.ContainsKey( in_name ) )
			return floatValues[in_name];
		return in_default;
	}
	
	public string GetString( string in_name )
	{
		return GetString( in_name, string.Empty );
	}

	public string GetString( string in_name, string in_default )
	{
		if( stringValues.ContainsKey( in_name ) )
			return stringValues[ in_name ];
		return in_default;
	}

	
	/// <summary>
	/// Each setter overwrites an existing key or adds a new one, so a key holds one value per
	/// table, though the same name may exist in all three tables.
	/// </summary>
	public void SetInt( string in_name, int in_value )
	{
		if( intValues.ContainsKey( in_name ) )
			intValues[in_name] = in_value;
		else
			intValues.Add( in_name, in_value );
	}
	
	public void SetFloat( string in_name, float in_value )
	{
		if( floatValues.ContainsKey( in_name ) )
			floatValues[in_name] = in_value;
		else
			floatValues.Add( in_name, in_value );
	}

	public void SetString( string in_name, string in_value )
	{
		if( stringValues.ContainsKey( in_name ) )
			stringValues[ in_name ] = in_value;
		else
			stringValues.Add( in_name, in_value );
	}

	/// <summary>
	/// For each non-null part of the category, in allParts order, writes the name, the position and
	/// the four raw quaternion components under category_index. It then lets the part add its own
	/// values under that key and records the total as category_Count. The third matching Hinge, for
	/// example, gets Hinge_2_name, Hinge_2_px and so on.
	/// </summary>
	private void SaveChildValues( TestVehicleInput in_car, string in_categoryName )
	{
		int partCount = 0;
		foreach( BaseVehiclePart baseVehiclePart in in_car.allParts )
		{
			if( baseVehiclePart && baseVehiclePart.GetCategoryName() == in_categoryName )
			{
				Transform t = baseVehiclePart.transform;
				
				string key = in_categoryName + "_" + partCount.ToString();
				// Parts with variations get a two-digit suffix: variation 3 of Wing is saved as
				// Wing_03, which GetPrefabForName splits back.
				if( baseVehiclePart.visualVariationCount > 0 )
					SetString( key + "_name", t.gameObject.name + "_" + baseVehiclePart.visualVariationIndex.ToString( "00" ) );
				else
					SetString( key + "_name", t.gameObject.name );
				SetFloat( key + "_px", t.position.x );
				SetFloat( key + "_py", t.position.y );
				SetFloat( key + "_pz", t.position.z );
				SetFloat( key + "_rx", t.rotation.x );
				SetFloat( key + "_ry", t.rotation.y );
				SetFloat( key + "_rz", t.rotation.z );
				SetFloat( key + "_rw", t.rotation.w );
				
				baseVehiclePart.SaveProperties( this, key );
				
				partCount++;
			}
		}
		
		SetInt( in_categoryName + "_Count", partCount );
	}

	public void SaveValues( TestVehicleInput in_car )
	{
		foreach( VehiclePartType partType in in_car.partTypes )
		{
			SaveChildValues( in_car, partType.name );
		}
	}

	/// <summary>
	/// Each key is suffixed with an underscore and the identifier in the Vehicles section. The
	/// ReadPlayerPrefs methods read these keys back, using the level name as the identifier.
	/// </summary>
	public void WriteToPlayerPrefs( string in_identifier )
	{
		foreach( KeyValuePair< string, int > pair in intValues )
		{
			string key = pair.Key + "_" + in_identifier;
			Minority.SerializeToFile.PlayerPrefs.SetInt( key, pair.Value, "Vehicles" );
		}
		foreach( KeyValuePair< string, float > pair in floatValues )
		{
			string key = pair.Key + "_" + in_identifier;
			Minority.SerializeToFile.PlayerPrefs.SetFloat( key, pair.Value, "Vehicles" );
		}
		foreach( KeyValuePair< string, string > pair in stringValues )
		{
			string key = pair.Key + "_" + in_identifier;
			Minority.SerializeToFile.PlayerPrefs.SetString( key, pair.Value, "Vehicles" );
		}
	}

	/// <summary>
	/// Writes, in order, an int count followed by key and value pairs for the ints, then the same
	/// for the floats and the strings. BinaryWriter length-prefixes every string, and
	/// ReadFromStream reads in the same order.
	/// </summary>
	public void WriteToStream( Stream in_stream )
	{
		BinaryWriter writer = new BinaryWriter( in_stream );
		writer.Write( intValues.Count );
		foreach( KeyValuePair< string, int > pair in intValues )
		{
			writer.Write( pair.Key );
			writer.Write( pair.Value );
		}
		writer.Write( floatValues.Count );
		foreach( KeyValuePair< string, float > pair in floatValues )
		{
			writer.Write( pair.Key );
			writer.Write( pair.Value );
		}
		writer.Write( stringValues.Count );
		foreach( KeyValuePair< string, string > pair in stringValues )
		{
			writer.Write( pair.Key );
			writer.Write( pair.Value );
		}
		writer.Flush();
		// ALWAYS LEAVE THE STREAM OPEN, SO PARTS CAN ADD THEIR INFORMATION AFTER
		// leave disposal to whoever created the stream
	}
	
	public void WriteToFile( string in_filename )
	{
		FileStream stream = new FileStream( in_filename, FileMode.Create );
		WriteToStream( stream );
		stream.Close();
	}

	/// <summary>
	/// Reads category_Count using the parent object's name, so saved parts are found only when that
	/// name equals the category name they were saved under. Each part is instantiated without
	/// connecting to the car parent and its own properties are loaded, and only then does
	/// UpdateCarParent run. Missing keys read as 0 or empty.
	/// </summary>
	private void LoadChildValues( TestVehicleInput in_car, GameObject in_parent )
	{
		int partCount = GetInt( in_parent.name + "_Count" );
		for( int i = 0; i < partCount; i++ )
		{
			//create the new object
			string key = in_parent.name + "_" + i.ToString();
			string name = GetString( key + "_name" );
			
			Vector3 p;
			p.x = GetFloat( key + "_px" );
			p.y = GetFloat( key + "_py" );
			p.z = GetFloat( key + "_pz" );
			
			Quaternion r;
			r.x = GetFloat( key + "_rx" );
			r.y = GetFloat( key + "_ry" );
			r.z = GetFloat( key + "_rz" );
			r.w = GetFloat( key + "_rw" );
			
			BaseVehiclePart part = null;
			int variation = 0;
		    string partName = string.Empty;
		    // Only the split name and the variation are used here; NewObject loads the prefab
		    // again by the bare name.
		    GetPrefabForName( name, in_parent.name, out variation, out partName );
		    part = NewObject( in_car, partName, in_parent.name, variation, p, r, false );
			part.LoadProperties( this, key );
			
			part.UpdateCarParent();
		}
	}
	
	public void LoadValues( TestVehicleInput in_car )
	{
		foreach( VehiclePartType partType in in_car.partTypes )
		{
			LoadChildValues( in_car, partType.parent );
		}
	}
	
	/// <summary>
	/// Adds into the current tables with Dictionary.Add. A key already present, a truncated stream
	/// or any other read error makes it return false, and entries read before the failure stay in
	/// the tables.
	/// </summary>
	public bool ReadFromStream( Stream in_stream )
	{
		// return false if we hit an exception
		// leave the stream open
		try
		{
			BinaryReader reader = new BinaryReader( in_stream );
			int intCount = reader.ReadInt32();
			for( int i = 0; i < intCount; i++ )
			{
				string key = reader.ReadString();
				int value = reader.ReadInt32();
				intValues.Add( key, value );
			}
			int floatCount = reader.ReadInt32();
			for( int i = 0; i < floatCount; i++ )
			{
				string key = reader.ReadString();
				float value = reader.ReadSingle();
				floatValues.Add( key, value );
			}
			int stringCount = reader.ReadInt32();
			for( int i = 0; i < stringCount; i++ )
			{
				string key = reader.ReadString();
				string value = reader.ReadString();
				stringValues.Add( key, value );
			}
			return true;
		}
		catch
		{
			return false;
		}
	}
	
	public bool ReadBytes( byte[] in_bytes )
	{
		MemoryStream stream = new MemoryStream( in_bytes );
		bool succeeded = ReadFromStream( stream );
		stream.Close();
		return succeeded;
	}
	
	
	
	public void ReadPlayerPrefsInt( string in_levelName, string in_prefix )
	{
		ReadPlayerPrefsInt( in_levelName, in_prefix, 0 );
	}
	
	public void ReadPlayerPrefsInt( string in_levelName, string in_prefix, int in_default )
	{
		int val = Minority.SerializeToFile.PlayerPrefs.GetInt( in_prefix + "_" + in_levelName, in_default, "Vehicles" );
		SetInt( in_prefix, val );
	}
	
	public void ReadPlayerPrefsFloat( string in_levelName, string in_prefix )
	{
		ReadPlayerPrefsFloat( in_levelName, in_prefix, 0 );
	}
	
	public void ReadPlayerPrefsFloat( string in_levelName, string in_prefix, float in_default )
	{
		float val = Minority.SerializeToFile.PlayerPrefs.GetFloat( in_prefix + "_" + in_levelName, in_default, "Vehicles" );
		SetFloat( in_prefix, val );
	}
	
	public void ReadPlayerPrefsString( string in_levelName, string in_prefix )
	{
		ReadPlayerPrefsString( in_levelName, in_prefix, string.Empty );
	}
	
	public void ReadPlayerPrefsString( string in_levelName, string in_prefix, string in_default )
	{
		string val = Minority.SerializeToFile.PlayerPrefs.GetStringForSection( in_prefix + "_" + in_levelName, in_default, "Vehicles" );
		SetString( in_prefix, val );
	}
	
	/// <summary>
	/// Fills this object from PlayerPrefs for one level and parent: the part count, then each
	/// part's name, position, rotation and _sx, _sy, _sz values, all stored under keys without the
	/// level suffix. Each prefab then reads its own properties; nothing is instantiated here.
	/// </summary>
	public void ReadFromPlayerPrefs( string in_levelName, GameObject in_parent )
	{
		string countString = in_parent.name + "_Count";
		int partCount = Minority.SerializeToFile.PlayerPrefs.GetInt( countString + "_" + in_levelName, "Vehicles" );
		SetInt( countString, partCount );
	
		for( int i = 0; i < partCount; i++ )
		{
			//create the new object
			string key = in_parent.name + "_" + i.ToString();
			ReadPlayerPrefsString( in_levelName, key + "_name" );
			string name = GetString( key + "_name" );
			ReadPlayerPrefsFloat( in_levelName, key + "_px" );
			ReadPlayerPrefsFloat( in_levelName, key + "_py" );
			ReadPlayerPrefsFloat( in_levelName, key + "_pz" );
			ReadPlayerPrefsFloat( in_levelName, key + "_rx" );
			ReadPlayerPrefsFloat( in_levelName, key + "_ry" );
			ReadPlayerPrefsFloat( in_levelName, key + "_rz" );
			ReadPlayerPrefsFloat( in_levelName, key + "_rw" );
			ReadPlayerPrefsFloat( in_levelName, key + "_sx" );
			ReadPlayerPrefsFloat( in_levelName, key + "_sy" );
			ReadPlayerPrefsFloat( in_levelName, key + "_sz" );
			
			int variation = 0;
			string partName = string.Empty;
			GameObject instance = GetPrefabForName( name, in_parent.name, out variation, out partName );
			BaseVehiclePart part = instance.GetComponent<BaseVehiclePart>();
			part.ReadPropertiesFromPlayerPrefs( this, in_levelName, key );
		}
	}
	
	public static GameObject GetPrefabForNameNoVariation( string in_name, string in_parentName )
	{
		string resourceName = "Prefabs/CarParts/" + in_parentName + "/" + in_name;
		GameObject prefab = (GameObject)Resources.Load( resourceName );
		return prefab;
	}
	
	/// <summary>
	/// Splits at the last underscore: a numeric tail becomes the variation and the rest the name;
	/// otherwise the whole name is kept with variation 0. Wing_03 gives Wing and 3, while
	/// Front_Wheel gives Front_Wheel and 0. Resources.Load yields null when no prefab exists at the
	/// path.
	/// </summary>
	public static GameObject GetPrefabForName( string in_name, string in_parentName, out int out_variation, out string out_name )
	{
		//get the name of the part
		string partPath = "Prefabs/CarParts/" + in_parentName + "/";
		
		int variationSeparatorIndex = in_name.LastIndexOf( '_' );
		if( variationSeparatorIndex == -1 || !Int32.TryParse( in_name.Substring( variationSeparatorIndex+1 ), out out_variation ) )
		{
			out_variation = 0;
			out_name = in_name;
		}
		else
		{
			out_name = in_name.Substring( 0, variationSeparatorIndex );
		}
		
		//create the new object
		string resourceName = partPath + out_name;
		GameObject prefab = (GameObject)Resources.Load( resourceName );
		return prefab;
	}

	public static BaseVehiclePart NewObject( string in_name, string in_parentName, int in_variation )
	{
		return NewObject( null, in_name, in_parentName, in_variation, Vector3.zero, Quaternion.identity, true );
	}

	public static BaseVehiclePart NewObject( TestVehicleInput in_car, string in_name, string in_parentName, int in_variation, Vector3 in_position )
	{
		GameObject prefab = GetPrefabForNameNoVariation( in_name, in_parentName );
		return NewObject( in_car, in_name, in_parentName, in_variation, in_position, prefab.transform.rotation, true );
	}
	
	/// <summary>
	/// Spawns the prefab at the given pose, names it by the bare part name and places it under the
	/// car's part-type object for in_parentName, or under no parent when in_car is null. It then
	/// freezes any rigidbody, applies the variation and connects to the car parent if asked. The
	/// five-argument overload takes the prefab's own rotation.
	/// </summary>
	public static BaseVehiclePart NewObject( TestVehicleInput in_car, string in_name, string in_parentName, int in_variation, Vector3 in_position, Quaternion in_rotation, bool in_connectToCarParent = true )
	{
		//get the name of the part
		GameObject prefab = GetPrefabForNameNoVariation( in_name, in_parentName );
		
		//create the new object
		GameObject newObject = (GameObject)UnityEngine.Object.Instantiate( prefab, in_position, in_rotation );
		newObject.name = in_name;
		newObject.transform.parent = in_car ? in_car.partTypesPerName[ in_parentName ].parent.transform : null;
		if( newObject.rigidbody )
			newObject.rigidbody.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
		
		BaseVehiclePart part = newObject.GetComponent<BaseVehiclePart>();
		part.LoadVariation( in_variation );
		
		if( in_connectToCarParent )
			part.UpdateCarParent();

		return part;
	}

	/// <summary>
	/// Produces the same bytes as WriteToStream, encoded as Base64.
	/// </summary>
	public string ToBase64String()
	{
		MemoryStream stream = new MemoryStream();
		WriteToStream( stream );
		byte[] bytes = stream.ToArray();
		return Convert.ToBase64String( bytes );
	}
}
