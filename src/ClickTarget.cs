using UnityEngine;

/// <summary>
/// Marks the object that receives the OnClick.../OnHover.../OnPress... messages of the MenuButtons
/// below it; a MenuButton without a target takes the nearest one on itself or its parents.
/// </summary>
public class ClickTarget : MonoBehaviour
{
	/// <summary>The object's MenuButton (added when it has none), sending OnClick + functionName here.</summary>
	protected MenuButton AddButton(GameObject go, string functionName, string argument = null)
	{
		MenuButton button = go.GetComponent<MenuButton>() ?? go.AddComponent<MenuButton>();
		button.functionName = functionName;
		button.clickTarget = this;
		if (button.redirectInput == null)
		{
			button.redirectInput = new MenuButton.RedirectInput();
		}
		if (argument != null)
		{
			button.SetArgument(0, argument);
		}
		return button;
	}
}
