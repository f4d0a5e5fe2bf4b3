using UnityEngine;

/// <summary>
/// Picks the sponsor shown around a race. Tracks with billboards (mountain, desert) show the
/// house sponsor, which the analytics report; other tracks show none.
/// </summary>
public static class SponsorSelector
{
	public enum Context
	{
		Default,
		Billboards,
	}

	public enum Sponsor
	{
		None,
		House,
	}

	public static Sponsor currentSponsor { get; private set; }

	public static void SelectSponsor(Context context)
	{
		currentSponsor = context == Context.Billboards ? Sponsor.House : Sponsor.None;
		Debug.Log("Sponsor: " + currentSponsor);
	}
}
