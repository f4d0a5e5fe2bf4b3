using System.Globalization;

public static class StringUtil
{
	/// <summary>
	/// The whole number in the text, or 0 when there is none.
	/// </summary>
	public static int ToInt(this string text)
	{
		int value;
		return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
	}
}
