// Stand-in for Unity's AudioSource and AudioClip (Unity engine): a source keeps its clip, volume, loop and playing state over the clip's length; no sound is made.
using System;

namespace UnityEngine
{
	// A clip is a name and a length in seconds (the host makes them).
	public class AudioClip : Object
	{
		public float length;
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public bool loop;
		private bool playing;
		private float endTime;
		private float oneShotEndTime;

		// Playing until the clip (and the one-shots) have run their length, or for ever when looping.
		public bool isPlaying
		{
			get { return (playing && (loop || Time.time < endTime)) || Time.time < oneShotEndTime; }
		}

		public void Play()
		{
			playing = clip != null;
			if (playing)
				endTime = Time.time + clip.length;
		}

		public void Stop()
		{
			playing = false;
			oneShotEndTime = 0f;
		}

		public void PlayOneShot(AudioClip clip)
		{
			PlayOneShot(clip, 1f);
		}

		/// <summary>
		/// volumeScale is ignored; Unity scales the one-shot's volume by it.
		/// </summary>
		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			if (clip != null)
				oneShotEndTime = Math.Max(oneShotEndTime, Time.time + clip.length);
		}
	}
}
