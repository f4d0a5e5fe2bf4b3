using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shop and garage: a bike for each bike number (from the "PitsBikeItem" prefab) beside the
/// items the menu already holds (rewards to equip), and the way to customizing.
/// </summary>
public class Pits : Menu
{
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
