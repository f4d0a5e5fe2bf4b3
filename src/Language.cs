using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Translated texts. The table is content/Languages/Languages.csv: a header row "KEY,EN,FR,..."
/// and one row per key; an empty cell falls back to English, and a key missing from the table is
/// shown as it is. "\n" in a text is a line break. The chosen language is kept in PlayerPrefs;
/// until one is chosen the device's language is used (English when it is not translated).
/// DebugSettings.overrideLanguage forces DebugSettings.language.
/// </summary>
public class Language
{
	private const string languagePrefKey = "language";

	private static Dictionary<string, string[]> table;

	protected Language()
	{
	}

	private static string tablePath
	{
		get { return Path.Combine(Path.Combine(Paths.AppContentDataPath, "Languages"), "Languages.csv"); }
	}

	public static LanguageCode CurrentLanguage()
	{
		if (DebugSettings.hasInstance && DebugSettings.instance.overrideLanguage)
		{
			return DebugSettings.instance.languageCode;
		}
		LanguageCode saved;
		return Enum.TryParse(PlayerPrefs.GetString(languagePrefKey, string.Empty), out saved)
			? saved : LanguageNameToCode(Application.systemLanguage);
	}

	/// <summary>
	/// Makes code the language of every text fetched from now on and remembers it. reloadTable
	/// reads the translation table from disk again.
	/// </summary>
	public static void SwitchLanguage(LanguageCode code, bool reloadTable)
	{
		if (reloadTable)
		{
			table = null;
		}
		if (PlayerPrefs.GetString(languagePrefKey, string.Empty) == code.ToString())
		{
			return;
		}
		PlayerPrefs.SetString(languagePrefKey, code.ToString());
		PlayerPrefs.Save();
		Debug.Log("Language switched to " + code);
	}

	public static bool HasTranslation(string key)
	{
		return key != null && Lookup(key, LanguageCode.EN) != null;
	}

	/// <summary>
	/// The text for key in the current language, with {0}, {1}... replaced by args.
	/// </summary>
	public static string GetTranslatedText(string key, params object[] args)
	{
		if (key == null)
		{
			return string.Empty;
		}
		string text = Lookup(key, CurrentLanguage()) ?? Lookup(key, LanguageCode.EN) ?? key;
		if (args == null || args.Length == 0)
		{
			return text;
		}
		try
		{
			return string.Format(text, args);
		}
		catch (FormatException)
		{
			Debug.LogWarning("Translation of " + key + " does not take " + args.Length + " argument(s)");
			return text;
		}
	}

	public static LanguageCode LanguageNameToCode(SystemLanguage language)
	{
		switch (language.ToString())
		{
			case "French": return LanguageCode.FR;
			case "Italian": return LanguageCode.IT;
			case "German": return LanguageCode.DE;
			case "Spanish": return LanguageCode.ES;
			case "Swedish": return LanguageCode.SV;
			case "Japanese": return LanguageCode.JA;
			case "Korean": return LanguageCode.KO;
			default: return LanguageCode.EN;
		}
	}

	/// <summary>
	/// Nations (ISO 3166 two-letter codes) whose own names read naturally in the given language.
	/// </summary>
	public static List<string> LanguageCodeToNationIds(LanguageCode code)
	{
		switch (code)
		{
			case LanguageCode.FR: return new List<string> { "FR", "BE", "CH", "LU", "MC", "CA" };
			case LanguageCode.IT: return new List<string> { "IT", "CH", "SM", "VA" };
			case LanguageCode.DE: return new List<string> { "DE", "AT", "CH", "LI", "LU" };
			case LanguageCode.ES: return new List<string> { "ES", "MX", "AR", "CO", "CL", "PE", "VE", "EC", "GT", "CU", "BO", "DO", "HN", "PY", "SV", "NI", "CR", "PA", "UY" };
			case LanguageCode.SV: return new List<string> { "SE", "FI" };
			case LanguageCode.JA: return new List<string> { "JP" };
			case LanguageCode.KO: return new List<string> { "KR" };
			default: return new List<string> { "GB", "US", "IE", "AU", "NZ", "CA" };
		}
	}

	private static string Lookup(string key, LanguageCode code)
	{
		if (table == null)
		{
			table = LoadTable();
		}
		string[] texts;
		if (!table.TryGetValue(key, out texts))
		{
			return null;
		}
		string text = texts[(int)code];
		return string.IsNullOrEmpty(text) ? null : text;
	}

	private static Dictionary<string, string[]> LoadTable()
	{
		var result = new Dictionary<string, string[]>();
		int languageCount = Enum.GetValues(typeof(LanguageCode)).Length;
		try
		{
			using (var reader = new CSVReader(tablePath))
			{
				var posts = new string[64];
				if (!reader.ReadNextLine(posts))
				{
					return result;
				}
				// Column index of each language, from the header row.
				var columns = new int[languageCount];
				for (int i = 0; i < languageCount; i++)
				{
					columns[i] = Array.IndexOf(posts, ((LanguageCode)i).ToString());
				}
				Array.Clear(posts, 0, posts.Length);
				while (reader.ReadNextLine(posts))
				{
					if (!string.IsNullOrEmpty(posts[0]))
					{
						var texts = new string[languageCount];
						for (int i = 0; i < languageCount; i++)
						{
							string text = columns[i] > 0 ? posts[columns[i]] : null;
							texts[i] = text == null ? null : text.Replace("\\n", "\n");
						}
						result[posts[0]] = texts;
					}
					Array.Clear(posts, 0, posts.Length);
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogError("Could not read the translation table " + tablePath + ": " + e.Message);
		}
		return result;
	}
}
