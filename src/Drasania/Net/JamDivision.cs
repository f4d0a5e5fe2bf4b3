using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The player's jam division (1 is the best; players start in the last one) and the player's
	/// places in the previous round, as the server last gave them; kept in a file so a change of
	/// division is announced once (isNewDivision, cleared by whoever announces it).
	/// </summary>
	public class JamDivision
	{
		public const int lastDivision = 10;

		readonly string path;
		bool known;

		public int division = lastDivision;
		public int previousDivision = lastDivision;
		public string name;
		public bool isNewDivision;
		public long? lastGlobalRank;
		public long? lastGlobalNumScores;
		public long? lastDivisionRank;
		public long? lastDivisionNumScores;
		public long? lastNationalRank;
		public long? lastNationalNumScores;
		public long? lastRegionalRank;
		public long? lastRegionalNumScores;

		public JamDivision(string path)
		{
			this.path = path;
			try
			{
				if (File.Exists(path))
				{
					Read(JSON.LoadFromFile(path, true));
					known = true;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		void Read(Dictionary<string, object> data)
		{
			division = (int)data.GetValue<long>("division", division);
			previousDivision = (int)data.GetValue<long>("previousDivision", division);
			name = data.GetValue<string>("name", name);
			isNewDivision = data.GetValue<bool>("isNewDivision", false);
			lastGlobalRank = data.GetValue<long>("lastGlobalRank");
			lastGlobalNumScores = data.GetValue<long>("lastGlobalNumScores");
			lastDivisionRank = data.GetValue<long>("lastDivisionRank");
			lastDivisionNumScores = data.GetValue<long>("lastDivisionNumScores");
			lastNationalRank = data.GetValue<long>("lastNationalRank");
			lastNationalNumScores = data.GetValue<long>("lastNationalNumScores");
			lastRegionalRank = data.GetValue<long>("lastRegionalRank");
			lastRegionalNumScores = data.GetValue<long>("lastRegionalNumScores");
		}

		/// <summary>
		/// Takes the server's values; a division other than the one held before (when one was) is new.
		/// </summary>
		public void Update(Dictionary<string, object> data)
		{
			int oldDivision = division;
			int oldPrevious = previousDivision;
			bool wasNew = isNewDivision;
			Read(data);
			previousDivision = known && division != oldDivision ? oldDivision : oldPrevious;
			isNewDivision = wasNew || (known && division != oldDivision);
			known = true;
			Save();
		}

		public void Save()
		{
			try
			{
				JSON.SaveToFile(path, new Dictionary<string, object> {
					{ "division", (long)division }, { "previousDivision", (long)previousDivision }, { "name", name }, { "isNewDivision", isNewDivision },
					{ "lastGlobalRank", lastGlobalRank }, { "lastGlobalNumScores", lastGlobalNumScores }, { "lastDivisionRank", lastDivisionRank },
					{ "lastDivisionNumScores", lastDivisionNumScores }, { "lastNationalRank", lastNationalRank }, { "lastNationalNumScores", lastNationalNumScores },
					{ "lastRegionalRank", lastRegionalRank }, { "lastRegionalNumScores", lastRegionalNumScores }
				});
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
