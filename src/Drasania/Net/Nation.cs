using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A nation a player can race for, with its regions (empty for most nations). The list is read
	/// once from Nations.json in the game's content.
	/// </summary>
	public class Nation
	{
		public readonly string id;
		public readonly string name;
		public readonly string nativeName;
		public readonly string phoneCode;
		public readonly List<Region> regions;

		static List<Nation> all;

		Nation(Dictionary<string, object> data)
		{
			id = data.GetRequiredValue<string>("id");
			name = data.GetRequiredValue<string>("name");
			nativeName = data.GetValue<string>("nativeName", null);
			phoneCode = data.GetValue<string>("phone", string.Empty);
			regions = data.GetValue<List<object>>("regions", new List<object>()).Select(r => new Region((Dictionary<string, object>)r)).ToList();
		}

		public static List<Nation> nations
		{
			get
			{
				if (all == null)
				{
					var data = JSON.LoadFromFile(Path.Combine(Paths.AppContentDataPath, "Nations.json"), true);
					all = data.GetRequiredValue<List<object>>("nations").Select(n => new Nation((Dictionary<string, object>)n)).ToList();
				}
				return all;
			}
		}

		/// <summary>
		/// Null for a null or unknown id.
		/// </summary>
		public static Nation GetNation(string id)
		{
			return id == null ? null : nations.FirstOrDefault(n => n.id == id);
		}

		public Region GetRegion(string regionId)
		{
			return regionId == null ? null : regions.FirstOrDefault(r => r.id == regionId);
		}

		/// <summary>
		/// The name in the nation's own language when known, else the English name.
		/// </summary>
		public string TryGetNativeName()
		{
			return nativeName ?? name;
		}
	}

	public class Region
	{
		public readonly string id;
		public readonly string name;
		public readonly string nativeName;

		public Region(Dictionary<string, object> data)
		{
			id = data.GetRequiredValue<string>("id");
			name = data.GetRequiredValue<string>("name");
			nativeName = data.GetValue<string>("nativeName", null);
		}

		public string TryGetNativeName()
		{
			return nativeName ?? name;
		}
	}
}
