/*
 * Records and replays a vehicle run as a binary stream. Each event subclass writes and reads its
 * own payload and re-applies its effect on a TestVehicleInput during playback. ReplayData writes a
 * header (file id, version, counts, result, frame count), then per frame the transforms, wheel
 * speeds, events and contacts, and last the final velocities of each rigid body; ReadFromStream
 * reads that same layout back. During recording, frames can be streamed one at a time into a
 * shared static MemoryStream. EnsureResolveInternalStream then patches the header and appends the
 * footer once, until ResetInternalBuffer clears the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Replay event that represents a level script having its trigger run manually, used for instructional rewinds
/// </summary>
public class ReplayEvent_ActivateTrigger : ReplayEvent
{
	/// <summary>
	/// Matched against LevelScript.uniqueIndex, not used as a position in the levelScripts list.
	/// </summary>
	public int			scriptIndex;
	
	public ReplayEvent_ActivateTrigger() { eventType = ReplayEventType.ActivateTrigger; }
	public ReplayEvent_ActivateTrigger(int in_scriptIndex) { eventType = ReplayEventType.ActivateTrigger; scriptIndex = in_scriptIndex; }
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		// Find returns null when no script has this index, and the event then does nothing.
		LevelScript script = in_vehicle.levelScripts.Find(x => x.uniqueIndex == scriptIndex);
		if (script != null)
			script.ActivateTrigger();
	}
	
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write(scriptIndex); }
	/// <summary>
	/// DoRead must read the same fields in the same order and types that DoWrite wrote (here one
	/// 4-byte int), or every later byte in the stream is misread.
	/// </summary>
	protected override void DoRead(BinaryReader in_reader) { scriptIndex = in_reader.ReadInt32(); }

}

/// <summary>
/// Replay event that represents a vehicle crashing into something
/// </summary>
public class ReplayEvent_VehicleImpact : ReplayEvent
{
	public float 		velocity;
	public uint 		soundId;
	
	public ReplayEvent_VehicleImpact() { eventType = ReplayEventType.VehicleImpact; }
	public ReplayEvent_VehicleImpact(float in_velocity, uint in_soundId) { eventType = ReplayEventType.VehicleImpact; velocity = in_velocity; soundId = in_soundId; }
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		// Playback is skipped entirely when the sound engine is not initialised. The RTPC is set
		// before posting so that the impact sound uses the recorded velocity.
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.IMPACT_VELOCITY, velocity, in_vehicle.gameObject);
			AkSoundEngine.PostEvent(soundId, in_vehicle.gameObject);
		}
	}
	
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write(velocity); in_writer.Write(soundId); }
	protected override void DoRead(BinaryReader in_reader) { velocity = in_reader.ReadSingle(); soundId = in_reader.ReadUInt32(); }
}

/// <summary>
/// Replay event that represents a vehicle changing its wheelGrounded status
/// </summary>
public class ReplayEvent_WheelGroundedChanged : ReplayEvent
{
	public bool 		wheelGrounded;
	
	public ReplayEvent_WheelGroundedChanged() { eventType = ReplayEventType.WheelGroundedChanged; }
	public ReplayEvent_WheelGroundedChanged(bool in_wheelGrounded) { eventType = ReplayEventType.WheelGroundedChanged; wheelGrounded = in_wheelGrounded; }
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		// Only the replay manager's flag changes; no physics state is touched.
		in_vehicle.replayManager.wheelGrounded = wheelGrounded;
	}
	
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write(wheelGrounded); }
	protected override void DoRead(BinaryReader in_reader) { wheelGrounded = in_reader.ReadBoolean(); }
}

/// <summary>
/// Replay event that represents a vehicle playing an engine sound event (these are common sound effects on the vehicle, some are play once and other reset themselves)
/// </summary>
public class ReplayEvent_EngineSoundEvent : ReplayEvent
{
	public TestVehicleInput.EngineSoundEvents 		soundEvent;
	
	public ReplayEvent_EngineSoundEvent() { eventType = ReplayEventType.EngineSoundEvent; }
	public ReplayEvent_EngineSoundEvent(TestVehicleInput.EngineSoundEvents in_soundEvent) { eventType = ReplayEventType.EngineSoundEvent; soundEvent = in_soundEvent; }
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		in_vehicle.CallEngineSoundEvent(soundEvent, false);
	}
	
	/// <summary>
	/// Stored as the enum's integer value, so reordering or renumbering EngineSoundEvents changes
	/// what saved replays play back.
	/// </summary>
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write((int)soundEvent); }
	protected override void DoRead(BinaryReader in_reader) { soundEvent = (TestVehicleInput.EngineSoundEvents)in_reader.ReadInt32(); }
}

/// <summary>
/// Replay event that represents a vehicle playing an AK event on itself
/// </summary>
public class ReplayEvent_VehicleSoundEvent : ReplayEvent
{
	public uint soundId;
	
	public ReplayEvent_VehicleSoundEvent() { eventType = ReplayEventType.VehicleSoundEvent; }
	public ReplayEvent_VehicleSoundEvent(uint in_soundId) { eventType = ReplayEventType.VehicleSoundEvent; soundId = in_soundId; }
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(soundId, in_vehicle.gameObject);
	}
	
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write(soundId); }
	protected override void DoRead(BinaryReader in_reader) { soundId = in_reader.ReadUInt32(); }
}

/// <summary>
/// Replay event that represents a level script playing an AK event on itself
/// </summary>
public class ReplayEvent_LevelScriptSoundEvent : ReplayEvent
{
	public int scriptIndex;
	public uint soundId;
	
	public ReplayEvent_LevelScriptSoundEvent() { eventType = ReplayEventType.LevelScriptSoundEvent; }
	public ReplayEvent_LevelScriptSoundEvent(int in_scriptIndex, uint in_soundId) { eventType = ReplayEventType.LevelScriptSoundEvent; scriptIndex = in_scriptIndex; soundId = in_soundId;}
	
	public override void Replay(TestVehicleInput in_vehicle)
	{
		LevelScript script = in_vehicle.levelScripts.Find(x => x.uniqueIndex == scriptIndex);
		// Needs both a matching script and an initialised engine. The sound is posted on the
		// script's object, not on the vehicle.
		if (script != null && AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(soundId, script.gameObject);
	}
	
	protected override void DoWrite(BinaryWriter in_writer) { in_writer.Write(scriptIndex); in_writer.Write(soundId);  }
	protected override void DoRead(BinaryReader in_reader) { scriptIndex = in_reader.ReadInt32(); soundId = in_reader.ReadUInt32();}
}

/// <summary>
/// Replay contact data recorded on a frame.
/// uniqueIndex is for vehicle parts and LevelScripts
/// </summary>
public class ContactData
{
	/// <summary>
	/// Serialised as an int by WriteFrameToWriter and cast back from an int when read.
	/// </summary>
	public ContactType 	contactType;
	public int			uniqueIndex;
	public Vector3 		position;
	public Quaternion 	rotation;	
}


public class ReplayData
{
	/// <summary>
	/// First int of every stream; ReadFromStream compares it to detect the format.
	/// </summary>
	const int ReplayFileId = 0x5245504C; //REPL
	/// <summary>
	/// Newly created instances write the current format, and ReadFromStream overwrites this value
	/// with what it reads.
	/// </summary>
	public int version = LatestVersion;

	public int					rigidBodyCount;
	public int					wheelCount;

	public bool 				isSuccess;
	public float 				finishTime;
	public bool 				initialWheelGrounded;
	public List<ReplayFrame> 	frames = new List<ReplayFrame>();
	public List<ReplayPhysics>	lastPhysics = new List<ReplayPhysics>();

	private Minority.CallSiteProfiler replayProfiler = new Minority.CallSiteProfiler("poop"); 
	
	/// <summary>
	/// ReadFromStream accepts only this exact version, so raising it makes all existing replays
	/// unreadable.
	/// </summary>
	const int LatestVersion = 7;


	// When optimising for memory, do the serialisation onto this stream, delay until AFTER the car is done
	// then publish an easily writable byte-array
	internal static MemoryStream	internalReplayStream = new MemoryStream(1100000);
	/// <summary>
	/// Static, so all ReplayData instances share one buffer and only one recording can use it at a
	/// time.
	/// </summary>
	internal static BinaryWriter	internalWriter = new BinaryWriter(internalReplayStream);
	
	static ReplayData()
	{
	}

	/// <summary>
	/// Three consecutive floats, 12 bytes; quaternions below take four floats in x, y, z, w order,
	/// 16 bytes.
	/// </summary>
	public void Write(BinaryWriter in_writer, Vector3 in_vector)
	{
		in_writer.Write(in_vector.x);
		in_writer.Write(in_vector.y);
		in_writer.Write(in_vector.z);
	}
	
	public void Write(BinaryWriter in_writer, Quaternion in_rotation)
	{
		in_writer.Write(in_rotation.x);
		in_writer.Write(in_rotation.y);
		in_writer.Write(in_rotation.z);
		in_writer.Write(in_rotation.w);
	}

	/// <summary>
	/// Shared like the stream; it is cleared only by ResetInternalBuffer.
	/// </summary>
	static bool resolved;

	private void EnsureResolveInternalStream()
	{
		if(!resolved)
		{
			// Overwrites the header in place. This works because the header has a fixed size: four
			// ints, a bool, a float, a bool and an int make 26 bytes. That replaces the copy
			// written before the first frame, whose frame count was taken when that frame was
			// written.
			internalWriter.Seek (0, SeekOrigin.Begin);

			WriteHeader(internalWriter);
			replayProfiler.AddSubdivision (" header: ");
			
			// Without this seek the footer would overwrite frame data right after the header.
			internalWriter.Seek (0, SeekOrigin.End);
			
			replayProfiler.AddSubdivision (" skippage: ");
			WriteFooter(internalWriter);
			replayProfiler.AddSubdivision (" footer: ");
			internalWriter.Flush();

			replayProfiler.AddSubdivision (" flush: ");
			// Guards against a second header rewrite and footer append when both
			// InternalStreamAsArray and ResolveInternalToBase64String are called.
			resolved = true;
		}
	}
	
	public byte[] InternalStreamAsArray()
	{
		EnsureResolveInternalStream ();
		// ToArray copies the whole stream contents whatever the current position.
		return internalReplayStream.ToArray();
	}

	// Original 'slow' code that assigns frames to each other and slowly builds the memory stream
	public void WriteToStream(System.IO.Stream in_stream)
	{	
		// The writer is not disposed, so the caller's stream stays open.
		BinaryWriter writer = new BinaryWriter(in_stream);

		WriteHeader(writer);

		foreach (ReplayFrame frame in frames)
		{
			WriteFrameToWriter(frame,writer);
		}

		WriteFooter(writer);

		writer.Flush();
	}
		
	
	private void WriteHeader(BinaryWriter writer)
	{
		writer.Write(ReplayFileId);
		writer.Write(version);

		writer.Write(rigidBodyCount);
		writer.Write(wheelCount);

		writer.Write(isSuccess);
		writer.Write(finishTime);
		writer.Write(initialWheelGrounded);
	
		// In the internal-buffer path this count is provisional until EnsureResolveInternalStream
		// rewrites the header.
		writer.Write(frames.Count);
	}

	public void WriteFrameToWriter(ReplayFrame frame, BinaryWriter writer)
	{
		writer.Write(frame.simulationTime);
		writer.Write(frame.averageVelocityMagnitude);

		// Neither transforms nor wheel speeds get a count. The reader loops rigidBodyCount and
		// wheelCount times, so every frame must hold exactly that many entries.
		foreach (ReplayTransform transform in frame.transforms)
		{
			Write(writer, transform.position);
			Write(writer, transform.rotation);
		}
		
		foreach (float rotation in frame.wheelRotationSpeed)
		{
			writer.Write(rotation);
		}
		
		// Events and contacts vary per frame, so each list is prefixed by its count.
		writer.Write(frame.events.Count);
		foreach (ReplayEvent evt in frame.events)
		{
			evt.Write(writer);
		}

		writer.Write(frame.contacts.Count);
		foreach (ContactData contact in frame.contacts)
		{
			writer.Write((int)contact.contactType);
			writer.Write(contact.uniqueIndex);
			Write(writer, contact.position);
			Write(writer, contact.rotation);
		}
	}
	
	private void WriteFooter(BinaryWriter writer)
	{
		// No count is written here either; the reader expects exactly rigidBodyCount velocity
		// pairs.
		foreach (ReplayPhysics physics in lastPhysics)
		{
			Write(writer, physics.velocity);
			Write(writer, physics.angularVelocity);
		}
	}
	
	static internal void ResetInternalBuffer()
	{
		// Truncating makes Position zero again, so the next WriteFrameToInternalBuffer call writes
		// a fresh header.
		internalReplayStream.SetLength(0);
		internalReplayStream.Position = 0;
		internalWriter.Seek(0,SeekOrigin.Begin);
	
		resolved = false;

	}

	internal void WriteFrameToInternalBuffer(ReplayFrame frame)
	{
		// First-time init of header
		if(internalReplayStream.Position == 0)
		{
			// Position is zero only for an empty or just-reset stream, so the header is written
			// once, ahead of the first frame.
			WriteHeader(internalWriter);
		}

		WriteFrameToWriter(frame,internalWriter);
	}
	
	public Vector3 ReadVector3(BinaryReader in_reader)
	{
		Vector3 res;
		res.x = in_reader.ReadSingle();
		res.y = in_reader.ReadSingle();
		res.z = in_reader.ReadSingle();
		return res;
	}
	
	public Quaternion ReadQuaternion(BinaryReader in_reader)
	{
		Quaternion res;
		res.x = in_reader.ReadSingle();
		res.y = in_reader.ReadSingle();
		res.z = in_reader.ReadSingle();
		res.w = in_reader.ReadSingle();
		return res;
	}
	
	public bool ReadFromStream(System.IO.Stream in_stream)
	{
		try
		{
			BinaryReader reader = new BinaryReader(in_stream);
			
			Int32 fileId = reader.ReadInt32();
			
			if (fileId != ReplayFileId)
			{
				// A stream without the id is treated as version 0. The first int is kept as
				// rigidBodyCount, but nothing else is read and false is returned.
				rigidBodyCount = fileId; // backwards compatibility (rigidBodyCount was the first property in version 0)
				version = 0;
				return false;
			}

			version = reader.ReadInt32();
			
			// Together with the next check, only streams of exactly LatestVersion are read; for
			// example, version 6 or 8 both return false.
			if (version > LatestVersion)
				return false;

			if (version < LatestVersion)
				return false;

			rigidBodyCount = reader.ReadInt32();
			wheelCount = reader.ReadInt32();

			isSuccess = reader.ReadBoolean();
			finishTime = reader.ReadSingle();
			initialWheelGrounded = reader.ReadBoolean();

			int frameCount = reader.ReadInt32();
			// Frame count and the other counts come straight from the stream. A truncated stream
			// throws and is caught below, leaving any frames read so far in the list.
			for (int i = 0; i < frameCount; i++)
			{
				float         simulationTime = reader.ReadSingle();
				ReplayFrame frame = new ReplayFrame(simulationTime);
				frame.averageVelocityMagnitude = reader.ReadSingle();
				
				for (int j = 0; j < rigidBodyCount; j++)
				{
					Vector3 position = ReadVector3(reader);
					Quaternion rotation = ReadQuaternion(reader);
					frame.transforms.Add(new ReplayTransform(position, rotation));
				}
				
				for (int j = 0; j < wheelCount; j++)
				{
					float rotation = reader.ReadSingle();
					frame.wheelRotationSpeed.Add(rotation);
				}
				
				int eventCount = reader.ReadInt32();
				for (int j = 0; j < eventCount; j++)
				{
					// Decoding the event type and payload is left to ReplayEvent.Read.
					ReplayEvent evt = ReplayEvent.Read(reader);
					frame.events.Add(evt);
				}
				
				int contactCount = reader.ReadInt32();
				for (int j = 0; j <	 contactCount; j++)
				{
					ContactData contact = new ContactData();
					contact.contactType = (ContactType)reader.ReadInt32();
					contact.uniqueIndex = reader.ReadInt32();
					contact.position = ReadVector3(reader);
					contact.rotation = ReadQuaternion(reader);

					frame.contacts.Add(contact);
				}

				frames.Add(frame);
			}
			
			for (int i = 0; i < rigidBodyCount; i++)
			{
				Vector3 velocity = ReadVector3(reader);
				Vector3 angularVelocity = ReadVector3(reader);
				lastPhysics.Add(new ReplayPhysics(velocity, angularVelocity));
			}
			
			return true;
		}
		catch
		{
			// Any exception gives false, but fields and lists already filled keep their partial
			// values.
			return false;
		}
	}

	public byte[] ToByteArray()
	{
		// Returns the static internal stream, not a serialisation of this instance's frames list.
		return InternalStreamAsArray();
	}

	public byte[] ToByteArray_ORIGINAL()
	{
		// Builds the bytes from this instance's frames and lastPhysics in a fresh stream,
		// independent of the static buffer.
		MemoryStream stream = new MemoryStream();
		WriteToStream(stream);
		return stream.ToArray();
	}

	public string ResolveInternalToBase64String()
	{
		replayProfiler.Reset("Optimized base64: ");
		EnsureResolveInternalStream();
		byte[] res = internalReplayStream.ToArray();
		replayProfiler.AddSubdivision (" copy byte[]: ");
		
		var base64String =System.Convert.ToBase64String(res);
		replayProfiler.AddSubdivision (" toBase64: ");
		
		replayProfiler.LogReport();
		
		return base64String;
		
	}
	
	public string ToBase64String(int in_maxFrames)
	{
		// The limit checks this instance's frames list, while the output comes from the static
		// stream. With in_maxFrames 3000 and 3001 frames, the result is an empty string.
		if (frames.Count > in_maxFrames)
			return string.Empty;
		
		else
		{
			return ResolveInternalToBase64String();
		}
	}
	
	// Returns the replay we just recorded
	static public ReplayData ReplayFromInternalStream()
	{
		ReplayData replay = new ReplayData();
		// Rewinds so reading starts at the file id. If the footer has not been appended yet, the
		// final velocity reads run past the end, ReadFromStream returns false and this returns
		// null.
		internalReplayStream.Position = 0;
		bool success = replay.ReadFromStream(internalReplayStream);
		if (success)
			return replay;
		else
			return null;
				
	}
	
}
