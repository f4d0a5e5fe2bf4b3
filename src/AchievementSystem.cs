using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Achievements;

/// <summary>
/// Achievements and the variables they watch. The definitions come from
/// Achievements/achievements.json in the content folder: an object of achievement id to
/// { title, description, value, iconPrefab, purchaseKey, fields, requirements }, where a
/// requirement is { "achievement": id } or { "variable", "value", "operator", "type",
/// "persistant" } (built by Requirement.CreateVariableRequirement). Setting a variable checks the
/// requirements that watch it, and an unlock checks the requirements naming that achievement.
/// The player's variables and unlocks are saved under the documents folder; persisting variables
/// and unlocks are also merged with the online account, each variable by its merge operator.
/// </summary>
public class AchievementSystem : MonoSingleton<AchievementSystem>, Synchronizable
{
	private readonly Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();
	private readonly Dictionary<string, object> variables = new Dictionary<string, object>();
	private readonly Dictionary<string, MergeOperator> persisting = new Dictionary<string, MergeOperator>();
	private readonly Dictionary<string, long> changeTimes = new Dictionary<string, long>();
	// Requirements by the variable name or achievement id they watch.
	private readonly Dictionary<string, List<Requirement>> watchers = new Dictionary<string, List<Requirement>>();
	private bool isDirty;

	/// <summary>
	/// Set when the definitions could not be loaded; startup rethrows it.
	/// </summary>
	public Exception exceptionWhileLoading { get; private set; }

	public string identifier
	{
		get { return "Achievements"; }
	}

	public bool isPublic
	{
		get { return false; }
	}

	internal IEnumerable<Achievement> allAchievements
	{
		get { return achievements.Values; }
	}

	protected override void Init()
	{
		base.Init();
		try
		{
			LoadDefinitions();
			GameAchievements.VerifyLoadedAchievements(achievements);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			exceptionWhileLoading = e;
		}
		try
		{
			LoadProgress();
		}
		catch (Exception e)
		{
			BugReportUtil.SendReport("AchievementSystem", "Exception while loading achievement progress.", e, null);
			Synchronizer.instance.needsForcedSynchronization = true;
		}
		// Loading is no change to save.
		isDirty = false;
		Synchronizer.instance.AddSynchronizeable(this);
	}

	protected override void OnDestroy()
	{
		if (weakInstance == this && Synchronizer.hasInstance)
		{
			Synchronizer.instance.RemoveSynchronizeable(this);
		}
		base.OnDestroy();
	}

	private void LoadDefinitions()
	{
		string path = Paths.Combine(Paths.AppContentDataPath, "Achievements", "achievements.json");
		MutableDictionary definitions = new MutableDictionary(path, true);
		foreach (string id in definitions.Keys)
		{
			MutableDictionary definition = (MutableDictionary)definitions[id];
			MutableDictionary fields = (MutableDictionary)definition["fields"];
			Achievement achievement = new Achievement
			{
				id = id,
				title = (string)definition["title"],
				description = (string)definition["description"],
				value = definition["value"].WithDefault(0),
				iconPrefab = (string)definition["iconPrefab"],
				purchaseKey = (string)definition["purchaseKey"],
				fields = fields != null ? fields.hashtable : new Dictionary<string, object>()
			};
			achievements[id] = achievement;
			MutableDictionary.Array requirements = (MutableDictionary.Array)definition["requirements"];
			for (int i = 0; requirements != null && i < requirements.Count; i++)
			{
				MutableDictionary entry = (MutableDictionary)requirements[i];
				string watched;
				Requirement requirement;
				if (entry.HasKey("achievement"))
				{
					watched = (string)entry["achievement"];
					requirement = new UnlockedAchievementRequirement(watched);
				}
				else
				{
					watched = (string)entry["variable"];
					Operator op;
					Enum.TryParse(entry["operator"].WithDefault("Invalid"), out op);
					requirement = Requirement.CreateVariableRequirement(watched, entry["value"], entry["persistant"].WithDefault(false), op, (string)entry["type"]);
					if (requirement == null)
					{
						throw new Exception("Bad requirement " + i + " of achievement \"" + id + "\"");
					}
				}
				requirement.requiresThis.Add(achievement);
				achievement.requirements.Add(requirement);
				List<Requirement> list;
				if (!watchers.TryGetValue(watched, out list))
				{
					watchers[watched] = list = new List<Requirement>();
				}
				list.Add(requirement);
			}
		}
	}

	private static string GetSavePath()
	{
		return Paths.Combine(Paths.DocumentsPath, DebugSettings.instance.useRawUserFiles ? "achievements.json" : "achievements.msm2");
	}

