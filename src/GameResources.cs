using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Where the game's assets come from: the asset bundles added at run time (the HD pack and the
/// extra bundles of the chosen texture quality) first, else Resources.
/// </summary>
public static class GameResources
{
	private const string highResBundleName = "hd";

	private static readonly List<AssetBundle> bundles = new List<AssetBundle>();

	/// <summary>The desert art is there when a bundle or Resources holds its atlas; else desert tracks use mountain.</summary>
	public static bool isDesertLoaded
	{
		get { return FromBundles("Atlases/desert", typeof(Object)) != null || Resources.Load("Atlases/desert") != null; }
	}

	private static Object FromBundles(string path, System.Type type)
	{
		foreach (AssetBundle bundle in bundles)
		{
			Object asset = bundle.LoadAsset(path, type) ?? bundle.LoadAsset(Path.GetFileName(path), type);
			if (asset != null)
			{
				return asset;
			}
		}
		return null;
	}

	public static Object Load(string path, System.Type type)
	{
		return FromBundles(path, type) ?? Resources.Load(path, type);
	}

	public static GameObject LoadPrefab(string path)
	{
		return Load(path, typeof(GameObject)) as GameObject;
	}

	public static Texture2D LoadTexture(string path)
	{
		return Load(path, typeof(Texture2D)) as Texture2D;
	}

	public static Mesh LoadMesh(string path)
	{
		return Load(path, typeof(Mesh)) as Mesh;
	}

	public static UIAtlas LoadAtlas(string path)
	{
		return Load(path, typeof(UIAtlas)) as UIAtlas;
	}

	/// <summary>Keeps one bundle per name: a bundle of the same name loaded before is unloaded.</summary>
	public static void AddBundle(AssetBundle bundle, AssetBundleDownload download)
	{
		foreach (AssetBundle old in bundles.FindAll(b => b.name == bundle.name))
		{
			old.Unload(false);
			bundles.Remove(old);
		}
		bundles.Add(bundle);
		Debug.Log("Asset bundle added: " + bundle.name + (download != null ? " (" + download.savePath + ")" : string.Empty));
	}

	/// <summary>The bundles shipped for this texture quality (files or folders under AssetBundles/quality).</summary>
	public static void LoadExtraBundles(string quality)
	{
		string folder = Paths.Combine(Paths.AppContentDataPath, "AssetBundles", quality);
		if (!Directory.Exists(folder))
		{
			return;
		}
		foreach (string path in Directory.GetFileSystemEntries(folder))
		{
			AssetBundle bundle = AssetBundle.LoadFromFile(path);
			if (bundle != null)
			{
				AddBundle(bundle, null);
			}
		}
	}

	public static void UnloadExtraBundles()
	{
		foreach (AssetBundle bundle in bundles)
		{
			bundle.Unload(false);
		}
		bundles.Clear();
	}

	/// <summary>Loads the HD pack saved by an earlier download; false when there is none or it is stale.</summary>
	public static bool LoadHighResBundle()
	{
		return new AssetBundleDownload(highResBundleName, Game.highresBundleVersion).LoadBundle();
	}

	public static HighResBundleDownload DownloadHighResBundle()
	{
		AssetBundleDownload download = new AssetBundleDownload(highResBundleName, Game.highresBundleVersion);
		download.Download();
		return new HighResBundleDownload(download);
	}

	/// <summary>Before a race: lets go of the menu assets nothing uses any more.</summary>
	public static void FreeMemoryForGameplay()
	{
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
	}
}
