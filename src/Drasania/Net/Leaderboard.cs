using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// The scores of one board, or one page of them. cursor asks for the next page and is null on
	/// the last; isFetched stays false until the server has answered for it.
	/// </summary>
	public class Leaderboard
	{
		public readonly string boardId;
		public string cursor;
		public bool isFetched;
		internal readonly List<Highscore> highscores;

		public Leaderboard(string boardId, List<Highscore> highscores, string cursor)
		{
			this.boardId = boardId;
			this.highscores = highscores ?? new List<Highscore>();
			this.cursor = cursor;
		}

		public int Count
		{
			get { return highscores.Count; }
		}

		/// <summary>
		/// Best (lowest) score first; equal scores keep the server's order.
		/// </summary>
		public IList<Highscore> GetSortedList()
		{
			return highscores.OrderBy(h => h.score).ToList();
		}

		/// <summary>
		/// The player's best entry, or null.
		/// </summary>
		public Highscore GetScore(string userId)
		{
			return userId == null ? null : highscores.Where(h => h.userId == userId).OrderBy(h => h.score).FirstOrDefault();
		}

		/// <summary>
		/// The worst score listed, or null for an empty board.
		/// </summary>
		internal long? worstScore
		{
			get { return highscores.Count == 0 ? (long?)null : highscores.Max(h => h.score); }
		}
	}
}
