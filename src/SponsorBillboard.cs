using UnityEngine;

/// <summary>
/// Billboards standing behind the track: one every 120 units, showing the jam event's board
/// (Billboards/&lt;event id&gt;) during an event, else the selected sponsor's (Billboards/&lt;sponsor&gt;).
/// </summary>
public static class SponsorBillboard
{
	private const float spacing = 120f;

	/// <summary>
	/// Places the boards under a new "Billboards" object in the track; nothing without a sponsor
	/// or event.
	/// </summary>
	public static void CreateBillboards(Track track, Drasania.Net.JamEvent evnt)
	{
		string art;
		if (evnt != null && evnt.exists)
		{
			art = "Billboards/" + evnt.id;
		}
		else if (SponsorSelector.currentSponsor != SponsorSelector.Sponsor.None)
		{
			art = "Billboards/" + SponsorSelector.currentSponsor.ToString().ToLowerInvariant();
		}
		else
		{
			return;
		}
		Transform root = new GameObject("Billboards").transform;
		root.parent = track.transform;
		for (float x = spacing; x < track.actualLength; x += spacing)
		{
			Sprite board = Sprite.Create("Billboard", art, "Materials/Textured");
			board.size = new Vector2(6f, 3f);
			board.anchorPoint = new Vector2(0.5f, 0f);
			board.ReMesh();
			board.initialized = true;
			board.transform.parent = root;
			board.transform.position = new Vector3(x, track.GetInterpolatedHeightAt(x) + 0.5f, 2f);
		}
	}
}
