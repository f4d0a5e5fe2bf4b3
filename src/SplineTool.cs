using System.Globalization;
using UnityEngine;

/// <summary>
/// Shapes the selected heights with a cubic curve through four green control points: the two ends
/// sit on the selection's ends and the two inner points start a third of the way along. Dragging an
/// inner point moves it freely; with Control held a drag only changes a point's height, which also
/// works for the ends. Return writes the curve into the heights as one undo step.
/// </summary>
public class SplineTool : EditTool {
	private const float grabDistance = 4f;
	private const int guideSegments = 24;

	private readonly Vector3[] points = new Vector3[4];
	private int dragged = -1;
	private int curveLeft = -1, curveRight = -1;

	public SplineTool(TrackEditor editor) : base(editor) {
	}

	private bool hasSelection {
		get { return editor.selection != null && editor.selection.leftIndex >= 0 && editor.selection.length > 1; }
	}

	/// <summary>
	/// A new selection starts a new curve lying on the straight line between its end heights.
	/// </summary>
	private bool UpdateCurveForSelection() {
		if (!hasSelection) {
			return false;
		}
		if (editor.selection.leftIndex != curveLeft || editor.selection.rightIndex != curveRight) {
			curveLeft = editor.selection.leftIndex;
			curveRight = editor.selection.rightIndex;
			Vector3 start = new Vector3(track.GetWorldX(curveLeft), track.GetHeight(curveLeft), 0f);
			Vector3 end = new Vector3(track.GetWorldX(curveRight), track.GetHeight(curveRight), 0f);
			for (int i = 0; i < 4; i++) {
				points[i] = Vector3.Lerp(start, end, i / 3f);
			}
		}
		return true;
	}

	protected override void OnPress(int button, Vector3 point) {
		dragged = -1;
		if (button != 0 || !UpdateCurveForSelection()) {
			return;
		}
		point.z = 0f;
		float nearest = grabDistance;
		for (int i = 0; i < 4; i++) {
			float distance = Vector3.Distance(point, points[i]);
			if (distance <= nearest) {
				nearest = distance;
				dragged = i;
			}
		}
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button != 0 || dragged < 0) {
			return;
		}
		if (TrackEditor.isPressingControl) {
			points[dragged].y = point.y;
		} else if (dragged == 1 || dragged == 2) {
			points[dragged] = new Vector3(Mathf.Clamp(point.x, points[0].x, points[3].x), point.y, 0f);
		}
	}

	protected override void OnRelease(int button) {
		dragged = -1;
	}

	private Vector3 Evaluate(float t) {
		float u = 1f - t;
		return points[0] * (u * u * u) + points[1] * (3f * u * u * t) + points[2] * (3f * u * t * t) + points[3] * (t * t * t);
	}

	/// <summary>
	/// Height of the curve at a world x between the ends, found by halving the curve parameter.
	/// </summary>
	private float HeightAt(float x) {
		float low = 0f, high = 1f;
		for (int i = 0; i < 30; i++) {
			float middle = (low + high) * 0.5f;
			if (Evaluate(middle).x < x) {
				low = middle;
			} else {
				high = middle;
			}
		}
		return Evaluate((low + high) * 0.5f).y;
	}

	private void ApplyCurve() {
		if (!UpdateCurveForSelection()) {
			return;
		}
		HeightEditEvent edit = new HeightEditEvent("Curve");
		for (int i = curveLeft; i <= curveRight; i++) {
			edit.Edit(i, HeightAt(track.GetWorldX(i)));
		}
		edit.ApplyMeshChanges();
		FinishEdit(ref edit);
	}

	protected override void OnFrame(Vector3? pointer) {
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
			ApplyCurve();
		}
		if (!UpdateCurveForSelection()) {
			return;
		}
		for (int i = 0; i <= guideSegments; i++) {
			guide.Add(Evaluate(i / (float)guideSegments));
		}
		for (int i = 0; i < 4; i++) {
			AddMarker(points[i], 1f);
		}
	}

	protected override string SaveState() {
		if (curveLeft < 0) {
			return null;
		}
		string state = curveLeft + ";" + curveRight;
		for (int i = 0; i < 4; i++) {
			state += ";" + points[i].x.ToString(CultureInfo.InvariantCulture) + ";" + points[i].y.ToString(CultureInfo.InvariantCulture);
		}
		return state;
	}

	/// <summary>
	/// Applies only while the saved curve's range is still the current selection.
	/// </summary>
	protected override bool LoadState(string state) {
		string[] parts = state.Split(';');
		if (parts.Length != 10 || !hasSelection || parts[0] != editor.selection.leftIndex.ToString() || parts[1] != editor.selection.rightIndex.ToString()) {
			return false;
		}
		Vector3[] loaded = new Vector3[4];
		for (int i = 0; i < 4; i++) {
			float x, y;
			if (!float.TryParse(parts[2 + i * 2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
				|| !float.TryParse(parts[3 + i * 2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) {
				return false;
			}
			loaded[i] = new Vector3(x, y, 0f);
		}
		loaded.CopyTo(points, 0);
		curveLeft = editor.selection.leftIndex;
		curveRight = editor.selection.rightIndex;
		return true;
	}
}
