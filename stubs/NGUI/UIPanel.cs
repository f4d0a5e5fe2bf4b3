// Stand-in for NGUI's UIPanel and UIRoot: alpha, depth and the clip region that scroll views move (nothing is drawn).
using UnityEngine;

public class UIRoot : MonoBehaviour
{
	/// <summary>Height of the screen in UI units.</summary>
	public int manualHeight = 720;

	/// <summary>UI units per screen pixel under the root that holds go (1 without one).</summary>
	static public float GetPixelSizeAdjustment(GameObject go)
	{
		UIRoot root = go != null ? NGUITools.FindInParents<UIRoot>(go.transform) : null;
		return root != null && Screen.height > 0 ? (float)root.manualHeight / Screen.height : 1f;
	}
}

public class UIPanel : UIRect
{
	float mAlpha = 1f;

	public int depth = 0;
	public UIDrawCall.Clipping clipping = UIDrawCall.Clipping.None;
	/// <summary>Centre x, y and size z, w of the clip area, before clipOffset.</summary>
	public Vector4 baseClipRegion = Vector4.zero;
	public Vector2 clipOffset = Vector2.zero;

	public override float alpha
	{
		get { return mAlpha; }
		set { mAlpha = Mathf.Clamp01(value); }
	}

	public float width
	{
		get { return GetViewSize().x; }
	}

	public float height
	{
		get { return GetViewSize().y; }
	}

	/// <summary>The clip area's size, or the screen's in UI units when the panel does not clip.</summary>
	public Vector2 GetViewSize()
	{
		if (clipping != UIDrawCall.Clipping.None)
		{
			return new Vector2(baseClipRegion.z, baseClipRegion.w);
		}
		float adjust = UIRoot.GetPixelSizeAdjustment(gameObject);
		return new Vector2(Screen.width * adjust, Screen.height * adjust);
	}

	/// <summary>The clip area moved by clipOffset (centred on the panel when it does not clip).</summary>
	public Vector4 finalClipRegion
	{
		get
		{
			Vector2 size = GetViewSize();
			if (clipping != UIDrawCall.Clipping.None)
			{
				return new Vector4(baseClipRegion.x + clipOffset.x, baseClipRegion.y + clipOffset.y, size.x, size.y);
			}
			return new Vector4(0f, 0f, size.x, size.y);
		}
	}

	/// <summary>How far content spanning min..max (panel space) must move to lie within the clip area.</summary>
	public Vector3 CalculateConstrainOffset(Vector2 min, Vector2 max)
	{
		Vector4 cr = finalClipRegion;
		float hx = cr.z * 0.5f, hy = cr.w * 0.5f;
		return NGUIMath.ConstrainRect(min, max, new Vector2(cr.x - hx, cr.y - hy), new Vector2(cr.x + hx, cr.y + hy));
	}

	/// <summary>Marks every widget under the panel for rebuilding.</summary>
	public void SetDirty()
	{
		foreach (UIWidget w in GetComponentsInChildren<UIWidget>(true))
		{
			w.MarkAsChanged();
		}
	}

	public void Refresh()
	{
		SetDirty();
	}
}
