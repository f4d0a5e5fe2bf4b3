// Stand-in for Prime31's Play Game Services plugin: the signed-in local player.
public class GPGPlayerInfo
{
	public string playerId;
	public string name;
	public string avatarUrl;
	public string avatarUrlHiRes;
}

public static class PlayGameServices
{
	/// <summary>The signed-in player, or null; GameService.Binding signs in.</summary>
	internal static GPGPlayerInfo localPlayer;

	public static bool isSignedIn()
	{
		return localPlayer != null;
	}

	public static GPGPlayerInfo getLocalPlayerInfo()
	{
		return localPlayer;
	}

	public static void signOut()
	{
		localPlayer = null;
	}
}
