using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// An item fetched from the game server and kept between fetches: in memory, and in a file
	/// when a path is given (JSON, encrypted with ZipUtil unless raw files are asked for, or the
	/// raw bytes of a BLOB). The file is read on first use. Subclasses say how to fetch (Fetch)
	/// and how to read what was fetched or saved (Parse). Replies are handled inside Poll.
	/// </summary>
	public abstract class Cached<T> : IFileCached where T : class
	{
		public delegate void CachedItemUpdatedDelegate(T item);
		public delegate void UpdateFailedDelegate(ResponseStatus status);

		/// <summary>
		/// A failed fetch is not tried again by Refresh before this many seconds.
		/// </summary>
		const double retrySeconds = 10;

		public CachedItemUpdatedDelegate onUpdate;
		public UpdateFailedDelegate onFail;

		protected T item;
		protected Client client;
		readonly string path;
		readonly bool encrypt;
		readonly FileCacheType cacheType;
		readonly double maxAgeSeconds;
		readonly List<FileCacheListener> listeners = new List<FileCacheListener>();
		bool loaded;
		bool outOfDate;
		int fetchNumber;
		DateTime lastFailTime = DateTime.MinValue;

		public bool isFetching { get; private set; }
		public DateTime lastSaveTime { get; private set; }

		/// <summary>
		/// A null path keeps the item in memory only.
		/// </summary>
		protected Cached(string path, bool encrypt, FileCacheType cacheType, double maxAgeSeconds)
		{
			this.path = path;
			this.encrypt = encrypt;
			this.cacheType = cacheType;
			this.maxAgeSeconds = maxAgeSeconds;
			lastSaveTime = DateTime.MinValue;
		}

		/// <summary>
		/// Starts a request and answers through onData (what Parse reads: a JSON dictionary, or the
		/// bytes of a BLOB) or onFailure.
		/// </summary>
		protected abstract void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure);

		protected abstract T Parse(object data);

		public T Get()
		{
			Load();
			return item;
		}

		public bool HasItem()
		{
			return Get() != null;
		}

		/// <summary>
		/// Held, not marked out of date, and younger than the maximum age (server time).
		/// </summary>
		public bool isUpToDate
		{
			get { return HasItem() && !outOfDate && TimeUtil.IsUpToDate(TimeUtil.serverTimeIfAvailable, lastSaveTime, maxAgeSeconds); }
		}

		public void MarkOutOfDate()
		{
			outOfDate = true;
		}

		/// <summary>
		/// Fetches when not up to date (a failed fetch waits a while before the next try); the
		/// listener hears how the fetch ends.
		/// </summary>
		public void Refresh(FileCacheListener listener)
		{
			AddListener(listener);
			if (!isFetching && !isUpToDate && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastFailTime, retrySeconds))
			{
				StartFetch();
			}
		}

		/// <summary>
		/// Fetches now, unless a fetch is already running.
		/// </summary>
		public void RefreshNow(FileCacheListener listener)
		{
			AddListener(listener);
			if (!isFetching)
			{
				StartFetch();
			}
		}

		void AddListener(FileCacheListener listener)
		{
			if (listener != null && !listeners.Contains(listener))
			{
				listeners.Add(listener);
				listener.Listen(this);
			}
		}

		public void RemoveListener(FileCacheListener listener)
		{
			listeners.Remove(listener);
			listener.Forget(this);
		}

		public virtual void Poll()
		{
			if (client != null)
			{
				client.Poll();
			}
		}

		protected void StartFetch()
		{
			int number = ++fetchNumber;
			isFetching = true;
			// Only the latest fetch counts; replies to earlier ones are dropped.
			Fetch(data =>
			{
				if (number == fetchNumber)
				{
					Received(data);
				}
			}, (status, errorMessage) =>
			{
				if (number == fetchNumber)
				{
					Failed(status, errorMessage);
				}
			});
		}

		void Received(object data)
		{
			T newItem;
			try
			{
				newItem = Parse(data);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Failed(ResponseStatus.INVALID_RESPONSE, e.Message);
				return;
			}
			isFetching = false;
			Load();
			var equatable = item as IEquatable<T>;
			bool changed = equatable == null || newItem == null || !equatable.Equals(newItem);
			item = newItem;
			loaded = true;
			outOfDate = false;
			lastSaveTime = TimeUtil.serverTimeIfAvailable;
			Save(data);
			Notify(changed ? FileCacheFileStatus.Updated : FileCacheFileStatus.Unchanged, FileCacheStatus.Success, null);
			if (onUpdate != null)
			{
				onUpdate(item);
			}
		}

		void Failed(ResponseStatus status, string errorMessage)
		{
			isFetching = false;
			lastFailTime = DateTime.UtcNow;
			Notify(FileCacheFileStatus.Unchanged, status == ResponseStatus.WWW_ERROR ? FileCacheStatus.ConnectionFailed : FileCacheStatus.Failure, errorMessage);
			if (onFail != null)
			{
				onFail(status);
			}
		}

		void Notify(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			foreach (FileCacheListener listener in listeners.ToArray())
			{
				listener.Notify(fileStatus, status, errorMessage);
			}
		}

		void Load()
		{
			if (loaded)
			{
				return;
			}
			loaded = true;
			if (path == null || !File.Exists(path))
			{
				return;
			}
			try
			{
				object data;
				if (cacheType == FileCacheType.BLOB)
				{
					data = File.ReadAllBytes(path);
				}
				else
				{
					data = encrypt ? ZipUtil.LoadJSONEncrypted(path, true) : JSON.LoadFromFile(path, true);
				}
				item = Parse(data);
				lastSaveTime = File.GetLastWriteTimeUtc(path);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Paths.DeleteSafely(path);
			}
		}

		void Save(object data)
		{
			if (path == null)
			{
				return;
			}
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				if (cacheType == FileCacheType.BLOB)
				{
					File.WriteAllBytes(path, (byte[])data);
				}
				else if (encrypt)
				{
					ZipUtil.SaveJSONEncrypted((Dictionary<string, object>)data, path);
				}
				else
				{
					JSON.SaveToFile(path, (Dictionary<string, object>)data);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
