using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// A JSON object (string keys, MiniJSON values) read through converting casts. Reading a key
/// gives a Wrapper_DoNotUseDirectly: a missing or mistyped value casts to null for reference and
/// nullable types and throws InvalidCastException for plain value types (WithDefault avoids
/// that). Storing a MutableDictionary or an Array stores the JSON container it wraps, so nested
/// edits reach the outer dictionary.
/// </summary>
public class MutableDictionary
{
	public Dictionary<string, object> hashtable;

	public MutableDictionary()
	{
		hashtable = new Dictionary<string, object>();
	}

	public MutableDictionary(string path) : this(path, false)
	{
	}

	/// <summary>
	/// A missing file always throws. Text that is not a JSON object throws when throwExceptions is
	/// set, otherwise it is logged and the dictionary starts empty.
	/// </summary>
	public MutableDictionary(string path, bool throwExceptions)
	{
		hashtable = JSON.LoadFromFile(path, throwExceptions) ?? new Dictionary<string, object>();
	}

	/// <summary>
	/// Reads JSON from the stream's position to its end; the stream stays open. Throws when the
	/// text is not a JSON object.
	/// </summary>
	public MutableDictionary(Stream stream)
	{
		hashtable = JSON.LoadFromStream(stream, true);
	}

	/// <summary>
	/// Wraps the dictionary itself, not a copy; null gives an empty dictionary.
	/// </summary>
	public MutableDictionary(Dictionary<string, object> dictionary)
	{
		hashtable = dictionary ?? new Dictionary<string, object>();
	}

	public Wrapper_DoNotUseDirectly this[string key]
	{
		get
		{
			object value;
			hashtable.TryGetValue(key, out value);
			return new Wrapper_DoNotUseDirectly(value);
		}
		set
		{
			hashtable[key] = value is null ? null : value.value;
		}
	}

	public ICollection<string> Keys
	{
		get { return hashtable.Keys; }
	}

	public bool HasKey(string key)
	{
		return hashtable.ContainsKey(key);
	}

	public string Serialize()
	{
		return JSON.Serialize(hashtable);
	}

	public void SaveToFile(string path)
	{
		JSON.SaveToFile(path, hashtable);
	}

	public override string ToString()
	{
		return Serialize();
	}

	/// <summary>
	/// A JSON array. Its elements are read as wrappers; enumerating it through IEnumerable gives
	/// the raw values.
	/// </summary>
	public class Array : IEnumerable
	{
		public readonly IList list;

		public Array(IList list)
		{
			this.list = list;
		}

		public int Count
		{
			get { return list.Count; }
		}

		public Wrapper_DoNotUseDirectly this[int index]
		{
			get { return new Wrapper_DoNotUseDirectly(list[index]); }
		}

