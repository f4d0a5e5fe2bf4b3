/*
 * Drives the game with scripted input and checks the track data that results. The full-session
 * tests pass a command string to Device.Start with a fresh data folder, then search the dump text
 * and read back the .trk and prefabs.bin files that session wrote. The other tests boot once
 * through OpenNew and set heights directly with SetHeights. They then press keys against a
 * selection built by Select and read the live height map through Range. The editor's singletons
 * and statics (EventHistory, TrackEditorClipboard, savePath, ShouldLoadTool) carry state between
 * these steps.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The track editor (tools, history, clipboard, files, prefab library, options) and the track preview.</summary>
public class EditorTests
{
	// The view settles on the track's start when the pointer rests at the bottom right; then the paint tool draws a ramp.
	const string OpenAndPaint = "frames 10 click OnClickEditor frames 30 drag 1279 1 1279 1 frames 100 click OnClickPaint drag 300 400 900 600";

	/// <summary>
	/// Reads a saved track through TrkFormat_v2 and returns only its heights. The stream is closed
	/// as soon as the load returns.
	/// </summary>
	static int[] Heights(string file)
	{
		using (var stream = File.OpenRead(file))
			return ((TrkTrackData)new TrkFormat_v2().Load(stream)).heights;
	}

	[Fact]
	public void ARampIsPaintedUndoneRedoneSavedAsANewNameAndLoadedBack()
	{
		// Ctrl+Z removes the painted ramp and Ctrl+Shift+Z puts it back, so the saved file only
		// has the ramp if redo works. The first Save raises an alert that OK dismisses, and the
		// name Hills is typed before Save succeeds.
		string data = Device.NewDataFolder();
		string output = Device.Start(data, (OpenAndPaint + " key LeftControl+Z key LeftControl+LeftShift+Z click OnClickSave frames 30 click OnClickButton OK frames 60"
			+ " type Hills click OnClickSave frames 30 dump click OnClickNew frames 30 click OnClickLoad frames 30 click OnClickDone frames 30 dump").Split(' '));
		Assert.Contains("label Title: Hills\nlabel label: track 'Hills' saved! \n", output);
		Assert.Contains("label Title: Hills\nlabel label: track 'Hills' loaded!\n", output);
		// The track lands under persistent/TrackEditor/Tracks in the session's data folder, named
		// after the typed title.
		int[] heights = Heights(Path.Combine(data, "persistent", "TrackEditor", "Tracks", "Hills.trk"));
		Assert.Equal(700, heights.Length);
		// The ramp is every nonzero height. The Zip of each height with the next one requires the
		// ramp to rise strictly along its whole length.
		var ramp = heights.Where(h => h != 0).ToArray();
		Assert.Equal(15, ramp.Length);
		Assert.True(ramp.Zip(ramp.Skip(1), (a, b) => a < b).All(up => up));
	}

	[Fact]
	public void PlayRacesTheTrackAndComesBackWithTheRunAsAGhostAndTheKeysWork()
	{
		string data = Device.NewDataFolder();
		// After painting and naming the track Slope, Play races it with the accelerator held. Back
		// in the editor, a drag selection and K store a piece in the library.
		string output = Device.Start(data, ("frames 10 click OnClickEditor frames 30 drag 1279 1 1279 1 frames 100 click OnClickPaint drag 300 360 900 370 key P frames 30 click OnClickButton OK frames 60"
			+ " type Slope click OnClickPlay frames 200 hold Accelerate 4000 frames 600 dump click OnClickSelection drag 300 360 500 360 key K").Split(' '));
		// Only the text after the last scene header is checked, so the session must have ended
		// back in the editor rather than in the race.
		Assert.Contains("scene: TrackEditor\n", output.Substring(output.LastIndexOf("scene: ")));
		Assert.Contains("label Title: Slope\n", output);
		// A lap time such as "#1 0:12.345" must have been listed, so the race produced a finished
		// run.
		Assert.Matches(@"label timeLabelTemplate\(Clone\): #1 \d:\d\d\.\d{3}\n", output);
		Assert.DoesNotContain("Exception", output);
		// The first int of prefabs.bin is the piece count, and the single K press made it 1.
		Assert.Equal(1, new BinaryReader(File.OpenRead(Path.Combine(data, "persistent", "TrackEditor", "prefabs.bin"))).ReadInt32());
	}

	[Fact]
	public void ThePrefabLibraryKeepsAPieceAndAppliesItAtTheSelection()
	{
		string data = Device.NewDataFolder();
		// K is pressed twice and item 1 is deleted, leaving one piece. The drag at x 1000 sets the
		// selection and Alpha1 applies the piece there before the track is saved as Piece.
		Device.Start(data, (OpenAndPaint + " click OnClickSelection drag 300 360 500 360 key K key K click OnClickTrackPrefabDeleteItem 1"
			+ " drag 1000 360 1000 360 key Alpha1 click OnClickSave frames 30 click OnClickButton OK frames 60 type Piece click OnClickSave frames 30").Split(' '));
		using var bin = new BinaryReader(File.OpenRead(Path.Combine(data, "persistent", "TrackEditor", "prefabs.bin")));
		// prefabs.bin holds the count, then for each piece its length followed by that many ints.
		int count = bin.ReadInt32(), length = bin.ReadInt32();
		var piece = Enumerable.Range(0, length).Select(i => bin.ReadInt32()).ToArray();
		Assert.Equal(1, count);
		Assert.Equal(6, length);
		int[] heights = Heights(Path.Combine(data, "persistent", "TrackEditor", "Tracks", "Piece.trk"));
		// The saved track is 700 + 6 heights long, so applying the piece added exactly its length.
		Assert.Equal(706, heights.Length);
		Assert.Equal(piece, heights.Skip(31).Take(6));
	}

	/// <summary>
	/// Boots, waits out scene loading, and pops any start-up popups 30 frames apart until none are
	/// left. It then opens an empty editor with no selection. savePath is static, so it is reset to
	/// an empty string before each editor opens.
	/// </summary>
	static TrackEditor OpenNew()
	{
		Device.Boot();
		while (SceneLoader.isLoading)
			Host.RunFrame();
		for (var popups = MonoSingleton<PopupSystem>.instance; !popups.IsEmpty(); Host.RunFrames(30))
			popups.Pop();
		TrackEditorMenu.savePath = "";
		TrackEditor.EditTrack();
		Host.RunFrames(30);
		var editor = Object.FindObjectOfType<TrackEditor>();
		editor.selection = null;
		return editor;
	}

	/// <summary>
	/// Heights are given in stored units and multiplied by scale.y, because Edit takes world
	/// heights. Range then reads back the same numbers. All edits go into one event, so one undo
	/// reverts the whole call.
	/// </summary>
	static void SetHeights(TrackEditor editor, int index, params int[] heights)
	{
		var edit = new HeightEditEvent("Set");
		for (int i = 0; i < heights.Length; i++)
			edit.Edit(index + i, heights[i] * editor.trackMesh.scale.y);
		edit.EndEdit();
		EventHistory.instance.AddEvent(edit);
	}

	/// <summary>
	/// The ends may be given in either order; leftIndex and rightIndex sort them out.
	/// </summary>
	static TrackEditor.Selection Select(int left, int right)
	{
		return new TrackEditor.Selection { startIndex = left, endIndex = right };
	}

	static int[] Range(TrackEditor editor, int index, int count)
	{
		return editor.trackMesh.hmap.heightData.Skip(index).Take(count).ToArray();
	}

	[Fact]
	public void ADragSelectsFromThePressToThePointerEitherWay()
	{
		var editor = OpenNew();
		// The drag runs right to left, from 900 to 700.
		GameHost.Run("key R drag 900 360 700 360".Split(' '));
		// Converts a screen x on the y 360 line to a height index: the world x divided by the
		// spacing scale.x, then rounded.
		int Index(float x) => Mathf.RoundToInt(editor.ScreenToWorld(new Vector2(x, 360)).Value.x / editor.trackMesh.scale.x);
		// startIndex stays at the press point, leftIndex is the smaller end, and length counts
		// both ends.
		Assert.Equal(Index(900), editor.selection.startIndex);
		Assert.Equal(Index(700), editor.selection.leftIndex);
		Assert.Equal(Index(900) - Index(700) + 1, editor.selection.length);
	}

	[Fact]
	public void BFlattensTheSelectionAndShiftBRampsBetweenItsEnds()
	{
		var editor = OpenNew();
		// Heights 600 to 604 become 40, 7, 9, 0 and 80, with the selection made backwards.
		SetHeights(editor, 600, 40, 7, 9, 0, 80);
		editor.selection = Select(604, 600);
		GameHost.Run("key LeftShift+B".Split(' '));
		// Shift+B ramps linearly between the end heights: from 40 to 80 over four steps gives
		// steps of 10.
		Assert.Equal(new[] { 40, 50, 60, 70, 80 }, Range(editor, 600, 5));
		// Undoing the flatten must restore the ramp exactly.
		GameHost.Run("key B key LeftControl+Z".Split(' '));
		Assert.Equal(new[] { 40, 50, 60, 70, 80 }, Range(editor, 600, 5));
		GameHost.Run("key B".Split(' '));
		// B flattens the selected heights to 0 here.
		Assert.Equal(new int[5], Range(editor, 600, 5));
	}

	[Fact]
	public void CopiedHeightsFollowTheGroundWherePastedAndOneUndoTakesThemOut()
	{
		var editor = OpenNew();
		// Heights 600 to 605 become 8, 10, 12, 15, 0 and 100.
		SetHeights(editor, 600, 8, 10, 12, 15, 0, 100);
		editor.selection = Select(601, 603);
		GameHost.Run("key LeftControl+C".Split(' '));
		// Copying 601 to 603 (10, 12, 15) stores each height minus the one just left of the
		// selection (8), giving 2, 4 and 7.
		Assert.Equal(new[] { 2, 4, 7 }, TrackEditorClipboard.instance.clipboard);
		editor.selection = Select(606, 606);
		GameHost.Run("key LeftControl+V".Split(' '));
		// Pasting at 606 adds the clipboard to the ground at 605 (100), giving 102, 104 and 107.
		// The pasted span becomes the new selection.
		Assert.Equal(new[] { 100, 102, 104, 107, 0 }, Range(editor, 605, 5));
		Assert.Equal(new[] { 606, 608 }, new[] { editor.selection.leftIndex, editor.selection.rightIndex });
		editor.selection = Select(601, 604);
		GameHost.Run("key LeftControl+V".Split(' '));
		// Pasting over 601 to 604 writes 10, 12 and 15 and replaces four heights with three. The
		// old 100 therefore moves from 605 to 604.
		Assert.Equal(new[] { 8, 10, 12, 15, 100 }, Range(editor, 600, 5));
		GameHost.Run("key LeftControl+Z key LeftControl+Z".Split(' '));
		// Each paste is one undo step, so two undos restore both the heights and the length of
		// 700.
		Assert.Equal(new[] { 8, 10, 12, 15, 0, 100, 0 }, Range(editor, 600, 7));
		Assert.Equal(700, editor.trackMesh.data.heights.Length);
	}

	[Fact]
	public void APieceReplacesTheSelectionAsOneUndoStepAndThePrefabFileListsThePieces()
	{
		var editor = OpenNew();
		var menu = Object.FindObjectOfType<TrackEditorMenu>();
		// Deleting the prefab file starts the library empty, so the file holds only the pieces
		// stored below.
		File.Delete(TrackEditorMenu.prefabPath);
		SetHeights(editor, 600, 40, 42, 45, 41);
		editor.selection = Select(601, 603);
		GameHost.Run("key K".Split(' '));
		editor.selection = Select(600, 603);
		GameHost.Run("key K".Split(' '));
		var file = File.ReadAllBytes(TrackEditorMenu.prefabPath);
		// Two pieces in the order they were kept. The first is 601 to 603 (42, 45, 41) stored
		// relative to 40, giving 2, 5 and 1. The second is 600 to 603 stored relative to 599,
		// which is 0.
		Assert.Equal(new[] { 2, 3, 2, 5, 1, 4, 40, 42, 45, 41 }, Enumerable.Range(0, file.Length / 4).Select(i => System.BitConverter.ToInt32(file, i * 4)));
		editor.selection = Select(620, 630);
		GameHost.Run("key Alpha1".Split(' '));
		// Alpha1 applies piece 0: the eleven heights 620 to 630 become 2, 5 and 1 on top of 619's
		// 0. The length becomes 700 − 11 + 3 = 692.
		Assert.Equal(new[] { 0, 2, 5, 1, 0 }, Range(editor, 619, 5));
		Assert.Equal(692, editor.trackMesh.data.heights.Length);
		GameHost.Run("key LeftControl+Z".Split(' '));
		Assert.Equal(700, editor.trackMesh.data.heights.Length);
		// One undo restores the length, and the history holds no separate delete event for the
		// replaced span.
		Assert.DoesNotContain(EventHistory.instance.eventsHistory, e => e is DeleteSelectionEditEvent);
		GameHost.Click("OnClickTrackPrefabDeleteItem", "0");
		// Deleting item 0 leaves a count of 1 and the four-height piece.
		Assert.Equal(new[] { 1, 4, 40, 42, 45, 41 }, Enumerable.Range(0, 6).Select(i => System.BitConverter.ToInt32(File.ReadAllBytes(TrackEditorMenu.prefabPath), i * 4)));
		// A piece from the very first height is kept relative to that height.
		editor.selection = Select(0, 2);
		GameHost.Run("key K".Split(' '));
		// Ints 0, 6 and 7 are the new count, the new piece's length and its first value, which is
		// 0.
		Assert.Equal(new[] { 2, 3, 0 }, new[] { 0, 6, 7 }.Select(i => System.BitConverter.ToInt32(File.ReadAllBytes(TrackEditorMenu.prefabPath), i * 4)));
	}

	/// <summary>Taps Save; the alert's message, after tapping the answer, or null when none came.</summary>
	static string Save(string answer = "OK")
	{
		// After Save, an alert means the save stopped to tell or ask something. No alert means the
		// file was written straight away.
		GameHost.Click("OnClickSave");
		Host.RunFrames(30);
		var popup = Object.FindObjectOfType<MessagePopup>();
		if (popup == null)
			return null;
		string message = popup.message;
		GameHost.Click("OnClickButton", answer);
		Host.RunFrames(30);
		return message;
	}

	[Fact]
	public void SaveRefusesATrackOutOfBoundsOrUnnamedAndAsksBeforeReplacingAFile()
	{
		var editor = OpenNew();
		var menu = Object.FindObjectOfType<TrackEditorMenu>();
		// 1500 is beyond the upper bound, and the tooltip shows the error before any save.
		SetHeights(editor, 600, 1500);
		Assert.Equal("[FF0000]Error: Track is too high[-]", menu.tooltip.label.text);
		Assert.Equal("Error: Track is too high or too low", Save());
		SetHeights(editor, 600, -8100);
		Assert.Equal("[FF0000]Error: Track is too low[-]", menu.tooltip.label.text);
		// -8100 is refused as too low but -8000 is accepted, so the lower bound lies between them.
		SetHeights(editor, 600, -8000);
		Assert.Equal("Please give the track a name", Save());
		menu.titleInput.value = "Taken";
		string file = Path.Combine(TrackEditorMenu.trackDir, "Taken.trk");
		// A file with this name already exists, so Save must ask before overwriting.
		File.WriteAllText(file, "old");
		Assert.Equal("Track with that name already exists, are you sure that you want to replace it?", Save("No"));
		Assert.Equal("old", File.ReadAllText(file));
		Save("Yes");
		// The height set at editor index 600 reads back at index 100 of the saved file.
		Assert.Equal(-8000, Heights(file)[100]);
		SetHeights(editor, 600, 0);
		// A second save to the same name writes without any alert.
		Assert.Null(Save());
		Assert.Equal(0, Heights(file)[100]);
	}

	[Fact]
	public void TheCurveToolGetsItsCurveBackWhenTheEditorReturnsFromPlay()
	{
		var editor = OpenNew();
		Object.FindObjectOfType<TrackEditorMenu>().titleInput.value = "Curve";
		// The track is saved first, so the scene reload below has a named track to come back to.
		Save();
		editor.selection = Select(600, 630);
		GameHost.Run("click OnClickCurve key R".Split(' '));
		// Maps a height at index 610 to the screen, on the front edge of the drive area.
		Vector3 Screen(float height) => editor.camera.WorldToScreenPoint(new Vector3(editor.trackMesh.GetWorldX(610), height, -editor.trackMesh.driveAreaWidth / 2));
		// Drags the curve from the ground up to height 20 at index 610.
		GameHost.Run(string.Format("drag {0} {1} {2} {3}", (int)Screen(0).x, (int)Screen(0).y, (int)Screen(20).x, (int)Screen(20).y).Split(' '));
		editor.currentTool.Save();
		// Saving the tool and setting ShouldLoadTool before reloading the scene mirrors a return
		// from play.
		TrackEditor.ShouldLoadTool = true;
		SceneLoader.Load(Scenes.trackEditor);
		Host.RunFrames(30);
		editor = Object.FindObjectOfType<TrackEditor>();
		// The new editor consumes the flag and restores the Spline tool. Return then applies the
		// curve, which must peak between 5 and 20 world units.
		Assert.False(TrackEditor.ShouldLoadTool);
		Assert.Equal(TrackEditor.Tool.Spline, editor.tool);
		GameHost.Run("key Return".Split(' '));
		Assert.InRange(Range(editor, 600, 31).Max() * editor.trackMesh.scale.y, 5f, 20f);
	}

	[Fact]
	public void TrackOptionsSetTheLapsAndEnvironmentAndTheLapsGoWithTheTrackFile()
	{
		var editor = OpenNew();
		GameHost.Click("OnClickSettings");
		Host.RunFrames(30);
		// A laps slider value of 0.5 comes out as 3 laps once the track is saved and loaded again.
		Object.FindObjectOfType<TrackEditorTrackOptionsPopup>().lapsSlider.value = 0.5f;
		// Entry 2 of the environment list is desert.
		GameHost.Run("click OnClickEnvironmentDropDownButton click OnClickDropDownEntry 2 click OnClickAccept frames 30".Split(' '));
		Assert.Equal("desert", editor.trackSettings.environment);
		Object.FindObjectOfType<TrackEditorMenu>().titleInput.value = "Laps";
		Save();
		editor.LoadTrack(Path.Combine(TrackEditorMenu.trackDir, "Laps.trk"));
		Assert.Equal(3, editor.trackSettings.laps);
	}

	[Fact]
	public void ThePreviewShowsTheSignsSavedForTheTrack()
	{
		Device.Boot();
		string file = Path.Combine(TrackEditorMenu.trackDir, "Preview.trk");
		using (var stream = File.Create(file))
			new TrkFormat_v2().Save(new TrkTrackData { heights = new int[300], features = new int[0] }, stream);
		TrackPreview Preview()
		{
			// Waits for any scene load before opening the preview, so the second call reopens a
			// fresh scene.
			while (SceneLoader.isLoading)
				Host.RunFrame();
			TrackPreview.PreviewTrack(new TrackDescriptor { filename = file, name = "Preview", environment = "mountain", laps = 1 }, GameSystem.GameMode.Jam);
			Host.RunFrames(30);
			return Object.FindObjectOfType<TrackPreview>();
		}
		var preview = Preview();
		Assert.Empty(Object.FindObjectsOfType<AnnotationSign>());
		// A green sign at (120, 9) is added and the preview saves it with the track. Reopening
		// must place exactly that one sign.
		Object.FindObjectOfType<Annotations>().AddAnnotation(Annotations.AnnotationType.Green, new Vector2(120, 9), sign => true);
		preview.Save();
		Preview();
		Assert.Equal(new Vector3(120, 9, 0), Assert.Single(Object.FindObjectsOfType<AnnotationSign>()).transform.position);
	}

	[Fact]
	public void AnSvgPathBecomesAMeshAndItsArcsEllipsesAroundTheAnchor()
	{
		string file = Path.Combine(Device.NewDataFolder() + ".svg");
		File.WriteAllText(file, "<svg xmlns:sodipodi=\"http://sodipodi.sourceforge.net/DTD/sodipodi-0.dtd\" width=\"100\" height=\"50\">"
			+ "<path d=\"M 0,0 L 100,0 L 100,50 L 0,50 z\"/><path sodipodi:type=\"arc\" sodipodi:cx=\"20\" sodipodi:cy=\"10\" sodipodi:rx=\"5\" sodipodi:ry=\"4\"/></svg>");
		var svg = SVGHandler.Load(file, new Vector2(0.5f, 0.5f));
		// The 100 by 50 drawing is centred on the half-way anchor and y is flipped: (0,0) becomes
		// (-50,25) and (100,50) becomes (50,-25).
		Assert.Equal(new Vector3(-50, 25, 0), svg.mesh.vertices[0]);
		Assert.Equal(new Vector3(50, -25, 0), svg.mesh.vertices[2]);
		// The rectangle path is split into two triangles, six indices.
		Assert.Equal(6, svg.mesh.triangles.Length);
		// The arc centre (20,10) moves the same way: 20 − 50 and 25 − 10 give (-30,15). The radii
		// stay unchanged.
		Assert.Equal(new Vector2(-30, 15), svg.ellipses[0].center);
		Assert.Equal(new Vector2(5, 4), svg.ellipses[0].radius);
		// A missing file gives null.
		Assert.Null(SVGHandler.Load(file + ".missing", Vector2.zero));
	}
}
