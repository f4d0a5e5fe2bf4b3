// Stand-in for the Unity engine's Font, Gizmos, StaticBatchingUtility, GUI, GUISkin, GUIStyle, QualitySettings and TouchScreenKeyboard.
namespace UnityEngine
{
	public class Font : Object
	{
		public Font()
		{
			name = "";
		}
	}

	/// <summary>Editor drawing: nothing is drawn or read here.</summary>
	public static class Gizmos
	{
		public static void DrawWireCube(Vector3 center, Vector3 size)
		{
		}
	}

	/// <summary>Batching only saves draw calls, and nothing is drawn here.</summary>
	public static class StaticBatchingUtility
	{
		public static void Combine(GameObject staticBatchRoot)
		{
		}
	}

	public class GUIStyle
	{
	}

	public class GUISkin : Object
	{
		public GUIStyle textArea { get; set; } = new GUIStyle();
	}

	/// <summary>Immediate-mode GUI: no one types into it here, so a text area gives back its text.</summary>
	public static class GUI
	{
		public static string TextArea(Rect position, string text, GUIStyle style) => text;
	}

	public static class QualitySettings
	{
		public static string[] names { get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }

		/// <summary>Nothing here changes the level, so it stays the project's default, Simple.</summary>
		public static int GetQualityLevel() => 2;
	}

	public class TouchScreenKeyboard
	{
		/// <summary>This host has no on-screen keyboard, so none is ever shown.</summary>
		public static bool visible { get { return false; } }
	}

	/// <summary>Puts the asset side's static state back to its start; Host.Start calls it.</summary>
	internal static class EngineAssets
	{
		internal static void Reset()
		{
			AudioSource.played.Clear();
			RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
			RenderTexture.active = null;
		}
	}
}
