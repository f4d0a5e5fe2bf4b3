/*
 * Holds scene name constants and checks them against the name of the currently loaded level.
 */
using UnityEngine;
using System.Linq;

public static class Scenes {

    //Scene names
    public static readonly string installAssets = "InstallAssets";
    public static readonly string trackLoader = "Track Loader";
    public static readonly string gameScene = "GameScene";
    public static readonly string menuScene = "MenuScene";
    public static readonly string trackPreview = "TrackPreview";
    public static readonly string trackEditor = "TrackEditor";
    public static readonly string testMenuScene = "TestMenuScene";
    public static readonly string bailoutScene = "BailoutScene";

	public static bool IsCurrentScene (string scene) {
		return Application.loadedLevelName == scene;
	}

	/// <summary>
	/// Returns true if any of the given names matches the current level; an empty argument list
	/// gives false.
	/// </summary>
	public static bool IsCurrentSceneAny (params string[] scenes) {
		return scenes.Any(IsCurrentScene);
	}
}
