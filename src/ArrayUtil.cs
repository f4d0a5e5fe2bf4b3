using System;
using System.Collections.Generic;
using System.Text;

public static class ArrayUtil
{
	/// <summary>
	/// "[a, b, c]", each item written by toString (by its own ToString when toString is null,
	/// "null" for a null item). A null sequence gives "null".
	/// </summary>
	public static string ToString<T>(IEnumerable<T> items, Func<T, string> toString)
	{
		if (items == null)
		{
			return "null";
		}
		var sb = new StringBuilder("[");
		bool first = true;
		foreach (T item in items)
		{
			if (!first)
			{
				sb.Append(", ");
			}
			first = false;
			sb.Append(toString != null ? toString(item) : (item == null ? "null" : item.ToString()));
		}
		return sb.Append(']').ToString();
	}
}
