// The named parts of the shared popups' prefabs.
using UnityEngine;

public static partial class GameHost
{
	// The message label carries the collider that the popup sizes to the text for scrolling.
	static readonly bool messagePopupParts = Parts("MessagePopup", go =>
		Set(go.GetComponent(Find("MessagePopup")), "messageLabel", Child(go, "messageLabel", "UILabel", "UnityEngine.BoxCollider").GetComponent<UILabel>()));
}
