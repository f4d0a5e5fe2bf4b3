// Stand-in for NGUI's helpers NGUITools, NGUIMath, NGUIText and RealTime (only what the game calls).
using System.Text.RegularExpressions;
using UnityEngine;

static public class NGUITools
{
	static public bool GetActive(GameObject go)
	{
		return go && go.activeInHierarchy;
	}

	static public bool GetActive(Behaviour mb)
	{
		return mb && mb.enabled && mb.gameObject.activeInHierarchy;
	}

	/// <summary>A new child at the parent's origin, on the parent's layer.</summary>
	static public GameObject AddChild(GameObject parent)
	{
		GameObject go = new GameObject();
		if (parent != null)
		{
			Transform t = go.transform;
			t.parent = parent.transform;
			t.localPosition = Vector3.zero;
			t.localRotation = Quaternion.identity;
			t.localScale = Vector3.one;
			go.layer = parent.layer;
		}
		return go;
	}

	/// <summary>The child is named after the type, without NGUI's "UI" prefix, as NGUI names it.</summary>
	static public T AddChild<T>(GameObject parent) where T : Component
	{
		GameObject go = AddChild(parent);
		string name = typeof(T).Name;
		go.name = name.StartsWith("UI") ? name.Substring(2) : name;
		return go.AddComponent<T>();
	}

	/// <summary>Adds (or reuses) a trigger box collider sized to the object's widget, or to the widgets under it.</summary>
	static public BoxCollider AddWidgetCollider(GameObject go)
	{
		if (go == null)
		{
			return null;
		}
		BoxCollider box = go.GetComponent<BoxCollider>();
		if (box == null)
		{
			box = go.AddComponent<BoxCollider>();
		}
		box.isTrigger = true;
		UIWidget w = go.GetComponent<UIWidget>();
		if (w != null)
		{
			Vector4 d = w.drawingDimensions;
			box.center = new Vector3((d.x + d.z) * 0.5f, (d.y + d.w) * 0.5f, 0f);
			box.size = new Vector3(d.z - d.x, d.w - d.y, 0f);
		}
		else
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(go.transform, go.transform);
			box.center = b.center;
			box.size = new Vector3(b.size.x, b.size.y, 0f);
		}
		return box;
	}

	static public T FindInParents<T>(Transform trans) where T : Component
	{
		for (; trans != null; trans = trans.parent)
		{
			T comp = trans.GetComponent<T>();
			if (comp != null)
			{
				return comp;
			}
		}
		return null;
	}
}

static public class NGUIMath
{
	/// <summary>Pixel rectangle (origin top-left, as atlases store sprites) to 0-1 texture coordinates (origin bottom-left).</summary>
	static public Rect ConvertToTexCoords(Rect rect, int width, int height)
	{
		if (width == 0 || height == 0)
		{
			return rect;
		}
		return new Rect(rect.x / width, 1f - (rect.y + rect.height) / height, rect.width / width, rect.height / height);
	}

	/// <summary>0 left/bottom, 0.5 centre, 1 right/top.</summary>
	static public Vector2 GetPivotOffset(UIWidget.Pivot pv)
	{
		Vector2 v = Vector2.zero;
		if (pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Bottom) v.x = 0.5f;
		else if (pv == UIWidget.Pivot.TopRight || pv == UIWidget.Pivot.Right || pv == UIWidget.Pivot.BottomRight) v.x = 1f;
		if (pv == UIWidget.Pivot.Left || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Right) v.y = 0.5f;
		else if (pv == UIWidget.Pivot.TopLeft || pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.TopRight) v.y = 1f;
		return v;
	}

	/// <summary>A point in the local space of 'from' carried up the hierarchy into the local space of 'to'.</summary>
	static public Vector3 ToAncestorSpace(Transform from, Transform to, Vector3 p)
	{
		for (Transform t = from; t != null && t != to; t = t.parent)
		{
			Vector3 s = t.localScale;
			p = t.localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + t.localPosition;
		}
		return p;
	}

