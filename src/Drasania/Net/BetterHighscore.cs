namespace Drasania.Net
{
	/// <summary>
	/// The nearest score better than the player's own on a board, one that has a replay.
	/// </summary>
	public class BetterHighscore : Highscore
	{
	}
}
