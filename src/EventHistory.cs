/*
 * Keeps an undo/redo history of edit events that survives scene loads: AddEvent pushes onto the
 * history, and Undo and Redo each move one event between the two stacks, wrapping it in
 * BeginEdit/EndEdit.
 */
using UnityEngine;
using System.Collections.Generic;

public class EventHistory : MonoSingleton<EventHistory>
{
	public bool					isSaved = false;

	public readonly Stack<EditEvent>	eventsHistory	= new Stack<EditEvent>();
	private readonly Stack<EditEvent>	eventsUndo		= new Stack<EditEvent>();

	public EventHistory()
	{
	}

	public bool hasHistory
	{
		get { return eventsHistory.Count > 0; }
	}

	protected override void Init()
	{
		base.Init();
		Object.DontDestroyOnLoad(gameObject);
	}

	public void AddEvent(EditEvent e)
	{
		eventsHistory.Push(e);
		// A new edit invalidates everything undone before it, so redo starts over.
		eventsUndo.Clear();
		isSaved = false;
	}

	public void Undo()
	{
		if(eventsHistory.Count == 0)
			return;

		EditEvent e = eventsHistory.Pop();
		e.BeginEdit();
		e.Undo();
		e.EndEdit();
		eventsUndo.Push(e);
	}

	public void Redo()
	{
		if(eventsUndo.Count == 0)
			return;

		EditEvent e = eventsUndo.Pop();
		e.BeginEdit();
		e.Redo();
		e.EndEdit();
		eventsHistory.Push(e);
	}

	public void Clear()
	{
		eventsHistory.Clear();
		eventsUndo.Clear();
	}

	public void ClearHistory()
	{
		eventsHistory.Clear();
	}
}
