// Stand-in for the Unity engine's static services (Application, Resources, PlayerPrefs, Time, Debug, Screen, SystemInfo), its attributes and the host's control API.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>What the host (example program, tests) uses to set up and drive the engine.</summary>
	public static class Host
	{
		private static string dataFolder;
		private static string contentFolder;

		/// <summary>Scene name to the code that builds the scene's objects; Application.LoadLevel runs it.</summary>
		public static Dictionary<string, Action> Scenes = new Dictionary<string, Action>();

		/// <summary>Resources path to the component types on the prefab's root.</summary>
		public static Dictionary<string, Type[]> Prefabs = new Dictionary<string, Type[]>();

		/// <summary>Resources path to the code that adds the parts a prefab holds by name (children the game finds), run on its template.</summary>
		public static Dictionary<string, Action<GameObject>> PrefabParts = new Dictionary<string, Action<GameObject>>();

		public static string DataFolder
		{
			get
			{
				if (dataFolder == null)
				{
					Start();
				}
				return dataFolder;
			}
		}

		public static string ContentFolder
		{
			get { return contentFolder ?? (contentFolder = Environment.GetEnvironmentVariable("GAME_CONTENT_DIR") ?? FindContent()); }
			set { contentFolder = value; }
		}

		private static string FindContent()
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
				{
					string path = Path.Combine(d.FullName, "content");
					if (Directory.Exists(path))
					{
						return path;
					}
				}
			}
			return Path.Combine(Directory.GetCurrentDirectory(), "content");
		}

		/// <summary>Resets the whole engine: destroys every object, restarts time and input, and reads PlayerPrefs from the data folder.</summary>
		public static void Start(string dataFolder = null)
		{
			Engine.Reset();
			Host.dataFolder = Path.GetFullPath(dataFolder ?? Environment.GetEnvironmentVariable("GAME_DATA_DIR") ??
				Path.Combine(Path.GetTempPath(), "game-data-" + Guid.NewGuid().ToString("N")));
			foreach (string sub in new[] { "persistent", "cache" })
			{
				Directory.CreateDirectory(Path.Combine(Host.dataFolder, sub));
			}
			WritePackage();
			Time.Reset();
			Input.Reset();
			Screen.Reset();
			Resources.Reset();
			WWW.pending.Clear();
			PlayerPrefs.Load();
			Application.loadedLevelName = "";
			Random.seed = 0;
			EngineAssets.Reset();
		}

		/// <summary>Packs the content folder as the installed package holds it (entries under assets/), so the game extracts it as it does on a device.</summary>
		private static void WritePackage()
		{
			string package = Application.dataPath;
			File.Delete(package);
			using (var zip = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Create))
			{
				foreach (string file in Directory.Exists(ContentFolder) ? Directory.GetFiles(ContentFolder, "*", SearchOption.AllDirectories) : new string[0])
				{
					System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, file, "assets/" + Path.GetRelativePath(ContentFolder, file).Replace('\\', '/'));
				}
			}
		}

		/// <summary>One frame: FixedUpdate steps, Update, Invoke and coroutines, LateUpdate, end-of-frame coroutines, destruction, then a requested level load.</summary>
		public static void RunFrame()
		{
			if (dataFolder == null)
			{
				Start();
			}
			Engine.RunFrame();
		}

		public static void RunFrames(int n)
		{
			for (int i = 0; i < n; i++)
			{
				RunFrame();
			}
		}

		/// <summary>The live game objects (active or not), in creation order.</summary>
		public static IEnumerable<GameObject> AllObjects { get { return Engine.LiveObjects().ToArray(); } }

		/// <summary>Gives the component's null serialized fields what a prefab would hold (see Host.Prefabs).</summary>
		public static void Fill(Component component)
		{
			Engine.Fill(component, component.GetType(), component.gameObject, 0);
		}

		/// <summary>Sends OnApplicationPause(paused) and OnApplicationFocus(!paused), as a device does when the app goes to the background and back.</summary>
		public static void Pause(bool paused)
		{
			Engine.SendToAll("OnApplicationPause", paused);
			Engine.SendToAll("OnApplicationFocus", !paused);
		}

		/// <summary>Quits the app as a device does, which writes PlayerPrefs.</summary>
		public static void Quit()
		{
			PlayerPrefs.Save();
		}
	}

	public static class Application
	{
		public static string persistentDataPath { get { return Path.Combine(Host.DataFolder, "persistent"); } }

		public static string temporaryCachePath { get { return Path.Combine(Host.DataFolder, "cache"); } }

		/// <summary>The installed package (a zip of the content under assets/), as on the device.</summary>
		public static string dataPath { get { return Path.Combine(Host.DataFolder, "package.apk"); } }

		/// <summary>
		/// The platform is fixed at Android and isEditor at false, whatever machine runs the code,
		/// while Unity reports the platform the player actually runs on.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }

		public static bool isEditor { get { return false; } }

		/// <summary>The game runs as the player does, never in the editor's edit mode.</summary>
		public static bool isPlaying { get { return true; } }

		/// <summary>The language of the host's culture (English for the invariant culture).</summary>
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo c = CultureInfo.CurrentUICulture;
				while (!c.IsNeutralCulture && !c.Equals(CultureInfo.InvariantCulture))
				{
					c = c.Parent;
				}
				SystemLanguage lang;
				if (c.Equals(CultureInfo.InvariantCulture))
				{
					return SystemLanguage.English;
				}
				return Enum.TryParse(c.EnglishName.Split(' ')[0], out lang) ? lang : SystemLanguage.Unknown;
			}
		}

		public static string loadedLevelName { get; internal set; } = "";

		/// <summary>Loads the level at the end of the current frame (at once outside a frame).</summary>
		public static void LoadLevel(string name)
		{
			if (name == null || !Host.Scenes.ContainsKey(name))
			{
				Debug.LogError("Level '" + name + "' (-1) couldn't be loaded because it has not been added to the build settings.");
				return;
			}
			Engine.LoadLevel(name);
		}

		/// <summary>
		/// The stub only logs the URL, while Unity hands it to the system to open, such as in a
		/// browser.
		/// </summary>
		public static void OpenURL(string url)
		{
			Debug.Log("OpenURL: " + url);
		}
	}

	public static class Resources
	{
		private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

		internal static void Reset()
		{
			templates.Clear();
			assets.Clear();
		}

		private static GameObject Template(string path, Type component)
		{
			GameObject g;
			if (templates.TryGetValue(path, out g))
			{
				return g;
			}
			Type[] types;
			if (!Host.Prefabs.TryGetValue(path, out types))
			{
				types = Host.Prefabs.FirstOrDefault(p => string.Equals(p.Key, path, StringComparison.OrdinalIgnoreCase)).Value ??
					(component == null ? null : new[] { component });
			}
			if (types == null)
			{
				return null;
			}
			Action<GameObject> parts;
			Host.PrefabParts.TryGetValue(path, out parts);
			return templates[path] = Engine.BuildTemplate(Path.GetFileName(path), types, parts);
		}

		// A placeholder asset, or the content file under Resources/ with that path (any extension).
		private static Object Asset(string path, Type type)
		{
			Object found;
			if (assets.TryGetValue(path, out found) && type.IsInstanceOfType(found))
			{
				return found;
			}
			string dir = Path.Combine(Host.ContentFolder, "Resources", Path.GetDirectoryName(path) ?? "");
			string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
			string ext = file == null ? "" : Path.GetExtension(file).ToLowerInvariant();
			if (type == typeof(Object))
			{
				type = file == null ? null : ext == ".wav" || ext == ".ogg" || ext == ".mp3" ? typeof(AudioClip) :
					ext == ".png" || ext == ".jpg" ? typeof(Texture2D) : typeof(TextAsset);
			}
			if (type == null || type.IsAbstract)
			{
				return null;
			}
			if (type == typeof(TextAsset))
			{
				found = file == null ? null : new TextAsset(File.ReadAllBytes(file));
			}
			else if (type == typeof(Texture2D))
			{
				// A path with no file still yields a blank 2 by 2 texture here, while Unity's
				// Resources.Load returns null when no asset exists at the path.
				Texture2D tex = new Texture2D(2, 2);
				if (file != null)
				{
					tex.LoadImage(File.ReadAllBytes(file));
				}
				found = tex;
			}
			else
			{
				// Any other type, such as AudioClip, gets a new blank instance from its
				// parameterless constructor even when no file exists, while Unity returns null for
				// a missing asset.
				found = type.GetConstructor(Type.EmptyTypes)?.Invoke(null) as Object;
			}
			if ((object)found != null)
			{
				found.name = Path.GetFileName(path);
				assets[path] = found;
			}
			return found;
		}

		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		public static T Load<T>(string path) where T : Object
		{
			return (T)Load(path, typeof(T));
		}

		/// <summary>Prefabs come from Host.Prefabs (a component type asked for and not listed makes a prefab of its own); other assets are blank placeholders.</summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			Type type = systemTypeInstance;
			if (type == typeof(GameObject) || type == typeof(Object))
			{
				return (Object)Template(path, null) ?? (type == typeof(Object) ? Asset(path, type) : null);
			}
			if (typeof(Component).IsAssignableFrom(type))
			{
				return Template(path, type)?.GetComponent(type);
			}
			return Asset(path, type);
		}

		/// <summary>
		/// Unity returns an AsyncOperation and unloads unreferenced assets, while this stub returns
		/// nothing and only runs a garbage collection.
		/// </summary>
		public static void UnloadUnusedAssets()
		{
			GC.Collect();
		}

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			return Engine.Tracked(type).Where(o => !o.destroyed).ToArray();
		}
	}

	/// <summary>Kept in prefs.json in the data folder; written by Save.</summary>
	public static class PlayerPrefs
	{
		private static Dictionary<string, object> prefs;

		private static Dictionary<string, object> Prefs
		{
			get
			{
				if (prefs == null)
				{
					Load();
				}
				return prefs;
			}
		}

		private static string FilePath
		{
			get { return Path.Combine(Host.DataFolder, "prefs.json"); }
		}

		internal static void Load()
		{
			prefs = new Dictionary<string, object>();
			if (!File.Exists(FilePath))
			{
				return;
			}
			using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
			{
				foreach (JsonProperty section in doc.RootElement.EnumerateObject())
				{
					foreach (JsonProperty p in section.Value.EnumerateObject())
					{
						prefs[p.Name] = section.Name == "int" ? p.Value.GetInt32() : section.Name == "float" ? p.Value.GetSingle() : (object)p.Value.GetString();
					}
				}
			}
		}

		public static void Save()
		{
			var sections = new Dictionary<string, Dictionary<string, object>>
			{
				{ "int", Prefs.Where(p => p.Value is int).ToDictionary(p => p.Key, p => p.Value) },
				{ "float", Prefs.Where(p => p.Value is float).ToDictionary(p => p.Key, p => p.Value) },
				{ "string", Prefs.Where(p => p.Value is string).ToDictionary(p => p.Key, p => p.Value) },
			};
			File.WriteAllText(FilePath, JsonSerializer.Serialize(sections, new JsonSerializerOptions { WriteIndented = true }));
		}

		private static T Get<T>(string key, T defaultValue)
		{
			object v;
			return Prefs.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			return Get(key, defaultValue);
		}

		public static float GetFloat(string key, float defaultValue = 0f)
		{
			return Get(key, defaultValue);
		}

		public static string GetString(string key, string defaultValue = "")
		{
			return Get(key, defaultValue);
		}

		public static void SetInt(string key, int value)
		{
			Prefs[key] = value;
		}

		public static void SetFloat(string key, float value)
		{
			Prefs[key] = value;
		}

		public static void SetString(string key, string value)
		{
			Prefs[key] = value ?? "";
		}

		public static bool HasKey(string key)
		{
			return Prefs.ContainsKey(key);
		}
	}

	/// <summary>Each frame is 1/60 s of game time (times timeScale) and of real time, so runs repeat exactly.</summary>
	public static class Time
	{
		private const float frameStep = 1f / 60f;
		private static double now;
		private static double fixedNow;
		private static double real;
		private static bool inFixed;

		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = frameStep;
		public static int frameCount { get; private set; }

		/// <summary>
		/// The deltaTime is a fixed 1/60 s times timeScale, not the measured frame time Unity
		/// gives, so at timeScale 0.5 every frame reports about 0.00833 s.
		/// </summary>
		public static float deltaTime { get { return inFixed ? fixedDeltaTime : frameStep * timeScale; } }

		public static float time { get { return (float)(inFixed ? fixedNow : now); } }

		/// <summary>
		/// The realtimeSinceStartup value advances 1/60 s per frame in BeginFrame, not by
		/// wall-clock time as in Unity, so it stands still between frames.
		/// </summary>
		public static float realtimeSinceStartup { get { return (float)real; } }

		internal static void Reset()
		{
			now = fixedNow = real = 0;
			frameCount = 0;
			inFixed = false;
			timeScale = 1f;
			fixedDeltaTime = frameStep;
		}

		internal static void BeginFrame()
		{
			frameCount++;
			now += frameStep * timeScale;
			real += frameStep;
		}

		internal static bool BeginFixedStep()
		{
			if (fixedDeltaTime > 0f && fixedNow + fixedDeltaTime <= now + 1e-6 && (now - fixedNow) < 20 * fixedDeltaTime)
			{
				fixedNow += fixedDeltaTime;
				inFixed = true;
				return true;
			}
			if (fixedNow + fixedDeltaTime <= now + 1e-6)
			{
				fixedNow = now;
			}
			inFixed = false;
			return false;
		}
	}

	public static class Debug
	{
		/// <summary>
		/// The isDebugBuild value is always false here, while Unity returns true in the editor and
		/// in development builds.
		/// </summary>
		public static bool isDebugBuild { get { return false; } }

		public static void Log(object message, Object context = null)
		{
			Console.Out.WriteLine(message ?? "Null");
		}

		public static void LogWarning(object message, Object context = null)
		{
			Console.Out.WriteLine("Warning: " + (message ?? "Null"));
		}

		public static void LogError(object message, Object context = null)
		{
			Console.Error.WriteLine("Error: " + (message ?? "Null"));
		}

		public static void LogException(Exception exception, Object context = null)
		{
			Console.Error.WriteLine("Exception: " + exception);
		}

		/// <summary>Lines are drawn only in the editor's scene view; nothing here shows them.</summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f)
		{
		}
	}

	public static class Screen
	{
		public static int width { get; private set; }
		public static int height { get; private set; }
		public static float dpi { get; private set; }
		public static ScreenOrientation orientation { get; set; }
		public static int sleepTimeout { get; set; }
		public static bool autorotateToLandscapeLeft { get; set; }
		public static bool autorotateToLandscapeRight { get; set; }
		public static bool autorotateToPortrait { get; set; }
		public static bool autorotateToPortraitUpsideDown { get; set; }

		static Screen()
		{
			Reset();
		}

		internal static void Reset()
		{
			// The screen is fixed at 1280 by 720 at 320 dpi, while Unity reports the real display.
			width = 1280;
			height = 720;
			dpi = 320f;
			orientation = ScreenOrientation.LandscapeLeft;
			sleepTimeout = SleepTimeout.SystemSetting;
			autorotateToLandscapeLeft = autorotateToLandscapeRight = autorotateToPortrait = autorotateToPortraitUpsideDown = true;
		}
	}

	/// <summary>The host machine's figures where .NET has them; no graphics device.</summary>
	public static class SystemInfo
	{
		public static string deviceModel { get { return Environment.MachineName; } }

		public static string deviceUniqueIdentifier
		{
			get
			{
				string path = Path.Combine(Host.DataFolder, "device-id");
				if (!File.Exists(path))
				{
					File.WriteAllText(path, Guid.NewGuid().ToString("N"));
				}
				return File.ReadAllText(path).Trim();
			}
		}

		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }

		public static int processorCount { get { return Environment.ProcessorCount; } }

		public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }

		/// <summary>
		/// The stub reports the memory the .NET garbage collector sees as available, in megabytes,
		/// while Unity reports the device's system memory.
		/// </summary>
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }

		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static string graphicsDeviceVendor { get { return "None"; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static int graphicsDeviceID { get { return 0; } }
		public static int graphicsDeviceVendorID { get { return 0; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static int graphicsPixelFillrate { get { return -1; } }
		public static int graphicsShaderLevel { get { return 0; } }
		public static int maxTextureSize { get { return 4096; } }
		public static string npotSupport { get { return "Full"; } }
		public static int supportedRenderTargetCount { get { return 1; } }
		public static bool supportsAccelerometer { get { return true; } }
		public static bool supportsComputeShaders { get { return false; } }
		public static bool supportsGyroscope { get { return false; } }
		public static bool supportsImageEffects { get { return false; } }
		public static bool supportsInstancing { get { return false; } }
		public static bool supportsLocationService { get { return false; } }
		public static bool supportsRenderTextures { get { return true; } }
		public static bool supportsRenderToCubemap { get { return false; } }
		public static bool supportsShadows { get { return false; } }
		public static bool supportsSparseTextures { get { return false; } }
		public static bool supportsStencil { get { return false; } }
		public static bool supportsVertexPrograms { get { return true; } }
		public static bool supportsVibration { get { return false; } }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	/// <summary>
	/// The RangeAttribute derives straight from Attribute here, while Unity's RangeAttribute
	/// derives from PropertyAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly float min;
		public readonly float max;

		public RangeAttribute(float min, float max)
		{
			this.min = min;
			this.max = max;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;
		public Type m_Type1;
		public Type m_Type2;

		public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null)
		{
			m_Type0 = requiredComponent;
			m_Type1 = requiredComponent2;
			m_Type2 = requiredComponent3;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}
}
