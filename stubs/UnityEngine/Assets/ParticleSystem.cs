// Stand-in for the Unity engine's ParticleSystem (counts live particles by their lifetimes; nothing is simulated or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		// Time.time at which each emitted particle dies.
		readonly List<float> deaths = new List<float>();

		public void Clear(bool withChildren = true) => deaths.Clear();

		public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color)
		{
			float now = Time.time;
			deaths.RemoveAll(t => t <= now);
			deaths.Add(now + lifetime);
		}
	}
}
