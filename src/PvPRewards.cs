using System;
using System.Collections.Generic;
using Achievements;

/// <summary>
/// The rewards won in player-versus-player play, each an achievement of the same id. A reward with
/// alternate versions is sold under two products (".a" and ".b"). A reward that is worn names in
/// its achievement's "parts" field the bike parts it replaces and the part group it puts there;
/// equipping sets those overrides on the player's skin.
/// </summary>
public static class PvPRewards
{
	public class PvPReward
	{
		public readonly string id;
		public readonly int numberOfAlternateVersions;

		public PvPReward(string id, int numberOfAlternateVersions)
		{
			this.id = id;
			this.numberOfAlternateVersions = numberOfAlternateVersions;
		}
	}

	public static readonly PvPReward[] rewards =
	{
		new PvPReward("pvpreward_pro_bike_colors", 0),
		new PvPReward("pvpreward_number_plates", 0),
		new PvPReward("pvpreward_emoji_plates", 0),
		new PvPReward("pvpreward_tire_colors", 0),
		new PvPReward("pvpreward_black_rims", 0),
		new PvPReward("pvpreward_turbozilla_bike_skin", 1)
	};

	/// <summary>
	/// The reward's own "sprite" field, else its id.
	/// </summary>
	public static string GetSpriteName(Achievement achievement)
	{
		object sprite;
		return achievement.fields.TryGetValue("sprite", out sprite) ? (string)sprite : achievement.id;
	}

	private static Dictionary<string, object> GetParts(Achievement achievement)
	{
		object parts;
		return achievement != null && achievement.fields.TryGetValue("parts", out parts) ? parts as Dictionary<string, object> : null;
	}

	/// <summary>
	/// True when the player's skin carries every part override of the reward.
	/// </summary>
	public static bool IsEquipped(Achievement achievement)
	{
		Dictionary<string, object> parts = GetParts(achievement);
		if (parts == null || parts.Count == 0)
		{
			return false;
		}
		PlayerSkin skin = PublicProfile.GetMe().playerSkin;
		foreach (KeyValuePair<string, object> part in parts)
		{
			if (skin.GetOverride((BikePart)Enum.Parse(typeof(BikePart), part.Key)) != Convert.ToInt32(part.Value))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// A reward can be worn when it has parts and is unlocked or bought; otherwise the player is told
	/// what it takes (its description) and false is returned.
	/// </summary>
	public static bool CanEquipWithMessage(Achievement achievement)
	{
		bool owned = achievement.unlocked
			|| (!string.IsNullOrEmpty(achievement.purchaseKey) && MonoSingleton<Purchases>.instance.IsCustomizeItemUnlocked(achievement.purchaseKey));
		if (owned && GetParts(achievement) != null)
		{
			return true;
		}
		Alert.Show(Language.GetTranslatedText(achievement.description), Alert.Type.Ok);
		return false;
	}

	/// <summary>
	/// Puts the reward's parts on the player's skin, or takes them off when it is worn, saves the
	/// profile and refreshes the items shown in the pits.
	/// </summary>
	public static void ToggleEquip(Achievement achievement, Pits pits = null)
	{
		Dictionary<string, object> parts = GetParts(achievement);
		if (parts == null)
		{
			return;
		}
		bool equip = !IsEquipped(achievement);
		PublicProfile me = PublicProfile.GetMe();
		foreach (KeyValuePair<string, object> part in parts)
		{
			BikePart bikePart = (BikePart)Enum.Parse(typeof(BikePart), part.Key);
			if (equip)
			{
				me.playerSkin.SetOverride(bikePart, Convert.ToInt32(part.Value));
			}
			else
			{
				me.playerSkin.RemoveOverride(bikePart);
			}
		}
		me.UpdateModificationDateAndSave();
		if (pits != null)
		{
			foreach (EquipAchievementItem item in pits.GetComponentsInChildren<EquipAchievementItem>())
			{
				item.UpdateItem();
			}
		}
	}
}
