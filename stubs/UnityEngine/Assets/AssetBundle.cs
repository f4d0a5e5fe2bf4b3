// Stand-in for the Unity engine's AssetBundle and TextAsset (a bundle is a zip file or a folder of plain files).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;

		public TextAsset() : this(new byte[0])
		{
		}

		public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text ?? ""))
		{
		}

		public TextAsset(byte[] bytes)
		{
			data = bytes ?? new byte[0];
			name = "";
		}

		public byte[] bytes { get { return (byte[])data.Clone(); } }

		/// <summary>UTF-8 text without a byte order mark.</summary>
		public string text
		{
			get
			{
				int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(data, skip, data.Length - skip);
			}
		}
	}

	/// <summary>
	/// Assets are found by path inside the bundle or by file name, with or without extension,
	/// ignoring case. Text assets, textures (PNG) and sound clips (blank) are read from the files.
	/// </summary>
	public class AssetBundle : Object
	{
		readonly Dictionary<string, Func<byte[]>> files = new Dictionary<string, Func<byte[]>>(StringComparer.OrdinalIgnoreCase);
		ZipArchive zip;

		AssetBundle()
		{
		}

		void Add(string path, Func<byte[]> read)
		{
			path = path.Replace('\\', '/');
			string file = Path.GetFileName(path);
			foreach (string key in new[] { path, Path.ChangeExtension(path, null), file, Path.GetFileNameWithoutExtension(file) })
			{
				if (!files.ContainsKey(key))
				{
					files[key] = read;
				}
			}
		}

		/// <summary>Null when the path is neither a folder nor a readable zip file.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			AssetBundle bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
			if (Directory.Exists(path))
			{
				foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
				{
					string full = f;
					bundle.Add(Path.GetRelativePath(path, f), () => File.ReadAllBytes(full));
				}
				return bundle;
			}
			try
			{
				bundle.zip = ZipFile.OpenRead(path);
			}
			catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
			{
				Debug.LogError("Unable to read header from archive file: " + path);
				return null;
			}
			foreach (ZipArchiveEntry entry in bundle.zip.Entries)
			{
				if (entry.Name.Length == 0)
				{
					continue;
				}
				ZipArchiveEntry e = entry;
				bundle.Add(e.FullName, () =>
				{
					using (Stream s = e.Open())
					{
						MemoryStream m = new MemoryStream();
						s.CopyTo(m);
						return m.ToArray();
					}
				});
			}
			return bundle;
		}

		public bool Contains(string name) => files.ContainsKey(name);
		public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
		public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

		public Object LoadAsset(string name, Type type)
		{
			Func<byte[]> read;
			if (!files.TryGetValue(name, out read))
			{
				return null;
			}
			string assetName = Path.GetFileNameWithoutExtension(name);
			byte[] data = read();
			if (type.IsAssignableFrom(typeof(TextAsset)))
			{
				return new TextAsset(data) { name = assetName };
			}
			if (type.IsAssignableFrom(typeof(Texture2D)))
			{
				Texture2D tex = new Texture2D(2, 2);
				tex.name = assetName;
				return tex.LoadImage(data) ? tex : null;
			}
			if (type.IsAssignableFrom(typeof(AudioClip)))
			{
				return new AudioClip { name = assetName };
			}
			return null;
		}

		/// <summary>Closes the bundle's file; objects already loaded stay usable.</summary>
		public void Unload(bool unloadAllLoadedObjects)
		{
			files.Clear();
			if (zip != null)
			{
				zip.Dispose();
				zip = null;
			}
		}
	}
}
