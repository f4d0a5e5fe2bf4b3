// The named parts of the career screens' prefabs.
using System.Collections;
using UnityEngine;

public static partial class GameHost
{
	static readonly bool trackSelectParts = Parts("TrackSelect", go =>
	{
		var buttons = (IList)System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(Find("TrackSelectTrackButton")));
		var root = Child(go, "TrackButtons");
		for (int i = 0; i < 12; i++)
		{
			var item = Child(root, "Item" + i, "MenuAnimation", "TrackSelectTrackButton", "MenuButton");
			Set(item.GetComponent(Find("MenuButton")), "functionName", "Track");
			((System.Collections.Generic.List<string>)Find("MenuButton").GetField("arguments").GetValue(item.GetComponent(Find("MenuButton")))).Add(i.ToString());
			buttons.Add(item.GetComponent(Find("TrackSelectTrackButton")));
		}
		Set(go.GetComponent(Find("TrackSelect")), "trackButtons", buttons);
	});
}
