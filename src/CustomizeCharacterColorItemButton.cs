/*
 * Paints the background with the primary colour and stores both colours as hex strings in
 * arguments 0 and 1 of the sibling MenuButton.
 */
using UnityEngine;

public class CustomizeCharacterColorItemButton : MonoBehaviour
{
    [SerializeField]
    private UISprite background;

    public void Init(Color32 primary, Color32 secondary)
    {
        this.background.color = primary;

        MenuButton btn = this.GetComponent<MenuButton>();
        btn.SetArgument(0, ColorUtil.ColorToHex(primary));
        btn.SetArgument(1, ColorUtil.ColorToHex(secondary));
    }
}
