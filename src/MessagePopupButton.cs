using UnityEngine;

using Drasania;

//A button in a message popup.
public class MessagePopupButton : PopupButton
{
	public UILabel label;
	public UISprite background;
}
