// Stand-in for the Unity engine's AudioClip, AudioSource and AudioListener (silent; keeps what is played and for how long).
using System.Collections.Generic;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		public AudioClip()
		{
			name = "";
		}

		/// <summary>Seconds; every clip here is a blank placeholder without samples.</summary>
		public float length { get { return 0f; } }
	}

	/// <summary>Playback position runs with Time.time times pitch; a clip that is not looped ends after its length.</summary>
	public class AudioSource : Behaviour
	{
		/// <summary>Names of the clips played, in order, by every source.</summary>
		public static readonly List<string> played = new List<string>();

		[SerializeField] AudioClip current;
		bool playing;
		float offset, startTime;

		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public float panStereo { get; set; }
		public float spatialBlend { get; set; }
		public int priority { get; set; } = 128;

		/// <summary>Changing the clip stops the source.</summary>
		public AudioClip clip
		{
			get { return current; }
			set
			{
				if (value != current)
				{
					playing = false;
					offset = 0f;
				}
				current = value;
			}
		}

		float Elapsed()
		{
			return offset + (Time.time - startTime) * pitch;
		}

		public float time
		{
			get
			{
				if (!playing || current == null)
				{
					return offset;
				}
				float t = Elapsed();
				float len = current.length;
				return loop && len > 0f ? t % len : Mathf.Min(t, len);
			}
			set
			{
				offset = value;
				startTime = Time.time;
			}
		}

		public bool isPlaying
		{
			get
			{
				if (!playing || current == null)
				{
					return false;
				}
				if (!loop && Elapsed() >= current.length)
				{
					playing = false;
					offset = 0f;
				}
				return playing;
			}
		}

		/// <summary>Starts the clip from the set time; without a clip nothing plays.</summary>
		public void Play()
		{
			if (current == null)
			{
				return;
			}
			if (playing)
			{
				offset = 0f;
			}
			played.Add(current.name);
			playing = true;
			startTime = Time.time;
		}

		public void Stop()
		{
			playing = false;
			offset = 0f;
		}

	}

	public class AudioListener : Behaviour
	{
	}
}
