// Stand-in for the Unity engine's Animation, AnimationState, AnimationClip and Animator (timing and state only, no poses).
using System.Collections.Generic;

namespace UnityEngine
{
	public class AnimationClip : Object
	{
		public AnimationClip()
		{
			name = "";
		}

		/// <summary>Seconds; 0 for a placeholder clip whose curves are unknown.</summary>
		public float length { get; set; }
	}

	public class AnimationState
	{
		internal Animation owner;
		internal bool playing;
		internal float t;
		float spd = 1f;

		public string name { get; internal set; }
		public AnimationClip clip { get; internal set; }
		public float length { get { return clip != null ? clip.length : 0f; } }
		public float time { get { owner.Advance(); return t; } set { owner.Advance(); t = value; } }
		public float speed { get { return spd; } set { owner.Advance(); spd = value; } }
	}

	/// <summary>
	/// Time runs with Time.time while the component is enabled on an active object; a state that
	/// reaches its clip's length stops and rewinds (on the next step of time when the length is unknown, 0).
	/// </summary>
	public class Animation : Behaviour
	{
		readonly List<AnimationState> states = new List<AnimationState>();
		float lastTime = float.NaN;

		public AnimationClip clip { get; set; }

		internal void Advance()
		{
			float now = Time.time;
			float dt = float.IsNaN(lastTime) ? 0f : now - lastTime;
			lastTime = now;
			if (dt <= 0f || !isActiveAndEnabled)
			{
				return;
			}
			foreach (AnimationState s in states)
			{
				if (!s.playing)
				{
					continue;
				}
				s.t += dt * s.speed;
				if (s.speed >= 0f ? s.t >= s.length : s.t <= 0f)
				{
					s.playing = false;
					s.t = 0f;
				}
			}
		}

		AnimationState Find(string name)
		{
			return states.Find(s => s.name == name);
		}

		/// <summary>A name with no clip gets a state of unknown (0) length, as the prefab's clip stands in for it.</summary>
		public AnimationState this[string name]
		{
			get
			{
				Advance();
				AnimationState s = Find(name);
				if (s == null)
				{
					s = new AnimationState { owner = this, name = name };
					states.Add(s);
				}
				return s;
			}
		}

		public void AddClip(AnimationClip clip, string newName)
		{
			AnimationState s = this[newName];
			s.clip = clip;
		}

		public AnimationClip GetClip(string name)
		{
			AnimationState s = Find(name);
			return s != null ? s.clip : null;
		}

		public bool isPlaying
		{
			get
			{
				Advance();
				return states.Exists(s => s.playing);
			}
		}

		/// <summary>Plays the default clip; false when there is none.</summary>
		public bool Play()
		{
			if (clip == null)
			{
				return false;
			}
			if (Find(clip.name) == null)
			{
				AddClip(clip, clip.name);
			}
			return Play(clip.name);
		}

		/// <summary>Stops the other states; a state already playing goes on without rewinding.</summary>
		public bool Play(string animation)
		{
			AnimationState target = this[animation];
			foreach (AnimationState s in states)
			{
				if (s != target)
				{
					s.playing = false;
					s.t = 0f;
				}
			}
			if (!target.playing)
			{
				target.t = 0f;
				target.playing = true;
			}
			Advance();
			return true;
		}

		public void Stop()
		{
			Advance();
			foreach (AnimationState s in states)
			{
				s.playing = false;
				s.t = 0f;
			}
		}
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

		public void SetBool(string name, bool value) => bools[name] = value;
		public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
	}
}
