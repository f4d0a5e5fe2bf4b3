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
		public string name { get; set; } = "";
	}

	public class GUISkin : Object
	{
		public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
	}

	/// <summary>Immediate-mode GUI: no one types into it here, so a text area gives back its text.</summary>
	public static class GUI
	{
		public static string TextArea(Rect position, string text, GUIStyle style) => text;
	}

	public static class QualitySettings
	{
		internal static int level = 2;

		public static string[] names { get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }
		public static int GetQualityLevel() => level;
		public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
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
			QualitySettings.level = 2;
		}
	}
}
