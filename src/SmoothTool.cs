using UnityEngine;

/// <summary>
/// While the left button is held, every frame moves the heights within the brush around the pointer
/// towards the average of their neighbours, fully at the centre and fading out to the brush's edge.
/// One stroke is one undo step.
/// </summary>
public class SmoothTool : EditTool {
	private const int radius = 8;
	private const float strength = 0.5f;
	private HeightEditEvent edit;
	private readonly float[] before = new float[radius * 2 + 3];

	public SmoothTool(TrackEditor editor) : base(editor) {
	}

	protected override void OnPress(int button, Vector3 point) {
		if (button == 0) {
			edit = new HeightEditEvent("Smooth");
			Smooth(point);
		}
	}

	protected override void OnDrag(int button, Vector3 point) {
		if (button == 0 && edit != null) {
			Smooth(point);
		}
	}

	protected override void OnRelease(int button) {
		if (button == 0) {
			FinishEdit(ref edit);
		}
	}

	private void Smooth(Vector3 point) {
		int center = ClampedIndex(point.x);
		// Neighbours are read from a copy taken before this frame's changes.
		for (int i = 0; i < before.Length; i++) {
			before[i] = track.GetHeight(center - radius - 1 + i);
		}
		for (int offset = -radius; offset <= radius; offset++) {
			int index = center + offset;
			if (index < firstIndex || index > lastIndex) {
				continue;
			}
			int k = offset + radius + 1;
			float average = (before[k - 1] + before[k] + before[k + 1]) / 3f;
			float weight = strength * (1f - Mathf.Abs(offset) / (radius + 1f));
			edit.Edit(index, Mathf.Lerp(before[k], average, weight));
		}
		edit.ApplyMeshChanges();
	}

	protected override void OnFrame(Vector3? pointer) {
		if (pointer == null) {
			return;
		}
		int center = ClampedIndex(pointer.Value.x);
		for (int index = Mathf.Max(firstIndex, center - radius); index <= Mathf.Min(lastIndex, center + radius); index++) {
			guide.Add(new Vector3(track.GetWorldX(index), track.GetHeight(index) + 1f, 0f));
		}
	}
}
