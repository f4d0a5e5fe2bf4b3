using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The jam events: the current one (refreshed while polled) and earlier rounds' ones, their
	/// files fetched one at a time from the server's files (events/ID/FILE) into the event
	/// folder, and the textures and sprite atlas made from them. An atlas lives in the scene it
	/// was made in, unless kept for the next one.
	/// </summary>
	public class JamEventManager : Pollable
	{
		const double downloadRetrySeconds = 30;

		readonly Dictionary<string, CachedJamEvent> cachedEvents = new Dictionary<string, CachedJamEvent>();
		readonly Dictionary<string, UIAtlas> atlases = new Dictionary<string, UIAtlas>();
		readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
		WWW download;
		string downloadPath;
		DateTime lastDownloadFailure = DateTime.MinValue;

		public CachedJamEvent cachedCurrentEvent { get; private set; }

		static string directory
		{
			get
			{
				string path = Paths.Combine(Paths.AppTemporaryDataPath, "JamEvents");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public JamEventManager()
		{
			cachedCurrentEvent = new CachedJamEvent(directory, null);
		}

		public bool hasCurrentEvent
		{
			get { return cachedCurrentEvent.HasItem() && cachedCurrentEvent.Get().exists; }
		}

		/// <summary>
		/// The event of an earlier round; fetched while polled.
		/// </summary>
		public CachedJamEvent GetCachedEvent(string eventId)
		{
			CachedJamEvent cached;
			if (!cachedEvents.TryGetValue(eventId, out cached))
			{
				cachedEvents[eventId] = cached = new CachedJamEvent(directory, eventId);
			}
			return cached;
		}

		string GetFilePath(JamEvent evnt, string file)
		{
			return Paths.Combine(directory, Paths.RemoveInvalidCharacters(evnt.id), Paths.RemoveInvalidCharacters(file));
		}

		public bool IsAllEventDataLoaded(JamEvent evnt)
		{
			return evnt == null || !evnt.exists || evnt.files.All(f => File.Exists(GetFilePath(evnt, f)));
		}

		/// <summary>
		/// The event's image of that name (its file without the extension), once fetched; else null.
		/// </summary>
		public Texture2D GetTexture(JamEvent evnt, string name)
		{
			string file = evnt == null || !evnt.exists ? null : evnt.files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
			string path = file == null ? null : GetFilePath(evnt, file);
			if (path == null || !File.Exists(path))
			{
				return null;
			}
			Texture2D texture;
			if (!textures.TryGetValue(path, out texture) || texture == null)
			{
				texture = new Texture2D(2, 2);
				texture.name = evnt.id + "/" + name;
				textures[path] = texture = texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
			}
			return texture;
		}

		/// <summary>
		/// The event's sprites on its "atlas" image; null until both are there.
		/// </summary>
		public UIAtlas GetAtlas(JamEvent evnt)
		{
			if (evnt == null || !evnt.exists || evnt.sprites.Count == 0)
			{
				return null;
			}
			UIAtlas atlas;
			if (atlases.TryGetValue(evnt.id, out atlas) && atlas != null)
			{
				return atlas;
			}
			Texture2D texture = GetTexture(evnt, "atlas");
			if (texture == null)
			{
				return null;
			}
			atlas = new GameObject("JamEventAtlas " + evnt.id).AddComponent<UIAtlas>();
			atlas.spriteMaterial = new Material(Shader.Find("Unlit/Transparent Colored")) { mainTexture = texture };
			atlas.spriteList = new List<UISpriteData>(evnt.sprites);
			atlases[evnt.id] = atlas;
			return atlas;
		}

		public UIAtlas GetCurrentAtlas()
		{
			return hasCurrentEvent ? GetAtlas(cachedCurrentEvent.Get()) : null;
		}

		/// <summary>
		/// The event's atlas outlives the scene change that comes next.
		/// </summary>
		public void KeepAtlasInNextScene(JamEvent evnt)
		{
			UIAtlas atlas = GetAtlas(evnt);
			if (atlas != null)
			{
				UnityEngine.Object.DontDestroyOnLoad(atlas.gameObject);
			}
		}

		/// <summary>
		/// Forgets the events other than the current one and the given ones, with their atlases,
		/// textures and files.
		/// </summary>
		public void ClearOldCachedEvents(string[] safeEventIds = null)
		{
			var keep = new HashSet<string>(safeEventIds ?? new string[0]);
			if (hasCurrentEvent)
			{
				keep.Add(cachedCurrentEvent.Get().id);
			}
			foreach (string id in cachedEvents.Keys.Where(id => !keep.Contains(id)).ToList())
			{
				cachedEvents.Remove(id);
				Paths.DeleteSafely(Paths.Combine(directory, "event_" + Paths.RemoveInvalidCharacters(id) + ".json"));
			}
			foreach (string id in atlases.Keys.Where(id => !keep.Contains(id)).ToList())
			{
				if (atlases[id] != null)
				{
					UnityEngine.Object.Destroy(atlases[id].gameObject);
				}
				atlases.Remove(id);
			}
			var keptFolders = new HashSet<string>(keep.Select(id => Paths.RemoveInvalidCharacters(id)));
			foreach (string path in textures.Keys.Where(p => !keptFolders.Contains(Path.GetFileName(Path.GetDirectoryName(p)))).ToList())
			{
				textures.Remove(path);
			}
			foreach (string folder in Directory.GetDirectories(directory).Where(f => !keptFolders.Contains(Path.GetFileName(f))))
			{
				try
				{
					Directory.Delete(folder, true);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		public void Poll()
		{
			cachedCurrentEvent.Refresh(null);
			cachedCurrentEvent.Poll();
			foreach (CachedJamEvent cached in cachedEvents.Values.ToList())
			{
				cached.Refresh(null);
				cached.Poll();
			}
			if (download != null)
			{
				PollDownload();
			}
			else if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastDownloadFailure, downloadRetrySeconds))
			{
				StartNextDownload();
			}
		}

		void StartNextDownload()
		{
			IEnumerable<CachedJamEvent> all = new[] { cachedCurrentEvent }.Concat(cachedEvents.Values);
			foreach (JamEvent evnt in all.Where(c => c.HasItem()).Select(c => c.Get()).Where(e => e.exists))
			{
				string file = evnt.files.FirstOrDefault(f => !File.Exists(GetFilePath(evnt, f)));
				if (file != null)
				{
					downloadPath = GetFilePath(evnt, file);
					download = new WWW(HTTPRequestHandler.serverUrl + "files/events/" + Uri.EscapeDataString(evnt.id) + "/" + Uri.EscapeDataString(file));
					return;
				}
			}
		}

		void PollDownload()
		{
			if (!string.IsNullOrEmpty(download.error))
			{
				Debug.LogWarning("Jam event file download failed: " + download.error);
				download = null;
				lastDownloadFailure = DateTime.UtcNow;
			}
			else if (download.isDone)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));
					using (FileStream file = AtomicFileWriter.Open(downloadPath))
					{
						file.Write(download.bytes, 0, download.bytes.Length);
					}
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					lastDownloadFailure = DateTime.UtcNow;
				}
				download = null;
			}
		}
	}
}
