/*
 * Passes one color item's primary and secondary colors to both its rider button and its bike
 * button, so the two start out the same.
 */
using UnityEngine;

public class CustomizeCharacterColorItem : MonoBehaviour
{
	[SerializeField]
	private CustomizeCharacterColorItemButton riderButton;
	[SerializeField]
	private CustomizeCharacterColorItemButton bikeButton;

	public void Init(CustomizeCharacter.Category.ColorItem item)
	{
		var primaryColor = item.color;
		riderButton.Init(primaryColor, item.secondaryColor);
		bikeButton.Init(primaryColor, item.secondaryColor);
	}
}
