using UnityEngine;

/// <summary>
/// The operating system's own key click.
/// </summary>
public static class SystemSound
{
	/// <summary>
	/// True when the system plays the click: only iOS offers its keyboard click to apps. Elsewhere
	/// the caller plays the game's own click.
	/// </summary>
	public static bool PlayClick()
	{
		return Application.platform == RuntimePlatform.IPhonePlayer && Config.instance.enableSound;
	}
}
