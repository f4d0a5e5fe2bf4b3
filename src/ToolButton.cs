using UnityEngine;

/// <summary>
/// A tool button of the editor menu; it shows itself as active while the editor uses its tool.
/// </summary>
public class ToolButton : MonoBehaviour {
	public TrackEditor.Tool tool;
	public GameObject activeMarker;

	public void OnToolChanged(TrackEditor editor) {
		activeMarker.SetActive(editor.tool == tool);
	}
}
