/*
 * Base for undoable edits, each carrying a display name and exposing the scene's TrackEditor,
 * which is searched for anew on every access.
 */
using UnityEngine;

public abstract class EditEvent
{
	public abstract bool isChanged { get; }
	public abstract void Undo();
	public abstract void Redo();
	public abstract void BeginEdit();
	public abstract void EndEdit();

	protected EditEvent(string name)
	{
		this.name = name;
	}

	private EditEvent() {}

	public string name { get; private set; }

	protected TrackEditor trackEditor
	{
		get { return Object.FindObjectOfType<TrackEditor>(); }
	}
}
