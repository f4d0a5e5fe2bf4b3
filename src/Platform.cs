using UnityEngine;

/// <summary>
/// Texture quality levels; Platform.device.wantedQuality holds one of them.
/// </summary>
public static class TextureQuality
{
	public const int LD = 0;
	public const int SD = 1;
	public const int HD = 2;
}

/// <summary>
/// What the game adapts to the device: texture quality and scale, tablet or phone layout, screen
/// density and the menu's virtual height. Worked out once by Awake (DebugSettings may override
/// quality, dpi and diagonal controls); Reset works it out again.
/// </summary>
public static class Platform
{
	public class Device
	{
		public int wantedQuality;
		public float doodadSpacingMultiplier;
	}

	// Menus are laid out for a 16:9 screen 640 units high; narrower screens get a taller root.
	private const float menuDesignWidth = 1136f;
	private const int menuDesignHeight = 640;
	// Screens at least this many inches across count as tablets.
	private const float tabletDiagonalInches = 6.5f;

	private static bool initialized;
	private static Device m_device;
	private static float m_dpi;
	private static bool m_isTablet;

	public static void Awake()
	{
		if (initialized)
		{
			return;
		}
		initialized = true;

		DebugSettings debug = DebugSettings.instance;
		m_dpi = debug.dpi > 0 ? debug.dpi : Screen.dpi;

		int longSide = Mathf.Max(Screen.width, Screen.height);
		int shortSide = Mathf.Min(Screen.width, Screen.height);
		if (m_dpi > 0)
		{
			float diagonal = Mathf.Sqrt(longSide * longSide + shortSide * shortSide) / m_dpi;
			m_isTablet = diagonal >= tabletDiagonalInches;
		}
		else
		{
			// Without a density, a squarer screen than 16:10 is taken for a tablet.
			m_isTablet = shortSide > 0 && (float)longSide / shortSide < 1.7f;
		}

		int quality;
		switch (debug.graphicQualityOverride)
		{
			case DebugSettings.OverrideQuality.High: quality = TextureQuality.HD; break;
			case DebugSettings.OverrideQuality.Medium: quality = TextureQuality.SD; break;
			case DebugSettings.OverrideQuality.Low: quality = TextureQuality.LD; break;
			default:
				quality = longSide >= 1920 ? TextureQuality.HD : (longSide >= 960 ? TextureQuality.SD : TextureQuality.LD);
				if (SystemInfo.systemMemorySize > 0 && SystemInfo.systemMemorySize < 1024)
				{
					quality = Mathf.Min(quality, TextureQuality.SD);
				}
				break;
		}

		m_device = new Device();
		m_device.wantedQuality = quality;
		// Low-end devices draw fewer doodads along the track.
		m_device.doodadSpacingMultiplier = quality == TextureQuality.LD ? 1.5f : 1f;
		Debug.Log("Platform: " + Screen.width + "x" + Screen.height + ", dpi " + m_dpi + ", tablet " + m_isTablet + ", quality " + GetTextureQualityText());
	}

	/// <summary>
	/// Forgets what Awake worked out, so it is measured again (used after the HD pack install).
	/// </summary>
	public static void Reset()
	{
		initialized = false;
		Awake();
	}

	public static Device device
	{
		get { Awake(); return m_device; }
	}

	/// <summary>
	/// Size of the loaded textures relative to the originals: 1 for HD, 0.5 otherwise.
	/// </summary>
	public static float textureScale
	{
		get { return device.wantedQuality == TextureQuality.HD ? 1f : 0.5f; }
	}

	public static bool isTablet
	{
		get { Awake(); return m_isTablet; }
	}

	public static bool hasDiagonalControls
	{
		get { return DebugSettings.instance.diagonalControls; }
	}

	/// <summary>
	/// Screen density in dots per inch, or 0 when the device does not report it.
	/// </summary>
	public static float dpi
	{
		get { Awake(); return m_dpi; }
	}

	/// <summary>
	/// The platform part of asset bundle names.
	/// </summary>
	public static string platform
	{
		get
		{
			switch (Application.platform.ToString())
			{
				case "Android": return "android";
				case "IPhonePlayer": return "ios";
				default: return "standalone";
			}
		}
	}

	public static string GetTextureQualityText()
	{
		switch (device.wantedQuality)
		{
			case TextureQuality.HD: return "hd";
			case TextureQuality.SD: return "sd";
			default: return "ld";
		}
	}

	/// <summary>
	/// The size a sprite had in the original, full-size art, from its size in the loaded atlas.
	/// </summary>
	public static float GetOriginalTextureSize(int loadedSize)
	{
		return loadedSize / textureScale;
	}

	/// <summary>
	/// Widget size in menu units for a size measured in loaded texture pixels.
	/// </summary>
	public static int GetMenuWidgetSize(int loadedSize)
	{
		return Mathf.RoundToInt(loadedSize / textureScale);
	}

	/// <summary>
	/// Virtual height of the menu root: 640, or taller on screens narrower than 16:9 so that the
	/// menus' full width still fits.
	/// </summary>
	public static int CalcMenuHeight()
	{
		if (Screen.width <= 0 || Screen.height <= 0)
		{
			return menuDesignHeight;
		}
		float aspect = (float)Screen.width / Screen.height;
		return Mathf.Max(menuDesignHeight, Mathf.RoundToInt(menuDesignWidth / aspect));
	}
}
