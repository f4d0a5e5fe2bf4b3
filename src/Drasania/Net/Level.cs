namespace Drasania.Net
{
	/// <summary>
	/// A track offered for player-versus-player challenges, as the game server lists it. Downloaded
	/// levels share one archive, each stored under its pathInTrackZip.
	/// </summary>
	public class Level
	{
		public string id;
		public string name;
		public string environment;
		public int laps;

		public string pathInTrackZip
		{
			get { return GetPathFromID(id); }
		}

		public static string GetPathFromID(string id)
		{
			return "levels/" + Paths.RemoveInvalidCharacters(id) + ".zip";
		}
	}
}
