/*
 * Lets the player choose a username of 3 to 15 characters from lowercase letters, digits, hyphen
 * and underscore, and checks it with the server for availability. OnSubmit, which SetDefaultText
 * also calls, restarts a one-second timer for the parameterless CheckInput. That check validates
 * locally, asks the server, and retries every three seconds on failures other than rejected
 * parameters. Done runs the same check but reports through alerts, and it closes the popup only
 * for an available name. OnChanged and Update keep the typed text in the field while the touch
 * keyboard is hidden.
 */
using Drasania.Net;
using System;
using UnityEngine;

public class LoginFlowUsername : Popup
{
	/// <summary>
	/// Uppercase letters still pass ValidateString, because it lowercases the text before checking
	/// characters.
	/// </summary>
	private static readonly int minLength = 3;
	private static readonly int maxLength = 15;
	private static readonly string validUsernamesChars = "abcdefghijklmnopqrstuvwxyz-_0123456789";
    
    public Action<string> onClickDone;
    public Action onClickCancel;
    
    [SerializeField] private UILabel statusLabel;
    [SerializeField] private UIInput inputField;
    
    string storedUsername;
    
    private void Awake()
    {
        inputField.characterLimit = maxLength;
    }
    
	public void SetDefaultText(string defaultUsername)
	{
		if(!String.IsNullOrEmpty(defaultUsername))
		{
			// Example: a 20-character default is cut to its first 15 characters, then kept only if
			// every character is allowed. Otherwise the field is left unchanged.
			if(defaultUsername.Length > maxLength)
				defaultUsername = defaultUsername.Substring(0, maxLength); // cut away custom text exceeding maxLength

			if(ValidateString(defaultUsername, validUsernamesChars))
				inputField.value = defaultUsername;
		}

		// username was auto generated => early check stored username for availability
		OnSubmit();
    }
    
    void OnClickDone()
    {
        // Available closes the popup and passes the field's value on. Taken shows the status text
        // in an alert. Local or server failures reach the alert through the second callback.
        Action<bool, string> successCall = (available, status) =>
        {
            if(available)
            {
                DoBack();
                if(onClickDone != null)
                {
                    onClickDone(inputField.value);
                }
            }
            else
            {
                Alert.Show(status, Alert.Type.Ok);
            }
        };
        
        CheckInput(successCall, (status) => { Alert.Show(status, Alert.Type.Ok); });
    }
    
    void OnClickCancel()
    {
        DoBack();
        if(onClickCancel != null)
        {
            onClickCancel();
        }
    }

    public void OnChanged ()
    {
		// Only non-empty text entered while the touch keyboard is shown is stored. Update restores
		// that stored text.
		if(!String.IsNullOrEmpty(inputField.value) && TouchScreenKeyboard.visible)
            storedUsername = inputField.value;
    }

    override protected void Update()
    {
        // While the keyboard is hidden, the field is put back to what was typed on it.
        if(!TouchScreenKeyboard.visible && storedUsername != null)
        {
            inputField.value = storedUsername;
        }
    }

    public void OnSubmit() 
    {
        statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_PROCESSING");
        inputField.label.color = Color.white;
        // Cancelling first turns repeated submits into a debounce: the check runs once, one second
        // after the last call.
        CancelInvoke("CheckInput");
        Invoke("CheckInput", 1);
    }

	public static bool ValidateString(string s, string validChars)
	{
		if(s == null || s.Length < minLength || s.Length > maxLength) return false;
		// TrimStart strips every leading allowed character, so the rest is empty only if all
		// characters are allowed. Example: "ab_1" trims to "" and passes, while "ab!c" leaves "!c"
		// and fails.
		return String.IsNullOrEmpty(s.ToLower().TrimStart(validChars.ToCharArray())); // check for invalid chars in submitted username
	}

	/// <summary>
	/// Checks too short, then too long, then characters. The first failure writes its message to
	/// statusLabel and turns the label red.
	/// </summary>
	private bool isValid(string username)
	{
		if(username.Length < minLength)
		{
            statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_TOOSHORT", minLength);
            inputField.label.color = Color.red;
            return false;
		}
		if(username.Length > maxLength) 
		{
            statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_TOOLONG", maxLength);
            inputField.label.color = Color.red;
            return false;
        }
		if(!ValidateString(username, validUsernamesChars))
		{
            statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_INVALIDCHARACTERS");
            inputField.label.color = Color.red;
            return false;
        }
		
		return true;
	}

    private void CheckInput()
    {
        // This overload is the one scheduled by Invoke. It runs in typing mode with no callbacks,
        // so its result only updates the status label.
        CheckInput(null, null, true);
    }

	private void CheckInput(Action<bool, string> onSuccess, Action<string> onFailure, bool isTyping = false)
    {
        var username = inputField.label.text;
		if(!isValid(username))
		{
			// Notify error
			if(onFailure != null) onFailure(statusLabel.text);    
			return;
		}
		
		MonoSingleton<TurboNet>.instance.IsUsernameAvailable(username, !isTyping, (usedUsername, available) => {
			if (available)
			{
                statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_AVAILABLE");
                inputField.label.color = Color.green;
			}
			else
			{
				// A non-null usedUsername is inserted into the not-available message.
				if (usedUsername != null)
				{
                    statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_NOTAVAILABLETRYEXAMPLE", usedUsername);
				}
				else
				{
                    statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_NOTAVAILABLE");
				}
                inputField.label.color = Color.yellow;
			}
			
			// Notify success
			if(onSuccess != null) onSuccess(available, statusLabel.text);
		}, (status, errorMessage) => {
			// A parameter rejection is shown as invalid characters. Any other failure shows a
			// retry message and, only in typing mode, schedules another check in three seconds, so
			// typing-mode checks repeat until the server answers.
			if (status == ResponseStatus.WRONG_PARAMETERS)
			{
                statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_INVALIDCHARACTERS");
                inputField.label.color = Color.red;
			}
			else
			{
				statusLabel.text = Language.GetTranslatedText("LOGINFLOWUSERNAME_FAILEDRETRYING");
                inputField.label.color = Color.white;
				if (isTyping)
				{
					Invoke("CheckInput", 3);
				}
			}
			
			// Notify error
			if(onFailure != null) onFailure(statusLabel.text);
		});
    }
}
