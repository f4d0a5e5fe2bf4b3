using System.Globalization;
using UnityEngine;

/// <summary>
/// Lays a row of whoops (even bumps) over the selected heights. The green control point sits one
/// bump length right of the selection's start and one bump height above it; dragging it sets both,
/// and the bumps are added on top of the heights the drag started from. One drag is one undo step.
/// </summary>
public class WhoopsTool : EditTool {
	private const float grabDistance = 4f;

	private int period = 6;
	private float amplitude = 2f;
	private HeightEditEvent edit;
	private float[] original;
	private int left, right;

	public WhoopsTool(TrackEditor editor) : base(editor) {
	}

	private bool hasSelection {
		get { return editor.selection != null && editor.selection.leftIndex >= 0 && editor.selection.length > 1; }
	}

	private Vector3 controlPoint {
		get {
			int start = editor.selection.leftIndex;
			return new Vector3(track.GetWorldX(start + period), track.GetHeight(start) + amplitude, 0f);
		}
	}

	protected override void OnPress(int button, Vector3 point) {
		point.z = 0f;
		if (button != 0 || !hasSelection || Vector3.Distance(point, controlPoint) > grabDistance) {
			return;
		}
		left = editor.selection.leftIndex;
		right = editor.selection.rightIndex;
		original = new float[right - left + 1];
		for (int i = 0; i < original.Length; i++) {
			original[i] = track.GetHeight(left + i);
		}
		edit = new HeightEditEvent("Whoops");
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button != 0 || edit == null) {
			return;
		}
		period = Mathf.Max(2, Mathf.RoundToInt(point.x / track.scale.x) - left);
		amplitude = point.y - original[0];
		for (int i = 0; i < original.Length; i++) {
			float bump = (1f - Mathf.Cos(2f * Mathf.PI * i / period)) * 0.5f;
			edit.Edit(left + i, original[i] + amplitude * bump);
		}
		edit.ApplyMeshChanges();
	}

	protected override void OnRelease(int button) {
		if (button == 0) {
			FinishEdit(ref edit);
		}
	}

	protected override void OnFrame(Vector3? pointer) {
		if (!hasSelection) {
			return;
		}
		int start = editor.selection.leftIndex;
		guide.Add(new Vector3(track.GetWorldX(start), track.GetHeight(start), 0f));
		guide.Add(controlPoint);
		AddMarker(controlPoint, 1f);
	}

	protected override string SaveState() {
		return period.ToString(CultureInfo.InvariantCulture) + ";" + amplitude.ToString(CultureInfo.InvariantCulture);
	}

	protected override bool LoadState(string state) {
		string[] parts = state.Split(';');
		int savedPeriod;
		float savedAmplitude;
		if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedPeriod)
			|| !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out savedAmplitude)) {
			return false;
		}
		period = Mathf.Max(2, savedPeriod);
		amplitude = savedAmplitude;
		return true;
	}
}
