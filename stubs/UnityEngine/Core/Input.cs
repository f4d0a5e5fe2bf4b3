// Stand-in for the Unity engine's Input (keys, buttons, axes, touches, mouse and accelerometer as the host sets them).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>The host sets what is held; each frame sees one snapshot, and a press or release shows as Down/Up in the first frame that sees it.</summary>
	public static class Input
	{
		private static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
		private static HashSet<KeyCode> keys = new HashSet<KeyCode>();
		private static HashSet<KeyCode> keysBefore = new HashSet<KeyCode>();
		private static readonly HashSet<string> buttonsHeld = new HashSet<string>();
		private static HashSet<string> buttons = new HashSet<string>();
		private static HashSet<string> buttonsBefore = new HashSet<string>();
		private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		private static Touch[] touchesHeld = new Touch[0];
		private static Touch[] frameTouches = new Touch[0];
		private static Vector2 scrollHeld;

		public static Vector3 mousePosition { get; private set; }
		public static Vector2 mouseScrollDelta { get; private set; }
		public static Vector3 acceleration { get; private set; }

		static Input()
		{
			Reset();
		}

		internal static void Reset()
		{
			keysHeld.Clear();
			keys.Clear();
			keysBefore.Clear();
			buttonsHeld.Clear();
			buttons.Clear();
			buttonsBefore.Clear();
			axes.Clear();
			touchesHeld = frameTouches = new Touch[0];
			scrollHeld = Vector2.zero;
			mousePosition = Vector3.zero;
			mouseScrollDelta = Vector2.zero;
			acceleration = new Vector3(0f, 0f, -1f);
		}

		internal static void BeginFrame()
		{
			keysBefore = keys;
			keys = new HashSet<KeyCode>(keysHeld);
			buttonsBefore = buttons;
			buttons = new HashSet<string>(buttonsHeld);
			frameTouches = touchesHeld.ToArray();
			mouseScrollDelta = scrollHeld;
			scrollHeld = Vector2.zero;
		}

		// A touch that began or moved is stationary in the next frame; an ended one is gone.
		internal static void EndFrame()
		{
			touchesHeld = touchesHeld.Where(t => t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled).Select(t =>
			{
				t.phase = TouchPhase.Stationary;
				return t;
			}).ToArray();
		}

		// ---- set by the host ----

		public static void SetKey(KeyCode key, bool down)
		{
			if (down)
			{
				keysHeld.Add(key);
			}
			else
			{
				keysHeld.Remove(key);
			}
		}

		public static void SetButton(string name, bool down)
		{
			if (down)
			{
				buttonsHeld.Add(name);
			}
			else
			{
				buttonsHeld.Remove(name);
			}
		}

		public static void SetAxis(string name, float value)
		{
			axes[name] = value;
		}

		/// <summary>The touches of the coming frames; after each frame, began and moved ones turn stationary and ended ones go.</summary>
		public static void SetTouches(Touch[] touches)
		{
			touchesHeld = (touches ?? new Touch[0]).ToArray();
		}

		public static void SetMousePosition(Vector3 position)
		{
			mousePosition = position;
		}

		public static void SetMouseButton(int button, bool down)
		{
			SetKey(KeyCode.Mouse0 + button, down);
		}

		/// <summary>Scroll wheel movement seen by the next frame only.</summary>
		public static void SetMouseScrollDelta(Vector2 delta)
		{
			scrollHeld = delta;
		}

		public static void SetAcceleration(Vector3 value)
		{
			acceleration = value;
		}

		// ---- read by the game ----

		public static bool GetKey(KeyCode key)
		{
			return keys.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return keys.Contains(key) && !keysBefore.Contains(key);
		}

		public static bool GetKeyUp(KeyCode key)
		{
			return !keys.Contains(key) && keysBefore.Contains(key);
		}

		public static bool GetButton(string buttonName)
		{
			return buttons.Contains(buttonName);
		}

		public static bool GetButtonDown(string buttonName)
		{
			return buttons.Contains(buttonName) && !buttonsBefore.Contains(buttonName);
		}

		public static bool GetButtonUp(string buttonName)
		{
			return !buttons.Contains(buttonName) && buttonsBefore.Contains(buttonName);
		}

		public static float GetAxis(string axisName)
		{
			float v;
			return axes.TryGetValue(axisName, out v) ? v : 0f;
		}

		public static bool GetMouseButton(int button)
		{
			return GetKey(KeyCode.Mouse0 + button);
		}

		public static int touchCount { get { return frameTouches.Length; } }

		public static Touch GetTouch(int index)
		{
			return frameTouches[index];
		}
	}
}
