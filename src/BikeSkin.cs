/*
 * Builds and edits the look of a bike and rider from JSON settings files stored under the Skins
 * folder, in one folder per type and id. The constructors gather settings, and SetupSkin reads the
 * override groups and the part list from them. SetupSkinPart then resolves each part's group and
 * id, and LoadPart loads the part's descriptor and stores the result in skinParts, keyed by part.
 * Colors can later be set or copied per part, and single parts or whole sets can be replaced.
 * ToDictionary writes the skin back into a dictionary with clamped ids and only the override
 * groups that parts still use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


public class BikeSkin
{
	public static readonly string skinPath = Paths.AppContentDataPath + "/Skins/";

	public static string GetSettingsPath(int id, string type)
	{
		// The type and id are joined without a separator. For example, type "bike" with id 3 gives
		// skinPath + "bike3/settings.json".
		string filepath = skinPath + type + id + "/settings.json";
		return filepath;
	}

	/// <summary>
	/// If reading the requested file throws, this falls back to the id 0 file of the same type. It
	/// then writes the requested id into id, pid and pid2, so the parts read from that fallback
	/// still report the requested id.
	/// </summary>
	public static MutableDictionary LoadSettingsDictionary(int id, string type)
	{
		MutableDictionary dictionary = null;
		try {
			string filepath = GetSettingsPath(id, type);
			dictionary = new MutableDictionary(filepath, true);
		}
		catch {
			Debug.LogError(skinPath + type + id + "/settings.json not found, using id=0 instead");
			// default to type 0 if none are found
			dictionary = new MutableDictionary(skinPath + type + 0 + "/settings.json", false);
			dictionary["id"] = id;
			dictionary["pid"] = id;
			dictionary["pid2"] = id;
		}
		return dictionary;
	}

	/// <summary>
	/// Expects the Bike part to be in skinParts already; GetSkinPart returns null for it otherwise,
	/// because Bike cannot be disabled.
	/// </summary>
	public MutableDictionary LoadSettingsDictionaryForBikeFrame()
	{
		BikeSkinPart bikePart = GetSkinPart(BikePart.Bike);
		string bikeFolderpath = GetSettingsPath(bikePart.id, "bike");

		MutableDictionary dictionary = null;
		if (File.Exists(bikeFolderpath))
		{
			dictionary = LoadSettingsDictionary(bikePart.id, "bike");
		}
		else
		{
			// fall back to the bike class if the part has no settings
			dictionary = LoadSettingsDictionary(bikeClass, "bike");
		}
		return dictionary;
	}

	public HeadSkinPart head;
	/// <summary>
	/// Holds one entry per part. LoadPart replaces an existing entry rather than adding a second
	/// one.
	/// </summary>
	public Dictionary<BikePart, BikeSkinPart> skinParts = new Dictionary<BikePart, BikeSkinPart>();
	public int bikeClass = 0;
	/// <summary>
	/// Outer key is a group id. The inner map sends a base bike or rider id to a replacement part
	/// id, and SubstitutePart consults it.
	/// </summary>
	public Dictionary<int, Dictionary<int, int>> partOverrideGroups = new Dictionary<int, Dictionary<int, int>>();
	public string numberPlateText;

	public static UnityEngine.Color32 defaultPrimaryColor = ColorUtil.HexToColor("ffd800");
	public static UnityEngine.Color32 defaultSecondaryBikeColor = ColorUtil.HexToColor("4156a3");
	public static UnityEngine.Color32 defaultTertiaryBikeColor = ColorUtil.HexToColor("7f7f7f");

	public static UnityEngine.Color32 defaultSecondaryRiderColor = ColorUtil.HexToColor("ffffff");

	public static bool SupportSkin(int id, string type)
	{
		return File.Exists(skinPath + type + id + "/settings.json");
	}

	public BikeSkin(BikeSkin other)
	{
		// The head and each part are rebuilt through their copy constructors. The override groups
		// below are assigned, not rebuilt, so both skins share the same dictionary object and an
		// edit through either one shows in both.
		head = other.head == null ? null : new HeadSkinPart(other.head);
		bikeClass = other.bikeClass;
		numberPlateText = other.numberPlateText;
		foreach (KeyValuePair<BikePart, BikeSkinPart> pair in other.skinParts)
		{
			skinParts.Add(pair.Key, new BikeSkinPart(pair.Value));
		}
		this.partOverrideGroups = other.partOverrideGroups;
	}

	public BikeSkin(MutableDictionary composite, int? bikeId, int? riderId)
	{
		// An explicit bikeId wins over the composite's "bikeId" entry. bikeClass is set only when
		// one of them is present; otherwise the id is guessed from the composite and bikeClass
		// keeps its default of 0.
		bikeId = bikeId ?? (int?)composite["bikeId"];
		if (bikeId != null)
		{
			bikeClass = (int)bikeId;
		}
		else
		{
			bikeId = (int)PlayerSkin.GuestimateBikeId(composite);
		}

		// When neither an argument nor the composite supplies a rider id, 0 is used.
		riderId = riderId ?? composite["riderId"].WithDefault(0);
		SetupSkin(composite, (int)bikeId, (int)riderId);
	}

	public BikeSkin(int? bikeId, int? riderId, Dictionary<int, Dictionary<int, int>> partOverrideGroups, string numberPlateText = null)
	{
		this.numberPlateText = numberPlateText;
		// Copies keys missing from the target. For a clash on "parts", it merges entry by entry
		// and keeps the target's entry. Any other clash keeps the target's value and is only
		// logged. Since bike settings are merged first, bike values win over rider values.
		Action<MutableDictionary, MutableDictionary> MergeComposite = (from, to) =>
		{
			foreach (KeyValuePair<string, object> pair in from.hashtable)
			{
				if (!to.hashtable.ContainsKey(pair.Key))
				{
					to.hashtable[pair.Key] = pair.Value;
				}
				// copy parts from the source to dest, on collisions prefer bike parts
				else if (pair.Key == "parts")
				{
					Dictionary<string, object> fromParts = (Dictionary<string, object>)pair.Value;
					Dictionary<string, object> toParts = (Dictionary<string, object>)to.hashtable[pair.Key];
					foreach (KeyValuePair<string, object> partPair in fromParts)
					{
						if (!toParts.ContainsKey(partPair.Key))
						{
							toParts[partPair.Key] = partPair.Value;
						}
						else
						{
							Debug.Log("clash on " + partPair.Key);
						}
					}
				}
				else
				{
					Debug.Log("clash on " + pair.Key);
				}
			}
		};

		MutableDictionary skin = new MutableDictionary();

		if (partOverrideGroups != null)
		{
			this.partOverrideGroups = partOverrideGroups;
		}

		if (bikeId != null)
		{
			MergeComposite(LoadSettingsDictionary((int)bikeId, "bike"), skin);
			bikeClass = (int)bikeId;
		}
		if (riderId != null)
		{
			MergeComposite(LoadSettingsDictionary((int)riderId, "rider"), skin);
		}

		// A missing bike or rider id reaches SetupSkin as -1.
		SetupSkin(skin, bikeId == null ? -1 : (int)bikeId, riderId == null ? -1 : (int)riderId);

		// Default colors are applied after setup and replace the colors read from settings. Every
		// part that is not a rider part gets three bike colors, and rider parts get two.
		if (bikeId != null)
		{
			SetColor(false, defaultPrimaryColor, defaultSecondaryBikeColor, defaultTertiaryBikeColor);
		}
		if (riderId != null)
		{
			SetColor(true, defaultPrimaryColor, defaultSecondaryRiderColor);
		}
	}

	/// <summary>
	/// Rebuilds one part from the settings of the given type and id. The part's previous colors are
	/// captured first and copied onto the new part, so only its shape changes. Nothing happens
	/// unless the part already exists and the settings list it by name.
	/// </summary>
	public void ReplacePart(BikePart part, int id, string type, int bikeId, int riderId)
	{
		string partName = Enum.GetName(typeof(BikePart), part);
		MutableDictionary json = LoadSettingsDictionary(id, type);

		MutableDictionary jsonParts = (MutableDictionary)json["parts"];
		if (jsonParts != null && skinParts.ContainsKey(part))
		{
			BikeSkinPart.ColorOverlay[] sourceColors = skinParts[part].colors;
			MutableDictionary jsonPart = (MutableDictionary)jsonParts[partName];
			
			if (jsonPart != null)
			{
				SetupSkinPart(jsonPart, partName, bikeId, riderId);
				SetColors(sourceColors, skinParts[part]);
			}
		}
	}

	/// <summary>
	/// Copies as many colors as the shorter array holds. For example, a destination of 3 and a
	/// source of 2 change the first two colors and leave the third as it was.
	/// </summary>
	private static void SetColors(BikeSkinPart.ColorOverlay[] sourceColors, BikeSkinPart destination)
	{
		if (sourceColors != null && destination.colors != null)
		{
			int sourceLength = Mathf.Min(destination.colors.Length, sourceColors.Length);
			for (int m = 0; m < sourceLength; m++)
			{
				destination.colors[m].color = sourceColors[m].color;
			}
		}
	}

	public void CopyColorsFromSkin(BikeSkin otherSkin)
	{
		foreach (KeyValuePair<BikePart, BikeSkinPart> pair in this.skinParts)
		{
			// Only parts held by both skins are touched, and only when this skin's part already
			// has a color array.
			if (otherSkin.skinParts.ContainsKey(pair.Key) && pair.Value.colors != null)
			{
				BikeSkinPart sourcePart = otherSkin.skinParts[pair.Key];
				SetColors(sourcePart.colors, pair.Value);
			}
		}
	}

	public void SetColor(BikePart bikePart, Color color, int index)
	{
		BikeSkinPart skinPart = GetSkinPart(bikePart);
		BikeSkinPart.ColorOverlay[] colors = skinPart.colors;
		// An index at or past the array length is ignored, as is a part without colors.
		if (colors != null && index < colors.Length)
		{
			colors[index].color = color;
		}
	}

	public void SetColor(BikePart bikePart, params Color?[] paramColors)
	{
		BikeSkinPart skinPart = GetSkinPart(bikePart);
		BikeSkinPart.ColorOverlay[] colors = skinPart.colors;
		if (colors != null)
		{
			// Null entries leave that slot unchanged. For example, passing (null, red) changes
			// only index 1, and extra values beyond the part's color count are dropped.
			for (int i = 0; i < Mathf.Min(paramColors.Length, colors.Length); ++i)
			{
				Color? c = paramColors[i];
				if (c != null)
				{
					colors[i].color = (Color)c;
				}
			}
		}
	}

	public void SetColor(bool rider, params Color?[] paramColors)
	{
		foreach (BikePart part in System.Enum.GetValues(typeof(BikePart)))
		{
			// With rider false, this matches every part that is not a rider part, including parts
			// that neither list names.
			if (rider == IsRiderPart(part))
			{
				SetColor(part, paramColors);
			}
		}
	}

	public static bool IsRiderPart(BikePart part)
	{
		switch (part)
		{
			case BikePart.RightHand:
			case BikePart.RightShoulder:
			case BikePart.RightFoot:
			case BikePart.RightLeg:
			case BikePart.Head:
			case BikePart.Body:
			case BikePart.LeftHand:
			case BikePart.LeftShoulder:
			case BikePart.LeftFoot:
			case BikePart.LeftLeg:
			{
				return true;
			}
		}

		return false;
	}

	public static bool IsBikePart(BikePart part)
	{
		switch (part)
		{
			case BikePart.FrontSuspensionCover:
			case BikePart.Bike:
			case BikePart.RearSuspension:
			case BikePart.FrontSuspension:
			case BikePart.RearWheel:
			case BikePart.FrontWheel:
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns null for a part in neither list; SetupSkinPart then leaves that part unloaded.
	/// </summary>
	public static string GetSkinTypeFromBikePart(BikePart part)
	{
		if (IsRiderPart(part))
		{
			return "rider";
		}
		else if (IsBikePart(part))
		{
			return "bike";
		}
		return null;
	}

	/// <summary>
	/// Every part named in the target is removed first, whether "parts" is a dictionary of part
	/// entries or a list of part names, so nothing of the old part survives. Names that do not
	/// parse are skipped. If "parts" is neither form, the skin stays unchanged.
	/// </summary>
	public void ReplaceSkinSet(MutableDictionary target, int bikeId, int riderId)
	{
		// always clear skin parts to make sure no parts from old skin remains
		MutableDictionary dict = (MutableDictionary)target["parts"];
		MutableDictionary.Array arr = (MutableDictionary.Array)target["parts"];
		IEnumerable parts = null;
		if (dict != null)
		{
			parts = dict.Keys;
		}
		else if (arr != null)
		{
			parts = arr;
		}
		if (parts != null)
		{
			foreach (var partsRaw in parts)
			{
				BikePart part;
				if (EnumTryParse(partsRaw as string, out part))
				{
					skinParts.Remove(part);
				}
			}

			SetupSkin(target, bikeId, riderId);
		}
	}

	private void SetupSkin(MutableDictionary skin, int bikeId, int riderId)
	{
		// load default skin if invalid

		bikeId = Mathf.Min(bikeId, 9);
		riderId = SupportSkin(riderId, "rider") ? riderId : 0;

		// Keeps the current plate text when the settings give none.
		numberPlateText = skin["number plate"].WithDefault(numberPlateText);

		// "override groups 2" is preferred and "override groups" is only the fallback. Keys that
		// are not integers and null replacements are skipped. A group replaces any earlier group
		// with the same id, and other groups remain.
		MutableDictionary skinPartOverrideGroups = (MutableDictionary)skin["override groups 2"];
		if (skinPartOverrideGroups == null)
		{
			skinPartOverrideGroups = (MutableDictionary)skin["override groups"];
		}
		if (skinPartOverrideGroups != null)
		{
			foreach (string hashKey in skinPartOverrideGroups.Keys)
			{
				int groupId;
				if (int.TryParse(hashKey, out groupId))
				{
					MutableDictionary overrides = (MutableDictionary)skinPartOverrideGroups[hashKey];

					if (overrides != null)
					{
						Dictionary<int, int> overridesResult = new Dictionary<int, int>();
						foreach (string baseIdHashKey in overrides.Keys)
						{
							int baseId;
							if (int.TryParse(baseIdHashKey, out baseId))
							{
								int? replacementId = overrides[baseIdHashKey];
								if (replacementId != null)
								{
									overridesResult[baseId] = (int)replacementId;
								}
							}
						}

						partOverrideGroups[groupId] = overridesResult;
					}
				}
			}
		}

		// The same entry is read both as a dictionary and as a list; only one of the two is
		// expected to be non-null.
		MutableDictionary jsonParts = (MutableDictionary)skin["parts"];
		MutableDictionary.Array jsonPartNames = (MutableDictionary.Array)skin["parts"];
		if (jsonParts != null)
		{
			foreach (string partName in jsonParts.Keys)
			{
				MutableDictionary p = (MutableDictionary)jsonParts[partName];
				SetupSkinPart(p, partName, bikeId, riderId);
			}
		}
		else if (jsonPartNames != null)
		{
			// listed names are reloaded from the bike or rider settings
			foreach (string partName in jsonPartNames)
			{
				BikePart part;
				if (EnumTryParse(partName, out part))
				{
					string type = GetSkinTypeFromBikePart(part);
					if (type != null)
					{
						// A bike part reloads from the bike id's settings and a rider part from
						// the rider id's, once per listed name.
						MutableDictionary settings = LoadSettingsDictionary(type == "bike" ? bikeId : riderId, type);
						MutableDictionary settingsParts = (MutableDictionary)settings["parts"];
						MutableDictionary p = settingsParts == null ? null : (MutableDictionary)settingsParts[partName];
						if (p != null)
						{
							SetupSkinPart(p, partName, bikeId, riderId);
						}
					}
				}
			}
		}
		else
		{
			Debug.LogError("parts must be either stored in a list or dictionary");
		}
	}

	/// <summary>
	/// If partId names an override group, returns that group's replacement for baseId, or baseId
	/// itself when the group has none. Otherwise partId comes back unchanged. With groups {5: {2:
	/// 8}}: (5, 2) gives 8, (5, 3) gives 3 and (4, 2) gives 4.
	/// </summary>
	int SubstitutePart(int partId, int baseId)
	{
		if (partOverrideGroups.ContainsKey(partId))
		{
			Dictionary<int, int> overrideGroup = partOverrideGroups[partId];
			if (overrideGroup.ContainsKey(baseId))
			{
				partId = overrideGroup[baseId];
			}
			else
			{
				partId = baseId;
			}
		}
		return partId;
	}

	void SetupSkinPart(MutableDictionary part, string partName, int bikeId, int riderId)
	{
		int groupId = (int)part["id"];

		// Precedence is pid2, then pid, then id. For example, id 2 with pid 4 and no pid2 gives 4.
		groupId = part["pid"].WithDefault(groupId);

		// fall back on pid2 if it's specified
		groupId = part["pid2"].WithDefault(groupId);

		BikePart bikePart;


		string type = null;
		int id = 0;
		if (partName == "FrontSuspension" && groupId == 0)
		{
			// default to no suspension cover
			partName = "FrontSuspensionCover";
		}

		if (EnumTryParse<BikePart>(partName, out bikePart))
		{
			if (IsBikePart(bikePart))
			{
				type = "bike";
				id = bikeId;
			}
			else if (IsRiderPart(bikePart))
			{
				type = "rider";
				id = riderId;
			}

			// A group without its own settings folder is replaced by the skin's bike or rider id.
			// A negative group is left as it is, so the part can stay disabled.
			if (type != null && groupId >= 0)
			{
				if (!SupportSkin(groupId, type))
				{
					groupId = id;
				}
			}
		}
		else
		{
			Debug.LogError("part: " + bikePart + " could not be parsed");
		}

		BikeSkinPart.ColorOverlay[] colorArray = null;
		
		// Each color is a hex string. An absent or empty list leaves the colors null.
		MutableDictionary.Array colors = (MutableDictionary.Array)part["colors"];
		if (colors != null && colors.Count > 0)
		{
			colorArray = new BikeSkinPart.ColorOverlay[colors.Count];
			for (int index = 0; index < colors.Count; index++)
			{
				colorArray[index] = new BikeSkinPart.ColorOverlay(ColorUtil.HexToColor((string)colors[index]));
			}
		}

		if (type != null)
		{
			// The bike or rider id is the base used for substitution inside the part's override
			// group.
			LoadPart(bikePart, groupId, SubstitutePart(groupId, id), colorArray, id);
		}
	}

	void LoadPart(BikePart part, int groupId, int id, BikeSkinPart.ColorOverlay[] colors, int baseId)
	{
		// fallback to parts given by an override group (if no id was found)
		if (!File.Exists(BikeSkinPart.GetDescriptorFile(part, id)))
		{
			MutableDictionary fallbackSettings = LoadSettingsDictionary(baseId, GetSkinTypeFromBikePart(part));
			MutableDictionary.Wrapper_DoNotUseDirectly fallbackPart = fallbackSettings["parts"];
			MutableDictionary formerPart = fallbackPart[part.ToString()];
			id = formerPart["pid2"].WithDefault(formerPart["pid"].WithDefault(formerPart["id"].WithDefault(id)));
		}

		// Only the two front suspension parts may keep a negative id, which marks them disabled.
		// Any other part is reset to 0.
		if (id < 0 && !CanSkinPartBeDisabled(part))
		{
			Debug.LogError("Invalid id=" + id + " on skin part " + part + ". Defaulting to 0.");
			id = 0;
		}

		if (groupId < 0 && !CanSkinPartBeDisabled(part))
		{
			Debug.LogError("Invalid groupId=" + groupId + " on skin part " + part + ". Defaulting to 0.");
			groupId = 0;
		}

		BikeSkinPart bikePart = null;
		if (part == BikePart.Head)
		{
			// The head is kept both in the head field and, below, in skinParts.
			bikePart = head = new HeadSkinPart(groupId, id, colors);
		}
		else
		{
			bikePart = new BikeSkinPart(part, groupId, id, colors);
		}

		if (bikePart.isEnabled)
		{
			string descriptorFile = bikePart.GetDescriptorFile();
			// When the descriptor fails to load, the part is still stored, but with both ids set
			// to -1.
			if (!bikePart.LoadFromFile(descriptorFile))
			{
				bikePart.groupId = -1;
				bikePart.id = -1;
			}
		}

		skinParts[part] = bikePart;
	}

	/// <summary>
	/// For a missing part that can be disabled, returns a new disabled part with ids -1 that is not
	/// stored. For any other missing part, returns null.
	/// </summary>
	public BikeSkinPart GetSkinPart(BikePart part)
	{
		BikeSkinPart result = null;
		if (skinParts.ContainsKey(part))
		{
			result = skinParts[part];
		}
		else if (CanSkinPartBeDisabled(part))
		{
			result = new BikeSkinPart(part, -1, -1, null);
		}
		return result;
	}

	bool CanSkinPartBeDisabled(BikePart part)
	{
		return part == BikePart.FrontSuspensionCover || part == BikePart.FrontSuspension;
	}

	/// <summary>
	/// Any exception from Enum.Parse, including a null or unknown name, gives false and the enum's
	/// default value.
	/// </summary>
	public static bool EnumTryParse<TEnum>(string value, out TEnum result) where TEnum : struct
	{
		try
		{
			var type = typeof (TEnum);
			result = (TEnum)System.Enum.Parse(type, value);
			return true;
		}
		catch
		{
			result = default(TEnum);
			return false;
		}
	}

	/// <summary>
	/// Writes id, pid and pid2 for each part, plus colors as hex strings, the bike class, the plate
	/// text when set and the used override groups. For example, a rider Body with groupId 5 is
	/// written as id 0, pid 1, pid2 5. A Bike with groupId 9 is written as id 6, pid 7, pid2 9.
	/// </summary>
	public Dictionary<string, object> ToDictionary()
	{
		Dictionary<string, object> skinDictValue = new Dictionary<string, object>();
		Dictionary<string, object> partValue = new Dictionary<string, object>();
		skinDictValue["parts"] = partValue;

		HashSet<int> validOverrideGroups = new HashSet<int>();

		foreach (var pair in skinParts)
		{
			Dictionary<string, object> partDict = new Dictionary<string, object>();

			int id = pair.Value.groupId;
			if (IsRiderPart(pair.Key))
			{
				// don't allow random premiums
				id = id == 1337 ? id : 0;
			}
			else
			{
				// Bike-side ids are capped at 6.
				id = Mathf.Min(id, 6);
			}
			partDict["id"] = id;

			int pid = pair.Value.groupId;
			if (IsRiderPart(pair.Key))
			{
				// don't allow random premiums, only the special riders
				var specialRiderHeadIds = new List<int>{1337,1338,1339};
				var specialRiderIds = new List<int>{0,1,2};
				bool isRiderHead = pair.Value.part == BikePart.Head && specialRiderHeadIds.Contains(pid);
				bool isSpecialRider = specialRiderIds.Contains(pid);
				// Rider pids 0, 1 and 2 are kept, as are 1337, 1338 and 1339 on the Head. Every
				// other rider pid becomes 1.
				if (!isRiderHead && !isSpecialRider)
				{
					pid = 1;
				}
			}
			else
			{
				bool isWheel = pair.Key == BikePart.RearWheel || pair.Key == BikePart.FrontWheel || pair.Key == BikePart.FrontSuspension;
				// Despite its name, this is a cap: 6 for the wheels and front suspension, 7 for
				// the other bike-side parts.
				int minOption = isWheel ? 6 : 7;
				pid = Mathf.Min(pid, minOption);
			}
			partDict["pid"] = pid;

			int pid2 = pair.Value.groupId;
			partDict["pid2"] = pid2;
			// Records each raw groupId. The override group export below keeps only groups whose id
			// is in this set.
			validOverrideGroups.Add(pair.Value.groupId);

			if (pair.Value.colors != null)
			{
				List<object> colorsDict = new List<object>(pair.Value.colors.Length);
				for (int index = 0; index < pair.Value.colors.Length; ++index)
				{
					colorsDict.Add(ColorUtil.ColorToHex(pair.Value.colors[index].color));
				}
				partDict["colors"] = colorsDict;
			}

			string key = Enum.GetName(typeof(BikePart), pair.Key);
			partValue[key] = partDict;
		}

		skinDictValue["bike class"] = bikeClass;
		if (numberPlateText != null)
		{
			skinDictValue["number plate"] = numberPlateText;
		}
		Dictionary<string, object> overrideGroupsValue = new Dictionary<string, object>();
		foreach (var partOverridePair in partOverrideGroups)
		{
			if (validOverrideGroups.Contains(partOverridePair.Key))
			{
				Dictionary<string, object> overridesValue = new Dictionary<string, object>();
				foreach (var partOverride in partOverridePair.Value)
				{
					overridesValue[partOverride.Key.ToString()] = partOverride.Value;
				}
				overrideGroupsValue[partOverridePair.Key.ToString()] = overridesValue;
			}
		}
		// Always written under the newer key, which SetupSkin reads first.
		skinDictValue["override groups 2"] = overrideGroupsValue;
		return skinDictValue;
	}
}
