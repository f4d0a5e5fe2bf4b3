using UnityEngine;

/// <summary>
/// Left drag selects a range of heights from the pressed index to the pointer; with Shift held the
/// press keeps the current anchor and only moves the selection's end. A right click clears the
/// selection.
/// </summary>
public class SelectionTool : EditTool {
	public SelectionTool(TrackEditor editor) : base(editor) {
	}

	protected override void OnPress(int button, Vector3 point) {
		if (button == 1) {
			editor.selection = null;
			return;
		}
		int index = ClampedIndex(point.x);
		if (editor.selection == null || editor.selection.startIndex < 0 || !TrackEditor.isPressingShift) {
			editor.selection = new TrackEditor.Selection();
			editor.selection.startIndex = index;
		} else {
			editor.selection.endIndex = index;
		}
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button == 0 && editor.selection != null) {
			editor.selection.endIndex = ClampedIndex(point.x);
		}
	}
}
