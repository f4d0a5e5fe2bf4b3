/// <summary>
/// Switches that beta builds turn on: everything unlocked, and no score uploads (or none above
/// the bike class maxScoreBike). Release values: nothing unlocked, every score uploaded.
/// </summary>
public static class BetaUtil
{
	public static bool unlockAllBikes = false;
	public static bool unlockAllCustomizables = false;
	public static bool unlockAllDivisions = false;
	public static bool uploadScores = true;
	public static int? maxScoreBike = null;
}
