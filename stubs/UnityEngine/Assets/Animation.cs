// Stand-in for the Unity engine's Animation, AnimationState, AnimationClip and Animator (timing and state only, no poses).
using System.Collections;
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
		public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
		public float speed { get { return spd; } set { owner.Advance(); spd = value; } }
		public bool enabled { get { owner.Advance(); return playing; } set { owner.Advance(); playing = value; } }
		public float weight { get; set; } = 1f;
	}

	/// <summary>
	/// Time runs with Time.time while the component is enabled on an active object; a state that
	/// reaches its clip's length stops and rewinds (at once when the length is unknown, 0).
	/// </summary>
	public class Animation : Behaviour, IEnumerable
	{
		readonly List<AnimationState> states = new List<AnimationState>();
		float lastTime = float.NaN;

		public AnimationClip clip { get; set; }
		public bool playAutomatically { get; set; } = true;

		internal void Advance()
		{
			float now = Time.time;
			float dt = float.IsNaN(lastTime) ? 0f : now - lastTime;
			lastTime = now;
			if (!isActiveAndEnabled)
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

		public int GetClipCount() => states.FindAll(s => s.clip != null).Count;

		public bool isPlaying
		{
			get
			{
				Advance();
				return states.Exists(s => s.playing);
			}
		}

		public bool IsPlaying(string name)
		{
			Advance();
			AnimationState s = Find(name);
			return s != null && s.playing;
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

		public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);

		public void Stop()
		{
			Advance();
			foreach (AnimationState s in states)
			{
				s.playing = false;
				s.t = 0f;
			}
		}

		public void Stop(string name)
		{
			Advance();
			AnimationState s = Find(name);
			if (s != null)
			{
				s.playing = false;
				s.t = 0f;
			}
		}

		/// <summary>Poses are not computed here, so sampling has nothing to apply.</summary>
		public void Sample()
		{
		}

		public IEnumerator GetEnumerator()
		{
			Advance();
			return states.ToArray().GetEnumerator();
		}
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

		T Get<T>(string name)
		{
			object v;
			return parameters.TryGetValue(name, out v) && v is T ? (T)v : default(T);
		}

		public void SetBool(string name, bool value) => parameters[name] = value;
		public bool GetBool(string name) => Get<bool>(name);
		public void SetFloat(string name, float value) => parameters[name] = value;
		public float GetFloat(string name) => Get<float>(name);
		public void SetInteger(string name, int value) => parameters[name] = value;
		public int GetInteger(string name) => Get<int>(name);
		public void SetTrigger(string name) => parameters[name] = true;
		public void ResetTrigger(string name) => parameters[name] = false;
	}
}
