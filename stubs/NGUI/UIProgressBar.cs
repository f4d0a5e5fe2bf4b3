// Stand-in for NGUI's UIProgressBar, UISlider and UIAnchor: a 0-1 value shown by a fill, and a side of the screen to stick to.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : MonoBehaviour
{
	static public UIProgressBar current;

	/// <summary>Filled to the value when it is a sprite.</summary>
	public UIWidget foregroundWidget;
	public UIWidget backgroundWidget;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	float mValue = 1f;

	public float value
	{
		get { return mValue; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (mValue == v)
			{
				return;
			}
			mValue = v;
			UISprite fill = foregroundWidget as UISprite;
			if (fill != null) fill.fillAmount = v;
			if (current == null)
			{
				current = this;
				EventDelegate.Execute(onChange);
				current = null;
			}
		}
	}

	public float alpha
	{
		get
		{
			if (foregroundWidget != null) return foregroundWidget.alpha;
			return backgroundWidget != null ? backgroundWidget.alpha : 1f;
		}
		set
		{
			if (foregroundWidget != null) foregroundWidget.alpha = value;
			if (backgroundWidget != null) backgroundWidget.alpha = value;
		}
	}
}

public class UISlider : UIProgressBar
{
}

public class UIAnchor : MonoBehaviour
{
	public enum Side { BottomLeft, Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, Center }

	public Side side = Side.Center;

	/// <summary>Places the object on its side of the screen once, in UI units from the screen centre (where the root puts the UI origin).</summary>
	void Update()
	{
		float adjust = UIRoot.GetPixelSizeAdjustment(gameObject);
		float w = Screen.width * adjust, h = Screen.height * adjust;
		float sx = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? -0.5f : side == Side.TopRight || side == Side.Right || side == Side.BottomRight ? 0.5f : 0f;
		float sy = side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? -0.5f : side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? 0.5f : 0f;
		Vector3 p = transform.localPosition;
		p.x = Mathf.Round(sx * w);
		p.y = Mathf.Round(sy * h);
		transform.localPosition = p;
		enabled = false;
	}
}
