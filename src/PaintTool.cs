using UnityEngine;

/// <summary>
/// While the left button is held, the height under the pointer follows the pointer. Columns skipped
/// between two frames are filled along the straight line between the two pointer positions, so a
/// fast stroke leaves no gaps. One stroke is one undo step.
/// </summary>
public class PaintTool : EditTool {
	private HeightEditEvent edit;
	private int lastPainted;
	private float lastHeight;

	public PaintTool(TrackEditor editor) : base(editor) {
	}

	protected override void OnPress(int button, Vector3 point) {
		if (button != 0) {
			return;
		}
		edit = new HeightEditEvent("Paint");
		lastPainted = ClampedIndex(point.x);
		lastHeight = point.y;
		Paint(point);
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button == 0 && edit != null) {
			Paint(point);
		}
	}

	protected override void OnRelease(int button) {
		if (button == 0) {
			FinishEdit(ref edit);
		}
	}

	private void Paint(Vector3 point) {
		int index = ClampedIndex(point.x);
		int steps = Mathf.Abs(index - lastPainted);
		int direction = index > lastPainted ? 1 : -1;
		for (int i = 0; i <= steps; i++) {
			edit.Edit(lastPainted + direction * i, Mathf.Lerp(lastHeight, point.y, steps == 0 ? 1f : i / (float)steps));
		}
		edit.ApplyMeshChanges();
		lastPainted = index;
		lastHeight = point.y;
	}

	protected override void OnFrame(Vector3? pointer) {
		if (pointer != null) {
			AddMarker(pointer.Value, 1f);
		}
	}
}
