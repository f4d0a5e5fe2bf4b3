// The named parts of the leaderboard screen's prefab: the tab and rocket toggles, and the panel template with its scrolling rows.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool trackLeaderboardParts = Parts("TrackLeaderboard", go =>
	{
		var menu = (MonoBehaviour)go.GetComponent(Find("TrackLeaderboard"));
		var tabs = Child(go, "tabs");
		Set(menu, "tabs", tabs);
		foreach (var name in new[] { "worldToggle", "divisionToggle", "nationalToggle", "regionalToggle", "friendsToggle", "rocketToggle" })
		{
			var toggle = (UIToggle)Node(tabs, name, "UIToggle", "group", name == "rocketToggle" ? 0 : 1);
			toggle.onChange.Add(new EventDelegate(menu, name == "rocketToggle" ? "OnToggleRockets" : "OnToggleLeaderboard"));
			Set(menu, name, toggle);
		}
		// The panel template: rows of 100 units in a list whose view is 600 high, so the seventh row starts past its end.
		var panel = Child(go, "leaderboardPanelTemplate");
		panel.SetActive(false);
		var view = Node(panel, "scrollView", "UIPanel,UIScrollView", "movement", UIScrollView.Movement.Vertical);
		Setup(view.GetComponent<UIPanel>(), "clipping", UIDrawCall.Clipping.SoftClip, "baseClipRegion", new Vector4(0f, -250f, 600f, 600f));
		var grid = Node(view.gameObject, "grid", "UIGrid", "arrangement", UIGrid.Arrangement.Vertical, "cellHeight", 100f);
		var item = Child(grid.gameObject, "itemTemplate");
		var buttons = new System.Collections.Generic.List<object>();
		foreach (var button in new[] { "play:Play", "watch:Watch", "delete:DeleteHighscore", "profile:Profile" })
			buttons.AddRange(new object[] { button.Split(':')[0] + "Button", Node(item, button.Split(':')[1], "MenuButton", "functionName", button.Split(':')[1]) });
		var row = Setup(item.AddComponent(Find("LeaderboardItem")), buttons.ToArray());
		Set(menu, "leaderboardPanelTemplate", Setup(panel.AddComponent(Find("LeaderboardPanel")), "scrollView", view, "grid", grid, "itemTemplate", row));
	});
}
