/*
 * Drives the track editor's side menu. On start it reopens the last saved track, or creates a new
 * one, and then restores the camera, the replays and the height prefabs. It routes menu clicks and
 * keys to the TrackEditor's tools and to the save, load and play actions. Save checks bounds and
 * the name, then writes a track file whose path is kept in PlayerPrefs, so the next Start reopens
 * it. Replay bikes come from up to maxAmountOfFullReplays numbered files per track plus one
 * autosave replay, and each frame they are scrubbed by following the camera. Height prefabs live
 * in a binary file and are paged through a fixed set of TrackPrefabButton slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TrackEditorMenu : Menu {
    public UILabel title;
    public UIInput titleInput;
    public UISprite bikeLock;

    private TrackEditor trackEditor;
    private UIPanel panel;

    public UILabel toggleMenuButtonLabel;
    public GameObject menuObject;
    public TrackEditorTooltip tooltip;

    public UIButton prefabNextPageButton;
    public UIButton prefabPreviousPageButton;
    public GameObject prefabNode;

    /// <summary>
    /// Saved height pieces in the order they were added; the buttons show them one page at a time,
    /// starting at prefabButtonOffset.
    /// </summary>
    private List<TrackPrefab> prefabs = new List<TrackPrefab>();
    /// <summary>
    /// A saved piece of track: heights relative to the point just left of the selection it was
    /// taken from.
    /// </summary>
    private struct TrackPrefab {
        public int[] heights;
    }
    /// <summary>
    /// Whether the slide-out menu is open; it starts open and OnClickToggleMenu flips it.
    /// </summary>
    private bool isShowingMenu = true;
    /// <summary>
    /// Probability that ShowRandomHint actually shows a hint. It starts at 1 and shrinks by 2% with
    /// each hint shown, so after 10 hints it is about 0.82.
    /// </summary>
    private float tooltipChance = 1;

    /// <summary>
    /// Sets the tool that Start restores with a saved track before any tool change has been
    /// recorded.
    /// </summary>
    static TrackEditorMenu() {
        lastTool = TrackEditor.Tool.Selection;
    }

    /// <summary>
    /// Tool in effect at the last OnChangedTool; being static, it outlives scene reloads within the
    /// same run.
    /// </summary>
    public static TrackEditor.Tool lastTool { get; private set; }

    /// <summary>
    /// Editor root folder under Paths.HomePath; every read creates it if it is absent, so callers
    /// can write into it directly.
    /// </summary>
    public static string editorDir {
        get {
            string dir = Paths.Combine(new[] { Paths.HomePath, "TrackEditor" });
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Folder for .trk files and replay files, also created on every read.
    /// </summary>
    public static string trackDir {
        get {
            string dir = Paths.Combine(new[] { editorDir, "Tracks" });
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Binary prefab store read by LoadPrefabs and written by SavePrefabs; unlike the folder
    /// properties it creates nothing.
    /// </summary>
    public static string prefabPath {
        get {
            return Paths.Combine(new[] { editorDir, "prefabs.bin" });
        }
    }

    /// <summary>
    /// Full path of the last saved or loaded track. It is null when never set, which Start treats
    /// as nothing to reopen, and every set flushes PlayerPrefs at once.
    /// </summary>
    public static string savePath {
        get {
            return PlayerPrefs.GetString("trackeditor_autosave", null);
        }
        set {
            PlayerPrefs.SetString("trackeditor_autosave", value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// A single replay outside the numbered per-track files; LoadReplay shows it after the numbered
    /// ones and ClearReplays(true) deletes it.
    /// </summary>
    public static string autosaveReplayPath {
        get {
            return Path.Combine(trackDir, "autosave.replay");
        }
    }

    /// <summary>
    /// Number of numbered replay slots per track (indices 0 to 2) that load, play and clear go
    /// through.
    /// </summary>
    public const int maxAmountOfFullReplays = 3;

    /// <summary>
    /// Persisted in PlayerPrefs with a default of 0; every set flushes PlayerPrefs.
    /// </summary>
    public static int fullReplayIndex {
        get {
            return PlayerPrefs.GetInt("trackeditor_fullReplayIndex", 0);
        }
        set {
            PlayerPrefs.SetInt("trackeditor_fullReplayIndex", value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// E.g. trackName "Hill" and index 2 give Hill-2.replay inside trackDir.
    /// </summary>
    public static string GetFullReplayPath(string trackName, int index) {
        return Path.Combine(trackDir, trackName + "-" + index + ".replay");
    }

    public ReplayBike replayBikePrefab;
    /// <summary>
    /// Bike for the autosave replay; it is also added to replayBikes, after the numbered ones.
    /// </summary>
    private ReplayBike replayBike;

    /// <summary>
    /// All replay bikes on screen, numbered replays first and the autosave bike last; ClearReplays
    /// destroys them.
    /// </summary>
    private readonly List<ReplayBike> replayBikes = new List<ReplayBike>();
    /// <summary>
    /// Bike with the median finish time; Update scrubs every bike by how far the camera is from
    /// this one.
    /// </summary>
    private ReplayBike middleBike;

    /// <summary>
    /// Keeps the input field and the label in step; title.text is what names saved tracks and
    /// replay files.
    /// </summary>
    private void SetTitle(string text) {
        titleInput.value = text;
        title.text = text;
    }

    /// <summary>
    /// Stores zoom and camera x/y for LoadCamera; called before Play and Exit.
    /// </summary>
    private void SaveCamera() {
        PlayerPrefs.SetFloat("trackeditor_zoom", trackEditor.cameraZoom);
        PlayerPrefs.SetFloat("trackeditor_cam_x", trackEditor.camera.transform.position.x);
        PlayerPrefs.SetFloat("trackeditor_cam_y", trackEditor.camera.transform.position.y);

        PlayerPrefs.Save();
    }

    /// <summary>
    /// GetFloat returns 0 for missing keys, so on a first run zoom and position are 0. The camera's
    /// current z is kept.
    /// </summary>
    private void LoadCamera() {
        float zoom = PlayerPrefs.GetFloat("trackeditor_zoom");
        float posX = PlayerPrefs.GetFloat("trackeditor_cam_x");
        float posY = PlayerPrefs.GetFloat("trackeditor_cam_y");

        trackEditor.cameraZoom = zoom;
        trackEditor.camera.transform.position = new Vector3(posX, posY, trackEditor.camera.transform.position.z);
    }

    private void SaveTool() {
        trackEditor.currentTool.Save();
    }

    /// <summary>
    /// True when the current title matches a file already on disk, after a load or save; Save then
    /// overwrites without asking.
    /// </summary>
    private bool isLevelLoadedFromDisk;

    /// <summary>
    /// Finds the editor before base.Start runs, then reopens the saved track if its file still
    /// exists or else starts a new one. Camera, replays and prefabs load after the track so the
    /// replay bikes can be placed on its mesh.
    /// </summary>
    protected override void Start() {
        trackEditor = FindObjectOfType<TrackEditor>();
        panel = GetComponent<UIPanel>();

        base.Start();

        if (savePath != null && File.Exists(savePath)) {
            trackEditor.LoadTrack(savePath, false);

            // The title comes from the file name, e.g. .../Tracks/Hill.trk gives Hill, which also
            // picks that track's replay files.
            string name = Path.GetFileNameWithoutExtension(savePath);
            title.text = name;
            SetTitle(name);
            isLevelLoadedFromDisk = true;

            // Restores the previous tool before asking it to reload its own saved state.
            trackEditor.ChangeTool(lastTool);
            trackEditor.TryLoadCurrentTool();
        } else {
            trackEditor.CreateTrack();
            SetTitle("new track");
            trackEditor.ChangeTool(TrackEditor.Tool.Selection);
        }

        tooltip.Show("Hint: You can pan the camera by holding down the middle mouse button", 5.0f);

        LoadCamera();
        LoadReplay();
        LoadPrefabs();
    }

    /// <summary>
    /// Reads a count, then for each prefab a height count followed by that many Int32 values, the
    /// layout SavePrefabs writes. The list is cleared only once the file is known to exist. On a
    /// read error the prefabs read so far stay and the error is logged; the buttons are refreshed
    /// either way.
    /// </summary>
    private void LoadPrefabs() {
        if (!File.Exists(prefabPath))
            return;
        prefabs.Clear();
        try {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(prefabPath))) {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++) {
                    int heightCount = reader.ReadInt32();
                    TrackPrefab prefab;
                    prefab.heights = new int[heightCount];
                    for (int j = 0; j < heightCount; j++) {
                        prefab.heights[j] = reader.ReadInt32();
                    }
                    prefabs.Add(prefab);
                }
            }
        } catch (Exception e) {
            Debug.LogException(e);
        }
        UpdatePrefabButtons();
    }

    /// <summary>
    /// Writes the whole list as 32-bit ints: the prefab count, then each prefab's length and its
    /// heights; called after every add and delete.
    /// </summary>
    private void SavePrefabs() {
        using (BinaryWriterNoAlloc writer = new BinaryWriterNoAlloc(File.OpenWrite(prefabPath))) {
            writer.Write(prefabs.Count);
            for (int i = 0; i < prefabs.Count; i++) {
                writer.Write(prefabs[i].heights.Length);
                for (int j = 0; j < prefabs[i].heights.Length; j++) {
                    writer.Write(prefabs[i].heights[j]);
                }
            }
        }
    }

    /// <summary>
    /// One label per replay bike, copied from timeLabelTemplate and destroyed in ClearReplays.
    /// </summary>
    private readonly List<UILabel> timeLabels = new List<UILabel>();

    public UILabel timeLabelTemplate;

    public UIAtlas atlas;

    public Transform topRight;

    /// <summary>
    /// Clears old bikes, then builds one bike per readable numbered replay for the current title
    /// and one for the autosave replay. Missing files and replays that fail to load are skipped, so
    /// the numbering follows the bikes actually loaded.
    /// </summary>
    private void LoadReplay() {
        ClearReplays();

        for (int i = 0; i < maxAmountOfFullReplays; i++) {
            string path = GetFullReplayPath(title.text, i);
            if (!File.Exists(path))
                continue;

            var replay = new Replay();
            if (!replay.LoadFromFile(path))
                continue;

            var bikeSkin = new BikeSkin(replay.skin);
            var b = ReplayBike.LoadReplay(replay, replayBikePrefab, bikeSkin);
            // Places the bike at the track's start extent and at minus half the drive-area width
            // in z, with dust off, then updates and loads it at replay time 10 so it shows a pose
            // before Update scrubs it.
            b.Setup(trackEditor.trackMesh, trackEditor.trackLayer.environmentInfo, 0);
            b.transform.position = new Vector3(trackEditor.trackMesh.GetWorldX(trackEditor.trackMesh.startExtentOffset), 0, -trackEditor.trackMesh.driveAreaWidth * 0.5f);
            b.dust.gameObject.SetActive(false);

            b.SetPlayerStartNumber(0);
            b.RestartFromBeginning();
            b.UpdateReplay(10);
            b.LoadFrame(10);
            b.UpdateGraphics();

            replayBikes.Add(b);

            // The label number is the bike's 1-based position in replayBikes.
            AddTimeLabel(replayBikes.Count, replay);
        }

        if (File.Exists(autosaveReplayPath)) {
            var replay = new Replay();
            if (replay.LoadFromFile(autosaveReplayPath)) {
                var bikeSkin = new BikeSkin(replay.skin);
                // The autosave bike's plate shows the number it is about to get in the list, e.g.
                // 3 after two numbered replays.
                bikeSkin.numberPlateText = (replayBikes.Count + 1).ToString();
                replayBike = ReplayBike.LoadReplay(replay, replayBikePrefab, bikeSkin);

                replayBike.Setup(trackEditor.trackMesh, trackEditor.trackLayer.environmentInfo, 0);
                replayBike.transform.position = new Vector3(trackEditor.trackMesh.GetWorldX(trackEditor.trackMesh.startExtentOffset), 0, -trackEditor.trackMesh.driveAreaWidth * 0.5f);
                replayBike.dust.gameObject.SetActive(false);

                replayBike.SetPlayerStartNumber(0);
                replayBike.RestartFromBeginning();
                replayBike.UpdateReplay(10);
                replayBike.LoadFrame(10);
                replayBike.UpdateGraphics();

                replayBikes.Add(replayBike);

                AddTimeLabel(replayBikes.Count, replay);
            }
        }

        // Spreads bikes across z. Several bikes run evenly from -8 to -25, e.g. three get -8,
        // -16.5 and -25; a single bike sits midway between -10 and -22, at -16.
        float startZ = replayBikes.Count > 1 ? -8 : -10;
        float endZ = replayBikes.Count > 1 ? -25 : -22;

        for (int i = 0; i < replayBikes.Count; i++) {
            ReplayBike bike = replayBikes[i];
            Vector3 localPosition = bike.transform.localPosition;
            if (replayBikes.Count > 1) {
                bike.transform.localPosition = new Vector3(localPosition.x, localPosition.y, startZ + ((float) i / (replayBikes.Count - 1) * (endZ - startZ)));
            } else {
                bike.transform.localPosition = new Vector3(localPosition.x, localPosition.y, startZ + (endZ - startZ) / 2.0f);
            }
        }

        if (replayBikes.Count > 0) {
            // The median is taken over opponentFinishTime; this bike sets the scrub speed in
            // Update.
            middleBike = replayBikes.Median(b => b.replay.opponentFinishTime);
        }

        // Hides the template itself; its copies are what list the times.
        timeLabelTemplate.gameObject.SetActive(false);
    }

    /// <summary>
    /// Copies the template under topRight and stacks the labels downward by one label height each:
    /// number 1 sits at the template's position and number 3 sits two heights below it. The text
    /// reads e.g. "#2 " followed by the formatted finish time.
    /// </summary>
    private void AddTimeLabel(int number, Replay replay) {
        var label = Instantiate(timeLabelTemplate);
        topRight.AddChild(label.transform);
        label.text = "#" + number + " " + RaceTimeUtil.FormatTime(replay.opponentFinishTime);

        Vector3 offset = timeLabelTemplate.transform.localPosition;
        offset.y -= (label.height * (number - 1));
        label.transform.localPosition = offset;

        timeLabels.Add(label);
    }

    /// <summary>
    /// Returns early when a random value exceeds tooltipChance. Only a hint that is actually shown
    /// lowers the chance, and an empty array shows and lowers nothing.
    /// </summary>
    private void ShowRandomHint(string[] hints) {
        if (UnityEngine.Random.value > tooltipChance)
            return;
        if (hints.Length > 0) {
            tooltip.Show("Hint: " + hints[UnityEngine.Random.Range(0, hints.Length)], 5);
            tooltipChance *= 0.98f;
        }
    }
    /// <summary>
    /// Over 0.2 s, slides the menu to x -319 when hiding and back to zero when showing; the label's
    /// arrow points the way the next click will move it.
    /// </summary>
    public void OnClickToggleMenu() {
        isShowingMenu = !isShowingMenu;
        toggleMenuButtonLabel.text = isShowingMenu ? "<" : ">";
        TweenPosition.Begin(menuObject, 0.2f, isShowingMenu ? Vector3.zero : new Vector3(-319, 0));
        if (!isShowingMenu) {
            ShowRandomHint(new[] {
                "Press [SPACE] to show/hide the menu"
            });
        }
    }

    private void OnClickSettings() {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<TrackEditorTrackOptionsPopup>("TrackEditorTrackOptionsPopup");
        popup.Init(trackEditor);
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    /// <summary>
    /// Hints appear only when ChangeTool reports success; the same holds for the other tool
    /// buttons.
    /// </summary>
    public void OnClickSelection() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Selection)) {
            ShowRandomHint(new[] {
                "{Selection Tool} Right click to clear selection",
                "{Selection Tool} Hold [SHIFT] while click dragging to resize current selection",
                "You can undo your changes by pressing [CONTROL]+[Z] and redo them by pressing [CONTROL]+[SHIFT]+[Z]"
            });
        }
    }

    public void OnClickPaint() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Paint)) {
            ShowRandomHint(new[] {
                "{Paint Tool} Hold down Left mouse button to paint the track heights"
            });
        }
    }

    public void OnClickSmooth() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Smooth)) {
            ShowRandomHint(new[] {
                "{Smooth Tool} Hold down Left mouse button to smooth out the track inside the area"
            });
        }
    }

    public void OnClickMove() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Move)) {
            ShowRandomHint(new[] {
                "{Move Tool} Drag the arrows to adjust height/placement"
            });
        }
    }

    public void OnClickWhoops() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Whoops)) {
            ShowRandomHint(new[] {
                "{Whoops Tool} Drag the green control point to adjust the whoops"
            });
        }
    }

    public void OnClickCurve() {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Spline)) {
            ShowRandomHint(new[] {
                "{Curve Tool} Drag the green control points to adjust the curve",
                "{Curve Tool} Press [RETURN] to apply current curve",
                "{Curve Tool} By holding [CONTROL] you can adjust the heights of the curve"
            });
        }
    }

    /// <summary>
    /// Lets every ToolButton in the scene refresh and records the tool for the next Start. The
    /// prefab strip slides into view, with its buttons refreshed first, only for the Selection
    /// tool; any other tool pushes it 150 units down.
    /// </summary>
    public void OnChangedTool() {
        ToolButton[] objects = FindObjectsOfType<ToolButton>();
        foreach (ToolButton obj in objects) {
            obj.OnToolChanged(trackEditor);
        }
        lastTool = trackEditor.tool;

        if (trackEditor.tool == TrackEditor.Tool.Selection) {
            UpdatePrefabButtons();
            TweenPosition.Begin(prefabNode, prefabAnimationDuration, Vector3.zero);
        } else {
            TweenPosition.Begin(prefabNode, prefabAnimationDuration, new Vector3(0, -150));
        }
    }

    public void OnClickClearReplays() {
        ClearReplays(true);
    }

    /// <summary>
    /// Play runs as Save's completion action, so it starts only after the track is written. It
    /// stores the camera and tool state, passes each existing numbered replay as an opponent named
    /// by its 1-based slot, and starts the level from the saved file.
    /// </summary>
    public void OnClickPlay() {
        Save(delegate {
            SaveCamera();
            SaveTool();

            var opponents = new List<OpponentDetails>();
            for (int i = 0; i < maxAmountOfFullReplays; i++) {
                string path = GetFullReplayPath(title.text, i);
                if (File.Exists(path)) {
                    // Each replay is copied into memory inside the using block, so the file is
                    // closed before the level starts.
                    using (var fileStream = File.OpenRead(path)) {
                        var memoryStream = new MemoryStream();
                        fileStream.CopyTo(memoryStream);
                        var details = new OpponentDetails(new Profile {
                            name = (i + 1).ToString()
                        }, memoryStream);
                        opponents.Add(details);
                    }
                }
            }
            // The track is read back from savePath, which doSave set just before running this
            // action.
            GameSystem.StartLevel(GameSystem.GameMode.Editor, new TrackDescriptor(File.OpenRead(savePath), title.text, trackEditor.trackSettings.environment, trackEditor.trackSettings.laps) { boardId = new BoardId(null) }, new GameSystemSettings(), opponents.ToArray());
        });
    }

    /// <summary>
    /// With unsaved history it asks first: Cancel aborts, Yes saves and then starts the new track,
    /// and any other answer discards the changes.
    /// </summary>
    public void OnClickNew() {
        EventHistory hist = MonoSingleton<EventHistory>.instance;
        if (!hist.isSaved && hist.hasHistory) {
            Alert.Show("New track", "Do you want to save your changes?", Alert.Type.YesNoCancel, delegate(MessagePopup popup, string action) {
                if (action == "Cancel") {
                    return;
                }
                if (action == "Yes") {
                    Save(New);
                    return;
                }
                New();
            });
        } else {
            New();
        }
    }

    /// <summary>
    /// Destroys the bikes and labels; when asked, it also deletes the autosave replay and the
    /// numbered replays named after the current title.
    /// </summary>
    private void ClearReplays(bool deleteReplays = false) {
        foreach (var bike in replayBikes) {
            Destroy(bike.gameObject);
        }
        replayBikes.Clear();
        middleBike = null;

        foreach (var l in timeLabels) {
            Destroy(l.gameObject);
        }
        timeLabels.Clear();

        if (deleteReplays) {
            Paths.DeleteSafely(autosaveReplayPath);
            for (int i = 0; i < maxAmountOfFullReplays; i++) {
                Paths.DeleteSafely(GetFullReplayPath(title.text, i));
            }
        }
    }

    /// <summary>
    /// Numbered replays for the old title are deleted before the title is reset, because their file
    /// names depend on it; the autosave replay stays on disk.
    /// </summary>
    private void New() {
        ClearReplays();
        for (int i = 0; i < maxAmountOfFullReplays; i++) {
            Paths.DeleteSafely(GetFullReplayPath(title.text, i));
        }
        trackEditor.CreateTrack();
        SetTitle("new track");
        isLevelLoadedFromDisk = false;
        trackEditor.selection = null;
        OnClickSelection();
        tooltip.Show("New track created!", 5);
    }

    public void OnClickSave() {
        Save(null);
    }

    private void FocusTitleInput() {
        titleInput.isSelected = true;
    }

	/// <summary>
	/// Checks that the track is within bounds, refuses the default name (ignoring case) and focuses
	/// the title field after that alert, then asks before overwriting an existing file unless the
	/// track came from disk. onSaved runs only after the file is written, so a failed check or a
	/// declined overwrite never reaches it.
	/// </summary>
	private void Save(Action onSaved = null) {
        // Writes the track as TrkFormat_v2 with the editor's heights, no features and the lap
        // count. It then records the path for the next Start, marks the history saved and runs
        // onSaved.
        Action<string> doSave = delegate(string filePath) {
            var format = new TrkFormat_v2();
            var td = new TrkTrackData();
            td.heights = trackEditor.trackMesh.data.heights;
            td.features = new int[0];
            td.laps = trackEditor.trackSettings.laps;

            savePath = filePath;
            // The old file is deleted before the OpenOrCreate open, so a shorter save leaves no
            // trailing bytes from the previous one.
            Paths.DeleteSafely(savePath);

            using (Stream stream = format.Save(td, File.Open(savePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))) {
            }

            isLevelLoadedFromDisk = true;

            EventHistory hist = MonoSingleton<EventHistory>.instance;
            hist.isSaved = true;

            tooltip.Show("track '" + title.text + "' saved! ", 5);
            
            if (onSaved != null)
                onSaved();
        };

        if (!trackEditor.IsTrackWithinBounds()) {
            Alert.Show("Error: Track is too high or too low", Alert.Type.Ok);
            return;
        }

        if (string.Equals(title.text, "new track", StringComparison.InvariantCultureIgnoreCase)) {
            Alert.Show("Please give the track a name", Alert.Type.Ok, delegate(MessagePopup popup, string action) {
                var animation = popup.GetComponent<MenuAnimation>();
                // Waits for the popup's close animation plus prefabAnimationDuration before
                // selecting the title input.
                Invoke("FocusTitleInput", prefabAnimationDuration + animation.popOutAnimation.length);
            });
            return;
        }

        string file = Paths.Combine(new[] { trackDir, title.text + ".trk" });
        // Only a new name that collides with an existing file raises the overwrite question;
        // answering No leaves the track unsaved.
        if (!isLevelLoadedFromDisk && File.Exists(file)) {
            Alert.Show("Save track", "Track with that name already exists, are you sure that you want to replace it?", Alert.Type.YesNo, delegate(MessagePopup popup, string action) {
                if (action == "Yes") {
                    doSave(file);
                }
            });
        } else {
            doSave(file);
        }
	}

    /// <summary>
    /// Same unsaved-changes prompt as OnClickNew, leading to Load instead of New.
    /// </summary>
    public void OnClickLoad() {
        EventHistory hist = MonoSingleton<EventHistory>.instance;
        if (!hist.isSaved && hist.hasHistory) {
            Alert.Show("Load track", "Do you want to save your changes?", Alert.Type.YesNoCancel, delegate(MessagePopup popup, string action) {
                if (action == "Cancel") {
                    return;
                }
                if (action == "Yes") {
                    Save(Load);
                    return;
                }
                Load();
            });
        } else {
            Load();
        }
    }

    /// <summary>
    /// Opens the file picker on the track folder. For a chosen track it records the path, loads it,
    /// takes its name as the title, reloads that track's replays and returns to the Selection tool;
    /// a null track does nothing.
    /// </summary>
    private void Load() {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<TrackEditorFileSelect>("TrackEditorFileSelectPopup");
        popup.Init(trackDir, delegate(TrackEditorFileSelect.Track track) {
            if (track == null)
                return;
            savePath = track.path;
            trackEditor.LoadTrack(track.path, true);
            SetTitle(track.name);
            isLevelLoadedFromDisk = true;
            LoadReplay();
            trackEditor.selection = null;
            OnClickSelection();
            tooltip.Show("track '" + track.name + "' loaded!", 5);
        }, delegate {
            /* Cancel button was pressed */
        });
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    /// <summary>
    /// Exit saves the camera view but not the track; Back returns to the menu scene without saving
    /// either.
    /// </summary>
    public void OnClickExit() {
        SaveCamera();
        DoBack();
	}

    protected override void OnClickBack() {
        DoBack();
    }

    /// <summary>
    /// Once the menu scene has loaded, pops the stashed menu state from the menu system.
    /// </summary>
    protected override void DoBack() {
        SceneLoader.Load(Scenes.menuScene, delegate {
            MonoSingleton<MenuSystem>.instance.StashPop();
        }, null);
    }

    /// <summary>
    /// Seconds for the prefab strip to slide; this value is also part of the delay before the title
    /// field is focused.
    /// </summary>
    private const float prefabAnimationDuration = 0.1f;

    /// <summary>
    /// Needs a selection of at least 3 points.
    /// </summary>
    private void OnClickTrackPrefabAdd() {
        if (trackEditor.selection == null)
            return;
        if (trackEditor.selection.length < 3)
            return;
        TrackPrefab prefab;
        prefab.heights = new int[trackEditor.selection.length];
        // Heights are stored relative to the point just left of the selection, so a piece applied
        // elsewhere keeps its shape but follows the local ground. E.g. left neighbour 40 and
        // selected heights 42, 45, 41 give 2, 5, 1. At leftIndex 0 the first selected height
        // serves as the reference.
        int firstHeight = trackEditor.trackMesh.hmap.heightData[Mathf.Max(0, trackEditor.selection.leftIndex - 1)];
        for (int i = 0; i < trackEditor.selection.length; i++) {
            prefab.heights[i] = trackEditor.trackMesh.hmap.heightData[trackEditor.selection.leftIndex + i] - firstHeight;
        }

        prefabs.Add(prefab);
        SavePrefabs();

        // Pages forward until the new prefab, now the last, is on the visible page; e.g. with 4
        // buttons and 9 prefabs the offset goes from 0 to 4 to 8.
        while (prefabButtonOffset + prefabButtons.Length < prefabs.Count) {
            prefabButtonOffset += prefabButtons.Length;
        }

        UpdatePrefabButtons();
    }

    /// <summary>
    /// Moves back a page only when the offset stays at or above zero.
    /// </summary>
    private void OnClickTrackPrefabPreviousPage() {
        if (prefabButtonOffset - prefabButtons.Length >= 0) {
            prefabButtonOffset -= prefabButtons.Length;
            UpdatePrefabButtons();
        }
    }

    private void OnClickTrackPrefabNextPage() {
        if (prefabButtonOffset + prefabButtons.Length < prefabs.Count) {
            prefabButtonOffset += prefabButtons.Length;
            UpdatePrefabButtons();
        }
    }

    /// <summary>
    /// Fills each slot with the prefab at offset plus slot index, or disables the slot past the end
    /// of the list. Each paging button is enabled only when another page exists in its direction.
    /// </summary>
    private void UpdatePrefabButtons() {
        for (int i = 0; i < prefabButtons.Length; i++) {
            int index = prefabButtonOffset + i;
            if (index < prefabs.Count) {
                prefabButtons[i].Setup(prefabs[index].heights);
            } else {
                prefabButtons[i].Disable();
            }
        }

        prefabNextPageButton.isEnabled = prefabButtonOffset + prefabButtons.Length < prefabs.Count;
        prefabPreviousPageButton.isEnabled = prefabButtonOffset - prefabButtons.Length >= 0;
    }

    /// <summary>
    /// Index of the prefab in the first button; it moves in whole pages of prefabButtons.Length.
    /// </summary>
    private int prefabButtonOffset;

    /// <summary>
    /// The click argument is a slot index on the current page, not a prefab index; slots past the
    /// end of the list are ignored.
    /// </summary>
    private void OnClickTrackPrefabDeleteItem(MenuButton.ClickEvent e) {
        int itemIndex = e.arguments[0].ToInt();
        if (prefabButtonOffset + itemIndex >= prefabs.Count)
            return;
        prefabs.RemoveAt(prefabButtonOffset + itemIndex);
        SavePrefabs();
        UpdatePrefabButtons();
    }

    /// <summary>
    /// Replaces the selection with the prefab as one undoable step. A selection longer than one
    /// point is deleted first, then the prefab's heights are inserted at its left index and the
    /// selection is resized over them; e.g. leftIndex 10 and 5 heights select 10 to 14.
    /// </summary>
    private void OnClickTrackPrefabItem(MenuButton.ClickEvent e) {
        if (trackEditor.tool != TrackEditor.Tool.Selection)
            return;
        int itemIndex = e.arguments[0].ToInt();
        if (prefabButtonOffset + itemIndex >= prefabs.Count)
            return;
        TrackEditor.Selection selection = trackEditor.selection;
        if (selection == null)
            return;
        TrackPrefab prefab = prefabs[prefabButtonOffset + itemIndex];

        var combinedEvent = new CombinedEditEvent("Applied prefab");

        if (selection.length > 1) {
            var deleteSelectionEditEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
            deleteSelectionEditEvent.Delete(selection.leftIndex, selection.rightIndex);
            deleteSelectionEditEvent.EndEdit();
            combinedEvent.Add(deleteSelectionEditEvent);
        }

        var evt = new AddHeightsEditEvent("Add heights");
        evt.Add(selection.leftIndex, prefab.heights);
        evt.EndEdit();
        combinedEvent.Add(evt);

        MonoSingleton<EventHistory>.instance.AddEvent(combinedEvent);

        trackEditor.selection.startIndex = selection.leftIndex;
        trackEditor.selection.endIndex = trackEditor.selection.startIndex + prefab.heights.Length - 1;
        trackEditor.UpdateBackground();
    }

    public TrackPrefabButton[] prefabButtons;

    private bool isBikeLocked = false;

    private Sprite bikeLockedSprite;
    private Sprite bikeUnlockedSprite;

    /// <summary>
    /// While locked, Update stops scrubbing the replay bikes.
    /// </summary>
    private void OnClickToggleBikeLock() {
        isBikeLocked = !isBikeLocked;
        bikeLock.spriteName = isBikeLocked ? "icon_locked" : "icon_unlocked";
    }

    /// <summary>
    /// Replay time shared by all bikes, kept between 0 and the median bike's replay length.
    /// </summary>
    private float replayTime;

	/// <summary>
	/// Unless locked, advances replayTime each second by 0.2 times the camera's x distance from the
	/// median bike, so panning ahead plays forward and panning behind rewinds; e.g. staying 10
	/// units ahead for 0.5 s adds 1 second. Key shortcuts are ignored while the title field has
	/// focus.
	/// </summary>
	protected override void Update() {
        base.Update();
        if (!isBikeLocked) {
            bool cameraMovingBackwards = false;
            if (middleBike != null) {
                float cameraSpeed = trackEditor.camera.transform.position.x - middleBike[BikePart.Bike].spriteTransform.position.x;
                // A negative distance means rewinding, which is passed on to LoadFrame.
                cameraMovingBackwards = cameraSpeed < 0;

                replayTime += Time.deltaTime * cameraSpeed * 0.2f;
                replayTime = Mathf.Clamp(replayTime, 0, middleBike.replay.GetReplayTimeLength());
            }
            for (int i = 0; i < replayBikes.Count; i++) {
                var replayBike = replayBikes[i];
                replayBike.UpdateReplay(replayTime);
                replayBike.LoadFrame(replayTime, cameraMovingBackwards);
                replayBike.UpdateGraphics();
            }
        }

        if (titleInput.isSelected)
            return;

        if (Input.GetKeyUp(KeyCode.Space)) {
            OnClickToggleMenu();
        }

        if (Input.GetKeyUp(KeyCode.P)) {
            OnClickPlay();
        }

        // K stores the selection as a prefab; keys 1 to 4 apply the first four slots of the
        // current page.
        if (Input.GetKeyUp(KeyCode.K)) {
            OnClickTrackPrefabAdd();
        } else if (Input.GetKeyUp(KeyCode.Alpha1)) {
            OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "0" }));
        } else if (Input.GetKeyUp(KeyCode.Alpha2)) {
            OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "1" }));
        } else if (Input.GetKeyUp(KeyCode.Alpha3)) {
            OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "2" }));
        } else if (Input.GetKeyUp(KeyCode.Alpha4)) {
            OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "3" }));
        }
	}
}
