// Stand-in for NGUI's UICamera: routes taps to UI objects as OnPress/OnClick/OnSelect messages, and raycasts UI colliders.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class UICamera : MonoBehaviour
{
	public class MouseOrTouch
	{
		public Vector2 delta;
	}

	static public List<UICamera> list = new List<UICamera>();
	static public UICamera current;
	static public MouseOrTouch currentTouch;
	static GameObject mSelected;

	public bool useMouse = true;
	public bool useTouch = true;

	void Awake()
	{
		list.RemoveAll(c => c == null);
		list.Add(this);
	}

	void OnDestroy()
	{
		list.Remove(this);
	}

	/// <summary>The object that has the selection (an input field being typed into); changing it sends OnSelect(false) and OnSelect(true).</summary>
	static public GameObject selectedObject
	{
		get { return mSelected; }
		set
		{
			if (mSelected == value)
			{
				return;
			}
			GameObject old = mSelected;
			mSelected = null;
			if (old != null) Notify(old, "OnSelect", false);
			mSelected = value;
			if (value != null) Notify(value, "OnSelect", true);
		}
	}

	/// <summary>Sends the message to an active object, as NGUI does; a missing receiver is no error (NGUI sends with DontRequireReceiver).</summary>
	static public void Notify(GameObject go, string funcName, object obj)
	{
		if (NGUITools.GetActive(go) && HasReceiver(go, funcName))
		{
			go.SendMessage(funcName, obj);
		}
	}

	static bool HasReceiver(GameObject go, string funcName)
	{
		const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
		{
			for (System.Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(flags))
				{
					if (m.Name == funcName) return true;
				}
			}
		}
		return false;
	}

	/// <summary>The first collider under the screen point, seen by an enabled UI camera on an active object.</summary>
	static public bool Raycast(Vector3 inPos, out RaycastHit hit)
	{
		foreach (UICamera cam in list.ToArray())
		{
			Camera c = cam != null ? cam.GetComponent<Camera>() : null;
			if (c == null || !NGUITools.GetActive(cam))
			{
				continue;
			}
			// Every layer receives events, as NGUI's event mask starts.
			if (UnityEngine.Physics.Raycast(c.ScreenPointToRay(inPos), out hit, c.farClipPlane - c.nearClipPlane, -1))
			{
				return true;
			}
		}
		hit = new RaycastHit();
		return false;
	}

	/// <summary>
	/// The UI camera that handles events for an object: the nearest one on the object, on an ancestor,
	/// or on a direct child of an ancestor (where NGUI puts a root's camera); else the first enabled one.
	/// </summary>
	static public UICamera FindCameraFor(GameObject go)
	{
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			UICamera cam = t.GetComponent<UICamera>();
			for (int i = 0; cam == null && i < t.childCount; ++i)
			{
				cam = t.GetChild(i).GetComponent<UICamera>();
			}
			if (cam != null)
			{
				return cam;
			}
		}
		return list.Find(c => c != null && NGUITools.GetActive(c));
	}

	/// <summary>
	/// Host entry: a touch pressed and released on target. As a touch through NGUI: OnPress(true), the
	/// selection moves to target, OnPress(false), OnClick. Nothing happens (false) when target is inactive,
	/// when its collider is off (or, having none, its UIButton is off), or when the UI camera that handles
	/// it is disabled, inactive or ignores touches - which is how the game blocks input.
	/// </summary>
	static public bool Tap(GameObject target)
	{
		if (!NGUITools.GetActive(target))
		{
			return false;
		}
		Collider col = target.GetComponent<Collider>();
		UIButton button = target.GetComponent<UIButton>();
		if (col != null ? !col.enabled : button != null && !button.enabled)
		{
			return false;
		}
		UICamera cam = FindCameraFor(target);
		if (cam == null || !NGUITools.GetActive(cam) || !cam.useTouch)
		{
			return false;
		}
		current = cam;
		currentTouch = new MouseOrTouch();

		Notify(target, "OnPress", true);
		selectedObject = target;
		Notify(target, "OnPress", false);
		Notify(target, "OnClick", null);

		currentTouch = null;
		current = null;
		return true;
	}
}
