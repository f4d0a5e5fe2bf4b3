// Stand-in for the Unity engine's ParticleSystem (counts live particles by their lifetimes; nothing is simulated or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		// Time.time at which each emitted particle dies.
		readonly List<float> deaths = new List<float>();
		bool playing = true, paused;

		public float startLifetime { get; set; } = 5f;
		public bool isPlaying { get { return playing && !paused; } }
		public bool isPaused { get { return paused; } }
		public bool isStopped { get { return !playing && particleCount == 0; } }

		public int particleCount
		{
			get
			{
				float now = Time.time;
				deaths.RemoveAll(t => t <= now);
				return deaths.Count;
			}
		}

		public void Play(bool withChildren = true)
		{
			playing = true;
			paused = false;
		}

		public void Stop(bool withChildren = true) => playing = paused = false;
		public void Pause(bool withChildren = true) => paused = true;
		public void Clear(bool withChildren = true) => deaths.Clear();

		public void Emit(int count)
		{
			for (int i = 0; i < count; i++)
			{
				deaths.Add(Time.time + startLifetime);
			}
		}

		public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) => deaths.Add(Time.time + lifetime);
	}
}
