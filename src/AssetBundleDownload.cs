/*
 * Downloads one zipped, per-platform asset bundle, unpacks it to local storage and loads it after
 * checking its embedded version. A caller starts with Download and calls Poll repeatedly until
 * status becomes Success. It then calls SaveBundle to decompress the fetched bytes into savePath,
 * and LoadBundle to open that file and register it with GameResources. Each failure path records
 * failTime and sets Failure, which lets Poll start a new download once ten real-time seconds have
 * passed.
 */
using UnityEngine;
using System.IO;
using System;

public class AssetBundleDownload
{
	const float retrySeconds = 10f;
	static readonly string bundleBaseUri = Drasania.Net.HTTPRequestHandler.serverUrl + "files";
	string name;
	string version;
	WWW www;
	float failTime;
	public AssetBundleDownload(string name, string version)
	{
		this.name = name;
		this.version = version;
		status = Status.Idle;
	}

	public string savePath { get {
		return Path.Combine(Paths.AssetBundlesPath, name);
	} }
	public float progress { get {
		switch(status)
		{
			case Status.Download:
				return www.progress;
			case Status.Success:
				return 1.0f;
			default:
				return 0.0f;
		}
	} }

	public Status status { get; private set; }
	public enum Status
	{
		Idle,
		Download,
		Success,
		Failure
	}

	public void Download()
	{
		string platform = Platform.platform;
		string archiveName = platform + "-" + name + ".zip";
		// For example, platform "Android", name "ui" and version "3" give bundleBaseUri +
		// "/asset-bundle-3/Android-ui.zip".
		string uri = bundleBaseUri + "/asset-bundle-" + version + "/" + archiveName;
		if(DebugSettings.instance.useLocalAssetBundle)
		{
			uri = "file://"+Application.dataPath + "/Generated/AssetBundles/" + archiveName;
		}
		www = new WWW(uri);
		status = Status.Download;
	}
	public void Poll()
	{
		// The retry check comes before the null test because a failure clears www; Download sets
		// status back to Download, so later polls do not retry again.
		if(status == Status.Failure && failTime + retrySeconds < Time.realtimeSinceStartup)
		{
			// retry
			Download();
		}
		if(null == www) return;
		if(!string.IsNullOrEmpty(www.error))
		{
			www = null;
			status = Status.Failure;
			failTime = Time.realtimeSinceStartup;
		}
		else if(www.isDone)
		{
			status = Status.Success;
		}
	}
	/// <summary>
	/// Requires a finished download in www; a failed decompression or any exception ends in
	/// Failure, which also removes the written file.
	/// </summary>
	public bool SaveBundle()
	{
		bool ok = false;
		try
		{
			using(var memStream = new MemoryStream(www.bytes))
			using(FileStream stream = AtomicFileWriter.Open(savePath))
			{
				ok = ZipUtil.Decompress(name, memStream, stream);
			}
		}
		catch(Exception e)
		{
			Debug.LogException(e);
		}
		
		if(!ok)
		{
			Debug.LogError("Decompress " + name + " failed (" + www.bytes.Length + " bytes).");
		}
		
		www = null;
		
		if(!ok)
		{
			Failure();
		}
		return ok;
	}
	
	public bool LoadBundle()
	{
		string path = savePath;
		if(File.Exists(path))
		{
			Debug.Log("Loading bundle: " + path);
		}
		else
		{
			Debug.Log("Bundle doesn't exist: " + path);
			return false;
		}
		AssetBundle bundle = AssetBundle.LoadFromFile(path);
		if(null == bundle)
		{
			Debug.LogError("Bundle could not be loaded");
			Failure();
			return false;
		}
		TextAsset versionAsset = bundle.LoadAsset<TextAsset>("version");
		if(null == versionAsset)
		{
			Debug.LogError("Could not find version in bundle");
			bundle.Unload(false);
			Failure();
			return false;
		}
		string actualVersion = versionAsset.text;
		// A bundle whose "version" text differs from the requested version is unloaded and its
		// file deleted, so the retried download fetches it again.
		if(actualVersion != version)
		{
			Debug.LogWarning("Wrong bundle version \"" + actualVersion + "\" expected \"" + version + "\".");
			bundle.Unload(false);
			Failure();
			return false;
		}
		
		Debug.Log("Bundle loaded successfully: " + path);
		GameResources.AddBundle(bundle, this);
		return true;
	}
	
	void Failure()
	{
		string path = savePath;
		if(File.Exists(path))
		{
			Paths.DeleteSafely(savePath);
		}
		
		status = Status.Failure;
		failTime = Time.realtimeSinceStartup;
	}
}
