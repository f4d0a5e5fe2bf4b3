using System.Collections.Generic;
using Drasania.Net;

/// <summary>
/// Lets tests finish a friend manager's fetch by hand, as if Facebook had answered with no friends.
/// </summary>
public static class FacebookFriendManager_Test
{
	public static void CompleteUpdate(FacebookFriendManager manager)
	{
		manager.CompleteUpdate(new Dictionary<string, string>(manager.friends ?? new Dictionary<string, string>()));
	}
}
