using System;
using UnityEngine;

/// <summary>
/// Offers to share the taunt sent with a round on Twitter (naming the opponent's handle) or
/// Facebook (naming the opponent, through the share page). Any way out runs doAfterShare once.
/// </summary>
public class PVPShareTauntPopup : Popup
{
	[SerializeField]
	private UILabel messageLabel;

	private string twitterMessage;
	private string facebookMessage;
	private Action doAfterShare;
	private TwitterSDKLogin twitterLogin;

	/// <summary>
	/// won is null for a draw; myTime and timeDiff are already formatted.
	/// </summary>
	public void Init(string taunt, string twitterName, string facebookName, string facebookId, string trackName, bool? won, string myTime, string timeDiff, Action doAfterShare)
	{
		this.doAfterShare = doAfterShare;
		string key = !won.HasValue ? "PVPSHARETAUNT_DRAW" : won.Value ? "PVPSHARETAUNT_WON" : "PVPSHARETAUNT_LOST";
		twitterMessage = Language.GetTranslatedText(key, twitterName, trackName, myTime, timeDiff, taunt);
		// A Facebook friend is named by profile link, anyone else by name.
		facebookMessage = Language.GetTranslatedText(key, string.IsNullOrEmpty(facebookId) ? facebookName : "@[" + facebookId + "]", trackName, myTime, timeDiff, taunt);
		messageLabel.text = taunt;
	}

	private void Done()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		Action action = doAfterShare;
		doAfterShare = null;
		if (action != null)
		{
			action();
		}
	}

	private void OnClickTwitter()
	{
		if (TwitterSDK.CanIOSUserTweet())
		{
			TwitterSDK.ShowIOSTweetComposer(twitterMessage);
			Done();
		}
		else if (TwitterSDK.IsLoggedIn())
		{
			TwitterSDK.ForcePostStatusUpdate(twitterMessage);
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("social.tweet.challenge_taunt");
			Done();
		}
		else
		{
			twitterLogin = TwitterSDK.Login(() =>
			{
				twitterLogin = null;
				if (TwitterSDK.IsLoggedIn())
				{
					OnClickTwitter();
				}
			}, () => twitterLogin = null, error =>
			{
				twitterLogin = null;
				Alert.ShowError(Language.GetTranslatedText("RACERESULTVS_COULDNOTLOGINTWITTER"), error, Alert.Type.Ok);
			});
		}
	}

	private void OnClickFacebook()
	{
		Application.OpenURL("https://www.facebook.com/sharer/sharer.php?quote=" + Uri.EscapeDataString(facebookMessage));
		Done();
	}

	private void OnClickSkip()
	{
		Done();
	}

	protected override void OnClickBack()
	{
		Done();
	}

	protected override void DoBack()
	{
		Done();
	}

	protected override void Update()
	{
		base.Update();
		if (twitterLogin != null)
		{
			twitterLogin.Poll();
		}
	}
}
