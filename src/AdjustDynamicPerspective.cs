using UnityEngine;

/// <summary>
/// Shifts its object by the dynamic perspective offset times adjustmentScale, on top of wherever
/// else the object is being moved.
/// </summary>
public class AdjustDynamicPerspective : MonoBehaviour
{
	public Vector2 adjustmentScale = new Vector2(10f, 10f);

	private Vector3 applied;

	private void LateUpdate()
	{
		Vector3 shift = Vector3.zero;
		if (MonoSingleton<DynamicPerspective>.hasInstance && MonoSingleton<DynamicPerspective>.instance.isSupported)
		{
			Vector2 offset = MonoSingleton<DynamicPerspective>.instance.offset;
			shift = new Vector3(offset.x * adjustmentScale.x, offset.y * adjustmentScale.y, 0f);
		}
		transform.localPosition += shift - applied;
		applied = shift;
	}
}
