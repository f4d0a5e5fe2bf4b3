// Stand-in for NGUI's UIScrollView, UIDragScrollView, SpringPanel and UIGrid: content moved against the panel's clip area.
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class UIScrollView : MonoBehaviour
{
	public enum Movement { Horizontal, Vertical, Unrestricted, Custom }

	const float momentumAmount = 35f;

	public Movement movement = Movement.Horizontal;

	UIPanel mPanel;
	Vector3 mMomentum = Vector3.zero;
	bool mPressed;
	Bounds mBounds;
	bool mCalculatedBounds;

	public UIPanel panel
	{
		get
		{
			if (mPanel == null) mPanel = GetComponent<UIPanel>();
			return mPanel;
		}
	}

	public Vector3 currentMomentum
	{
		get { return mMomentum; }
		set { mMomentum = value; }
	}

	/// <summary>Bounds of the content widgets in the scroll view's space.</summary>
	public Bounds bounds
	{
		get
		{
			if (!mCalculatedBounds)
			{
				mCalculatedBounds = true;
				mBounds = NGUIMath.CalculateRelativeWidgetBounds(transform, transform);
			}
			return mBounds;
		}
	}

	bool canMoveHorizontally
	{
		get { return movement == Movement.Horizontal || movement == Movement.Unrestricted; }
	}

	bool canMoveVertically
	{
		get { return movement == Movement.Vertical || movement == Movement.Unrestricted; }
	}

	/// <summary>Moves the content and shifts the clip area back, so the view stays put on screen.</summary>
	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		Vector2 co = panel.clipOffset;
		co.x -= relative.x;
		co.y -= relative.y;
		panel.clipOffset = co;
		mCalculatedBounds = false;
	}

	/// <summary>Brings the content back within the clip area, at once or by a spring; true if it had left it.</summary>
	public bool RestrictWithinBounds(bool instant)
	{
		if (panel == null)
		{
			return false;
		}
		Bounds b = bounds;
		Vector3 constraint = panel.CalculateConstrainOffset(b.min, b.max);
		if (!canMoveHorizontally) constraint.x = 0f;
		if (!canMoveVertically) constraint.y = 0f;
		if (constraint.x * constraint.x + constraint.y * constraint.y <= 0.1f)
		{
			return false;
		}
		if (instant)
		{
			MoveRelative(constraint);
		}
		else
		{
			Vector3 pos = transform.localPosition + constraint;
			SpringPanel.Begin(gameObject, new Vector3(Mathf.Round(pos.x), Mathf.Round(pos.y), pos.z), 13f);
		}
		mMomentum = Vector3.zero;
		return true;
	}

	/// <summary>Scrolls so that the given share (0 = left/top, 1 = right/bottom) of the content is at the clip area's edge.</summary>
	public void SetDragAmount(float x, float y)
	{
		DisableSpring();
		Bounds b = bounds;
		if (b.min.x == b.max.x || b.min.y == b.max.y || panel == null)
		{
			return;
		}
		Vector4 clip = panel.finalClipRegion;
		float hx = clip.z * 0.5f, hy = clip.w * 0.5f;
		float ox = Mathf.Lerp(b.min.x + hx, b.max.x - hx, x);
		float oy = Mathf.Lerp(b.max.y - hy, b.min.y + hy, y);
		Vector3 pos = transform.localPosition;
		if (canMoveHorizontally)
		{
			pos.x += clip.x - ox;
			clip.x = ox;
		}
		if (canMoveVertically)
		{
			pos.y += clip.y - oy;
			clip.y = oy;
		}
		transform.localPosition = pos;
		panel.clipOffset = new Vector2(clip.x - panel.baseClipRegion.x, clip.y - panel.baseClipRegion.y);
		mCalculatedBounds = false;
	}

	/// <summary>Back to the start of the content (left and top).</summary>
	public void JumpToHead()
	{
		mMomentum = Vector3.zero;
		mCalculatedBounds = false;
		SetDragAmount(0f, 0f);
	}

	/// <summary>Takes in content that changed size: the bounds are measured again.</summary>
	public void UpdatePosition()
	{
		mCalculatedBounds = false;
	}

	void DisableSpring()
	{
		SpringPanel sp = GetComponent<SpringPanel>();
		if (sp != null) sp.enabled = false;
	}

	/// <summary>A touch on the content starts or ends a drag; on release the content springs back within bounds.</summary>
	public void Press(bool pressed)
	{
		if (!enabled || !NGUITools.GetActive(gameObject))
		{
			return;
		}
		mCalculatedBounds = false;
		mPressed = pressed;
		if (pressed)
		{
			mMomentum = Vector3.zero;
			DisableSpring();
		}
		else if (panel.clipping != UIDrawCall.Clipping.None)
		{
			RestrictWithinBounds(false);
		}
	}

	/// <summary>Moves the content by the current touch's movement, along the allowed axes, building momentum.</summary>
	public void Drag()
	{
		if (!mPressed || UICamera.currentTouch == null || !enabled || !NGUITools.GetActive(gameObject))
		{
			return;
		}
		Vector2 d = UICamera.currentTouch.delta * UIRoot.GetPixelSizeAdjustment(gameObject);
		Vector3 offset = new Vector3(canMoveHorizontally ? d.x : 0f, canMoveVertically ? d.y : 0f, 0f);
		mMomentum = mMomentum * 0.33f + (mMomentum + offset * (0.01f * momentumAmount)) * 0.67f;
		MoveRelative(offset);
	}

	void LateUpdate()
	{
		if (mPressed || panel == null)
		{
			return;
		}
		if (mMomentum.x * mMomentum.x + mMomentum.y * mMomentum.y > 0.0001f)
		{
			MoveRelative(NGUIMath.SpringDampen(ref mMomentum, 9f, Time.deltaTime));
			if (panel.clipping != UIDrawCall.Clipping.None)
			{
				RestrictWithinBounds(false);
			}
		}
		else
		{
			mMomentum = Vector3.zero;
		}
	}
}

