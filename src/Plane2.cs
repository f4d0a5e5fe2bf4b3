using UnityEngine;

/// <summary>
/// A line in the x/y plane given by its unit normal and distance: points p with
/// Dot(normal, p) + distance == 0 lie on it.
/// </summary>
public struct Plane2
{
	public Vector2 normal;
	public float distance;

	/// <summary>
	/// The line through both points; the normal points left of the direction from p0 to p1, so a
	/// ground segment drawn left to right faces up.
	/// </summary>
	public void FromPoints(Vector2 p0, Vector2 p1)
	{
		Vector2 d = p1 - p0;
		normal = new Vector2(-d.y, d.x).normalized;
		distance = -Vector2.Dot(normal, p0);
	}

	/// <summary>
	/// Signed distance of the point from the line, positive on the normal's side.
	/// </summary>
	public float Distance(Vector2 point)
	{
		return Vector2.Dot(normal, point) + distance;
	}
}
