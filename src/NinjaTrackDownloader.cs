using UnityEngine;

/// <summary>
/// A background downloader of career tracks. The code only ever stops one: before the download
/// popup takes over missing tracks, any background downloader in the scene is removed.
/// </summary>
public class NinjaTrackDownloader : MonoBehaviour
{
	public static void FindAndDestroy()
	{
		foreach (NinjaTrackDownloader downloader in FindObjectsOfType<NinjaTrackDownloader>())
		{
			Destroy(downloader.gameObject);
		}
	}
}
