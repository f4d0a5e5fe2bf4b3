// Stand-in for the GameService binding to the platform's game service (Google Play Game Services): signs in a local test player.
namespace GameService
{
	public static class Binding
	{
		public static bool isPlayerAuthenticated
		{
			get { return PlayGameServices.isSignedIn(); }
		}

		/// <summary>Signs the local test player in at once, as the service does for an account already on the device.</summary>
		public static void AuthenticateLocalPlayer()
		{
			if (!PlayGameServices.isSignedIn())
				PlayGameServices.localPlayer = new GPGPlayerInfo { playerId = "g-local-player", name = "Local Player" };
		}
	}
}
