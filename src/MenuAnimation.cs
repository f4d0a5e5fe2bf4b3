using AnimationOrTween;
using UnityEngine;

/// <summary>
/// A menu part's push and pop clips, played on the Animation beside it. Parts play with the menu
/// when it is pushed or popped (PlayAnimations over the menu's object), or on their own (Play).
/// A part without the clip or without an Animation doesn't animate: it is just switched on for the
/// in-directions and left as it is for the out-directions.
/// </summary>
public class MenuAnimation : MonoBehaviour
{
	public enum Direction
	{
		PushIn,
		PushOut,
		PopIn,
		PopOut
	}

	public AnimationClip pushInAnimation;
	public AnimationClip pushOutAnimation;
	public AnimationClip popInAnimation;
	public AnimationClip popOutAnimation;

	/// <summary>When set, pushInDelay is this part's own delay in every direction.</summary>
	public bool sameInAndOutDelay = true;
	public float pushInDelay;
	public float pushOutDelay;
	public float popInDelay;
	public float popOutDelay;

	/// <summary>
	/// Plays this part's clip for the direction after delay plus the part's own delay; animLength is
	/// the time until it ends (0 and null when nothing plays).
	/// </summary>
	public ActiveAnimation Play(Direction dir, float delay, out float animLength)
	{
		animLength = 0f;
		if (dir == Direction.PushIn || dir == Direction.PopIn)
		{
			gameObject.SetActive(true);
		}

		AnimationClip clip = dir == Direction.PushIn ? pushInAnimation : dir == Direction.PushOut ? pushOutAnimation : dir == Direction.PopIn ? popInAnimation : popOutAnimation;
		Animation anim = GetComponent<Animation>();
		if (clip == null || anim == null)
		{
			return null;
		}

		if (!sameInAndOutDelay)
		{
			delay += dir == Direction.PushIn ? pushInDelay : dir == Direction.PushOut ? pushOutDelay : dir == Direction.PopIn ? popInDelay : popOutDelay;
		}
		else
		{
			delay += pushInDelay;
		}
		if (anim.GetClip(clip.name) == null)
		{
			anim.AddClip(clip, clip.name);
		}
		ActiveAnimation active = ActiveAnimation.Play(anim, clip.name, AnimationOrTween.Direction.Forward, EnableCondition.EnableThenPlay, DisableCondition.DoNotDisable);
		if (active == null)
		{
			return null;
		}
		// A negative start time holds the clip at its first frame for the delay.
		anim[clip.name].time = -delay;
		animLength = delay + clip.length;
		return active;
	}

	/// <summary>
	/// Plays every active part in the objects (and below them); returns the part's animation that
	/// ends last, with its length, or null when none plays.
	/// </summary>
	public static ActiveAnimation PlayAnimations(GameObject[] objectsToAnimate, Direction dir, float delay, out float longestAnimLength)
	{
		longestAnimLength = 0f;
		ActiveAnimation longest = null;
		foreach (GameObject go in objectsToAnimate)
		{
			if (go == null)
			{
				continue;
			}
			foreach (MenuAnimation part in go.GetComponentsInChildren<MenuAnimation>())
			{
				float length;
				ActiveAnimation animation = part.Play(dir, delay, out length);
				if (animation != null && (longest == null || length > longestAnimLength))
				{
					longest = animation;
					longestAnimLength = length;
				}
			}
		}
		return longest;
	}

	/// <summary>As above for one object; onFinished runs when the last part ends (at once if none plays).</summary>
	public static ActiveAnimation PlayAnimations(GameObject go, Direction dir, float delay = 0f, EventDelegate onFinished = null)
	{
		float length;
		ActiveAnimation animation = PlayAnimations(new GameObject[] { go }, dir, delay, out length);
		if (onFinished != null)
		{
			if (animation != null)
			{
				animation.onFinished.Add(onFinished);
			}
			else
			{
				onFinished.Execute();
			}
		}
		return animation;
	}
}
