using System.Collections.Generic;
using System.Linq;
using Achievements;
using UnityEngine;

/// <summary>
/// The shop and garage: a bike for each bike number (from the "PitsBikeItem" prefab) beside the
/// rewards to wear or open (from the "EquipAchievementItem" prefab), and the way to customizing.
/// </summary>
public class Pits : Menu
{
	/// <summary>Rewards shown after the PvP ones, earned in the career and the jam.</summary>
	private static readonly string[] rewardIds = { "golden_bike_frame", "redbull_helmet" };

	[SerializeField]
	private UIScrollView scrollView;
	[SerializeField]
	private UIGrid grid;

	private readonly List<PitsItem> items = new List<PitsItem>();
	private string itemToShow;
	private bool isBuilt;

	protected override void Start()
	{
		base.Start();
		// The items scroll with the view.
		if (grid.transform.parent == transform)
		{
			GameObjectTools.AddChild(scrollView.transform, grid.transform);
		}
		GameObject prefab = GameResources.LoadPrefab("PitsBikeItem");
		for (int bike = 0; prefab != null && bike < PurchaseId.Bikes.Length; bike++)
		{
			GameObject go = (GameObject)Instantiate(prefab);
			go.name = "Bike" + bike;
			GameObjectTools.AddChild(grid.transform, go.transform);
			go.GetComponent<PitsBikeItem>().Init(bike);
		}
		// A row for each reward to wear or open; buying a PvP reward offers the next one.
		prefab = GameResources.LoadPrefab("EquipAchievementItem");
		EquipAchievementItem previous = null;
		foreach (Achievement reward in GameAchievements.GetPvpRewardAchievements().Concat(rewardIds.Select(MonoSingleton<AchievementSystem>.instance.GetAchievement)))
		{
			EquipAchievementItem row = GameObjectTools.Instantiate<EquipAchievementItem>(prefab);
			row.name = reward.id;
			GameObjectTools.AddChild(grid.transform, row.transform);
			row.Init(reward, string.IsNullOrEmpty(reward.purchaseKey) ? null : GameABTests.pvp.GetRewardPurchaseId(reward.purchaseKey), true, reward.title);
			if (previous != null && reward.purchaseKey != null)
			{
				previous.nextItem = row;
			}
			previous = row;
		}
		grid.Reposition();

		items.AddRange(GetComponentsInChildren<PitsItem>(true));
		foreach (PitsItem item in items)
		{
			item.pits = this;
		}
		isBuilt = true;
		if (itemToShow != null)
		{
			ScrollToItem(itemToShow);
		}
	}

	public override void OnEnter()
	{
		UpdateItems();
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.pits.enter");
	}

	/// <summary>Brings the item with this id into view (once the items are there).</summary>
	public void ScrollToItem(string key)
	{
		itemToShow = key;
		PitsItem item = items.Find(i => i.id == key);
		if (!isBuilt || item == null)
		{
			return;
		}
		itemToShow = null;
		Vector3 itemPos = scrollView.transform.InverseTransformPoint(item.transform.position);
		Vector3 target = scrollView.transform.localPosition;
		if (scrollView.movement == UIScrollView.Movement.Vertical)
		{
			target.y -= itemPos.y;
		}
		else
		{
			target.x -= itemPos.x;
		}
		SpringPanel.Begin(scrollView.gameObject, target, 8f);
	}

	/// <summary>Shows every item's current state, after something was equipped or bought.</summary>
	public void UpdateItems()
	{
		foreach (PitsItem item in items)
		{
			if (item is PitsBikeItem)
			{
				((PitsBikeItem)item).UpdateItem();
			}
			else if (item is EquipAchievementItem)
			{
				((EquipAchievementItem)item).UpdateItem();
			}
		}
	}

	private void OnClickCustomize()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.Push(menuSystem.CreateMenu<CustomizeCharacter>());
	}
}
