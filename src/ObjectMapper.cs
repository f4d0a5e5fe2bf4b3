using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

/// <summary>
/// Builds an object from a JSON dictionary: each key sets the field or writable property of the
/// same name (case-insensitive), converting JSON numbers, strings and nested objects and arrays
/// to the member's type. Keys without a member are ignored; members without a key keep their
/// defaults.
/// </summary>
public static class ObjectMapper
{
	private const BindingFlags memberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

	/// <summary>
	/// Null for a null dictionary.
	/// </summary>
	public static T Map<T>(Dictionary<string, object> dict) where T : class
	{
		return (T)Map(typeof(T), dict);
	}

	private static object Map(Type type, Dictionary<string, object> dict)
	{
		if (dict == null)
		{
			return null;
		}
		object result = Activator.CreateInstance(type, true);
		foreach (KeyValuePair<string, object> pair in dict)
		{
			FieldInfo field = type.GetField(pair.Key, memberFlags);
			if (field != null)
			{
				field.SetValue(result, Convert(pair.Value, field.FieldType));
				continue;
			}
			PropertyInfo property = type.GetProperty(pair.Key, memberFlags);
			if (property != null && property.CanWrite)
			{
				property.SetValue(result, Convert(pair.Value, property.PropertyType), null);
			}
		}
		return result;
	}

	private static object Convert(object value, Type type)
	{
		if (value == null)
		{
			return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
		}
		if (type.IsInstanceOfType(value))
		{
			return value;
		}
		Type target = Nullable.GetUnderlyingType(type) ?? type;
		if (target.IsEnum)
		{
			return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
		}
		if (target == typeof(DateTime) && !(value is string))
		{
			return new DateTime(System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
		}
		var dict = value as Dictionary<string, object>;
		if (dict != null)
		{
			return Map(target, dict);
		}
		var list = value as IList;
		if (list != null)
		{
			Type element = target.IsArray ? target.GetElementType() : target.GetGenericArguments()[0];
			IList items = target.IsArray ? (IList)Array.CreateInstance(element, list.Count) : (IList)Activator.CreateInstance(target);
			for (int i = 0; i < list.Count; i++)
			{
				if (target.IsArray)
				{
					items[i] = Convert(list[i], element);
				}
				else
				{
					items.Add(Convert(list[i], element));
				}
			}
			return items;
		}
		return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
	}
}
