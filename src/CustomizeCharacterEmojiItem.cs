/*
 * Only holds references to one emoji entry's texture, button and selection marker.
 */
using UnityEngine;

public class CustomizeCharacterEmojiItem : MonoBehaviour
{
    public UITexture texture;
    public MenuButton button;
    public GameObject selected;
}
