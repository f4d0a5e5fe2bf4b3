/*
 * Lets an animation drive a sprite's fill amount and invert flag. Awake seeds both fields from the
 * sprite, and LateUpdate writes them back every frame.
 */
using UnityEngine;

[RequireComponent(typeof(MenuAnimation))]
[RequireComponent(typeof(UISprite))]
public class AnimatedUIFilledSprite : MonoBehaviour
{
	UISprite sprite;
	public float value;
	public bool inverted;

	void Awake()
	{
		sprite = GetComponent<UISprite>();
		value = sprite.fillAmount;
		inverted = sprite.invert;
	}

	void LateUpdate ()
	{
		sprite.invert = inverted;
		sprite.fillAmount = value;
	}
}
