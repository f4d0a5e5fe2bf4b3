namespace Drasania.Net
{
	/// <summary>
	/// A completed round from the player's side: both runs (a null score is a race not finished,
	/// measured by its distance), who won (null for a draw) and the match record after it. The
	/// round's board holds both replays.
	/// </summary>
	public class ChallengeResults
	{
		public string challengeId;
		public string level;
		public string boardId;
		public long? myScore;
		public long myDistance;
		public long? opponentScore;
		public long opponentDistance;
		public bool? won;
		public long wins;
		public long losses;
	}
}
