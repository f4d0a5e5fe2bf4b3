/*
 * Routes a failure to an error screen and offers a way to report it. Bail logs the exception,
 * keeps it in a static field and loads the bailout scene, and BailOnFail runs an action so that
 * anything it throws goes through Bail. When that scene's component starts, it shows a random
 * translated caption and hides the details. If an exception was stored, it also fills the details
 * label with the exception's type, message and a short stack trace, shows the button panel and
 * sends a bug report. Clicking the component opens a prefilled mailto link with the exception,
 * account identifiers and report parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasania;
using UnityEngine;

public class Bailout : MonoBehaviour
{
	[SerializeField] private GameObject errorSummary;
	[SerializeField] private UILabel captionLabel;
	[SerializeField] private UILabel detailsLabel;
	[SerializeField] private GameObject buttonPanel;
	[SerializeField] private UILabel buttonLabel;

	/// <summary>
	/// Static so that it survives the scene load in Bail, where the instance in the new scene reads
	/// it in Start.
	/// </summary>
	private static Exception exception;
	private static string[] errorCaptions = new[]
			{
				"BAILOUT_UHOH",
				"BAILOUT_OOPS",
				"BAILOUT_IAMERROR",
				"BAILOUT_NOOOOO",
				"BAILOUT_KEEPCALMANDCARRYON"
			};

	public static void BailOnFail(Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			Bail(e);
		}
	}

	public static void Bail(Exception e)
	{
		Debug.LogError(e);
		// Must be set before the level loads, or Start in the bailout scene finds no exception.
		exception = e;
		Application.LoadLevel(Scenes.bailoutScene);
	}

	private void Start()
	{
		SetCaption();

		if (detailsLabel != null)
		{
			// Activated first because ToggleDetails flips activeSelf, so the details end up hidden
			// and the summary shown.
			detailsLabel.gameObject.SetActive(true);
			ToggleDetails();
		}

		if (buttonPanel != null)
		{
			buttonPanel.SetActive(false);
		}

		if (exception != null)
		{
			// The stack trace comes from the inner exception when there is one, while the header
			// text below still uses the outer exception's type and message.
			Exception innerException = exception.InnerException ?? exception;
			string stackTraceLabel = string.Empty;
			if(innerException.StackTrace != null)
			{
				// Removing empty entries drops a blank line left by a trailing newline. A 20-line
				// trace keeps its first 8 lines, joined by newlines with none at the end.
				string[] lines = innerException.StackTrace.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
				const int lineCount = 8;
				for(int i = 0; i < lineCount && i < lines.Length; i++)
				{
					if(i != 0)
					{
						stackTraceLabel += "\n";
					}
					stackTraceLabel += lines[i];
				}
			}
			string text = exception.GetType() + ": " + exception.Message + "\n" + stackTraceLabel;
			if (detailsLabel != null)
			{
				detailsLabel.text = text;
			}
			if (buttonPanel != null)
			{
				buttonPanel.SetActive(true);
			}

			BugReportUtil.SendReport("Bailout", exception.Message, exception, null);
		}
	}

	private void SetCaption()
	{
		if (captionLabel != null)
		{
			// The int overload of Random.Range excludes its upper bound, so the index runs from 0
			// to 4.
			captionLabel.text = Language.GetTranslatedText(errorCaptions[UnityEngine.Random.Range(0, errorCaptions.Length)]);
		}
	}

	private void ToggleDetails()
	{
		bool showDetails = !detailsLabel.gameObject.activeSelf;
		if (detailsLabel != null)
		{
			detailsLabel.gameObject.SetActive(showDetails);
		}
		if (buttonLabel != null)
		{
			buttonLabel.text = showDetails ? Language.GetTranslatedText("BAILOUT_HIDEDETAILS") : Language.GetTranslatedText("BAILOUT_SHOWDETAILS");
		}
		if (errorSummary != null)
		{
			errorSummary.SetActive(!showDetails);
		}
	}

	public void OnClickDetails()
	{
		ToggleDetails();
		// Each toggle also picks a fresh random caption.
		SetCaption();
	}

	void OnClick()
	{
		SendEmail();
	}
				
	private void SendEmail()
	{
		/* support email address goes right here! */ 
		string email = "support@games.example"; 
		string subject = MakeMailtoFriendlyURL("In-game error report"); 
 
		Dictionary<string, object> parameters = BugReportUtil.BuildBugReportParameters("Bailout", exception.Message, null);
		// Falls back to a translated placeholder when the report parameters carry no username.
		string username = parameters.ContainsKey("username") ? (string)parameters["username"] : Language.GetTranslatedText("BAILOUT_INSERTNAMEHERE");
		string userMessage = Language.GetTranslatedText("BAILOUT_USERMESSAGE", username); 
 
		StringBuilder body = new StringBuilder();
		body.AppendLine(userMessage);
		body.AppendLine(exception.ToString());
		body.AppendLine();
		body.AppendLine("* Details *");
		body.AppendLine("game: Mad Skills Motocross 2");

		Drasania.Net.User user = MonoSingleton<TurboNet>.instance.user;
		 
		// Facebook info
		Drasania.Net.FacebookCredentials facebookCredentials = user.GetCredentials<Drasania.Net.FacebookCredentials>();
		if (facebookCredentials != null) 
		{
			body.AppendLine("facebookId: " + facebookCredentials.facebookId);
		}

		// Twitter info
		Drasania.Net.TwitterCredentials twitterCredentials = user.GetCredentials<Drasania.Net.TwitterCredentials>();
		if (twitterCredentials != null) 
		{
			body.AppendLine("twitterId: " + twitterCredentials.twitterId);
			body.AppendLine("twitterHandle: " + twitterCredentials.twitterHandle);
		}

		// Network IDs
		IEnumerable<Drasania.Net.Credentials> networkIds = user.GetAllCredentials<Drasania.Net.IdProviderCredentials>();
		foreach (Drasania.Net.Credentials credentials in networkIds) 
		{
			Drasania.Net.IdProviderCredentials idCredentials = credentials as Drasania.Net.IdProviderCredentials;
			body.AppendLine(idCredentials.providerName + ": " + idCredentials.playerId);
		}

		// all extra parameters
		foreach (KeyValuePair<string, object> pair in parameters)
		{
			// Parameters with null values are left out of the body.
			if (pair.Value == null)
			{
				continue;
			}
			body.AppendLine(pair.Key + ": " + pair.Value);
		}

		Application.OpenURL("mailto:" + email + "?subject=" + subject + "&body=" + MakeMailtoFriendlyURL(body.ToString()));
	}

	private string MakeMailtoFriendlyURL(string url) 
	{
		// EscapeURL encodes spaces as '+', which mail clients would show literally in a mailto
		// body or subject, so they are rewritten as %20.
		return WWW.EscapeURL(url).Replace("+", "%20"); 
	}
}
