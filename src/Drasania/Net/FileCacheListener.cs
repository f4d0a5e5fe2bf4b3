using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Hears when the caches it was handed to (Refresh, RefreshNow) end a fetch. Poll drives those
	/// caches, so polling the listener alone is enough; the callback runs inside the listener's
	/// Poll, after the caches' own polls (whoever polled the cache that heard the reply).
	/// </summary>
	public class FileCacheListener : Pollable
	{
		public delegate void FileCacheDelegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage);

		readonly FileCacheDelegate callback;
		readonly List<IFileCached> caches = new List<IFileCached>();
		readonly List<Action> heard = new List<Action>();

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
				heard.Add(() => callback(fileStatus, status, errorMessage));
			}
		}

		public void Poll()
		{
			foreach (IFileCached cache in caches.ToArray())
			{
				cache.Poll();
			}
			Action[] ready = heard.ToArray();
			heard.Clear();
			foreach (Action notify in ready)
			{
				notify();
			}
		}
	}
}
