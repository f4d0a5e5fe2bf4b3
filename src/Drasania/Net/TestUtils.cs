using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SharpUnit;

namespace Drasania.Net
{
	/// <summary>
	/// Checks of the requests a test made through TestingWWW.
	/// </summary>
	public static class TestUtils
	{
		/// <summary>
		/// Keys every request carries (identity and signing), which the checks leave aside.
		/// </summary>
		static readonly string[] envelopeKeys = { "game", "version", "platform", "protocolVersion", "authUserId" };

		/// <summary>
		/// Each expected key must be sent with an equal value (numbers compare by value, lists
		/// element by element; an expected null also accepts a missing key). With exactKeys no other
		/// key may be sent.
		/// </summary>
		public static void ValidateTurboNetRequest(Dictionary<string, object> parameters, Dictionary<string, object> expected, bool exactKeys)
		{
			Assert.NotNull(parameters, "no request parameters");
			foreach (KeyValuePair<string, object> pair in expected)
			{
				object actual;
				parameters.TryGetValue(pair.Key, out actual);
				Assert.True(AreEqual(pair.Value, actual), "parameter '" + pair.Key + "': expected " + Describe(pair.Value) + ", got " + Describe(actual));
			}
			if (exactKeys)
			{
				foreach (string key in parameters.Keys.Except(envelopeKeys))
				{
					Assert.True(expected.ContainsKey(key), "unexpected parameter '" + key + "'");
				}
			}
		}

		/// <summary>
		/// Also checks that the request went to the given command.
		/// </summary>
		public static void ValidateTurboNetRequest(TestingWWW www, string command, Dictionary<string, object> parameters, Dictionary<string, object> expected, bool exactKeys)
		{
			Assert.NotNull(www, "no request made");
			string path = new Uri(www.url).AbsolutePath;
			Assert.True(path.EndsWith("/" + command), "expected command '" + command + "', got " + www.url);
			ValidateTurboNetRequest(parameters, expected, exactKeys);
		}

		static bool AreEqual(object expected, object actual)
		{
			if (expected == null || actual == null)
			{
				return expected == actual;
			}
			if (IsNumber(expected) && IsNumber(actual))
			{
				return Convert.ToDecimal(expected) == Convert.ToDecimal(actual);
			}
			var expectedMap = expected as IDictionary;
			var actualMap = actual as IDictionary;
			if (expectedMap != null && actualMap != null)
			{
				return expectedMap.Count == actualMap.Count && expectedMap.Keys.Cast<object>().All(key => actualMap.Contains(key) && AreEqual(expectedMap[key], actualMap[key]));
			}
			var expectedList = expected as IList;
			var actualList = actual as IList;
			if (expectedList != null && actualList != null)
			{
				return expectedList.Count == actualList.Count && Enumerable.Range(0, expectedList.Count).All(i => AreEqual(expectedList[i], actualList[i]));
			}
			return expected.Equals(actual);
		}

		static bool IsNumber(object value)
		{
			return value is int || value is long || value is float || value is double || value is short || value is byte || value is decimal;
		}

		static string Describe(object value)
		{
			return value == null ? "null" : MiniJSON.Json.Serialize(value);
		}
	}
}
