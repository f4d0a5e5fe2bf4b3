using UnityEngine;

/// <summary>
/// Shared look of jam event screens.
/// </summary>
public static class EventConstants
{
	/// <summary>
	/// Tint of an event logo button while it is held down.
	/// </summary>
	public static readonly Color eventLogoPressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
}
