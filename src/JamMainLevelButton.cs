/*
 * Holds one level button's flags, labels and button, plus the spacing JamMain uses to stack
 * copies.
 */
using UnityEngine;

public class JamMainLevelButton : MonoBehaviour
{
    public UISprite sprFlag;
    public UISprite sprDisabledFlag;

    public UILabel lblBestScore;

    public UILabel lblButtonText;

    public UIImageButton btnButtonImage;

    public MenuButton menuButton;

    public float heightAndMargins;
}
