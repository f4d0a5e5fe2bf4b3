using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// The player's own scores made on this device, with their replay files, so that boards show
	/// them before the server has them. Only the best score of each board is kept.
	/// </summary>
	public class LocalScores : IEnumerable<LocalScores.Score>
	{
		public class Score
		{
			public string[] boardIds;
			public string[] boardNames;
			public string blobFilePath;
			public long score;
			public long? secondaryScore;
			public IList<string> playedUserIds;
			public Dictionary<string, string> properties;

			public void DeleteBlobFile()
			{
				if (blobFilePath != null)
				{
					Paths.DeleteSafely(blobFilePath);
				}
			}
		}

		readonly List<Score> scores = new List<Score>();

		/// <summary>
		/// Keeps the score when it beats the one kept for its first board (which is then dropped
		/// with its replay file) and returns it; a score that does not is dropped with its replay
		/// file, and null is returned.
		/// </summary>
		public Score AddScore(string[] boardIds, string[] boardNames, string blobFilePath, long score, long? secondaryScore, IList<string> playedUserIds, Dictionary<string, string> properties)
		{
			var added = new Score { boardIds = boardIds, boardNames = boardNames, blobFilePath = blobFilePath, score = score, secondaryScore = secondaryScore, playedUserIds = playedUserIds, properties = properties };
			Score kept = scores.FirstOrDefault(s => s.boardIds[0] == boardIds[0]);
			if (kept != null && kept.score <= score)
			{
				if (blobFilePath != kept.blobFilePath)
				{
					added.DeleteBlobFile();
				}
				return null;
			}
			if (kept != null)
			{
				scores.Remove(kept);
				if (kept.blobFilePath != blobFilePath)
				{
					kept.DeleteBlobFile();
				}
			}
			scores.Add(added);
			return added;
		}

		/// <summary>
		/// The best kept score that went to the board, or null.
		/// </summary>
		public Score FindScore(string boardId)
		{
			return scores.Where(s => s.boardIds.Contains(boardId)).OrderBy(s => s.score).FirstOrDefault();
		}

		public IEnumerator<Score> GetEnumerator()
		{
			return scores.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
