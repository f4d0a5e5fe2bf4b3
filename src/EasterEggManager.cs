/// <summary>
/// Switches for the hidden extras. With the Aracuan bike on, the bike casts no shadow.
/// </summary>
public static class EasterEggManager
{
	public static bool useAracuanBike;
}
