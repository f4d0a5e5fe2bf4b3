// Stand-in for NGUI's UIButtonColor, UIButton, UIImageButton and UIToggle: state colours, sprites and click/change events.
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	protected enum State { Normal, Hover, Pressed, Disabled }

	/// <summary>The object whose widget is tinted; this object unless set.</summary>
	public GameObject tweenTarget;
	public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
	public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
	public Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
	/// <summary>Seconds of the colour change in NGUI; colours are applied at once here.</summary>
	public float duration = 0.2f;

	protected Color mDefaultColor = Color.white;
	protected bool mInitDone;
	protected UIWidget mWidget;
	protected State mState = State.Normal;

	public Color defaultColor
	{
		get
		{
			if (!mInitDone) OnInit();
			return mDefaultColor;
		}
		set
		{
			if (!mInitDone) OnInit();
			mDefaultColor = value;
			if (mState == State.Normal) UpdateColor();
		}
	}

	public virtual bool isEnabled
	{
		get { return enabled; }
		set { enabled = value; }
	}

	protected void Awake()
	{
		if (!mInitDone) OnInit();
	}

	protected virtual void OnInit()
	{
		mInitDone = true;
		if (tweenTarget == null) tweenTarget = gameObject;
		mWidget = tweenTarget.GetComponent<UIWidget>();
		if (mWidget != null) mDefaultColor = mWidget.color;
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (isEnabled)
		{
			SetState(isPressed ? State.Pressed : State.Normal);
		}
	}

	protected virtual void SetState(State state)
	{
		if (!mInitDone) OnInit();
		mState = state;
		UpdateColor();
	}

	void UpdateColor()
	{
		UIWidget w = tweenTarget != null ? tweenTarget.GetComponent<UIWidget>() : null;
		if (w == null)
		{
			return;
		}
		switch (mState)
		{
			case State.Hover: w.color = hover; break;
			case State.Pressed: w.color = pressed; break;
			case State.Disabled: w.color = disabledColor; break;
			default: w.color = mDefaultColor; break;
		}
	}
}

public class UIButton : UIButtonColor
{
	static public UIButton current;

	public string hoverSprite;
	public string pressedSprite;
	public string disabledSprite;
	public List<EventDelegate> onClick = new List<EventDelegate>();

	UISprite mSprite;
	string mNormalSprite;

	/// <summary>Off when the component or its collider is off; with no collider the component alone decides.</summary>
	public override bool isEnabled
	{
		get
		{
			if (!enabled) return false;
			Collider col = GetComponent<Collider>();
			return col == null || col.enabled;
		}
		set
		{
			if (isEnabled == value) return;
			Collider col = GetComponent<Collider>();
			if (col != null)
			{
				col.enabled = value;
				SetState(value ? State.Normal : State.Disabled);
			}
			else
			{
				enabled = value;
			}
		}
	}

	public string normalSprite
	{
		get
		{
			if (!mInitDone) OnInit();
			return mNormalSprite;
		}
		set
		{
			if (!mInitDone) OnInit();
			mNormalSprite = value;
			if (mSprite != null && !string.IsNullOrEmpty(value) && mState == State.Normal) mSprite.spriteName = value;
		}
	}

	protected override void OnInit()
	{
		base.OnInit();
		mSprite = mWidget as UISprite;
		if (mSprite != null) mNormalSprite = mSprite.spriteName;
	}

	protected override void SetState(State state)
	{
		base.SetState(state);
		string name = state == State.Hover ? hoverSprite : state == State.Pressed ? pressedSprite : state == State.Disabled ? disabledSprite : mNormalSprite;
		if (mSprite != null && !string.IsNullOrEmpty(name)) mSprite.spriteName = name;
	}

	void OnClick()
	{
		if (current == null && isEnabled)
		{
			current = this;
			EventDelegate.Execute(onClick);
			current = null;
		}
	}
}

public class UIImageButton : MonoBehaviour
{
}

public class UIToggle : MonoBehaviour
{
	static List<UIToggle> list = new List<UIToggle>();
	static public UIToggle current;

	/// <summary>Toggles of one non-zero group turn each other off.</summary>
	public int group = 0;
	public bool startsActive = false;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	bool mIsActive = true;
	bool mStarted;

	public bool value
	{
		get { return mStarted ? mIsActive : startsActive; }
		set
		{
			if (!mStarted) startsActive = value;
			else if (group == 0 || value) Set(value);
		}
	}

	void OnEnable()
	{
		list.Add(this);
	}

	void OnDisable()
	{
		list.Remove(this);
	}

	/// <summary>The starting state is applied as a change, so onChange runs once at start as in NGUI.</summary>
	void Start()
	{
		mIsActive = !startsActive;
		mStarted = true;
		Set(startsActive);
	}

	void OnClick()
	{
		if (enabled) value = !value;
	}

	void Set(bool state)
	{
		if (!mStarted)
		{
			mIsActive = startsActive = state;
			return;
		}
		if (mIsActive == state)
		{
			return;
		}
		if (group != 0 && state)
		{
			foreach (UIToggle other in list.ToArray())
			{
				if (other != null && other != this && other.group == group) other.Set(false);
			}
		}
		mIsActive = state;
		if (current == null)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}
}
