using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The answer to getrankfromscore: one rank for each board asked about.
	/// </summary>
	public class BoardRankList
	{
		public List<BoardRank> ranks = new List<BoardRank>();
	}
}
