// The named parts of the sign-in and account screens' prefabs.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool loginFlowNationParts = Parts("LoginFlowNation", go =>
	{
		var popup = go.GetComponent(Find("LoginFlowNation"));
		// Each drop-down is a child named after the popup field it fills.
		foreach (var list in new[] { "countryDropDownList", "regionDropDownList" })
			Set(popup, list, Child(go, list, "DropDownList").GetComponent(Find("DropDownList")));
	});

	static readonly bool loginFlowUsernameParts = Parts("LoginFlowUsername", go =>
	{
		var popup = go.GetComponent(Find("LoginFlowUsername"));
		var input = Child(go, "inputField", "UIInput").GetComponent<UIInput>();
		Set(popup, "inputField", input);
		// Both handlers hang on onChange, in this order, so each change of the text runs OnChanged
		// and then OnSubmit.
		input.onChange.Add(new EventDelegate((MonoBehaviour)popup, "OnChanged"));
		input.onChange.Add(new EventDelegate((MonoBehaviour)popup, "OnSubmit"));
	});

	static readonly bool accountSettingsParts = Parts("AccountSettingsMenu", go =>
	{
		foreach (var name in new[] { "twitterMethod", "facebookMethod", "vendorSpecificMethod" })
		{
			// The "+" is reflection's nested-type separator, so this creates the menu's
			// LoginMethod through its parameterless constructor. Its button, label and icon are
			// then set, and the whole object goes into the menu field of the same name.
			var method = System.Activator.CreateInstance(Find("AccountSettingsMenu+LoginMethod"));
			var button = Child(go, name, "UIButton");
			Set(method, "button", button.GetComponent<UIButton>());
			Set(method, "label", Child(button, "label", "UILabel").GetComponent<UILabel>());
			Set(method, "icon", Child(button, "icon", "UISprite").GetComponent<UISprite>());
			Set(go.GetComponent(Find("AccountSettingsMenu")), name, method);
		}
	});

	static readonly bool loginFlowAttachParts = Parts("LoginFlowAttach", go =>
	{
		// The vendor button gets a label child, though only the button is stored in the popup.
		var button = Child(go, "vendorSpecificButton", "UIButton");
		Child(button, "label", "UILabel");
		Set(go.GetComponent(Find("LoginFlowAttach")), "vendorSpecificButton", button.GetComponent<UIButton>());
	});

	static readonly bool findFriendParts = Parts("FindFriend", go =>
	{
		var popup = go.GetComponent(Find("FindFriend"));
		var profile = Child(go, "profileButton", "MenuButton").GetComponent(Find("MenuButton"));
		Set(profile, "functionName", "Profile");
		// The popup is set as the click target here, so the Profile handler runs on the popup.
		Set(profile, "clickTarget", popup);
		Set(popup, "profileButton", profile);
		var input = Child(go, "inputField", "UIInput").GetComponent<UIInput>();
		// This popup's field runs OnSubmit on submit, unlike the username popup, which also runs
		// it on every change.
		input.onSubmit.Add(new EventDelegate((MonoBehaviour)popup, "OnSubmit"));
		Set(popup, "inputField", input);
	});
}
