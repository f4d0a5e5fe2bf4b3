using UnityEngine;

/// <summary>The icons a customize category button can show; CustomizeCharacter switches on the category's one.</summary>
public class CustomizeCategoryButton : MonoBehaviour
{
	public GameObject iconProColors;
	public GameObject iconBikeNumbers;
	public GameObject iconEmojiPlate;
	public GameObject iconTireColors;
}
