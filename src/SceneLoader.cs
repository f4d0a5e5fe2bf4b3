using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Loads scenes behind the loading screen: the screen fades in, the menus of the scene being left
/// are dropped, the scene loads, the callbacks run once the new scene is up, and the screen stays
/// for the minimum time its panel asks for before fading out. One load at a time.
/// </summary>
public class SceneLoader : MonoSingleton<SceneLoader>
{
	public delegate void OnDoneLoadingDelegate();

	public class Arguments
	{
		public string loadingText;
		public GameSystem.GameMode gameMode = GameSystem.GameMode.Career;
		public Drasania.Net.JamEvent evnt;
	}

	public static bool isLoading { get; private set; }

	private LoadingScreen loadingScreen;

	/// <summary>A new loader (after the engine was reset) has no load going on.</summary>
	protected override void Init()
	{
		isLoading = false;
	}

	/// <summary>
	/// onDoneUnloading runs when the old scene is gone, then onDoneLoading; both after the new
	/// scene's objects have started. Ignored while another load is going on.
	/// </summary>
	public static void Load(string scene, OnDoneLoadingDelegate onDoneLoading = null, OnDoneLoadingDelegate onDoneUnloading = null, Arguments args = null)
	{
		if (isLoading)
		{
			Debug.LogWarning("Already loading a scene; not loading " + scene);
			return;
		}
		SceneLoader loader = MonoSingleton<SceneLoader>.instance;
		isLoading = true;
		loader.StartCoroutine(loader.DoLoad(scene, onDoneLoading, onDoneUnloading, args ?? new Arguments()));
	}

	private IEnumerator DoLoad(string scene, OnDoneLoadingDelegate onDoneLoading, OnDoneLoadingDelegate onDoneUnloading, Arguments args)
	{
		Debug.Log("Loading scene " + scene);
		LoadingScreen screen = GetLoadingScreen();
		float minLoadingTime = 0f;
		if (screen != null)
		{
			screen.gameObject.SetActive(true);
			Try(() =>
			{
				minLoadingTime = screen.InitLoadingScreen(scene, args.gameMode, args.loadingText, args.evnt);
				screen.FadeIn();
			});
			while (screen.isAnimating)
			{
				yield return null;
			}
		}
		float shownAt = Time.realtimeSinceStartup;

		if (MonoSingleton<MenuSystem>.hasInstance)
		{
			Try(MonoSingleton<MenuSystem>.instance.DropAllMenus);
		}
		Application.LoadLevel(scene);
		// The level is swapped at the end of this frame; on the next one its objects have started.
		yield return null;
		Resources.UnloadUnusedAssets();

		if (onDoneUnloading != null)
		{
			Try(() => onDoneUnloading());
		}
		if (onDoneLoading != null)
		{
			Try(() => onDoneLoading());
		}

		while (Time.realtimeSinceStartup - shownAt < minLoadingTime)
		{
			yield return null;
		}
		if (screen != null)
		{
			Try(screen.FadeOut);
			while (screen.isAnimating)
			{
				yield return null;
			}
			screen.gameObject.SetActive(false);
		}
		isLoading = false;
	}

	/// <summary>The "LoadingScreen" prefab, made once and kept under this loader.</summary>
	private LoadingScreen GetLoadingScreen()
	{
		if (loadingScreen == null)
		{
			GameObject prefab = GameResources.LoadPrefab("LoadingScreen");
			if (prefab == null)
			{
				return null;
			}
			GameObject go = (GameObject)Instantiate(prefab);
			go.name = prefab.name;
			GameObjectTools.AddChild(transform, go.transform);
			loadingScreen = go.GetComponent<LoadingScreen>();
		}
		return loadingScreen;
	}

	/// <summary>A failing loading screen or callback is logged; the load itself goes on.</summary>
	private static void Try(Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}
}
