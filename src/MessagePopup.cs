/*
 * Shows a caption and a scrollable message above a row of buttons cloned from a hidden template.
 * Each button stores an action string that is read back when it is clicked. Clicks and the back
 * action both pass through CallDelegate to popupDelegate, which receives the popup and that
 * string. Adding a button re-centres the whole row and narrows the spacing when the buttons would
 * overflow the background.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasania;
using System;

//Pops up a message with one or more buttons.
public class MessagePopup : Popup
{
	public const string ActionClose = "Close";
	
	public delegate void Delegate(MessagePopup popup, string action, out bool closePopup);
	
	[SerializeField] private UILabel captionLabel;
	[SerializeField] private UILabel messageLabel;
	[SerializeField] private Transform buttonPanel;
	[SerializeField] private MessagePopupButton closeButton;
	[SerializeField] private MessagePopupButton buttonTemplate;
	[SerializeField] private float buttonSpacingX;
	[SerializeField] private UIScrollView scrollView;
	[SerializeField] private UISprite background;
	/// <summary>
	/// The buttons are kept in the order they were added, and a button's index sets its x position
	/// in the centred row.
	/// </summary>
	List<MessagePopupButton> buttons = new List<MessagePopupButton>();
	
	/// <summary>
	/// While this is null, DoBack does nothing, so back input leaves the popup open.
	/// </summary>
	public string backAction = null;
	public System.Action<MessagePopup, string> popupDelegate;
	
	public string caption
	{
		get
		{
			return captionLabel.text;
		}
		set
		{
			captionLabel.text = value;
		}
	}
	
	public string message
	{
		get
		{
			return messageLabel.text;
		}
		set
		{
			messageLabel.text = value;
			
			BoxCollider c = messageLabel.GetComponent<BoxCollider>();
			UIPanel p = scrollView.GetComponent<UIPanel>();
			
			// The collider height is the printed height or twice the clip height, whichever is
			// larger. With a 200-unit clip and 150 units of text, it becomes 400.
			float scrollPortionHeight = p.baseClipRegion.w;
			float messageSize = Mathf.Max(messageLabel.printedSize.y, scrollPortionHeight * 2);	//This mess is because the UIScrollView component doesn't seem to update properly.
			
			c.size = new Vector3(c.size.x, messageSize, c.size.z);
			scrollView.UpdatePosition();
		}
	}
	
	public void EnableCloseButton(bool enable)
	{
		closeButton.gameObject.SetActive(enable);
	}
	
	public void AddButton(string label, string action)
	{
		buttonTemplate.gameObject.SetActive(false);
		GameObject newButton = GameObject.Instantiate<GameObject>(buttonTemplate.gameObject);
		GameObjectTools.AddChild(buttonPanel, newButton.transform);
		newButton.SetActive(true);
		newButton.name = 		label;
		
		float backgroundWidth = background.width;
		bool didRedistribute = false;	//Get box colliders right 
		
		MessagePopupButton button = newButton.GetComponent<MessagePopupButton>();
		button.label.text = label;
		// OnClickButton reads this back as arguments[0].
		button.arguments.Add(action);
		buttons.Add(button);
		
		// This is a worked case: a 400 background, 150 spacing and a third button give 450 > 380,
		// so spacing becomes about 126.67 for all later adds, button backgrounds 107 and colliders
		// about 116.67.
		if(buttonSpacingX * buttons.Count > backgroundWidth - 20)
		{
			buttonSpacingX = (backgroundWidth - 20) / buttons.Count;
			didRedistribute = true;
		}
		
		//Fully redistribute buttons.
		for(int i = 0; i < buttons.Count; i++)
		{
			Vector3 newPos = Vector3.zero;
			newPos.x = Drasania.Math.CenteredList(i, buttons.Count, buttonSpacingX);
			buttons[i].transform.localPosition = newPos;
			
			if(didRedistribute)		//If the distribution has changed, update the backgrounds too.
			{
				buttons[i].background.width = Mathf.RoundToInt(buttonSpacingX) - 20;
				BoxCollider col = buttons[i].GetComponent<BoxCollider>();
				if(col != null)
					col.size = new Vector3(buttonSpacingX - 10, col.size.y, col.size.z);
			}
		}
		
	}
	
	private void OnClickButton(MenuButton.ClickEvent e)
	{
		// If the first argument is not a string, the delegate receives null.
		CallDelegate(e.arguments[0] as string);
	}
	
	protected override void DoBack()
	{
		if(backAction != null)
			CallDelegate(backAction);
	}
	
	private void CallDelegate(string action)
	{
		if(popupDelegate != null)
			popupDelegate(this, action);
	}
}
