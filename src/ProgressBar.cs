/*
 * Sets the foreground sprite's width to the clamped value times its starting width.
 */
using UnityEngine;

public class Progressbar : MonoBehaviour
{
	[SerializeField]
	private UISprite background;

	[SerializeField]
	private UISprite foreground;

	[SerializeField]
	private UILabel label;

	private float _value;

	private float maxSize;

	public float value
	{
		get
		{
			return _value;
		}
		set
		{
			_value = Mathf.Clamp01(value);
			foreground.width = (int)(maxSize * _value);
		}
	}

	private void Awake()
	{
		// Setting value before Awake runs gives zero width, since maxSize is still 0.
		maxSize = foreground.width;
	}
}
