/*
 * Edits the player's plate number in a text input, limited to three digits. Start loads the saved
 * plate text and sets up the input. Validate then filters each typed character, except in debug
 * builds, where any character is accepted.
 */
using UnityEngine;

public class CustomizeCharacterPlateNumber : MonoBehaviour 
{
    private const int numberOfDigits = 3;
    public UIInput input;

    private void Start()
    {
        this.input.onValidate = this.Validate;
        this.input.characterLimit = numberOfDigits;
        PlayerSkin skin = PublicProfile.GetMe().playerSkin;
        this.input.value = skin.plateText ?? string.Empty;
        int number;

        // Saved text that does not parse as an integer is cleared. For example, "A7" becomes empty
        // while "007" is kept.
        if (!int.TryParse(this.input.value, out number))
        {
            this.input.value = string.Empty;
        }

        if (Debug.isDebugBuild)
        {
            this.input.keyboardType = UIInput.KeyboardType.Default;
        }
    }

    private char Validate(string text, int charIndex, char ch)
    {
        // Returning the character accepts it, and returning '\0' drops it. The length check backs
        // up the character limit set in Start.
        if (Debug.isDebugBuild || (ch >= '0' && ch <= '9' && text.Length <= numberOfDigits))
        {
            return ch;
        }
        else
        {
            return '\0';
        }
    }
}
