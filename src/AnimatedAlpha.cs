using UnityEngine;

/// <summary>
/// Holds an alpha that an animation clip drives. AnimateMeshAlpha reads it for meshes; a widget or
/// panel on the same object takes it every frame.
/// </summary>
[ExecuteInEditMode]
public class AnimatedAlpha : MonoBehaviour
{
	[Range(0f, 1f)]
	public float alpha = 1f;

	UIRect rect;

	void OnEnable()
	{
		rect = GetComponent<UIRect>();
		LateUpdate();
	}

	void LateUpdate()
	{
		if (rect != null)
		{
			rect.alpha = alpha;
		}
	}
}
