using UnityEngine;

namespace Drasania
{
	public static class Math
	{
		/// <summary>
		/// The rotation about z that turns the x axis to point along direction.
		/// </summary>
		public static Quaternion ToRotation(Vector2 direction)
		{
			return Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
		}

		/// <summary>
		/// Position of item index when count items are spaced evenly around 0: for 3 items and
		/// spacing 10, -10, 0 and 10.
		/// </summary>
		public static float CenteredList(int index, int count, float spacing)
		{
			return (index - (count - 1) * 0.5f) * spacing;
		}
	}
}
