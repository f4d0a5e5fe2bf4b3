/// <summary>
/// The engine layers the game puts objects on (LayerMask.NameToLayer gives the same numbers).
/// </summary>
public static class GameObjectLayers
{
	public const int Menu = 8;
}