	private void LoadProgress()
	{
		string path = GetSavePath();
		if (!File.Exists(path))
		{
			return;
		}
		FromDictionary(DebugSettings.instance.useRawUserFiles ? JSON.LoadFromFile(path, true) : ZipUtil.LoadJSONEncrypted(path, true));
	}

	public Achievement GetAchievement(string id)
	{
		Achievement achievement;
		achievements.TryGetValue(id, out achievement);
		return achievement;
	}

	public Achievement GetAchievementByPurchaseKey(string purchaseKey)
	{
		foreach (Achievement achievement in achievements.Values)
		{
			if (achievement.purchaseKey != null && achievement.purchaseKey == purchaseKey)
			{
				return achievement;
			}
		}
		return null;
	}

	public bool HasAchievement(string id)
	{
		return achievements.ContainsKey(id);
	}

	internal bool HasVariable(string name)
	{
		return variables.ContainsKey(name);
	}

	/// <summary>
	/// Stored numbers are converted to T (a loaded 5L reads as int 5); a missing variable, or one
	/// that does not convert, gives defaultValue.
	/// </summary>
	public T GetVariable<T>(string name, T defaultValue)
	{
		object value;
		if (!variables.TryGetValue(name, out value) || value == null)
		{
			return defaultValue;
		}
		if (value is T)
		{
			return (T)value;
		}
		try
		{
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}

	/// <summary>
	/// An unchanged value does nothing; a change marks the system dirty (saved by SaveIfDirty) and
	/// checks the requirements watching the variable, showing what they unlock.
	/// </summary>
	public void SetVariable<T>(string name, T value)
	{
		object old;
		if (variables.TryGetValue(name, out old) && Equals(old, value))
		{
			return;
		}
		variables[name] = value;
		changeTimes[name] = DateTime.UtcNow.Ticks;
		isDirty = true;
		CheckWatchers(name, DisplayMode.Notification);
	}

	/// <summary>
	/// A persisting variable is merged with the account's copy by the operator: Max keeps the
	/// larger value, Min the smaller, Newest the later change.
	/// </summary>
	public void MarkVariableAsPersisting(string name, MergeOperator mergeOperator)
	{
		MergeOperator current;
		if (!persisting.TryGetValue(name, out current) || current != mergeOperator)
		{
			persisting[name] = mergeOperator;
			isDirty = true;
		}
	}

	internal void AchievementUnlocked(Achievement achievement, DisplayMode displayMode)
	{
		isDirty = true;
		if (displayMode == DisplayMode.Notification)
		{
			GameAchievements.ShowAchievement(achievement);
		}
		CheckWatchers(achievement.id, displayMode);
	}

	private void CheckWatchers(string name, DisplayMode displayMode)
	{
		List<Requirement> list;
		if (watchers.TryGetValue(name, out list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].Check(displayMode);
			}
		}
	}

