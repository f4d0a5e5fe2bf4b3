// The named parts of the jam screens' prefabs.
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
	static readonly bool jamMainParts = Parts("JamMain", go =>
	{
		// The template's MenuButton calls Track with argument "0"; Set replaces its whole argument
		// list rather than adding to it.
		var template = Child(go, "templateLevelButton", "JamMainLevelButton", "MenuButton");
		var button = template.GetComponent(Find("MenuButton"));
		Set(button, "functionName", "Track");
		Set(button, "arguments", new System.Collections.Generic.List<string> { "0" });
		Set(template.GetComponent(Find("JamMainLevelButton")), "menuButton", button);
		Set(template.GetComponent(Find("JamMainLevelButton")), "heightAndMargins", 80f);
		// Click looks only at active objects, so once the template is deactivated, Click never
		// taps it.
		template.SetActive(false);
		Set(go.GetComponent(Find("JamMain")), "templateLevelButton", template);
		// The week left plays its pop-out clip, so it is gone before its next update.
		Set(go.GetComponent(Find("MenuAnimation")), "popOutAnimation", new AnimationClip { name = "JamMainPopOut" });
	});

	static readonly bool jamTutorialParts = Parts("InJamTutorial", go =>
	{
		// The popup gets a single message key, and its next button calls Next, so
		// Click("OnClickNext") advances it.
		Set(go.GetComponent(Find("MultiMessagePopup")), "messages", new[] { "JAMTUTORIAL_TEXT" });
		Set(Child(go, "nextButton", "MenuButton").GetComponent(Find("MenuButton")), "functionName", "Next");
	});

	// The play buttons hold their track name and info labels.
	static readonly bool jamTrackParts = Parts("JamTrack", go =>
	{
		var menu = go.GetComponent(Find("JamTrack"));
		// In each entry the first word names a MenuButton child and the menu field it fills. The
		// remaining words name UILabel children of that button and the menu fields they fill, so
		// the Gumbler button gets only a name label.
		foreach (var parts in new[] { "playButton lblPlayTrackName lblPlayTrackInfoText", "playButtonCompressed lblCompressedTrackName lblCompressedTrackInfoText", "playButtonGumbler lblGumblerTrackName" })
		{
			var names = parts.Split(' ');
			var button = Child(go, names[0], "MenuButton");
			Set(menu, names[0], button.GetComponent(Find("MenuButton")));
			foreach (var label in names.Skip(1))
				Set(menu, label, Child(button, label, "UILabel").GetComponent<UILabel>());
		}
	});
}
