// Stand-in for the RadicalRoutine coroutine helpers (RadicalRoutine, Wait, WaitUntil) that the game's coroutines yield.
using System;
using System.Collections;
using UnityEngine;

/// <summary>Wraps a coroutine so that it can be cancelled and reports when it has finished.</summary>
public class RadicalRoutine
{
	bool cancelled;
	public event Action Finished;
	public IEnumerator enumerator { get; private set; }

	public static RadicalRoutine Create(IEnumerator routine)
	{
		var r = new RadicalRoutine();
		r.enumerator = r.Run(routine);
		return r;
	}

	/// <summary>Stops the routine at its next step.</summary>
	public void Cancel()
	{
		cancelled = true;
	}

	IEnumerator Run(IEnumerator routine)
	{
		while (!cancelled && routine.MoveNext())
			yield return routine.Current;
		if (Finished != null)
			Finished();
	}
}

/// <summary>Yielded from a coroutine: waits the given seconds of game time.</summary>
public class Wait : IEnumerator
{
	readonly float seconds;
	float elapsed;
	bool started;

	public Wait(float seconds)
	{
		this.seconds = seconds;
	}

	public object Current { get { return null; } }

	/// <summary>Called once a frame from the frame it is yielded in; counts the frames' game time after that one.</summary>
	public virtual bool MoveNext()
	{
		if (started)
			elapsed += Time.deltaTime;
		started = true;
		return elapsed < seconds;
	}

	public void Reset()
	{
		elapsed = 0f;
		started = false;
	}
}

/// <summary>Yielded from a coroutine: waits until the condition holds or the timeout in seconds has passed.</summary>
public class WaitUntil : Wait
{
	readonly Func<bool> condition;

	public WaitUntil(Func<bool> condition, float timeout) : base(timeout)
	{
		this.condition = condition;
	}

	public override bool MoveNext()
	{
		return !condition() && base.MoveNext();
	}
}

/// <summary>Runs the action once a frame while the condition holds, up to the timeout.</summary>
public class DoWhile : WaitUntil
{
	readonly Action action;

	public DoWhile(Action action, Func<bool> condition, float timeout) : base(() => !condition(), timeout)
	{
		this.action = action;
	}

	public override bool MoveNext()
	{
		bool more = base.MoveNext();
		if (more)
			action();
		return more;
	}
}

// The game imports this namespace for the helpers above.
namespace InteractiveBuffers
{
}
