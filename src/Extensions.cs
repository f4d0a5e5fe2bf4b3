/*
 * Stateless extension helpers: content equality for lists and dictionaries, typed lookup in object
 * dictionaries, stream copies with MemoryStream shortcuts, and a median pick by key selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using System.IO;
using Drasania.Utility;
using Drasania.Net.Collections;

public static class Extensions
{
	/// <summary>
	/// Order matters: the counts must match and Equals must hold at every index. Two nulls are
	/// equal through ReferenceEquals.
	/// </summary>
	public static bool IsContentEqual<TSource>(this IList<TSource> first, IList<TSource> second) where TSource : IEquatable<TSource>
	{
		if (ReferenceEquals(first, second))
		{
			return true;
		}

		if (first == null || second == null)
		{
			return false;
		}

		if (first.Count != second.Count)
		{
			return false;
		}

		for (int i = 0; i < first.Count; i++)
		{
			if (!first[i].Equals(second[i]))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Order-insensitive: equal counts plus every key of first found in second mean the key sets
	/// match; a null value equals only another null.
	/// </summary>
	public static bool IsContentEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second) where TKey : IEquatable<TKey> where TValue : IEquatable<TValue>
	{
		if (ReferenceEquals(first, second))
		{
			return true;
		}

		if (first == null || second == null)
		{
			return false;
		}

		if (first.Count != second.Count)
		{
			return false;
		}

		foreach (var pair in first)
		{
			TValue value;
			if (!second.TryGetValue(pair.Key, out value))
			{
				return false;
			}

			if (pair.Value != null && value != null)
			{
				if (!pair.Value.Equals(value))
				{
					return false;
				}
			}
			else if (pair.Value != null && value == null)
			{
				return false;
			}
			else if (pair.Value == null && value != null)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// The default of T if the key is missing or the value is null; Convert.ChangeType handles
	/// widening, for example a long stored for an int.
	/// </summary>
	public static T GetValue<T>(this IDictionary<string, object> dict, string key)
	{
		object value;
		if (!dict.TryGetValue(key, out value) || value == null)
			return default(T);

		Type type = value.GetType();

		// A value not convertible to T, such as text that is not a number, makes ChangeType throw.
		value = Convert.ChangeType(value, typeof(T));

		return (T)value;
	}

	public static void CopyTo(this Stream src, Stream dest)
	{
		// For seekable sources the buffer is the remaining length capped at 8192 bytes; with
		// nothing left it is 0 bytes, Read returns 0, and the loop ends after one empty write.
		int size = (src.CanSeek) ? Math.Min((int)(src.Length - src.Position), 0x2000) : 0x2000;
		byte[] buffer = new byte[size];
		int n;
		do
		{
			n = src.Read(buffer, 0, buffer.Length);
			dest.Write(buffer, 0, n);
		} while (n != 0);
	}

	public static void CopyTo(this MemoryStream src, Stream dest)
	{
		// Writes once, straight from the internal buffer; src.Position is not advanced.
		dest.Write(src.GetBuffer(), (int)src.Position, (int)(src.Length - src.Position));
	}

	public static void CopyTo(this Stream src, MemoryStream dest)
	{
		if (src.CanSeek)
		{
			// dest is grown to its position plus the bytes left in src, then filled in place
			// through GetBuffer; dest.Position stays where it was.
			int pos = (int)dest.Position;
			int length = (int)(src.Length - src.Position) + pos;
			dest.SetLength(length);

			while (pos < length)
				pos += src.Read(dest.GetBuffer(), pos, length - pos);
		}
		else
			src.CopyTo((Stream)dest);
	}

	public static Type Median<Type,Value>(this List<Type> self,Func<Type,Value> value)
	{ 
		if(self.Count == 0)
		{
			return default(Type);
		}

		var list = new List<KeyValuePair<int, Value>>(self.Count);

		for(int i = 0;i < self.Count;i++)
		{ 
			var element = self[i];
			list.Add(new KeyValuePair<int, Value>(i, value(element)));
		}

		// OrderBy is stable and the pairs keep their original indices, so the pick at Count / 2 is
		// the upper middle: keys 5, 1, 3, 2 sort to 1, 2, 3, 5 and return the element keyed 3.
		list = list.OrderBy(pair => pair.Value).ToList();

		return self[list[list.Count / 2].Key];
	}

}
