using UnityEngine;

public static class TransformExtensions
{
	/// <summary>
	/// Parents child under parent, keeping the child's local position, rotation and scale.
	/// </summary>
	public static void AddChild(this Transform parent, Transform child)
	{
		GameObjectTools.AddChild(parent, child);
	}
}
