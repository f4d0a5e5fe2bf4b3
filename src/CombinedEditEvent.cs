/*
 * Groups several edits into one undo step: children added in order are undone newest first and
 * redone oldest first, each inside its own BeginEdit/EndEdit pair, while the group's own pair does
 * nothing.
 */
using System.Collections.Generic;

public class CombinedEditEvent : EditEvent
{
	private readonly List<EditEvent> events = new List<EditEvent>();

	public CombinedEditEvent(string name) : base(name)
	{
		BeginEdit();
	}

	public override bool isChanged
	{
		get
		{
			return false;
		}
	}

	public override void Undo()
	{
		for (int i = events.Count-1; i >= 0; i--)
		{
			events[i].BeginEdit();
			events[i].Undo();
			events[i].EndEdit();
		}
	}

	public override void Redo()
	{
		for (int i = 0; i < events.Count; i++)
		{
			events[i].BeginEdit();
			events[i].Redo();
			events[i].EndEdit();
		}
	}

	public override void BeginEdit()
	{
	}

	public override void EndEdit()
	{
	}

	public void Add(EditEvent e)
	{
		events.Add(e);
	}
}
