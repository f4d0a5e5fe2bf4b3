using UnityEngine;

/// <summary>
/// Shows its messages (translation keys or plain text) one at a time; Next shows the following one
/// and closes the popup after the last.
/// </summary>
public class MultiMessagePopup : Popup
{
	[SerializeField]
	private string[] messages = new string[0];
	[SerializeField]
	private UILabel messageLabel;

	private int current;

	public string[] Messages
	{
		get { return messages; }
		set { messages = value ?? new string[0]; }
	}

	/// <summary>Pushes the popup prefab with this name.</summary>
	public static void Show(string name)
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		MultiMessagePopup popup = popupSystem.CreatePopup<MultiMessagePopup>(name);
		if (popup != null)
		{
			popupSystem.Push(popup);
		}
	}

	protected override void Start()
	{
		base.Start();
		ShowMessage(0);
	}

	private void ShowMessage(int index)
	{
		current = index;
		messageLabel.text = index < messages.Length ? Language.GetTranslatedText(messages[index]) : string.Empty;
	}

	private void OnClickNext()
	{
		if (current + 1 < messages.Length)
		{
			ShowMessage(current + 1);
		}
		else
		{
			MonoSingleton<PopupSystem>.instance.Pop();
		}
	}
}
