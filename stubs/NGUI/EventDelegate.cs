// Stand-in for NGUI's EventDelegate: a callback that NGUI components keep in lists and run on their events.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EventDelegate
{
	public delegate void Callback();

	Callback mCallback;
	// A prefab's delegate is kept as its target and method name, so an instantiated copy calls the copy's component.
	[SerializeField] MonoBehaviour mTarget;
	[SerializeField] string mMethodName;

	public EventDelegate(Callback call)
	{
		mCallback = call;
	}

	public EventDelegate(MonoBehaviour target, string methodName)
	{
		mTarget = target;
		mMethodName = methodName;
	}

	public bool Execute()
	{
		if (mCallback == null && mTarget != null)
		{
			mCallback = (Callback)System.Delegate.CreateDelegate(typeof(Callback), mTarget, mMethodName);
		}
		if (mCallback == null)
		{
			return false;
		}
		mCallback();
		return true;
	}

	/// <summary>Runs the delegates the list holds when called; ones added meanwhile wait for the next call.</summary>
	static public void Execute(List<EventDelegate> list)
	{
		if (list != null)
		{
			foreach (EventDelegate del in list.ToArray())
			{
				if (del != null) del.Execute();
			}
		}
	}
}
