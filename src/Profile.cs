using Drasania.Net;
using UnityEngine;

/// <summary>
/// What the game shows of a player: ids, names, nation and region, and level.
/// </summary>
public class Profile
{
	public string userId;
	public string name;
	public string facebookId;
	public string twitterId;
	public string twitterHandle;
	public Nation nation;
	public Region region;
	public int division;
	public long level;
	public long paragon;
	public float levelProgress;
	public bool isFriend;

	public Profile()
	{
	}

	public Profile(Profile other)
	{
		userId = other.userId;
		name = other.name;
		facebookId = other.facebookId;
		twitterId = other.twitterId;
		twitterHandle = other.twitterHandle;
		nation = other.nation;
		region = other.region;
		division = other.division;
		level = other.level;
		paragon = other.paragon;
		levelProgress = other.levelProgress;
		isFriend = other.isFriend;
	}

	public Profile(Client.UserData userData)
	{
		userId = userData.userId;
		name = string.IsNullOrEmpty(userData.username) ? userData.name : userData.username;
		facebookId = userData.facebookId;
		twitterId = userData.twitterId;
		twitterHandle = userData.twitterHandle;
		nation = Nation.GetNation(userData.nation);
		region = nation == null ? null : nation.GetRegion(userData.region);
		level = userData.level;
		paragon = userData.paragon;
		levelProgress = userData.experienceProgress;
	}

	/// <summary>
	/// "@handle" when the player has a Twitter handle, else the name.
	/// </summary>
	public string GetNameForTwitter()
	{
		return string.IsNullOrEmpty(twitterHandle) ? name : "@" + twitterHandle;
	}

	/// <summary>
	/// The real name when the player is a Facebook friend, else the name.
	/// </summary>
	public string GetNameForFacebook()
	{
		string result = name;
		if (MonoSingleton<TurboNet>.hasInstance && MonoSingleton<TurboNet>.instance.followManager != null)
		{
			MonoSingleton<TurboNet>.instance.followManager.SetRealNameIfFriend(facebookId, null, null, ref result);
		}
		return result;
	}
}
