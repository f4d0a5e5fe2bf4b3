/// <summary>
/// Career divisions by their place in Divisions.instance.divisions; rookie is the first division,
/// loaded from the "novice" file.
/// </summary>
public enum Division
{
	rookie = 0
}