	/// <summary>
	/// Checks every requirement, unlocking whatever now holds (after a merge, for example).
	/// </summary>
	public void FullUnlockCheck(DisplayMode displayMode)
	{
		foreach (List<Requirement> list in watchers.Values)
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].Check(displayMode);
			}
		}
	}

	public void SaveIfDirty()
	{
		if (isDirty)
		{
			Save();
		}
	}

	public void Save()
	{
		try
		{
			string path = GetSavePath();
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (DebugSettings.instance.useRawUserFiles)
			{
				new MutableDictionary(ToDictionary(false)).SaveToFile(path);
			}
			else
			{
				ZipUtil.SaveJSONEncrypted(ToDictionary(false), path);
			}
			isDirty = false;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	private Dictionary<string, object> ToDictionary(bool persistingOnly)
	{
		Dictionary<string, object> savedVariables = new Dictionary<string, object>();
		Dictionary<string, object> operators = new Dictionary<string, object>();
		Dictionary<string, object> times = new Dictionary<string, object>();
		List<object> unlocked = new List<object>();
		foreach (KeyValuePair<string, object> pair in variables)
		{
			if (!persistingOnly || persisting.ContainsKey(pair.Key))
			{
				savedVariables[pair.Key] = pair.Value;
			}
		}
		foreach (KeyValuePair<string, MergeOperator> pair in persisting)
		{
			operators[pair.Key] = pair.Value.ToString();
			long time;
			changeTimes.TryGetValue(pair.Key, out time);
			times[pair.Key] = time;
		}
		foreach (Achievement achievement in achievements.Values)
		{
			if (achievement.unlocked)
			{
				unlocked.Add(achievement.id);
			}
		}
		return new Dictionary<string, object>
		{
			{ "variables", savedVariables }, { "persisting", operators }, { "times", times }, { "unlocked", unlocked }
		};
	}

	public Dictionary<string, object> AsDictionary()
	{
		return ToDictionary(true);
	}

	/// <summary>
	/// Takes the variables, their merge operators and change times, and the unlocks, as Save wrote them.
	/// </summary>
	public void FromDictionary(Dictionary<string, object> dict)
	{
		MutableDictionary saved = new MutableDictionary(dict);
		MutableDictionary savedVariables = (MutableDictionary)saved["variables"];
		if (savedVariables != null)
		{
			foreach (KeyValuePair<string, object> pair in savedVariables.hashtable)
			{
				variables[pair.Key] = pair.Value;
			}
		}
		MutableDictionary operators = (MutableDictionary)saved["persisting"];
		MutableDictionary times = (MutableDictionary)saved["times"];
		foreach (string name in operators != null ? operators.Keys : new string[0])
		{
			MergeOperator op;
			if (Enum.TryParse((string)operators[name], out op))
			{
				persisting[name] = op;
			}
			changeTimes[name] = times != null ? times[name].WithDefault(0L) : 0L;
		}
		MutableDictionary.Array unlocked = (MutableDictionary.Array)saved["unlocked"];
		for (int i = 0; unlocked != null && i < unlocked.Count; i++)
		{
			Achievement achievement = GetAchievement((string)unlocked[i]);
			if (achievement != null)
			{
				achievement.unlocked = true;
			}
		}
	}

	/// <summary>
	/// Takes the account's unlocks and, for each persisting variable, the value its operator
	/// prefers. Returns true when the local side has something the account lacks or a value the
	/// operator prefers to the account's, so the local copy should be uploaded.
	/// </summary>
	public bool Merge(Dictionary<string, object> dictionaryToMerge)
	{
		MutableDictionary remote = new MutableDictionary(dictionaryToMerge);
		MutableDictionary remoteVariables = (MutableDictionary)remote["variables"] ?? new MutableDictionary();
		MutableDictionary remoteOperators = (MutableDictionary)remote["persisting"] ?? new MutableDictionary();
		MutableDictionary remoteTimes = (MutableDictionary)remote["times"] ?? new MutableDictionary();
		bool localAhead = false;
		foreach (string name in remoteOperators.Keys)
		{
			MergeOperator op;
			if (!persisting.TryGetValue(name, out op) && Enum.TryParse((string)remoteOperators[name], out op))
			{
				persisting[name] = op;
				isDirty = true;
			}
		}
		foreach (KeyValuePair<string, MergeOperator> pair in persisting)
		{
			object local;
			bool hasLocal = variables.TryGetValue(pair.Key, out local);
			if (!remoteVariables.HasKey(pair.Key))
			{
				localAhead |= hasLocal;
				continue;
			}
			object remoteValue = remoteVariables.hashtable[pair.Key];
			long remoteTime = remoteTimes[pair.Key].WithDefault(0L);
			long localTime;
			changeTimes.TryGetValue(pair.Key, out localTime);
			int comparison = hasLocal ? CompareValues(local, remoteValue) : -1;
			if (hasLocal && comparison == 0)
			{
				continue;
			}
			bool takeRemote = !hasLocal
				|| (pair.Value == MergeOperator.Max ? comparison < 0
				: pair.Value == MergeOperator.Min ? comparison > 0
				: remoteTime > localTime);
			if (takeRemote)
			{
				variables[pair.Key] = remoteValue;
				changeTimes[pair.Key] = remoteTime;
				isDirty = true;
			}
			else
			{
				localAhead = true;
			}
		}
		HashSet<string> remoteUnlocked = new HashSet<string>();
		MutableDictionary.Array unlocked = (MutableDictionary.Array)remote["unlocked"];
		for (int i = 0; unlocked != null && i < unlocked.Count; i++)
		{
			remoteUnlocked.Add((string)unlocked[i]);
		}
		foreach (Achievement achievement in achievements.Values)
		{
			if (remoteUnlocked.Contains(achievement.id) && !achievement.unlocked)
			{
				achievement.unlocked = true;
				isDirty = true;
			}
			localAhead |= achievement.unlocked && !remoteUnlocked.Contains(achievement.id);
		}
		return localAhead;
	}

	private static int CompareValues(object a, object b)
	{
		if (a is bool && b is bool)
		{
			return ((bool)a).CompareTo((bool)b);
		}
		if (a is string || b is string || a is bool || b is bool)
		{
			return string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture));
		}
		return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Removes the saved file; what is in memory stays, as the divisions do.
	/// </summary>
	public void Wipe()
	{
		try
		{
			File.Delete(GetSavePath());
		}
		catch (Exception)
		{
		}
	}
}
