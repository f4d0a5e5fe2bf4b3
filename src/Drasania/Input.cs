using UnityEngine;

namespace Drasania
{
	/// <summary>
	/// The game's logical buttons ("Accelerate", "Brake", "Pause", ...) over the engine's input. A
	/// logical button reads the engine button of the same name until AssignButton maps it to
	/// other engine buttons (e.g. a game pad button found by SenseInput); the mapping is kept in
	/// PlayerPrefs.
	/// </summary>
	public static class Input
	{
		private const string prefPrefix = "input.";

		/// <summary>
		/// Maps the logical button name to the engine button button, and also to alternative when
		/// it is not null.
		/// </summary>
		public static void AssignButton(string name, string button, string alternative)
		{
			PlayerPrefs.SetString(prefPrefix + name, alternative == null ? button : button + "|" + alternative);
			PlayerPrefs.Save();
		}

		public static bool GetButton(string name)
		{
			foreach (string button in ButtonsFor(name))
			{
				if (UnityEngine.Input.GetButton(button))
				{
					return true;
				}
			}
			return false;
		}

		public static bool GetButtonUp(string name)
		{
			foreach (string button in ButtonsFor(name))
			{
				if (UnityEngine.Input.GetButtonUp(button))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The axis with a dead zone: values within deadZone of rest read 0, and the rest of the
		/// range is stretched back to 0..1 and raised to exponent, keeping its sign, for finer
		/// control near the middle.
		/// </summary>
		public static float GetAxis(string name, float deadZone, float exponent)
		{
			float value = UnityEngine.Input.GetAxis(ButtonsFor(name)[0]);
			float magnitude = Mathf.Abs(value);
			if (magnitude <= deadZone)
			{
				return 0f;
			}
			float scaled = Mathf.Clamp01((magnitude - deadZone) / (1f - deadZone));
			return Mathf.Sign(value) * Mathf.Pow(scaled, exponent);
		}

		private static string[] ButtonsFor(string name)
		{
			string stored = PlayerPrefs.GetString(prefPrefix + name, string.Empty);
			return stored.Length > 0 ? stored.Split('|') : new[] { name };
		}
	}
}
