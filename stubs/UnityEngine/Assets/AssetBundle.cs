// Stand-in for the Unity engine's AssetBundle and TextAsset (a bundle is a zip file or a folder of plain files).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;

		public TextAsset() : this(new byte[0])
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
		// Lookup key to the file's path inside the bundle.
		readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		string folder;
		ZipArchive zip;

		AssetBundle()
		{
		}

		/// <summary>Null when the path is neither a folder nor a readable zip file.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			AssetBundle bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
			IEnumerable<string> paths;
			if (Directory.Exists(path))
			{
				bundle.folder = path;
				paths = Array.ConvertAll(Directory.GetFiles(path, "*", SearchOption.AllDirectories), f => Path.GetRelativePath(path, f).Replace('\\', '/'));
			}
			else
			{
				try
				{
					bundle.zip = ZipFile.OpenRead(path);
				}
				catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
				{
					Debug.LogError("Unable to read header from archive file: " + path);
					return null;
				}
				paths = bundle.zip.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName);
			}
			foreach (string p in paths)
			{
				foreach (string key in new[] { p, Path.ChangeExtension(p, null), Path.GetFileName(p), Path.GetFileNameWithoutExtension(p) })
				{
					bundle.files.TryAdd(key, p);
				}
			}
			return bundle;
		}

		public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

		/// <summary>Asked as Object, the kind follows the file's extension.</summary>
		public Object LoadAsset(string name, Type type)
		{
			string path;
			if (!files.TryGetValue(name, out path))
			{
				return null;
			}
			string ext = Path.GetExtension(path).ToLowerInvariant();
			if (type == typeof(Object))
			{
				type = ext == ".png" || ext == ".jpg" ? typeof(Texture2D) : ext == ".wav" || ext == ".ogg" || ext == ".mp3" ? typeof(AudioClip) : typeof(TextAsset);
			}
			string assetName = Path.GetFileNameWithoutExtension(path);
			if (type.IsAssignableFrom(typeof(AudioClip)))
			{
				return new AudioClip { name = assetName };
			}
			byte[] data;
			if (zip != null)
			{
				MemoryStream m = new MemoryStream();
				using (Stream s = zip.GetEntry(path).Open())
				{
					s.CopyTo(m);
				}
				data = m.ToArray();
			}
			else
			{
				data = File.ReadAllBytes(Path.Combine(folder, path));
			}
			if (type.IsAssignableFrom(typeof(TextAsset)))
			{
				return new TextAsset(data) { name = assetName };
			}
			if (type.IsAssignableFrom(typeof(Texture2D)))
			{
				Texture2D tex = new Texture2D(2, 2) { name = assetName };
				return tex.LoadImage(data) ? tex : null;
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