/// <summary>Hands touches on an item to the scroll view it belongs to.</summary>
public class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView { get; set; }

	void Start()
	{
		if (scrollView == null)
		{
			scrollView = NGUITools.FindInParents<UIScrollView>(transform);
		}
	}

	void OnPress(bool pressed)
	{
		if (scrollView && enabled && NGUITools.GetActive(gameObject))
		{
			scrollView.Press(pressed);
		}
	}

	void OnDrag(Vector2 delta)
	{
		if (scrollView && NGUITools.GetActive(this))
		{
			scrollView.Drag();
		}
	}
}

/// <summary>Eases a panel's position to a target, moving its clip area the other way.</summary>
public class SpringPanel : MonoBehaviour
{
	public Vector3 target = Vector3.zero;
	public float strength = 10f;

	void Update()
	{
		UIPanel panel = GetComponent<UIPanel>();
		Vector3 before = transform.localPosition;
		Vector3 after = NGUIMath.SpringLerp(before, target, strength, Time.deltaTime);
		Vector3 left = after - target;
		if (left.x * left.x + left.y * left.y + left.z * left.z < 0.01f)
		{
			after = target;
			enabled = false;
		}
		transform.localPosition = after;
		if (panel != null)
		{
			Vector3 offset = after - before;
			Vector2 cr = panel.clipOffset;
			cr.x -= offset.x;
			cr.y -= offset.y;
			panel.clipOffset = cr;
		}
	}

	static public SpringPanel Begin(GameObject go, Vector3 pos, float strength)
	{
		SpringPanel sp = go.GetComponent<SpringPanel>();
		if (sp == null) sp = go.AddComponent<SpringPanel>();
		sp.target = pos;
		sp.strength = strength;
		sp.enabled = true;
		return sp;
	}
}

/// <summary>Lays its active children out in cells along one line, in the chosen order.</summary>
public class UIGrid : MonoBehaviour
{
	public enum Arrangement { Horizontal, Vertical }
	public enum Sorting { None, Alphabetic, Horizontal, Vertical }

	public Arrangement arrangement = Arrangement.Horizontal;
	public Sorting sorting = Sorting.None;
	public float cellWidth = 200f;
	public float cellHeight = 200f;

	void Start()
	{
		Reposition();
	}

	public void Reposition()
	{
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < transform.childCount; ++i)
		{
			Transform t = transform.GetChild(i);
			if (t.gameObject.activeSelf)
			{
				list.Add(t);
			}
		}
		if (sorting == Sorting.Alphabetic) list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		else if (sorting == Sorting.Horizontal) list.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
		else if (sorting == Sorting.Vertical) list.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
		for (int i = 0; i < list.Count; ++i)
		{
			Transform t = list[i];
			float z = t.localPosition.z;
			t.localPosition = arrangement == Arrangement.Horizontal ? new Vector3(cellWidth * i, 0f, z) : new Vector3(0f, -cellHeight * i, z);
		}
	}
}
