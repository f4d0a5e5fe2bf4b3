// The named parts of the career screens' prefabs.
using System.Collections;
using UnityEngine;

public static partial class GameHost
{
	/// <summary>
	/// Twelve track items come into being only when the TrackSelect prefab is built, through the
	/// callback that Parts registers.
	/// </summary>
	static readonly bool trackSelectParts = Parts("TrackSelect", go =>
	{
		// The list's element type is known only by name, so a List of that type is built by
		// reflection. It is handled as IList so Set can store it in trackButtons.
		var buttons = (IList)System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(Find("TrackSelectTrackButton")));
		var root = Child(go, "TrackButtons");
		for (int i = 0; i < 12; i++)
		{
			// Each item is a MenuButton calling Track with its index as argument, so
			// Click("OnClickTrack", "3") taps Item3 through arguments.Contains.
			var item = Child(root, "Item" + i, "MenuAnimation", "TrackSelectTrackButton", "MenuButton", "UnityEngine.BoxCollider");
			Set(item.GetComponent(Find("MenuButton")), "functionName", "Track");
			((System.Collections.Generic.List<string>)Find("MenuButton").GetField("arguments").GetValue(item.GetComponent(Find("MenuButton")))).Add(i.ToString());
			var button = item.GetComponent(Find("TrackSelectTrackButton"));
			Set(button, "boxCollider", item.GetComponent<BoxCollider>());
			// The status sprites: the lock, and the finished and ace badges.
			foreach (var sprite in new[] { "spriteLock:lock", "spriteFinished:finished", "spriteAce:ace" })
			{
				// The field holds either a UISprite or a GameObject; a GameObject gets a new
				// UISprite, and either way the badge's sprite name is set.
				object part = button.GetType().GetField(sprite.Split(':')[0]).GetValue(button);
				(part as UISprite ?? ((GameObject)part).AddComponent<UISprite>()).spriteName = sprite.Split(':')[1];
			}
			buttons.Add(button);
		}
		Set(go.GetComponent(Find("TrackSelect")), "trackButtons", buttons);
	});
}
