using Drasania.Net;

/// <summary>
/// Names a track's leaderboard. The rocket, division, national and regional boards of a track
/// are named from its id.
/// </summary>
public class BoardId
{
	public readonly string id;

	public BoardId(string id)
	{
		this.id = id;
	}

	/// <summary>
	/// The board for runs that used a rocket.
	/// </summary>
	public BoardId rocketId
	{
		get { return id == null ? this : new BoardId(id + "-rocket"); }
	}

	public string GetDivisionId(int division)
	{
		return id + "-division" + division;
	}

	public string GetNationalId(Nation nation)
	{
		return nation == null ? id : id + "-" + nation.id;
	}

	public string GetRegionalId(Nation nation, Region region)
	{
		return region == null ? GetNationalId(nation) : GetNationalId(nation) + "-" + region.id;
	}

	/// <summary>
	/// The boards a score goes to: the world board, and the player's national and regional boards
	/// when known.
	/// </summary>
	public string[] GetBoardIdList(Nation nation, Region region)
	{
		if (nation == null)
		{
			return new[] { id };
		}
		return region == null ? new[] { id, GetNationalId(nation) } : new[] { id, GetNationalId(nation), GetRegionalId(nation, region) };
	}

	/// <summary>
	/// The names of the boards of GetBoardIdList, in the same order.
	/// </summary>
	public string[] GetBoardNameList(string trackName, Nation nation, Region region)
	{
		if (nation == null)
		{
			return new[] { trackName };
		}
		string national = trackName + " (" + nation.name + ")";
		return region == null ? new[] { trackName, national } : new[] { trackName, national, trackName + " (" + region.name + ", " + nation.name + ")" };
	}
}
