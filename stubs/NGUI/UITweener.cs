// Stand-in for NGUI's ActiveAnimation and tweens (UITweener, TweenAlpha, TweenPosition), plus the game's TweenSlicedDimension.
using System.Collections.Generic;
using AnimationOrTween;
using UnityEngine;

/// <summary>Plays a clip on an engine Animation and runs onFinished once the engine reports it stopped.</summary>
public class ActiveAnimation : MonoBehaviour
{
	static public ActiveAnimation current;

	public List<EventDelegate> onFinished = new List<EventDelegate>();

	Animation mAnim;
	Direction mLastDirection = Direction.Toggle;
	Direction mDisableDirection = Direction.Toggle;
	bool mNotify;

	public bool isPlaying
	{
		get { return mAnim != null && mAnim.isPlaying; }
	}

	void Update()
	{
		if (isPlaying)
		{
			return;
		}
		enabled = false;
		if (mNotify)
		{
			mNotify = false;
			ActiveAnimation prev = current;
			current = this;
			EventDelegate.Execute(onFinished);
			current = prev;
			if (mDisableDirection != Direction.Toggle && mLastDirection == mDisableDirection)
			{
				gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// The engine stand-in plays clips forward only; the direction is kept for the disable condition,
	/// and a reverse play lasts as long as the clip, as it would.
	/// </summary>
	void Play(string clipName, Direction playDirection)
	{
		if (playDirection == Direction.Toggle)
		{
			playDirection = mLastDirection == Direction.Forward ? Direction.Reverse : Direction.Forward;
		}
		mLastDirection = playDirection;
		if (string.IsNullOrEmpty(clipName)) mAnim.Play();
		else mAnim.Play(clipName);
		mNotify = true;
		enabled = true;
	}

	/// <summary>Null when the object is inactive and may not be switched on first.</summary>
	static public ActiveAnimation Play(Animation anim, string clipName, Direction playDirection, EnableCondition enableBeforePlay, DisableCondition disableCondition)
	{
		if (!NGUITools.GetActive(anim.gameObject))
		{
			if (enableBeforePlay != EnableCondition.EnableThenPlay)
			{
				return null;
			}
			anim.gameObject.SetActive(true);
		}
		ActiveAnimation aa = anim.GetComponent<ActiveAnimation>();
		if (aa == null) aa = anim.gameObject.AddComponent<ActiveAnimation>();
		aa.mAnim = anim;
		aa.mDisableDirection = (Direction)(int)disableCondition;
		aa.onFinished.Clear();
		aa.Play(clipName, playDirection);
		return aa;
	}

	static public ActiveAnimation Play(Animation anim, string clipName, Direction playDirection)
	{
		return Play(anim, clipName, playDirection, EnableCondition.DoNothing, DisableCondition.DoNotDisable);
	}
}

/// <summary>Moves a value from 'from' to 'to' over duration seconds of game time, then runs onFinished.</summary>
public abstract class UITweener : MonoBehaviour
{
	static public UITweener current;

	public float duration = 1f;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	float mFactor;

	protected void Update()
	{
		mFactor = duration > 0f ? Mathf.Clamp01(mFactor + Time.deltaTime / duration) : 1f;
		OnUpdate(mFactor, mFactor >= 1f);
		if (mFactor >= 1f)
		{
			enabled = false;
			UITweener prev = current;
			current = this;
			EventDelegate.Execute(onFinished);
			current = prev;
		}
	}

	public void Sample(float factor, bool isFinished)
	{
		OnUpdate(Mathf.Clamp01(factor), isFinished);
	}

	protected abstract void OnUpdate(float factor, bool isFinished);

	/// <summary>Reuses or adds the tween on go and restarts it.</summary>
	static public T Begin<T>(GameObject go, float duration) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.duration = duration;
		comp.mFactor = 0f;
		comp.enabled = true;
		return comp;
	}
}

/// <summary>Fades the widget or panel on its object.</summary>
public class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	public float value
	{
		get
		{
			UIRect rect = GetComponent<UIRect>();
			return rect != null ? rect.alpha : 1f;
		}
		set
		{
			UIRect rect = GetComponent<UIRect>();
			if (rect != null) rect.alpha = value;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = Mathf.Lerp(from, to, factor);
	}

	static public TweenAlpha Begin(GameObject go, float duration, float alpha)
	{
		TweenAlpha comp = UITweener.Begin<TweenAlpha>(go, duration);
		comp.from = comp.value;
		comp.to = alpha;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

/// <summary>Moves its object's local position.</summary>
public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void OnUpdate(float factor, bool isFinished)
	{
		transform.localPosition = from + (to - from) * factor;
	}

	static public TweenPosition Begin(GameObject go, float duration, Vector3 pos)
	{
		TweenPosition comp = UITweener.Begin<TweenPosition>(go, duration);
		comp.from = go.transform.localPosition;
		comp.to = pos;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}
}

/// <summary>
/// The game's progress-bar tween (not a stock NGUI class): fill, 0 to 1, gives the sliced sprite on its
/// object that share of the width it had when fill was first set.
/// </summary>
public class TweenSlicedDimension : MonoBehaviour
{
	float mFill = 1f;
	int mFullWidth;

	public float fill
	{
		get { return mFill; }
		set
		{
			mFill = Mathf.Clamp01(value);
			UIWidget w = GetComponent<UIWidget>();
			if (w != null)
			{
				if (mFullWidth == 0) mFullWidth = w.width;
				w.width = Mathf.Max(2, Mathf.RoundToInt(mFullWidth * mFill));
			}
		}
	}
}