		public IEnumerator<Wrapper_DoNotUseDirectly> GetEnumerator()
		{
			foreach (object item in list)
			{
				yield return new Wrapper_DoNotUseDirectly(item);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}

	/// <summary>
	/// One value read from a MutableDictionary or an Array. Casting converts it: JSON numbers
	/// arrive as long or double and cast to any numeric type (fractions truncate).
	/// </summary>
	public class Wrapper_DoNotUseDirectly
	{
		public enum InternalType
		{
			Null,
			Bool,
			String,
			Int,
			Long,
			Float,
			Double,
			Dictionary,
			Array,
			Other
		}

		public readonly object value;

		public Wrapper_DoNotUseDirectly(object value)
		{
			this.value = value;
		}

		public InternalType type
		{
			get
			{
				if (value == null) return InternalType.Null;
				if (value is bool) return InternalType.Bool;
				if (value is string) return InternalType.String;
				if (value is int || value is short || value is byte) return InternalType.Int;
				if (value is long) return InternalType.Long;
				if (value is float) return InternalType.Float;
				if (value is double) return InternalType.Double;
				if (value is Dictionary<string, object>) return InternalType.Dictionary;
				if (value is IList) return InternalType.Array;
				return InternalType.Other;
			}
		}

		public Wrapper_DoNotUseDirectly this[string key]
		{
			get
			{
				var dict = value as Dictionary<string, object>;
				object item = null;
				if (dict != null)
				{
					dict.TryGetValue(key, out item);
				}
				return new Wrapper_DoNotUseDirectly(item);
			}
		}

		public int intValue
		{
			get { return (int)this; }
		}

		/// <summary>
		/// The value as T, or defaultValue when it is missing or cannot be converted to T.
		/// </summary>
		public T WithDefault<T>(T defaultValue)
		{
			if (value == null)
			{
				return defaultValue;
			}
			if (value is T)
			{
				return (T)value;
			}
			try
			{
				Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (target == typeof(bool))
				{
					return (T)(object)ToBool(value);
				}
				return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public override string ToString()
		{
			return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		static long ToLong(object v)
		{
			if (v == null) return 0;
			if (v is long) return (long)v;
			if (v is int) return (int)v;
			if (v is double) return (long)(double)v;
			if (v is float) return (long)(float)v;
			if (v is bool) return (bool)v ? 1 : 0;
			var s = v as string;
			if (s != null)
			{
				long l;
				if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
				return (long)double.Parse(s, CultureInfo.InvariantCulture);
			}
			if (v is IConvertible) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
			return 0;
		}

		static double ToDouble(object v)
		{
			if (v == null) return 0;
			if (v is double) return (double)v;
			if (v is bool) return (bool)v ? 1 : 0;
			var s = v as string;
			if (s != null) return double.Parse(s, CultureInfo.InvariantCulture);
			if (v is IConvertible) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
			return 0;
		}

		static bool ToBool(object v)
		{
			if (v == null) return false;
			if (v is bool) return (bool)v;
			var s = v as string;
			if (s != null) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
			return ToDouble(v) != 0;
		}

		static bool IsScalar(object v)
		{
			return v != null && !(v is IDictionary) && !(v is IList);
		}

		static object Scalar(Wrapper_DoNotUseDirectly w, string target)
		{
			if (w is null || !IsScalar(w.value))
			{
				throw new InvalidCastException("Cannot cast " + (w is null || w.value == null ? "a missing value" : w.value.GetType().Name) + " to " + target);
			}
			return w.value;
		}

		public static implicit operator int(Wrapper_DoNotUseDirectly w) { return (int)ToLong(Scalar(w, "int")); }
		public static implicit operator int?(Wrapper_DoNotUseDirectly w) { return w is null || !IsScalar(w.value) ? (int?)null : (int)ToLong(w.value); }
		public static implicit operator long(Wrapper_DoNotUseDirectly w) { return ToLong(Scalar(w, "long")); }
		public static implicit operator byte(Wrapper_DoNotUseDirectly w) { return (byte)ToLong(Scalar(w, "byte")); }
		public static implicit operator float(Wrapper_DoNotUseDirectly w) { return (float)ToDouble(Scalar(w, "float")); }
		public static implicit operator bool(Wrapper_DoNotUseDirectly w) { return ToBool(Scalar(w, "bool")); }
		public static implicit operator string(Wrapper_DoNotUseDirectly w) { return w is null || !IsScalar(w.value) ? null : (w.value as string ?? Convert.ToString(w.value, CultureInfo.InvariantCulture)); }

		public static implicit operator MutableDictionary(Wrapper_DoNotUseDirectly w)
		{
			var dict = w is null ? null : w.value as Dictionary<string, object>;
			return dict == null ? null : new MutableDictionary(dict);
		}

		public static implicit operator Array(Wrapper_DoNotUseDirectly w)
		{
			var list = w is null ? null : w.value as IList;
			return list == null ? null : new Array(list);
		}

		public static implicit operator Wrapper_DoNotUseDirectly(int v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(int? v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(long v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(byte v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(float v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(bool v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(string v) { return new Wrapper_DoNotUseDirectly(v); }
		public static implicit operator Wrapper_DoNotUseDirectly(MutableDictionary v) { return new Wrapper_DoNotUseDirectly(v == null ? null : v.hashtable); }
		public static implicit operator Wrapper_DoNotUseDirectly(Array v) { return new Wrapper_DoNotUseDirectly(v == null ? null : v.list); }
	}
}
