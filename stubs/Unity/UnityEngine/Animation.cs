// Stand-in for Unity's legacy Animation (clips by name, states timed by Time.time) and ParticleSystem (playing and emission state); nothing is animated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Only Default and Loop exist in this stub; Unity's WrapMode also has Once, PingPong and
	/// ClampForever.
	/// </summary>
	public enum WrapMode
	{
		Default = 0,
		Loop = 2
	}

	public partial class Component
	{
		public Animation animation
		{
			get { return GetComponent<Animation>(); }
		}
	}

	public sealed partial class GameObject
	{
		public ParticleSystem particleSystem
		{
			get { return GetComponent<ParticleSystem>(); }
		}
	}

	// A clip is a name, a length in seconds and a wrap mode (the host makes them).
	public class AnimationClip : Object
	{
		public float length;
		public WrapMode wrapMode;
	}

	public sealed class AnimationState
	{
		private readonly AnimationClip clip;
		private readonly string stateName;
		private bool playing;
		private float baseTime;
		private float resumedAt;

		internal AnimationState(AnimationClip in_clip, string in_name)
		{
			clip = in_clip;
			stateName = in_name;
		}

		public string name
		{
			get { return stateName; }
		}

		public float length
		{
			get { return clip.length; }
		}

		// Playing; a clip that does not loop stops (and rewinds) once its length has run.
		public bool enabled
		{
			get
			{
				Advance();
				return playing;
			}
			set
			{
				Advance();
				if (value && !playing)
					resumedAt = Time.time;
				if (!value && playing)
					baseTime += Time.time - resumedAt;
				playing = value;
			}
		}

		public float time
		{
			get
			{
				Advance();
				return playing ? baseTime + Time.time - resumedAt : baseTime;
			}
			set
			{
				baseTime = value;
				resumedAt = Time.time;
			}
		}

		private void Advance()
		{
			if (!playing || clip.wrapMode == WrapMode.Loop)
				return;
			if (baseTime + Time.time - resumedAt < clip.length)
				return;
			playing = false;
			baseTime = 0f;
		}
	}

	public class Animation : Behaviour
	{
		// The clip Play() plays.
		public AnimationClip clip;
		[SerializeField]
		private List<AnimationClip> clips = new List<AnimationClip>();
		[SerializeField]
		private List<string> clipNames = new List<string>();
		private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		public void AddClip(AnimationClip clip, string newName)
		{
			clips.Add(clip);
			clipNames.Add(newName);
			states.Remove(newName);
		}

		private AnimationState GetState(string in_name)
		{
			AnimationState state;
			if (in_name == null)
				return null;
			if (states.TryGetValue(in_name, out state))
				return state;
			int index = clipNames.IndexOf(in_name);
			if (index >= 0)
				state = new AnimationState(clips[index], in_name);
			else if (clip != null && clip.name == in_name)
				state = new AnimationState(clip, in_name);
			else
				return null;
			states[in_name] = state;
			return state;
		}

		public AnimationState this[string name]
		{
			get { return GetState(name); }
		}

		public bool isPlaying
		{
			get
			{
				foreach (AnimationState state in states.Values)
				{
					if (state.enabled)
						return true;
				}
				return false;
			}
		}

		public bool Play()
		{
			return clip != null && Play(clip.name);
		}

		// Plays the state from where it is and stops the others.
		public bool Play(string animation)
		{
			AnimationState state = GetState(animation);
			if (state == null)
			{
				Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!");
				return false;
			}
			foreach (AnimationState other in states.Values)
			{
				if (other != state)
				{
					other.enabled = false;
					other.time = 0f;
				}
			}
			state.enabled = true;
			return true;
		}

		// The fade is immediate.
		public void CrossFade(string animation, float fadeLength)
		{
			Play(animation);
		}

		public void Stop()
		{
			foreach (AnimationState state in states.Values)
			{
				state.enabled = false;
				state.time = 0f;
			}
		}

		public void Rewind()
		{
			foreach (AnimationState state in states.Values)
				state.time = 0f;
		}
	}

	public class ParticleSystem : Component
	{
		[SerializeField]
		private bool playing;
		public bool enableEmission = true;

		public bool isPlaying
		{
			get { return playing; }
		}

		public void Play()
		{
			playing = true;
		}

		public void Stop()
		{
			playing = false;
		}

		/// <summary>
		/// Does nothing in this stub, unlike Unity, where Clear removes the particles the system
		/// has already emitted.
		/// </summary>
		public void Clear()
		{
		}
	}
}
