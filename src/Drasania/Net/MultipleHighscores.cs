using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The scores ranked just above and just below the player's own on a board, each list in board
	/// order (best first).
	/// </summary>
	public class MultipleHighscores
	{
		public List<Highscore> betterScores = new List<Highscore>();
		public List<Highscore> worseScores = new List<Highscore>();
	}
}
