/*
 * Runs the track editor scene. It loads or creates an editable track mesh, moves the camera with
 * scroll zoom, screen-edge panning and middle-mouse or Alt dragging, and sends input to one active
 * edit tool at a time. Each LateUpdate, once a track is loaded and no popup is open, it updates
 * the camera, then the hotkeys, then the current tool, and then redraws the selection outline.
 * Undo, redo, delete, cut, paste and zero-leveling are recorded as EventHistory events, and each
 * one rebuilds the background to fit the new track bounds. The selection is static and shared
 * between instances, and a PlayerPrefs flag carries the tool-loading choice across the scene load
 * that EditTrack starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

public class TrackEditor : MonoBehaviour {
	private const string shouldLoadSaveKey = "EditorShouldLoadTool";

	/// <summary>
	/// Scroll-to-zoom factors: the fine one is for vertical scrolling, and the large one is for
	/// horizontal scrolling or Shift plus scroll.
	/// </summary>
	private const float zoomSpeedModifier = 0.0005f;
	private const float largeZoomSpeedModifier = 0.005f;


	/// <summary>
	/// None leaves the editor without an active tool, because ChangeTool maps it to null.
	/// </summary>
	public enum Tool {
		None,
		Selection,
		Paint,
		Smooth,
		Move,
		Whoops,
		Spline
	}

	/// <summary>
	/// A range of height-map indices in which start is the anchor and end follows the cursor.
	/// Either may be the smaller one, and -1 means unset.
	/// </summary>
	public class Selection {
		private int m_startIndex = -1;
		private int m_endIndex = -1;

		public int startIndex {
			get {
				return m_startIndex;
			}
			// Setting the start also collapses the end onto it, so callers must set startIndex
			// before endIndex, as the paste handler does.
			set {
				m_startIndex = value;
				m_endIndex = value;
			}
		}

		public int endIndex {
			get {
				return m_endIndex;
			}
			set {
				m_endIndex = value;
			}
		}

		public int leftIndex {
			get {
				return Mathf.Min(startIndex, endIndex);
			}
		}

		public int rightIndex {
			get {
				return Mathf.Max(startIndex, endIndex);
			}
		}

		/// <summary>
		/// Inclusive count. For example, start 5 and end 2 give left 2, right 5 and length 4. After
		/// Reset both are -1, so length is 1.
		/// </summary>
		public int length {
			get {
				return rightIndex - leftIndex + 1;
			}
		}

		public void Reset() {
			m_startIndex = -1;
			m_endIndex = -1;
		}
	}

	public class TrackSettings {
		public int laps = 1;
		public string environment = "mountain";
	}

	/// <summary>
	/// Stored in PlayerPrefs, so the flag survives the scene load that EditTrack starts. The HasKey
	/// check makes a missing key read as false.
	/// </summary>
	public static bool ShouldLoadTool {
		get {
			return PlayerPrefs.HasKey(shouldLoadSaveKey) && PlayerPrefsUtil.GetBool(shouldLoadSaveKey);
		}
		set {
			PlayerPrefsUtil.SetBool(shouldLoadSaveKey, value);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// A one-shot restore: after a successful load, the flag and the tool's saved state are cleared
	/// so the next tool change won't load them again.
	/// </summary>
	public bool TryLoadCurrentTool() {
		if (currentTool != null && ShouldLoadTool && currentTool.TryLoad()) {
			ShouldLoadTool = false;
			currentTool.ClearSaved();
			return true;
		}
		return false;
	}
	
	public TrackMesh trackMesh { get; private set; }

	public TrackEditorMenu menu;
	private VectorLine selectionRenderer;
	private readonly Color selectionColor = new Color32(255, 0, 255, 255);
	private readonly List<Vector3> selectionVertices = new List<Vector3>();

	/// <summary>
	/// Static, so every TrackEditor shares one selection. Null means nothing is selected, and the
	/// hotkeys that edit the selection are skipped.
	/// </summary>
	public static Selection currentSelection;
	public Selection selection {
		get {
			return currentSelection;
		}
		set {
			currentSelection = value;
		}
	}

	private bool trackLoaded;
	private bool shouldResetCamera;

	private bool isShowingTrackError;

	/// <summary>
	/// World offset from the track start point, used when resetting the camera and when clamping
	/// its vertical range.
	/// </summary>
	private Vector3 cameraOffset = new Vector3(0f, 50f, -190f);
	private Vector3 dragDiff;
	/// <summary>
	/// Per-frame decay factor that scales dragDiff while isFlicking is set.
	/// </summary>
	private float dragDrag = 0.1f;
	/// <summary>
	/// Zoom velocity: scrolling adds to it and it decays by 15% each frame in UpdateCamera, so the
	/// zoom eases out.
	/// </summary>
	private float zoomSpeed;
	public float normalFov;

	public TrackLayer trackLayer;

	public Camera camera;
	public Camera menuCamera;

	private float cameraZoomValue;
	public float cameraZoom {
		get {
			return cameraZoomValue;
		}
		// Maps the clamped 0..1 value onto both field of view and orthographic size from 10 to
		// 110. For example, 0.5 gives 60 for either projection.
		set {
			cameraZoomValue = Mathf.Clamp01(value);
			camera.fieldOfView = Mathf.Lerp(10f, 110f, cameraZoomValue);
			camera.orthographicSize = Mathf.Lerp(10f, 110f, cameraZoomValue);
		}
	}

	public GameObject[] showOnPlay;
	public GameObject[] showOnEdit;

	public bool isPlaying { get; private set; }

	public Tool tool { get; private set; }
	public EditTool currentTool { get; private set; }

	public Texture2D panningIcon;
	public Vector2 panningIconHotspot = new Vector2(0.5f, 0.5f);

	public void Undo() {
		EventHistory.instance.Undo();
		UpdateBackground();
	}

	public void Redo() {
		EventHistory.instance.Redo();
		UpdateBackground();
	}

	/// <summary>
	/// Asking for the active tool type returns false and keeps the existing tool instance.
	/// Otherwise the old tool is disabled before the new one is enabled, and the menu is told
	/// afterwards.
	/// </summary>
	public bool ChangeTool(Tool newToolType) {
		if (tool == newToolType) {
			return false;
		}

		tool = newToolType;

		EditTool newTool;
		switch (tool) {
		case Tool.Selection:
			newTool = new SelectionTool(this);
			break;
		case Tool.Paint:
			newTool = new PaintTool(this);
			break;
		case Tool.Smooth:
			newTool = new SmoothTool(this);
			break;
		case Tool.Move:
			newTool = new MoveTool(this);
			break;
		case Tool.Whoops:
			newTool = new WhoopsTool(this);
			break;
		case Tool.Spline:
			newTool = new SplineTool(this);
			break;
		default:
			newTool = null;
			break;
		}

		if (currentTool != null)
			currentTool.OnDisable();
		currentTool = newTool;
		if (currentTool != null)
			currentTool.OnEnable();

		menu.OnChangedTool();

		return true;
	}

	/// <summary>
	/// Height edit left open. Each hotkey handler ends it before recording its own event, so the
	/// history keeps the edits in order.
	/// </summary>
	private HeightEditEvent currentEvent;
	
	/// <summary>
	/// Uses the debug start track. An empty name or "random" picks a random division and then a
	/// random track within it.
	/// </summary>
	public TrackDescriptor LoadTrackDescriptor() {
		string trackName = DebugSettings.instance.startTrack;
		TrackDescriptor trackDescriptor = null;

        if (string.IsNullOrEmpty(trackName) || trackName == "random")
        {
            int divisionIndex = UnityEngine.Random.Range(0, Divisions.instance.divisions.Count);
            DivisionDescriptor division = Divisions.instance.divisions[divisionIndex];
            int trackIndex = UnityEngine.Random.Range(0, division.tracks.Count);
            trackDescriptor = division.tracks[trackIndex];
            trackName = trackDescriptor.filename;
        }

        // Break leaves only the inner loop, so if several divisions list the same filename, the
        // last match wins. With no match the result keeps whatever the random branch set, or null.
        foreach (var division in Divisions.instance.divisions) {
			foreach (var track in division.tracks) {
				if (track.filename == trackName) {
					trackDescriptor = track;
					break;
				}
			}
		}
		if (trackDescriptor == null) {
			Debug.LogError ("No track found");
		}
		return trackDescriptor;
	}

	private MutableDictionary LoadEnvironmentInfo(TrackDescriptor trackDesc) {
		return LoadEnvironmentInfo(trackDesc.environment);
	}

	/// <summary>
	/// A debug environment other than "default" overrides the argument. A missing JSON file is
	/// rethrown with the environment name in the message.
	/// </summary>
	private MutableDictionary LoadEnvironmentInfo(string environment) {
		DebugSettings debugSettings = DebugSettings.instance;

		if (!string.IsNullOrEmpty(debugSettings.environment) && debugSettings.environment != "default") {
			environment = debugSettings.environment;
		}

		MutableDictionary environmentData;
		try {
			environmentData = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + environment + ".json", false);
		} catch (System.IO.FileNotFoundException) {
			throw new Exception("Can't find environment \"" + environment + "\"");
		}

		return environmentData;
	}

	/// <summary>
	/// Builds a fresh editable track. The history is cleared and the selection dropped, since both
	/// refer to the old mesh.
	/// </summary>
	public void CreateTrack() {
		if (trackMesh != null) {
			Destroy(trackMesh.gameObject);
		}

		trackMesh = trackLayer.CreateEditableTrack(LoadEnvironmentInfo("mountain"), 700, 0);

		trackLayer.SetCameraViewSize(camera);

		// Picking plane halfway across the drive area's depth. ScreenToWorld depends on it, so it
		// has to be rebuilt for every new mesh.
		plane = new Plane(Vector3.back, new Vector3(0f, 0f, -trackMesh.driveAreaWidth * 0.5f));

		// The camera reset is deferred to the next LateUpdate rather than done here.
		shouldResetCamera = true;

		UpdateBackground();

		EventHistory.instance.Clear();

		selection = null;

		trackSettings = new TrackSettings();
		trackLoaded = true;
	}

	public TrackSettings trackSettings = new TrackSettings();

	/// <summary>
	/// The optional parameter shadows the field of the same name, which is why the field is
	/// assigned through this. further down.
	/// </summary>
	public void LoadTrack (string path, bool shouldResetCamera = false) {
		using (System.IO.FileStream f = System.IO.File.OpenRead (path)) {
			TrackMesh oldTrackMesh = trackMesh;

			trackMesh = trackLayer.LoadEditableTrack(f, LoadEnvironmentInfo("mountain"), 0);

			if (trackMesh != null) {
				// Destroy previous track mesh only after a new one has been created (menus pick up these events every frame)
				if (oldTrackMesh != null) {
					Destroy(oldTrackMesh.gameObject);
				}
			} else { // Track failed to load
				trackMesh = oldTrackMesh;
				Alert.Show("Failed to load Track", Alert.Type.Ok);
				if (trackMesh == null) {
					return;
				}
			}
		}

		// Runs even when loading failed, using the previous mesh. With no earlier track, the
		// method has already returned.
		trackLayer.SetCameraViewSize(camera);

		plane = new Plane(Vector3.back, new Vector3(0f, 0f, -trackMesh.driveAreaWidth * 0.5f));

		trackSettings = new TrackSettings();

		// Laps are copied only when the loaded data is TrkTrackData. Otherwise the default of 1
		// stays.
		TrkTrackData trkTrackData = trackMesh.data as TrkTrackData;
		if (trkTrackData != null) {
			trackSettings.laps = trkTrackData.laps;
		}

		this.shouldResetCamera = shouldResetCamera;

		UpdateBackground();

		trackLoaded = true;

		// Run for its side effect of showing or hiding the height error tooltip. The result is
		// ignored.
		IsTrackWithinBounds();
	}

	/// <summary>
	/// Entry point from gameplay. When a game is running, the player's replay file is closed and
	/// copied to the editor's autosave path before the editor scene loads.
	/// </summary>
	public static void EditTrack() {
		if (SceneLoader.isLoading) {
			return;
		}

		MenuSystem.instance.Stash();

		if (GameSystem.hasInstance) {
			var gameSystem = MonoSingleton<GameSystem>.instance;

			var filepath = gameSystem.playerBike.replayRecorder.filepath;
			gameSystem.playerBike.replayRecorder.CloseAllFiles();
			System.IO.File.Copy(filepath, TrackEditorMenu.autosaveReplayPath, true);

			if (LogicSystem.instance.isLevelFinished) {
				// Finished runs are also kept in three rotating slots, so the index cycles 0, 1,
				// 2, 0.
				int fullReplayIndex = TrackEditorMenu.fullReplayIndex;
				System.IO.File.Copy(filepath, TrackEditorMenu.GetFullReplayPath(gameSystem.currentTrackDescriptor.name, fullReplayIndex), true);
				fullReplayIndex = (fullReplayIndex + 1) % 3;
				TrackEditorMenu.fullReplayIndex = fullReplayIndex;
			}

			// Tells the editor, once loaded, to restore its tool's saved state. Entering without a
			// game clears that.
			ShouldLoadTool = true;
		} else {
			ShouldLoadTool = false;
		}

		SceneLoader.Load(Scenes.trackEditor);
	}

	/// <summary>
	/// Creates a screen-space canvas on the editor camera so that the VectorLine selection outline
	/// is drawn through it.
	/// </summary>
	private void Awake() {
		GameObject canvas = new GameObject("EditorCanvas");
		canvas.layer = LayerMask.NameToLayer("UI");
		Canvas canvasComponent = canvas.AddComponent<Canvas>();
		canvasComponent.renderMode = RenderMode.ScreenSpaceCamera;
		canvasComponent.sortingOrder = 1;
		canvasComponent.worldCamera = camera;

		selectionRenderer = new VectorLine("lineSegmentRenderer", selectionVertices, /* width */ 1f, LineType.Continuous);
		selectionRenderer.SetCanvas(canvasComponent);
		selectionRenderer.SetColor(selectionColor);

		MenuSystem.instance.gameObject.SetActive(true);
	}

	private void Start() {
		MenuSystem.instance.StartWithFirstChildMenu ();

		// With no track yet, the background is still drawn, using empty bounds.
		if (trackMesh == null) {
			UpdateBackground();
		}
	}

	/// <summary>
	/// Leaves play mode. It does nothing when not playing, and otherwise swaps which object groups
	/// are active.
	/// </summary>
	public void Edit() {
		if(!isPlaying) {
			return;
		}

		isPlaying = false;
		foreach (var o in showOnPlay) {
			o.SetActive(false);
		}
		foreach (var o in showOnEdit) {
			o.SetActive(true);
		}
	}

	/// <summary>
	/// Destroys every earlier sprite named "Background" and creates a new one covering the drive
	/// area plus a 300 by 400 margin, set at z 5.
	/// </summary>
	public void UpdateBackground() {

		Bounds bounds = trackMesh != null ? trackMesh.driveAreaBounds : new Bounds();
		
		Sprite[] oldBGs = FindObjectsOfType<Sprite>();
		foreach(Sprite oldBG in oldBGs) {
			if(oldBG.name == "Background") {
				Destroy(oldBG.gameObject);
			}
		}
		
		Sprite Background = Sprite.Create("Background", "Backgrounds/holodeck/holodeck", "Materials/Textured");
		
		Vector2 size  = Background.size = bounds.size + new Vector3(300f, 400f, 0f);
		Vector2 center = bounds.center;
		Background.transform.position = new Vector3(0f,0f,5f) + (Vector3)center;
		Background.ReMesh();
		Background.initialized = true;
		
		// Tiles the texture once per 5 units. For example, a 500 by 100 background gets a scale of
		// 100 by 20.
		Background.SetTextureScale(new Vector2(size.x/5f, size.y/5f));
		Background.GetComponent<Renderer>().material.renderQueue = 2002;
	}

	/// <summary>
	/// Includes the Command keys, so shortcuts work with either modifier.
	/// </summary>
	public static bool isPressingControl {
		get {
			bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
			bool cmd = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
			return ctrl || cmd;
		}
	}

	public static bool isPressingShift {
		get {
			return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		}
	}

	public static bool isPressingAlt {
		get {
			return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
		}
	}

	/// <summary>
	/// LateUpdate runs after the tools' input frame. Nothing runs until a track is loaded, and
	/// nothing runs while any popup is open.
	/// </summary>
	private void LateUpdate() {
		if (!trackLoaded) {
			return;
		}

		if (!MonoSingleton<PopupSystem>.instance.IsEmpty ()) {
			return;
		}

		if (shouldResetCamera) {
			ResetCameraToStart();
			shouldResetCamera = false;
		}

		UpdateCamera();

		UpdateEditorHotkeys();

		// Alt is reserved for drag-panning the camera, so the tool receives no updates while it is
		// held.
		if (currentTool != null && !isPressingAlt) {
			currentTool.Update();
		}

		UpdateSelectionRenderer();
		selectionRenderer.Draw();
		
		// Called again after the tool update, since the camera may have moved during this frame.
		trackLayer.SetCameraViewSize(camera);
	}

	private void UpdateEditorHotkeys() {

		// Do not react to hotkeys while the title input field is selected
		if (menu.titleInput.isSelected) {
			return;
		}

		// Ctrl+Z / Ctrl+Shift+Z
		if (isPressingControl && Input.GetKeyDown(KeyCode.Z)) {
			if (isPressingShift) {
				Redo();
			} else {
				Undo();
			}
		}

		if (Input.GetKeyDown(KeyCode.R)) {
			ResetCameraToStart();
		}

		if (selection != null) {

			// Zero level: without Shift, every selected height becomes 0. With Shift, the heights
			// form a straight ramp between the two end heights.
			if (Input.GetKeyUp(KeyCode.B)) {
				if (currentEvent != null) {
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				currentEvent = new HeightEditEvent("Zero level");
				EventHistory.instance.AddEvent(currentEvent);

				float left = 0f, right = 0f;

				if (isPressingShift) {
					left = trackMesh.GetHeight(selection.leftIndex);
					right = trackMesh.GetHeight(selection.rightIndex);
				}

				for (int i = selection.leftIndex; i <= selection.rightIndex; i++) {
					// For example, indices 2..6 with end heights 10 and 30 give 20 at index 4 (t =
					// 2/4). Max(1, ...) keeps a one-point selection from dividing by zero, giving
					// t = 0.
					float value = Mathf.Lerp(left, right, (i - selection.leftIndex) / (float)Mathf.Max(1, selection.rightIndex - selection.leftIndex));
					currentEvent.Edit(i, value);
				}

				currentEvent.ApplyMeshChanges();
				currentEvent.EndEdit();
				currentEvent = null;

				UpdateBackground();
			}

			// Holding Tab previews the state before the last event: undo on press, redo on
			// release.
			if (Input.GetKeyDown(KeyCode.Tab)) {
				Undo();
			} else if (Input.GetKeyUp(KeyCode.Tab)) {
				Redo();
			}

			// Delete
			if (Input.GetKeyUp(KeyCode.Delete) || Input.GetKeyUp(KeyCode.Backspace)) {
				if (currentEvent != null) {
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}
				
				DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
				EventHistory.instance.AddEvent(deleteEvent);

				deleteEvent.Delete(selection.leftIndex, selection.rightIndex);

				deleteEvent.EndEdit();

				selection = null;

				UpdateBackground();
			}

			// Ctrl+X
			if (Input.GetKeyUp(KeyCode.X) && isPressingControl) {
				if (currentEvent != null) {
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				// Copied before deleting, because the delete removes the heights being copied.
				CopySelectionToClipboard();
				DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
				EventHistory.instance.AddEvent(deleteEvent);
				deleteEvent.Delete(selection.leftIndex, selection.rightIndex);
				deleteEvent.EndEdit();

				selection = null;

				UpdateBackground();
			}


			// Ctrl+C
			if (Input.GetKeyUp(KeyCode.C) && isPressingControl) {
				CopySelectionToClipboard();
			}


			// Ctrl+V
			if (Input.GetKeyUp(KeyCode.V) && isPressingControl && TrackEditorClipboard.instance.hasStored) {
				if (currentEvent != null) {
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				// Delete and insert are wrapped in one combined event, so a single undo reverts
				// the whole paste.
				CombinedEditEvent combinedEvent = new CombinedEditEvent("Pasted clipboard");

				// A one-point selection is not deleted, and the clipboard is inserted at that
				// index.
				if (selection.length > 1) {
					DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
					deleteEvent.Delete(selection.leftIndex, selection.rightIndex);
					deleteEvent.EndEdit();
					combinedEvent.Add(deleteEvent);
				}

				AddHeightsEditEvent addEvent = new AddHeightsEditEvent("Add heights");
				addEvent.Add(selection.leftIndex, TrackEditorClipboard.instance.clipboard);
				addEvent.EndEdit();
				combinedEvent.Add(addEvent);

				EventHistory.instance.AddEvent(combinedEvent);

				// Selects the pasted range. For example, leftIndex 10 with 4 stored heights
				// selects 10..13.
				selection.startIndex = selection.leftIndex;
				selection.endIndex = selection.startIndex + TrackEditorClipboard.instance.clipboard.Length - 1;

				UpdateBackground();
			}
		}
	}

	/// <summary>
	/// Stores heights relative to the point just left of the selection, e.g. heights 10, 12, 15
	/// after 8 become 2, 4, 7. At leftIndex 0 the first selected height serves as the reference.
	/// </summary>
	void CopySelectionToClipboard() {
		TrackEditorClipboard.instance.clipboard = new int[selection.length];
		int before = trackMesh.hmap.heightData[Mathf.Max(0, selection.leftIndex - 1)];
		for (int i = 0; i < selection.length; i++) {
			TrackEditorClipboard.instance.clipboard[i] = trackMesh.hmap.heightData[selection.leftIndex + i] - before;
		}
	}

	/// <summary>
	/// Places the camera at the start-lap x, at the interpolated track height there, plus
	/// cameraOffset.
	/// </summary>
	private void ResetCameraToStart() {
		Vector3 worldPositionOfCameraStart = new Vector3();
		worldPositionOfCameraStart.x = trackMesh.startLapPosition;
		worldPositionOfCameraStart.y = trackMesh.GetInterpolatedHeightAt(worldPositionOfCameraStart.x);
		worldPositionOfCameraStart.z = 0;
		camera.transform.position = worldPositionOfCameraStart + cameraOffset;
	}

	private void UpdateCamera() {
		float drag = 0.15f;

		Vector2 scrollDelta = Input.mouseScrollDelta;

		const float epsilon = 0.01f;
		// The small threshold ignores near-zero scroll noise. Horizontal scrolling always uses the
		// large factor.
		if (Mathf.Abs(scrollDelta.x) + Mathf.Abs(scrollDelta.y) > epsilon) {
			zoomSpeed += -scrollDelta.x * largeZoomSpeedModifier;
			zoomSpeed += -scrollDelta.y * (isPressingShift ? largeZoomSpeedModifier : zoomSpeedModifier);
		}

		cameraZoom += zoomSpeed;
		zoomSpeed *= 1f - drag;

		// Panning with the mouse on the edge of the screen
		Vector3 mousePosition = Input.mousePosition;
		Vector3 cameraPosition = camera.transform.position;

		// Edge panning applies only while the mouse is inside the window. Within 5% of an edge, it
		// moves 3 × field of view units per second, for example 180 at a field of view of 60.
		var screenBounds = new Bounds(new Vector3(Screen.width, Screen.height) * 0.5f, new Vector3(Screen.width, Screen.height));
		if (screenBounds.Contains(mousePosition)) {

			if (mousePosition.x < 0.05f * Screen.width) {
				cameraPosition.x -= 3f * Time.deltaTime * camera.fieldOfView;
			} else if (mousePosition.x > Screen.width * 0.95f) {
				cameraPosition.x += 3f * Time.deltaTime * camera.fieldOfView;
			}

			if (mousePosition.y < 0.05f * Screen.height) {
				cameraPosition.y -= 3f * Time.deltaTime * camera.fieldOfView;
			} else if (mousePosition.y > Screen.height * 0.95f) {
				cameraPosition.y += 3f * Time.deltaTime * camera.fieldOfView;
			}

			camera.transform.position = cameraPosition;
		}
		
		ClampScreenToTrack();
		trackLayer.SetCameraViewSize(camera);
	}

	/// <summary>
	/// Keeps the view near the track. Vertically it stays within 50 units of the drive bounds,
	/// shifted by cameraOffset.y. Horizontally it runs from the start lap minus 100 plus half the
	/// view width up to the finish line.
	/// </summary>
	private void ClampScreenToTrack() {
		Vector3 position = camera.transform.position;
		
		Bounds bounds = trackMesh.driveAreaBounds;

		float min = bounds.center.y - bounds.size.y / 2f;
		float max = bounds.center.y + bounds.size.y / 2f;
		position.y = Mathf.Clamp(position.y, min - 50f + cameraOffset.y, max + 50f  + cameraOffset.y);
		position.x = Mathf.Clamp(position.x, trackMesh.startLapPosition - 100f + camera.orthographicSize * camera.aspect, trackMesh.finishLinePosition);

		camera.transform.position = position;
	}

	/// <summary>
	/// Drags pan the camera only when they start with the middle mouse button or Alt held. Other
	/// drags are left to the tools.
	/// </summary>
	private void OnDragStart(DragInfo info) {
		if (Input.GetMouseButton(2) || isPressingAlt) { // middle
			isDraging = true;
			dragDiff = Vector3.zero;
			isFlicking = false;
		}
	}

	private void OnDrag(DragInfo info) {
		if (!isDraging) {
			return;
		}

		// Applies the offset measured on the previous drag event, then clears it unless flicking.
		if (dragDiff.sqrMagnitude > 0f) {
			Vector3 currentPosition = camera.transform.position;
			currentPosition -= dragDiff;
			camera.transform.position = currentPosition;

			dragDiff = isFlicking ? dragDiff * (1f - dragDrag) : Vector3.zero;
		}

		// Both ends of the drag step are projected onto the track plane, so the pan follows the
		// cursor in world units at any zoom. If either ray misses, dragDiff is not updated.
		Vector3? lastTouchWorldPosition = ScreenToWorld(info.pos - info.delta);
		Vector3? currentTouchWorldPosition = ScreenToWorld(info.pos);

		if (lastTouchWorldPosition != null && currentTouchWorldPosition != null) {
			Vector3? diff = currentTouchWorldPosition - lastTouchWorldPosition;
			Vector3 diffValue = diff.Value;
			dragDiff = lastDiff = new Vector3(diffValue.x, diffValue.y, dragDiff.z);
		}
	}

	private Vector3 lastDiff;
	private bool isDraging;
	private bool isFlicking;

	private void OnDragEnd(DragInfo info) {
		if (!isDraging) {
			return;
		}

		isDraging = false;
		// A release counts as a flick if the gesture reports one or the last step was longer than
		// 4 world units (squared length over 16).
		isFlicking = info.isFlick || ((Vector2)lastDiff).sqrMagnitude > 16f;

		if (isFlicking) {
			dragDiff = lastDiff;
		}
	}

	/// <summary>
	/// Returns null when the ray misses the plane, for example when it runs parallel to it.
	/// </summary>
	public Vector3? ScreenToWorld (Vector2 positionOnScreen) {
		float distance;
		Ray ray = camera.ScreenPointToRay(positionOnScreen);
		if (plane.Raycast(ray, out distance)) {
			return ray.GetPoint(distance);
		}
		return null;
	}

	Plane plane;

	/// <summary>
	/// Gesture handlers are subscribed only while the component is enabled, and OnDisable removes
	/// the same three.
	/// </summary>
	private void OnEnable() {
		Gesture.onDraggingE += OnDrag;
		Gesture.onDraggingStartE += OnDragStart;
		Gesture.onDraggingEndE += OnDragEnd;
	}

	private void OnDisable() {
		Gesture.onDraggingE -= OnDrag;
		Gesture.onDraggingStartE -= OnDragStart;
		Gesture.onDraggingEndE -= OnDragEnd;
	}

	/// <summary>
	/// Adds a pair of points for each selected index, one at the front edge (z 0) and one at the
	/// back edge of the drive area. An unset selection draws nothing.
	/// </summary>
	private void UpdateSelectionRenderer() {
		selectionVertices.Clear();
		if (selection == null) {
			return;
		}

		if (selection.leftIndex < 0 || selection.rightIndex < 0) {
			return;
		}

		for (int i = selection.leftIndex; i <= selection.rightIndex; i ++) {
			float x = trackMesh.GetWorldX(i);
			float y = trackMesh.GetHeight(i);
			selectionVertices.Add(new Vector3(x, y, 0f));
			selectionVertices.Add(new Vector3(x, y, -trackMesh.driveAreaWidth));
		}
	}

	/// <summary>
	/// Heights are converted to world units with stepScale.y. Above 35 the track is too high and
	/// below -200 it is too low. The tooltip is hidden only if this method showed an error.
	/// </summary>
	public bool IsTrackWithinBounds()
	{
		if (trackMesh == null)
		{
			return true;
		}

		int minData = int.MaxValue;
		int maxData = int.MinValue;
		for (int t = 0; t < trackMesh.data.heights.Length; t++)
		{
			int height = trackMesh.data.heights[t];
			if (height < minData)
			{
				minData = height;
			}
			if (height > maxData)
			{
				maxData = height;
			}
		}

		float minHeight = minData * trackMesh.hmap.stepScale.y;
		float maxHeight = maxData * trackMesh.hmap.stepScale.y;

		if (maxHeight > 35f)
		{
			menu.tooltip.Show("[FF0000]Error: Track is too high[-]", 5f);
			isShowingTrackError = true;
			return false;
		}
		else if (minHeight < -200f)
		{
			menu.tooltip.Show("[FF0000]Error: Track is too low[-]", 5f);
			isShowingTrackError = true;
			return false;
		}
		else
		{
			if (isShowingTrackError)
			{
				menu.tooltip.Hide();
				isShowingTrackError = false;
			}
			return true;
		}
	}
}
