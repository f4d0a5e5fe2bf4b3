using UnityEngine;

/// <summary>
/// A player's picture, and whether the player chose it in the game (a chosen avatar without a
/// texture means "no picture").
/// </summary>
public class Avatar
{
	public readonly Texture2D texture;
	public readonly bool hasChosenAvatar;

	public Avatar() : this(null, false)
	{
	}

	public Avatar(Texture2D texture) : this(texture, false)
	{
	}

	public Avatar(Texture2D texture, bool hasChosenAvatar)
	{
		this.texture = texture;
		this.hasChosenAvatar = hasChosenAvatar;
	}
}
