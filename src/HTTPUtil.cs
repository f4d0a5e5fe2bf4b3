using System;
using System.Collections.Generic;

public static class HTTPUtil
{
	/// <summary>
	/// "a=1&amp;b=x%20y" gives {a: "1", b: "x y"}. A name without "=" gets an empty value; a
	/// repeated name keeps its last value. Null or empty text gives an empty dictionary.
	/// </summary>
	public static Dictionary<string, string> ParseQueryString(string query)
	{
		var result = new Dictionary<string, string>();
		if (string.IsNullOrEmpty(query))
		{
			return result;
		}
		if (query[0] == '?')
		{
			query = query.Substring(1);
		}
		foreach (string part in query.Split('&'))
		{
			if (part.Length == 0)
			{
				continue;
			}
			int eq = part.IndexOf('=');
			string name = eq < 0 ? part : part.Substring(0, eq);
			string value = eq < 0 ? string.Empty : part.Substring(eq + 1);
			result[Decode(name)] = Decode(value);
		}
		return result;
	}

	private static string Decode(string text)
	{
		return Uri.UnescapeDataString(text.Replace('+', ' '));
	}
}
