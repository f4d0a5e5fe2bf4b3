/*
 * Copies an animatable size onto the sibling sprite every frame, cutting each axis down to whole
 * pixels.
 */
using UnityEngine;

public class AnimateSlicedSprite : MonoBehaviour
{
	public Vector2 size;

	UISprite sprite;

	void Start()
	{
		sprite = GetComponent<UISprite>();
	}

	void Update()
	{
		sprite.SetDimensions((int)size.x, (int)size.y);
	}
}
