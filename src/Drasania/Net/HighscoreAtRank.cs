using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A score found at a rank (gethighscoreatrank), with the key of its replay blob and the rank
	/// that was asked for.
	/// </summary>
	public class HighscoreAtRank : Highscore
	{
		public string blobKey;
		public float requestedRank;

		/// <summary>
		/// Every field by name, the form ObjectMapper reads back.
		/// </summary>
		public Dictionary<string, object> ToDictionary()
		{
			return GetType().GetFields().ToDictionary(f => f.Name, f => f.GetValue(this));
		}
	}
}
