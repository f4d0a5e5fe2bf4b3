// Stand-in for NGUI's EventDelegate: a callback that NGUI components keep in lists and run on their events.
using System.Collections.Generic;

public class EventDelegate
{
	public delegate void Callback();

	Callback mCallback;

	public EventDelegate(Callback call)
	{
		mCallback = call;
	}

	public bool Execute()
	{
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
