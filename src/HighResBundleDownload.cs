/*
 * Wraps an asset bundle download in an enumerator that reports stages to an optional callback. It
 * polls every 0.1 s while the download is idle or in progress, then reports Failed, or Unpacking
 * followed by Done or Failed depending on SaveBundle.
 */
using System.Collections;

public class HighResBundleDownload
{
	public enum Response
	{
		Downloading,
		Unpacking,
		Done,
		Failed
	}

	public System.Action<Response,float,string> action;
	private AssetBundleDownload download;

	public HighResBundleDownload(AssetBundleDownload download)
	{
		this.download = download;
	}

	public IEnumerator Enumerator()
	{
		while(download.status == AssetBundleDownload.Status.Download || download.status == AssetBundleDownload.Status.Idle)
		{
			// Progress is scaled by 0.99, so 1.0 is reported only at the end.
			Call(Response.Downloading, 0.99f * download.progress, "About 20 MB of data");
			download.Poll();
			yield return new Wait(0.1f);
		}

		if(download.status == AssetBundleDownload.Status.Failure)
		{
			Call(Response.Failed, 1.0f, string.Empty);
			yield return new Wait(0.1f);
			yield break;
		}
		
		Call(Response.Unpacking, 0.99f,string.Empty);
		yield return new Wait(0.5f);

		if (download.SaveBundle())
		{
			Call(Response.Done, 1.0f, string.Empty);
		}
		else
		{
			Call(Response.Failed, 1.0f, string.Empty);
		}

		yield return new Wait(0.5f);
	}

	private void Call(Response value, float progress, string str)
	{
		if(action != null)
		{
			action(value,progress,str);
		}
	}
}
