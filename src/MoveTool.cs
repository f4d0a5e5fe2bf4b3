using UnityEngine;

/// <summary>
/// Moves the selected heights with two arrows: the up arrow above the selection's middle raises or
/// lowers them with the pointer, the side arrow right of the selection slides them along the track
/// by whole columns. Columns the selection leaves are bridged by a straight slope from the
/// neighbouring ground, and the selection follows the moved heights. One drag is one undo step.
/// </summary>
public class MoveTool : EditTool {
	private const float arrowOffset = 6f;
	private const float grabDistance = 4f;

	private HeightEditEvent edit;
	private bool movingSideways;
	private Vector3 dragStart;
	private int left, right, shift;
	private int touchedFrom, touchedTo;
	private float[] original;

	public MoveTool(TrackEditor editor) : base(editor) {
	}

	private bool hasSelection {
		get { return editor.selection != null && editor.selection.leftIndex >= 0; }
	}

	private Vector3 upArrow {
		get {
			float top = float.MinValue;
			for (int i = editor.selection.leftIndex; i <= editor.selection.rightIndex; i++) {
				top = Mathf.Max(top, track.GetHeight(i));
			}
			float middle = (track.GetWorldX(editor.selection.leftIndex) + track.GetWorldX(editor.selection.rightIndex)) * 0.5f;
			return new Vector3(middle, top + arrowOffset, 0f);
		}
	}

	private Vector3 sideArrow {
		get {
			int end = editor.selection.rightIndex;
			return new Vector3(track.GetWorldX(end) + arrowOffset, track.GetHeight(end), 0f);
		}
	}

	protected override void OnPress(int button, Vector3 point) {
		if (button != 0 || !hasSelection) {
			return;
		}
		point.z = 0f;
		if (Vector3.Distance(point, upArrow) <= grabDistance) {
			movingSideways = false;
		} else if (Vector3.Distance(point, sideArrow) <= grabDistance) {
			movingSideways = true;
		} else {
			return;
		}
		left = editor.selection.leftIndex;
		right = editor.selection.rightIndex;
		shift = 0;
		touchedFrom = left;
		touchedTo = right;
		dragStart = point;
		original = new float[track.hmap.heightData.Length];
		for (int i = 0; i < original.Length; i++) {
			original[i] = track.GetHeight(i);
		}
		edit = new HeightEditEvent(movingSideways ? "Moved selection" : "Raised selection");
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button != 0 || edit == null) {
			return;
		}
		float rise = 0f;
		if (movingSideways) {
			// The moved heights must stay inside the editable part, with one neighbour left of them.
			shift = Mathf.Clamp(Mathf.RoundToInt((point.x - dragStart.x) / track.scale.x), Mathf.Min(0, firstIndex + 1 - left), Mathf.Max(0, lastIndex - 1 - right));
		} else {
			rise = point.y - dragStart.y;
		}
		touchedFrom = Mathf.Min(touchedFrom, left + shift);
		touchedTo = Mathf.Max(touchedTo, right + shift);
		for (int i = touchedFrom; i <= touchedTo; i++) {
			edit.Edit(i, MovedHeight(i, rise));
		}
		edit.ApplyMeshChanges();
	}

	/// <summary>
	/// Height of column i with the selection moved by shift columns and raised by rise.
	/// </summary>
	private float MovedHeight(int i, float rise) {
		if (i >= left + shift && i <= right + shift) {
			return original[i - shift] + rise;
		}
		if (shift > 0 && i > left - 1 && i < left + shift) {
			return Mathf.Lerp(original[left - 1], original[left] + rise, (i - (left - 1)) / (float)(shift + 1));
		}
		if (shift < 0 && i > right + shift && i < right + 1) {
			return Mathf.Lerp(original[right] + rise, original[right + 1], (i - (right + shift)) / (float)(1 - shift));
		}
		return original[i];
	}

	protected override void OnRelease(int button) {
		if (button != 0 || edit == null) {
			return;
		}
		if (movingSideways && editor.selection != null) {
			editor.selection.startIndex = left + shift;
			editor.selection.endIndex = right + shift;
		}
		FinishEdit(ref edit);
	}

	protected override void OnFrame(Vector3? pointer) {
		if (!hasSelection) {
			return;
		}
		Vector3 up = upArrow;
		Vector3 side = sideArrow;
		guide.Add(up - new Vector3(0f, arrowOffset * 0.5f));
		guide.Add(up);
		AddMarker(up, 1f);
		guide.Add(side - new Vector3(arrowOffset * 0.5f, 0f));
		guide.Add(side);
		AddMarker(side, 1f);
	}
}
