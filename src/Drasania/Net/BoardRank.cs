using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Where a score would rank on a board: rank 1 is the best, and a score worse than all
	/// numberOfScores others gets numberOfScores + 1.
	/// </summary>
	public class BoardRank
	{
		public string boardId;
		public long score;
		public long rank;
		public long numberOfScores;

		/// <summary>
		/// 0 for the best rank to 1 for the worst; null on a board without scores.
		/// </summary>
		public float? CalcNormalizedRank()
		{
			if (numberOfScores <= 0)
			{
				return null;
			}
			return Mathf.Clamp01((rank - 1) / (float)numberOfScores);
		}
	}
}
