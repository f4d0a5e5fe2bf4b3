// Stand-in for NGUI's UIRect, UIWidget and UIDrawCall: a rectangle with colour, size, depth and pivot (no geometry is built).
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	public abstract float alpha { get; set; }
}

/// <summary>In NGUI a panel batches widgets into draw calls; nothing is drawn here, so none is ever made.</summary>
public class UIDrawCall : MonoBehaviour
{
	public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }
}

public class UIWidget : UIRect
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
	public enum AspectRatioSource { Free, BasedOnWidth, BasedOnHeight }

	public AspectRatioSource keepAspectRatio = AspectRatioSource.Free;
	public float aspectRatio = 1f;

	protected Color mColor = Color.white;
	protected Pivot mPivot = Pivot.Center;
	protected int mWidth = 100;
	protected int mHeight = 100;
	protected int mDepth = 0;
	protected Material mMat;
	protected bool mChanged = true;

	/// <summary>Set by the panel that batches this widget; stays null as nothing is batched.</summary>
	public UIDrawCall drawCall { get; set; }

	public Color color
	{
		get { return mColor; }
		set
		{
			if (mColor != value)
			{
				mColor = value;
				mChanged = true;
			}
		}
	}

	public override float alpha
	{
		get { return mColor.a; }
		set
		{
			Color c = mColor;
			c.a = value;
			color = c;
		}
	}

	public int width
	{
		get { return mWidth; }
		set
		{
			if (value < 2) value = 2;
			if (mWidth != value && keepAspectRatio != AspectRatioSource.BasedOnHeight)
			{
				SetDimensions(value, mHeight);
			}
		}
	}

	public int height
	{
		get { return mHeight; }
		set
		{
			if (value < 2) value = 2;
			if (mHeight != value && keepAspectRatio != AspectRatioSource.BasedOnWidth)
			{
				SetDimensions(mWidth, value);
			}
		}
	}

	public int depth
	{
		get { return mDepth; }
		set
		{
			mDepth = value;
			mChanged = true;
		}
	}

	/// <summary>Changing the pivot keeps the widget where it is on screen by moving its transform, as NGUI does.</summary>
	public Pivot pivot
	{
		get { return mPivot; }
		set
		{
			if (mPivot == value)
			{
				return;
			}
			Vector2 before = pivotOffset;
			mPivot = value;
			Vector2 after = pivotOffset;
			Transform t = transform;
			Vector3 s = t.localScale, p = t.localPosition;
			p.x += (after.x - before.x) * mWidth * s.x;
			p.y += (after.y - before.y) * mHeight * s.y;
			t.localPosition = p;
			mChanged = true;
		}
	}

	/// <summary>The pivot without moving the transform.</summary>
	public Pivot rawPivot
	{
		get { return mPivot; }
		set
		{
			mPivot = value;
			mChanged = true;
		}
	}

	public Vector2 pivotOffset
	{
		get { return NGUIMath.GetPivotOffset(mPivot); }
	}

	/// <summary>Left, bottom, right, top of the widget in its own space.</summary>
	public virtual Vector4 drawingDimensions
	{
		get
		{
			Vector2 o = pivotOffset;
			float x0 = -o.x * mWidth, y0 = -o.y * mHeight;
			return new Vector4(x0, y0, x0 + mWidth, y0 + mHeight);
		}
	}

	public virtual Material material
	{
		get { return mMat; }
		set
		{
			mMat = value;
			mChanged = true;
		}
	}

	/// <summary>Sets both sizes; a kept aspect ratio derives one from the other, a free one is updated.</summary>
	public void SetDimensions(int w, int h)
	{
		if (mWidth == w && mHeight == h)
		{
			return;
		}
		mWidth = w;
		mHeight = h;
		if (keepAspectRatio == AspectRatioSource.BasedOnWidth)
		{
			mHeight = Mathf.RoundToInt(mWidth / aspectRatio);
		}
		else if (keepAspectRatio == AspectRatioSource.BasedOnHeight)
		{
			mWidth = Mathf.RoundToInt(mHeight * aspectRatio);
		}
		else if (mHeight != 0)
		{
			aspectRatio = mWidth / (float)mHeight;
		}
		mChanged = true;
	}

	/// <summary>Asks for the widget to be rebuilt by its panel.</summary>
	public virtual void MarkAsChanged()
	{
		mChanged = true;
	}

	/// <summary>Snaps the local position to whole units, as NGUI does for a plain widget.</summary>
	public virtual void MakePixelPerfect()
	{
		Vector3 p = transform.localPosition;
		transform.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), p.z);
		Vector3 s = transform.localScale;
		transform.localScale = new Vector3(Mathf.Sign(s.x), Mathf.Sign(s.y), 1f);
	}
}
