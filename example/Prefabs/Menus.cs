// The named parts of the menu screens' prefabs.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool selectLanguageParts = Parts("SelectLanguage", go =>
	{
		var popup = go.GetComponent(Find("SelectLanguagePopup"));
		// Each language gets a bare child named like "englishButton", with a Selected child,
		// stored in the popup field of the same name.
		foreach (var language in new[] { "english", "french", "italian", "german", "spanish", "swedish", "japanese", "korean" })
		{
			var button = Child(go, language + "Button");
			Child(button, "Selected");
			Set(popup, language + "Button", button);
		}
	});

	static readonly bool messagePopupParts = Parts("MessagePopup", go =>
	{
		var popup = go.GetComponent(Find("MessagePopup"));
		// The message label also carries a BoxCollider.
		Set(popup, "messageLabel", Child(go, "messageLabel", "UILabel", "BoxCollider").GetComponent<UILabel>());
		Set(popup, "scrollView", Child(go, "scrollView", "UIScrollView", "UIPanel").GetComponent<UIScrollView>());
		var template = Child(go, "buttonTemplate", "MessagePopupButton");
		Set(template.GetComponent(Find("MessagePopupButton")), "functionName", "Button");
		// The button template is hidden; its copies call Button, and the pop-out clip is left
		// empty.
		template.SetActive(false);
		Set(popup, "buttonTemplate", template.GetComponent(Find("MessagePopupButton")));
		Set(go.GetComponent(Find("MenuAnimation")), "popOutAnimation", new AnimationClip());
	});

	static readonly bool tutorialParts = Parts("JamTutorialPopup", go =>
	{
		var popup = go.GetComponent(Find("TutorialPopup"));
		var pages = new System.Collections.Generic.List<GameObject>();
		// Pages are numbered from 1, so the children are Page1, Page2 and Page3, kept in that
		// order.
		for (int i = 1; i <= 3; i++)
			pages.Add(Child(go, "Page" + i));
		Set(popup, "tutorialPages", pages);
	});
}
