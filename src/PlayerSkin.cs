/*
 * Keeps a player's bike id, rider id, plate text, per-part model overrides and per-slot color
 * overrides, and builds a BikeSkin from them only when asked. Setters and override methods raise a
 * dirty flag, and the bikeSkin getter rebuilds the cached skin when that flag is set or no skin
 * exists yet. LoadFromDictionary cleans a stored dictionary and settles the bike id, then recovers
 * the overrides by comparing the loaded skin with a plain skin for the same ids. ToDictionary
 * writes out the current skin plus the ids and plate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerSkin {

	int m_bikeId, m_riderId;
	string m_plateText;
	bool isDirty;
	BikeSkin cachedBikeSkin;
	Dictionary<BikePart, int> partOverrides = new Dictionary<BikePart, int>();
	/// <summary>
	/// Filled in the default constructor with one SkinColors per BikePart, so colorOverrides[part]
	/// can be indexed for any enum value without a missing-key check.
	/// </summary>
	Dictionary<BikePart, SkinColors> colorOverrides = new Dictionary<BikePart, SkinColors>();

	/// <summary>
	/// Assigns fields directly rather than through the setters, so isDirty stays false and bikeSkin
	/// returns overrideSkin unchanged until something marks the skin dirty; no overrides are
	/// copied.
	/// </summary>
	public PlayerSkin(PlayerSkin other, BikeSkin overrideSkin) : this() {
		this.m_bikeId = other.bikeId;
		this.m_riderId = other.riderId;
		this.m_plateText = other.plateText;
		this.cachedBikeSkin = overrideSkin;
	}

	public PlayerSkin() {
		foreach (BikePart part in Enum.GetValues(typeof(BikePart))) {
			colorOverrides.Add(part, new SkinColors());
		}
	}

	public int bikeId {
		get { return m_bikeId; }
		set {
			isDirty |= m_bikeId != value;
			m_bikeId = value;
		}
	}

	public int riderId {
		get { return m_riderId; }
		set {
			isDirty |= m_riderId != value;
			m_riderId = value;
		}
	}

	/// <summary>
	/// The field is set before bikeSkin is read, so a rebuild triggered by that read already uses
	/// the new text; setting the plate does not itself mark the skin dirty.
	/// </summary>
	public string plateText {
		get { return m_plateText; }
		set {
			m_plateText = value;
			bikeSkin.numberPlateText = value;
		}
	}

	public BikeSkin bikeSkin {
		get {
			RebuildSkinIfNeeded();
			return cachedBikeSkin;
		}
	}

	/// <summary>
	/// For each part in "parts", pid falls back to "id". When no descriptor file exists for pid, it
	/// is replaced by the rider or bike id. Rider parts always get id 0, and bike parts without a
	/// descriptor get min(pid, 6): bikeId 8 with a missing file gives pid 8, id 6.
	/// </summary>
	static void SanitizeSkinDictionary(MutableDictionary dict) {
	var parts = (MutableDictionary)dict["parts"];
	foreach (BikePart p in System.Enum.GetValues(typeof(BikePart))) {
		var partKey = System.Enum.GetName(typeof(BikePart), p);
		if (!parts.HasKey(partKey))continue;
		var part = (MutableDictionary)parts[partKey];
		if (part == null)continue;
		int pid = part["pid"].WithDefault((int)part["id"]);
		bool skinDescriptorExists = System.IO.File.Exists(BikeSkinPart.GetDescriptorFile(p, pid));
		if (!skinDescriptorExists && BikeSkin.IsRiderPart(p))pid = (int)dict["riderId"];
		else if (!skinDescriptorExists && BikeSkin.IsBikePart(p))pid = (int)dict["bikeId"];
		if (BikeSkin.IsRiderPart(p))part ["id"] = 0;
		else if (!skinDescriptorExists && BikeSkin.IsBikePart(p))part ["id"] = Mathf.Min(pid, 6);
		part ["pid"] = pid;

	}
	}
	/// <summary>
	/// Tries "bikeId", then "bike class", then the Bike part's pid or id if it is 0–9, then the
	/// largest pid or id below 10 among bike parts (pids 3 and 7 give 7), and otherwise returns 9.
	/// </summary>
	public static int GuestimateBikeId(MutableDictionary dict) {
	var bikeId=(int?)dict["bikeId"];
	if (bikeId.HasValue)return bikeId.Value;
	
		var bikeClassKey = (int?)dict["bike class"];
		if(bikeClassKey.HasValue)return bikeClassKey.Value;

			var outdated_part = (MutableDictionary)dict["parts"]["Bike"];
		if(outdated_part!=null){
			int? raw = (int?)outdated_part["pid"] ?? (int)outdated_part["id"];
			if(raw.HasValue)if(raw!=null&&raw.Value>=0&&raw.Value<10)return raw.Value;
		}
		var parts = (MutableDictionary)dict["parts"];
		int? equipped = null;
		foreach (var kvp in parts.hashtable) {
			var partKey = kvp.Key;
			BikePart enumVal;
			if (BikeSkin.EnumTryParse<BikePart>(partKey, out enumVal)
				&& BikeSkin.IsBikePart(enumVal)
				&& kvp.Value is Dictionary<string, object>) {
				var pdict = new MutableDictionary(kvp.Value as Dictionary<string, object>);
				int? raw = (int?)pdict["pid"] ?? (int)pdict["id"];
				if(raw.HasValue)if ((raw.HasValue && equipped.HasValue && (raw.Value>equipped.Value)) || !equipped.HasValue) {
					if(raw!=null&&raw.Value<10)equipped = raw;
				}
			}
		}
		if (equipped.HasValue)
			return equipped.Value;
		Debug.LogWarning("no idea, guessing on: "+9);
		return 9;
	}

	public void SetDirty() {
		isDirty = true;
	}

	public void LoadFromDictionary(MutableDictionary dict) {
		SanitizeSkinDictionary(dict);
		var optionalBikeId = (int?)dict["bikeId"];
		bikeId = optionalBikeId != null ? optionalBikeId.Value : GuestimateBikeId(dict);
		riderId = dict["riderId"].WithDefault(0);
		cachedBikeSkin = new BikeSkin(dict, bikeId, riderId);
		var me = PublicProfile.GetMe();
		// If the Bike part's group differs from bikeId, bikeId takes the group, and the profile's
		// bike class is updated and saved.
		if (IsBikeSkinCorrupt(cachedBikeSkin, bikeId)) {
			bikeId = Mathf.Clamp(cachedBikeSkin.GetSkinPart(BikePart.Bike).groupId, 0, 9);
			me.bikeClass = bikeId;
			me.UpdateModificationDateAndSave();
		}
		// Ids of 10 or more are clamped to 9 and saved to the profile the same way.
		if(bikeId>=10){
			bikeId=9;
			me.bikeClass = bikeId;
		me.UpdateModificationDateAndSave();
		}

		// extract plain bikeskin overrides
		var baseBikeSkin = new BikeSkin(bikeId, riderId, null, null);
		partOverrides.Clear();

		foreach (BikePart part in Enum.GetValues(typeof(BikePart))) {
			var skinPart = cachedBikeSkin.GetSkinPart(part);
			int bsid = BikeSkin.IsRiderPart(part) ? riderId : bikeId;
			// A part counts as overridden only when its group is non-negative and differs from the
			// rider id for rider parts or the bike id for other parts.
			if (skinPart.groupId != bsid && skinPart.groupId >= 0)
				SetOverride(part, skinPart.groupId);
			colorOverrides[part].Clear();
			var baseSkinPart = baseBikeSkin.GetSkinPart(part);
			for (int i = 0; skinPart.colors != null && i < skinPart.colors.Length; i++) {
				// Slots past the end of the plain skin's color array are always kept as overrides.
				if (baseSkinPart.colors == null || i >= baseSkinPart.colors.Length || skinPart.colors[i].color != baseSkinPart.colors[i].color) {
					SetColor(part, skinPart.colors[i].color, i);
				}
			}
		}
		// If any step above marked the skin dirty, reading bikeSkin in the setter rebuilds it from
		// the recovered overrides.
		plateText = dict["number plate"].WithDefault(string.Empty);
	}

	public Dictionary<string, object> ToDictionary() {
		var dict = bikeSkin.ToDictionary();
		dict["bikeId"] = bikeId;
		dict["riderId"] = riderId;
		dict["number plate"] = plateText;
		return dict;
	}

	/// <summary>
	/// Only a new or changed id marks the skin dirty.
	/// </summary>
	public void SetOverride(BikePart part, int id) {
		isDirty |= !partOverrides.ContainsKey(part) || partOverrides[part] != id;
		partOverrides[part] = id;
	}

	/// Adds an override group.
	public void AddOverrideGroup(int referenceId, Dictionary<int, int> targetIds) {
		

		string[] ids = new string[targetIds.Count];
		int i=0;
		foreach(var id in targetIds.Keys)ids[i++]= id.ToString();
		bikeSkin.partOverrideGroups[referenceId] = targetIds;
	}

	public void RemoveOverride(BikePart part) {
		if (partOverrides.Remove(part)) isDirty = true;
	}

	public int? GetOverride(BikePart part) {
		int overrideIndex;
		if (partOverrides.TryGetValue(part, out overrideIndex)) {
			return overrideIndex;
		}
		return null;
	}

	/// <summary>
	/// Each written index marks the skin dirty; no indices means no change.
	/// </summary>
	public void SetColor(BikePart part, Color color, params int[] indices) {
		foreach (var index in indices) {
			colorOverrides[part][index] = color;
			isDirty = true;
		}
	}

	public void RemoveColor(BikePart part, params int[] indices) {
		foreach (var index in indices) {
			if (colorOverrides[part].Remove(index)) isDirty = true;
		}
	}

	public Color? GetColor(BikePart part, int index) {
		Color overrideColor;
		if (colorOverrides[part].TryGetValue(index, out overrideColor)) {
			return overrideColor;
		}
		return null;
	}

	/// <summary>
	/// Starts from a fresh BikeSkin for the current ids and plate, then replays part overrides and
	/// lastly color overrides on top of the replaced parts.
	/// </summary>
	void RebuildSkinIfNeeded() {
		if (!isDirty && cachedBikeSkin != null)
			return;

		if (cachedBikeSkin == null) {
			// no skin has been assigned. use vanilla
			cachedBikeSkin = new BikeSkin(bikeId, riderId, null, plateText);
		} else {
			cachedBikeSkin = new BikeSkin (bikeId, riderId, cachedBikeSkin.partOverrideGroups, plateText);
		}
		foreach (var kvp in partOverrides) {
			string skinFactory = string.Empty;
			if (BikeSkin.IsRiderPart(kvp.Key))
				skinFactory = "rider";
			else if (BikeSkin.IsBikePart(kvp.Key))
				skinFactory = "bike";


			cachedBikeSkin.ReplacePart(kvp.Key, kvp.Value, skinFactory, bikeId, riderId);
		}
		foreach (var partColor in colorOverrides.Keys) {
			var colors = colorOverrides[partColor];
			foreach (var overrideIndex in colors.Keys) {
				var overrideColor = colors[overrideIndex];

				cachedBikeSkin.SetColor(partColor, overrideColor, overrideIndex);
			}
		}
		isDirty = false;
	}

	/// <summary>
	/// Only Bike groups 0–8 are checked: group 4 with bike id 7 is corrupt, while group 9 or a
	/// negative group never is.
	/// </summary>
	bool IsBikeSkinCorrupt(BikeSkin bikeSkin, int equippedBikeId) {
		var bikeSkinPart = bikeSkin.GetSkinPart(BikePart.Bike);
		if (bikeSkinPart.groupId >= 0 && bikeSkinPart.groupId < 9)
			return bikeSkinPart.groupId != equippedBikeId;
		return false;
	}

	#region Nested type: SkinColors

	/// <summary>
	/// Maps a color slot index to its override color.
	/// </summary>
	public class SkinColors : Dictionary<int, Color> {
	}

	#endregion
}
