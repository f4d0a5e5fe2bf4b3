// Stand-in for the Unity engine's Touch (one finger on the screen, filled in by the host).
namespace UnityEngine
{
	public struct Touch
	{
		public Vector2 position { get; set; }
		public float deltaTime { get; set; }
		public TouchPhase phase { get; set; }
	}
}
