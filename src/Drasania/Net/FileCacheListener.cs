using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Hears when the caches it was handed to (Refresh, RefreshNow) end a fetch. Poll drives those
	/// caches, so polling the listener alone is enough; the callback runs inside Poll.
	/// </summary>
	public class FileCacheListener : Pollable
	{
		public delegate void FileCacheDelegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage);

		readonly FileCacheDelegate callback;
		readonly List<IFileCached> caches = new List<IFileCached>();

		public FileCacheListener(FileCacheDelegate callback)
		{
			this.callback = callback;
		}

		public void Listen(IFileCached cache)
		{
			if (!caches.Contains(cache))
			{
				caches.Add(cache);
			}
		}

		public void Forget(IFileCached cache)
		{
			caches.Remove(cache);
		}

		public void Notify(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			if (callback != null)
			{
				callback(fileStatus, status, errorMessage);
			}
		}

		public void Poll()
		{
			foreach (IFileCached cache in caches.ToArray())
			{
				cache.Poll();
			}
		}
	}
}