	/// <summary>Bounds, in relativeTo's space, of the active enabled widgets under content (content included).</summary>
	static public Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content)
	{
		bool any = false;
		Vector3 min = Vector3.zero, max = Vector3.zero;
		foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>())
		{
			if (!w.enabled)
			{
				continue;
			}
			Vector4 d = w.drawingDimensions;
			for (int i = 0; i < 4; ++i)
			{
				Vector3 p = ToAncestorSpace(w.transform, relativeTo, new Vector3(i < 2 ? d.x : d.z, (i & 1) == 0 ? d.y : d.w, 0f));
				if (!any)
				{
					min = max = p;
					any = true;
				}
				min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
				max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
			}
		}
		return new Bounds((min + max) * 0.5f, max - min);
	}

	/// <summary>Offset that moves the content rectangle inside the area, or the area inside the content when it is the larger.</summary>
	static public Vector2 ConstrainRect(Vector2 minRect, Vector2 maxRect, Vector2 minArea, Vector2 maxArea)
	{
		Vector2 pos = Vector2.zero;
		float contentX = maxRect.x - minRect.x, contentY = maxRect.y - minRect.y;
		float areaX = maxArea.x - minArea.x, areaY = maxArea.y - minArea.y;
		if (contentX > areaX)
		{
			float diff = contentX - areaX;
			minArea.x -= diff;
			maxArea.x += diff;
		}
		if (contentY > areaY)
		{
			float diff = contentY - areaY;
			minArea.y -= diff;
			maxArea.y += diff;
		}
		if (minRect.x < minArea.x) pos.x += minArea.x - minRect.x;
		if (maxRect.x > maxArea.x) pos.x -= maxRect.x - maxArea.x;
		if (minRect.y < minArea.y) pos.y += minArea.y - minRect.y;
		if (maxRect.y > maxArea.y) pos.y -= maxRect.y - maxArea.y;
		return pos;
	}

	/// <summary>Share of the way a spring of this strength covers in deltaTime, stepped per millisecond as NGUI does.</summary>
	static public float SpringLerp(float strength, float deltaTime)
	{
		if (deltaTime > 1f) deltaTime = 1f;
		int ms = Mathf.RoundToInt(deltaTime * 1000f);
		float step = 0.001f * strength, cumulative = 0f;
		for (int i = 0; i < ms; ++i)
		{
			cumulative += (1f - cumulative) * step;
		}
		return cumulative;
	}

	static public Vector3 SpringLerp(Vector3 from, Vector3 to, float strength, float deltaTime)
	{
		return from + (to - from) * SpringLerp(strength, deltaTime);
	}

	/// <summary>Slows the velocity down and returns the distance it covers meanwhile.</summary>
	static public Vector3 SpringDampen(ref Vector3 velocity, float strength, float deltaTime)
	{
		if (deltaTime > 1f) deltaTime = 1f;
		float dampening = 1f - strength * 0.001f;
		int ms = Mathf.RoundToInt(deltaTime * 1000f);
		float total = Mathf.Pow(dampening, ms);
		Vector3 covered = velocity * ((total - 1f) / (float)System.Math.Log(dampening));
		velocity = velocity * total;
		return covered * 0.06f;
	}
}

static public class NGUIText
{
	public enum Alignment { Automatic, Left, Center, Right, Justified }

	static readonly Regex symbols = new Regex(@"\[(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8}|-|/?[bisuc]|/?sub|/?sup|url=[^\]]*|/url)\]");

	/// <summary>The text without NGUI's markup: colours [rrggbb], [-], [b], [i], [u], [s], [sub], [sup], [url=...].</summary>
	static public string StripSymbols(string text)
	{
		return string.IsNullOrEmpty(text) ? text : symbols.Replace(text, "");
	}
}

/// <summary>Time that ignores Time.timeScale, kept by one hidden object that NGUI spawns on first use.</summary>
public class RealTime : MonoBehaviour
{
	static RealTime mInst;
	float mRealTime;
	float mRealDelta;

	static public float deltaTime
	{
		get { Spawn(); return mInst.mRealDelta; }
	}

	static void Spawn()
	{
		if (mInst == null)
		{
			GameObject go = new GameObject("_RealTime");
			DontDestroyOnLoad(go);
			mInst = go.AddComponent<RealTime>();
			mInst.mRealTime = Time.realtimeSinceStartup;
		}
	}

	void Update()
	{
		float rt = Time.realtimeSinceStartup;
		mRealDelta = Mathf.Clamp01(rt - mRealTime);
		mRealTime = rt;
	}
}
