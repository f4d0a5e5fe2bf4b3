/// <summary>
/// How a race is started: what is watched or raced against, and on which leaderboard it counts.
/// </summary>
public class GameSystemSettings
{
	public bool isWatchingReplay;
	public bool isPlayingMultiplePeople;
	public bool isPlayingAgainstMyself;
	public bool isPlayingOnLeaderboard;
	public bool isPlayingNationOrRegion;
	public string leaderboardName;
	public Drasania.Net.JamEvent evnt;
}
