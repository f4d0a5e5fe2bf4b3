namespace Drasania.Net
{
	/// <summary>
	/// Stands in the friend manager's place for sign-in services that have no friend list (Google
	/// Play): such a player has no friends to fetch.
	/// </summary>
	public class DummyFriendManager
	{
	}
}
