using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

/// <summary>
/// Base of the track editor's tools. TrackEditor calls Update each frame while the tool is active;
/// the base reads the pointer (projected onto the editor's track plane) and the mouse buttons, and
/// hands presses, drags and releases to the tool. Presses that start over the menu are ignored
/// until released. A tool's own state can be kept across a test run through Save and TryLoad.
/// </summary>
public abstract class EditTool {
	protected readonly TrackEditor editor;
	/// <summary>
	/// Points of the tool's guide line (curves, control points, arrows), refilled every frame.
	/// </summary>
	protected readonly List<Vector3> guide = new List<Vector3>();
	private VectorLine guideLine;
	private readonly bool[] wasDown = new bool[2];
	private readonly bool[] ignored = new bool[2];

	protected EditTool(TrackEditor editor) {
		this.editor = editor;
	}

	protected TrackMesh track {
		get { return editor.trackMesh; }
	}

	protected int firstIndex {
		get { return track.startExtent; }
	}

	protected int lastIndex {
		get { return track.startExtent + track.data.heights.Length - 1; }
	}

	private string saveKey {
		get { return "EditorTool" + GetType().Name; }
	}

	public virtual void OnEnable() {
		guideLine = new VectorLine(GetType().Name, guide, 2f, LineType.Continuous);
		guideLine.SetCanvas(Object.FindObjectOfType<Canvas>());
		guideLine.SetColor(Color.green);
	}

	public virtual void OnDisable() {
		guide.Clear();
		guideLine.Draw();
	}

	public void Update() {
		Vector3? pointer = editor.ScreenToWorld(Input.mousePosition);
		for (int button = 0; button < 2; button++) {
			bool down = Input.GetMouseButton(button);
			if (down && !wasDown[button]) {
				ignored[button] = IsOverMenu() || pointer == null;
				if (!ignored[button]) {
					OnPress(button, pointer.Value);
				}
			} else if (down && !ignored[button] && pointer != null) {
				OnDrag(button, pointer.Value);
			} else if (!down && wasDown[button] && !ignored[button]) {
				OnRelease(button);
			}
			wasDown[button] = down;
		}
		guide.Clear();
		OnFrame(pointer);
		guideLine.Draw();
	}

	protected virtual void OnPress(int button, Vector3 point) {
	}

	protected virtual void OnDrag(int button, Vector3 point) {
	}

	protected virtual void OnRelease(int button) {
	}

	protected virtual void OnFrame(Vector3? pointer) {
	}

	private bool IsOverMenu() {
		Camera menuCamera = editor.menuCamera;
		RaycastHit hit;
		return menuCamera != null && Physics.Raycast(menuCamera.ScreenPointToRay(Input.mousePosition), out hit, menuCamera.farClipPlane - menuCamera.nearClipPlane, ~0);
	}

	/// <summary>
	/// Nearest editable height index to a world x; outside the editable part the nearest end.
	/// </summary>
	protected int ClampedIndex(float x) {
		return Mathf.Clamp(Mathf.RoundToInt(x / track.scale.x), firstIndex, lastIndex);
	}

	/// <summary>
	/// Closes a stroke: the edit goes into the history only when it changed a height.
	/// </summary>
	protected void FinishEdit(ref HeightEditEvent edit) {
		if (edit == null) {
			return;
		}
		edit.EndEdit();
		if (edit.isChanged) {
			EventHistory.instance.AddEvent(edit);
		}
		edit = null;
		editor.UpdateBackground();
	}

	protected void AddMarker(Vector3 center, float size) {
		guide.Add(center + new Vector3(-size, -size));
		guide.Add(center + new Vector3(-size, size));
		guide.Add(center + new Vector3(size, size));
		guide.Add(center + new Vector3(size, -size));
		guide.Add(center + new Vector3(-size, -size));
	}

	public void Save() {
		string state = SaveState();
		PlayerPrefs.SetString(saveKey, state ?? string.Empty);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Restores what Save kept; false when nothing was kept or it does not fit the current track.
	/// </summary>
	public bool TryLoad() {
		string state = PlayerPrefs.GetString(saveKey, string.Empty);
		return !string.IsNullOrEmpty(state) && LoadState(state);
	}

	public void ClearSaved() {
		PlayerPrefs.SetString(saveKey, string.Empty);
		PlayerPrefs.Save();
	}

	protected virtual string SaveState() {
		return null;
	}

	protected virtual bool LoadState(string state) {
		return false;
	}
}
