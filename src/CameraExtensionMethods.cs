using UnityEngine;

namespace CameraExtensionMethods
{
	public static class CameraExtensions
	{
		/// <summary>
		/// Width and height of what a perspective camera sees on a plane facing it at the given
		/// distance along its view.
		/// </summary>
		public static Vector2 GetViewSizeAtDistance(this Camera camera, float distance)
		{
			float height = 2f * Mathf.Abs(distance) * (float)System.Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(height * camera.aspect, height);
		}
	}
}
