/*
 * Runs a step-by-step online login as a chain of callbacks. The first popup offers Facebook,
 * Twitter or Google Play, and a provider login that succeeds leads on through these steps: load
 * the stored profile, pick a nation (detecting the country first if needed), pick a username if
 * the user has none, save it, connect the user and force a progress sync. Each step shows or hides
 * one shared activity popup and reports a named stage to analytics, and network errors go through
 * a yes/no retry alert. Network work only moves forward when Poll is called, so the owner must
 * keep polling while the flow runs.
 */
using System;
using UnityEngine;
using Drasania.Net;

public class TurboNetLoginFlow : Pollable
{
	/// <summary>
	/// One activity popup shared by every step and by the provider login flows; each step hides it
	/// before pushing a popup or showing an alert.
	/// </summary>
	readonly SharedActivityPopup activityPopup = new SharedActivityPopup();

	Action onSuccess;
	Action onFailure;
	Action onCancelled;

	GameObject attachee;
	/// <summary>
	/// Set by whichever provider login succeeds; LoginSuccessful hands each friend manager that is
	/// non-null to TurboNet.
	/// </summary>
	User user;
	FacebookFriendManager fbFriendManager;
	TwitterFriendManager twFriendManager;
	DummyFriendManager gpFriendManager;
	Nation nation;
	Region region;
	PublicProfile profile;

	/// <summary>
	/// Created on demand by LoadProfile, OnClickUsernameDone or SynchronizeProgress for the current
	/// user, and set to null on abort or on a failed save so that the next step builds a new one;
	/// Poll advances it only while it is non-null.
	/// </summary>
	AuthenticatedClient client;
	ForcedSynchronization forcedSync;

	/// <summary>
	/// Once true, a failure or cancel reopens the first popup instead of calling onFailure or
	/// onCancelled.
	/// </summary>
	bool didOpenLoginFlowFirst;
	string openedFromMenu;
	/// <summary>
	/// loginType has the form "login.from_&lt;menu&gt;.&lt;first|restart|add|recover&gt;";
	/// loginStage holds the last stage name and is appended to retry, fail and cancel events.
	/// </summary>
	string loginType;
	string loginStage;

	/// <summary>
	/// When true, the attach popup is shown before onSuccess runs, and its done button calls
	/// onSuccess.
	/// </summary>
	public bool showAttachPopup = true;
	AvatarManager avatarManager;

	/// <summary>
	/// Only stores the callbacks; nothing is shown until Start.
	/// </summary>
	public TurboNetLoginFlow (GameObject attachee, string openedFromMenu, Action onSuccess, Action onFailure, Action onCancelled)
	{
		this.openedFromMenu = openedFromMenu;
		this.onSuccess = onSuccess;
		this.onFailure = onFailure;
		this.onCancelled = onCancelled;

		this.attachee = attachee;
	}

	public void Start ()
	{
		OpenLoginFlowFirst(false);
	}


	/// <summary>
	/// didFailOrCancel is true when the popup reopens after a failed or cancelled attempt, which
	/// makes the tracked type "restart" instead of "first". The popup's own cancel button ends the
	/// whole flow through onCancelled and does not reopen anything.
	/// </summary>
	private void OpenLoginFlowFirst (bool didFailOrCancel)
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

		TrackLoginStart(didFailOrCancel);

		LoginFlowFirst popup = popupSystem.CreatePopup<LoginFlowFirst>("LoginFlowFirst");
		popup.onClickFacebook = LoginFacebook;
		popup.onClickTwitter = LoginTwitter;
		popup.onClickGooglePlay = () => LoginGooglePlay();
		popup.onClickCancel = () =>
		{
			AbortLogin();

			MonoSingleton<Analytics>.instance.TrackOnlySwrve("turbonet." + loginType + ".cancel");

			if (onCancelled != null)
			{
				onCancelled();
			}
		};
		popupSystem.Push(popup);

		didOpenLoginFlowFirst = true;
	}


	/// <summary>
	/// Example: a user who is already authenticated but whose authentication is not intact gets
	/// "login.from_&lt;menu&gt;.recover"; a user who is not authenticated, on a retry, gets
	/// "...restart".
	/// </summary>
	private void TrackLoginStart (bool didFailOrCancel)
	{
		TurboNet turbo = MonoSingleton<TurboNet>.instance;
		Analytics analytics = MonoSingleton<Analytics>.instance;

		string type = null;
		if (turbo.IsAuthenticated())
		{
			type = turbo.IsAuthenticationIntact() ? "add" : "recover";
		}
		else
		{
			type = didFailOrCancel ? "restart" : "first";
		}

		loginType = "login.from_" + openedFromMenu + "." + type;

		analytics.TrackOnlySwrve("turbonet.login.all.start");
		analytics.TrackOnlySwrve("turbonet." + loginType + ".start");
	}


	private void TrackLoginStage (string stage)
	{
		// Covers a login method being called directly without Start, so stage events never have a
		// null loginType.
		if (loginType == null)
		{
			TrackLoginStart(false);
		}

		loginStage = stage;
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("turbonet." + loginType + "." + loginStage + ".start");
	}


	/// <summary>
	/// The provider flow uses the shared activity popup. On success it stores the user and friend
	/// manager and continues to profile loading; failure and cancel go to LoginFailed and
	/// LoginCancelled.
	/// </summary>
	public void LoginFacebook ()
	{
		TrackLoginStage("facebook");

		FacebookLoginFlow.Login(attachee, activityPopup,
			(User user, FacebookFriendManager fbFriendManager) =>
			{
				this.user = user;
				this.fbFriendManager = fbFriendManager;

				LoginMethodFinished();
			},
			LoginFailed,
			LoginCancelled
	    );
	}


	/// <summary>
	/// Same pattern as LoginFacebook, but keeps a Twitter friend manager.
	/// </summary>
	public void LoginTwitter ()
	{
		TrackLoginStage("twitter");

		TwitterLoginFlow.Login(attachee, activityPopup,
			(User user, TwitterFriendManager twFriendManager) =>
			{
				this.user = user;
				this.twFriendManager = twFriendManager;

				LoginMethodFinished();
			},
			LoginFailed,
			LoginCancelled
		);
	}


	/// <summary>
	/// Same pattern as LoginFacebook, but keeps a Google Play friend manager.
	/// </summary>
	public void LoginGooglePlay ()
	{
		TrackLoginStage("googleplay");

		GooglePlayLoginFlow.Login(attachee, activityPopup,
			(User user, DummyFriendManager gpFriendManager) =>
			{
				this.user = user;
				this.gpFriendManager = gpFriendManager;

				LoginMethodFinished();
			},
			LoginFailed,
			LoginCancelled
		);
	}


	private void LoginMethodFinished ()
	{
		TrackLoginStage("load_profile");

		LoadProfile();
	}


	/// <summary>
	/// Downloads user data into the local profile object. Choosing "Yes" in the retry alert runs
	/// this whole method again, and cancelling the activity popup counts as a login cancel.
	/// </summary>
	private void LoadProfile ()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		client = client ?? new AuthenticatedClient(turboNet.game, turboNet.gameVersion, turboNet.platform, "0.7", user);

		profile = PublicProfile.GetMe();

		activityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOADINGPROFILE"), LoginCancelled);

		client.GetUserData(
			synchronizables =>
			{
				// This check runs after the download completes: a profile that already has a
				// nation skips country detection and the nation popup.
				if (profile.nation != null)
				{
					OnClickNationDone(profile.nation, profile.region);
				}
				else
				{
					DetectCountry();
				}
			},
			(status, errorMessage) =>
			{
				activityPopup.Hide();

				AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTODOWNLOADPROFILE"), errorMessage, LoadProfile);
			},
			profile
		);
	}


	/// <summary>
	/// Country location only runs when no country code is known yet; cancelling while it searches
	/// stops the locator before the login is cancelled.
	/// </summary>
	private void DetectCountry ()
	{
		TrackLoginStage("detect_country");

		if (string.IsNullOrEmpty(MonoSingleton<CountryDetection>.instance.countryCode))
		{
			activityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), () =>
			{
				MonoSingleton<CountryDetection>.instance.StopLocating();
				LoginCancelled();
			});
			MonoSingleton<CountryDetection>.instance.LocateNow(() =>
			{
				activityPopup.Hide();
				OpenLoginFlowNation();
			});
		}
		else
		{
			activityPopup.Hide();
			OpenLoginFlowNation();
		}
	}


	private void OpenLoginFlowNation ()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

		TrackLoginStage("select_nation");

		LoginFlowNation popup = popupSystem.CreatePopup<LoginFlowNation>("LoginFlowNation");
		popup.onClickDone = OnClickNationDone;
		popup.onClickCancel = LoginCancelled;
		popupSystem.Push(popup);
	}


	/// <summary>
	/// The choice is stored both here and on profile, the object that SetUserData later uploads. A
	/// user who already has a username skips the username popup and goes straight to saving.
	/// </summary>
	private void OnClickNationDone (Nation nation, Region region)
	{
		this.nation = nation;
		this.region = region;

		profile.nation = nation;
		profile.region = region;

		if (user.username == null)
		{
			activityPopup.Hide();

			TrackLoginStage("select_username");

			OpenLoginFlowUsername();
		}
		else
		{
			OnClickUsernameDone(user.username);
		}
	}


	/// <summary>
	/// The default name comes from the Twitter handle, or else the Game Center alias, or else is
	/// left unset. This method is also the retry target when saving fails.
	/// </summary>
	private void OpenLoginFlowUsername ()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

		LoginFlowUsername popup = popupSystem.CreatePopup<LoginFlowUsername>("LoginFlowUsername");

		TwitterCredentials twCredentials = user.GetCredentials<TwitterCredentials>();
		GameCenterCredentials gcCredentials = user.GetCredentials<GameCenterCredentials>();

		if (twCredentials != null)
		{
			popup.SetDefaultText(twCredentials.twitterHandle);
		}
		else if (gcCredentials != null)
		{
			popup.SetDefaultText(gcCredentials.alias);
		}

		popup.onClickDone = OnClickUsernameDone;
		popup.onClickCancel = LoginCancelled;
		popupSystem.Push(popup);
	}


	/// <summary>
	/// Saving takes two requests: UpdateUser claims the name, then SetUserData uploads the profile.
	/// user.username is set only after both succeed.
	/// </summary>
	private void OnClickUsernameDone (string username)
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		client = client ?? new AuthenticatedClient(turboNet.game, turboNet.gameVersion, turboNet.platform, "0.7", user);

		activityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_SAVINGUSERNAME"), LoginCancelled);

		client.UpdateUser(username,
			() =>
			{
				client.SetUserData(
					() =>
					{
						user.username = username;
						LoginSuccessful();
					},
					(status, message) =>
					{
						activityPopup.Hide();
						client = null;
						AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTOSAVEUSERNAME"), message, OpenLoginFlowUsername);
					},
					profile
				);
			},
			(status, message) =>
			{
				activityPopup.Hide();
				client = null;

				// A name that is already taken reopens the username popup with a plain alert, with
				// no retry prompt and no retry analytics event.
				if (status == ResponseStatus.BELONGS_TO_OTHER_USER)
				{
					OpenLoginFlowUsername();
					Alert.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_USERNAMENOTAVAILABLE"));
				}
				else
				{
					AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTOSAVEUSERNAME"), message, OpenLoginFlowUsername);
				}
			}
		);
	}


	private void OpenLoginFlowAttach (Action onClickDone)
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

		LoginFlowAttach popup = popupSystem.CreatePopup<LoginFlowAttach>("LoginFlowAttach");
		popup.Init(openedFromMenu);
		popup.onClickDone = onClickDone;
		popupSystem.Push(popup);
	}


	/// <summary>
	/// Records a retry event and then asks yes or no. "Yes" calls onRetry; any other answer calls
	/// onCancel if one was given, or else LoginFailed. Example: status WWW_ERROR swaps in the
	/// no-internet text, while any other status S with message "m" makes the detail text "S: m".
	/// </summary>
	void AlertRetry (ResponseStatus status, string userFriendlyMessage, string errorMessage, Action onRetry, Action onCancel = null)
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("turbonet." + loginType + "." + loginStage + ".retry." +
			(status == ResponseStatus.WWW_ERROR ? "www_error" : "other_error"));

		switch (status)
		{
			case ResponseStatus.WWW_ERROR:
			{
				userFriendlyMessage = Language.GetTranslatedText("TURBONETLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET");
			}
			break;

			default:
			{
				errorMessage = status + ": " + errorMessage;
			}
			break;
		}

		userFriendlyMessage = userFriendlyMessage + "\n" + Language.GetTranslatedText("TURBONETLOGINFLOW_WOULDYOULIKETOTRYAGAIN");

		Alert.ShowError(userFriendlyMessage, errorMessage, Alert.Type.YesNo,
			(popup, action) =>
			{
				if (action == "Yes")
				{
					onRetry();
				}
				else
				{
					if (onCancel == null)
					{
						LoginFailed();
					}
					else
					{
						onCancel();
					}
				}
			}
		);
	}


	/// <summary>
	/// Registers the friend managers and connects the user, then copies the connected user into the
	/// local profile and sets the nation and region chosen in this flow. Success analytics fire
	/// here, before synchronization, so a later sync failure does not change this outcome.
	/// </summary>
	private void LoginSuccessful ()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		Analytics analytics = MonoSingleton<Analytics>.instance;

		if (fbFriendManager != null)
		{
			turboNet.SetFacebookFriendManager(fbFriendManager, true);
		}

		if (twFriendManager != null)
		{
			turboNet.SetTwitterFriendManager(twFriendManager, true);
		}

		if (gpFriendManager != null)
		{
			turboNet.SetGooglePlayFriendManager(gpFriendManager, true);
		}

		turboNet.ConnectUser(user);

		PublicProfile publicProfile = PublicProfile.GetMe();
		publicProfile.CopyFromUser(turboNet.user);
		publicProfile.nation = nation;
		publicProfile.region = region;
		publicProfile.UpdateModificationDateAndSave();

		GameAchievements.LoginTurboNet();

		analytics.TrackOnlySwrve("turbonet.login.all.success");
		analytics.TrackOnlySwrve("turbonet." + loginType + ".success");

		TrackLoginStage("synchronize");

		SynchronizeProgress();
	}


	/// <summary>
	/// Makes sure the profile, achievement, jam and purchase singletons exist before a forced sync,
	/// since the sync merges local data into them.
	/// </summary>
	private void SynchronizeProgress ()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		client = client ?? new AuthenticatedClient(turboNet.game, turboNet.gameVersion, turboNet.platform, "0.7", user);

		activityPopup.Show(Language.GetTranslatedText("ACTIVITYPOPUP_SYNCHRONIZING"));

		PublicProfile.GetMe();
		MonoSingleton<PrivateProfile>.EnsureExistance();
		MonoSingleton<AchievementSystem>.EnsureExistance();
		MonoSingleton<TurboNet>.instance.EnsureJamManagerExists();
		MonoSingleton<Purchases>.EnsureExistance();

		bool isMergingLocalData = true;
		forcedSync = MonoSingleton<Synchronizer>.instance.ForceSynchronization(isMergingLocalData,
			() =>
			{
			    PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
				Purchases purchases = MonoSingleton<Purchases>.instance;

				bool changed = false;

				// Only the first provider the user is logged in with is checked, in this order:
				// Facebook, Twitter, Game Center, Google Play, GameCircle. Its flag is saved so
				// its 5 free rockets are granted only once.
				if (user.IsLoggedIn<FacebookCredentials>())
				{
					if (!privateProfile.gotFacebookRockets)
					{
						privateProfile.gotFacebookRockets = true;
						privateProfile.UpdateModificationDateAndSave();

						purchases.AddFreeRockets(5, "facebook_login");
						purchases.Save();

						changed = true;
					}
				}
				else if (user.IsLoggedIn<TwitterCredentials>())
				{
					if (!privateProfile.gotTwitterRockets)
					{
                        privateProfile.gotTwitterRockets = true;
                        privateProfile.UpdateModificationDateAndSave();

						purchases.AddFreeRockets(5, "twitter_login");
						purchases.Save();

						changed = true;
					}
				}
				else if (user.IsLoggedIn<GameCenterCredentials>())
				{
					if (!privateProfile.gotGameCenterRockets)
					{
						privateProfile.gotGameCenterRockets = true;
						privateProfile.UpdateModificationDateAndSave();

						purchases.AddFreeRockets(5, "game_center_login");
						purchases.Save();

						changed = true;
					}
				}
				else if (user.IsLoggedIn<GooglePlayCredentials>())
				{
					if (!privateProfile.gotGooglePlayRockets)
					{
                        privateProfile.gotGooglePlayRockets = true;
                        privateProfile.UpdateModificationDateAndSave();

						purchases.AddFreeRockets(5, "google_play_login");
						purchases.Save();

						changed = true;
					}
				}
				else if (user.IsLoggedIn<GameCircleCredentials>())
				{
					if (!MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets)
					{
						MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets = true;
						MonoSingleton<PrivateProfile>.instance.UpdateModificationDateAndSave();

						MonoSingleton<Purchases>.instance.AddFreeRockets(5, "gamecircle_login");
						MonoSingleton<Purchases>.instance.Save();

						changed = true;
					}
				}

				if (changed)
				{
					// Immediately flush data to cloud so that the player doesn't accidentally restore a snapshot without rocket reward.

					if (DebugSettings.instance.syncWithTurboCloud)
					{
						// Requests are sent without waiting and their results are ignored; this
						// only happens when the sync-with-cloud debug setting is on.
						client.SetUserData(() => { }, (s, m) => { }, MonoSingleton<PrivateProfile>.instance);
						client.SetUserData(() => { }, (s, m) => { }, MonoSingleton<Purchases>.instance);
					}
				}

				// Achievements are checked after any reward has been granted.
				MonoSingleton<AchievementSystem>.instance.FullUnlockCheck(Achievements.DisplayMode.Notification);
				MonoSingleton<ExternalAchievementService>.instance.VerifyAchievements();

				FinishLoginFlow();
			},
			(status, message) =>
			{
				activityPopup.Hide();
				// Declining the retry still runs FinishLoginFlow, so a failed sync does not undo
				// the login.
				AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTOSYNCHRONIZEPROGRESS"), message, SynchronizeProgress, FinishLoginFlow);
			}
		);
	}


	/// <summary>
	/// Called after a successful sync, or when the user declines to retry it.
	/// </summary>
	private void FinishLoginFlow ()
	{
		activityPopup.Hide();

		MonoSingleton<TurboNet>.instance.UploadSocialAvatar();

		if (showAttachPopup)
		{
			OpenLoginFlowAttach(onSuccess);
		}
		else if (onSuccess != null)
		{
			onSuccess();
		}
	}


	/// <summary>
	/// Aborts first so that the activity popup and network objects are cleared before the first
	/// popup reopens as a "restart" attempt.
	/// </summary>
	private void LoginFailed ()
	{
		Analytics analytics = MonoSingleton<Analytics>.instance;

		AbortLogin();

		analytics.TrackOnlySwrve("turbonet.login.all.fail");
		analytics.TrackOnlySwrve("turbonet." + loginType + ".fail");
		analytics.TrackOnlySwrve("turbonet." + loginType + "." + loginStage + ".fail");

		if (didOpenLoginFlowFirst)
		{
			OpenLoginFlowFirst(true);
		}
		else
		{
			if (onFailure != null)
			{
				onFailure();
			}
		}
	}


	/// <summary>
	/// Same as LoginFailed but records cancel events; also the target of every popup and
	/// activity-popup cancel after the first step.
	/// </summary>
	private void LoginCancelled ()
	{
		Analytics analytics = MonoSingleton<Analytics>.instance;

		AbortLogin();

		analytics.TrackOnlySwrve("turbonet.login.all.cancel");
		analytics.TrackOnlySwrve("turbonet." + loginType + ".cancel");
		analytics.TrackOnlySwrve("turbonet." + loginType + "." + loginStage + ".cancel");

		if (didOpenLoginFlowFirst)
		{
			OpenLoginFlowFirst(true);
		}
		else
		{
			if (onCancelled != null)
			{
				onCancelled();
			}
		}
	}


	/// <summary>
	/// Clearing client and forcedSync stops Poll from advancing pending requests. Logs out of the
	/// Facebook and Twitter SDKs if they are logged in. The user and friend manager fields are left
	/// as they are.
	/// </summary>
	private void AbortLogin ()
	{
		activityPopup.Hide();

		client = null;
		forcedSync = null;

		if (user != null)
		{
			if (user.IsLoggedIn<FacebookCredentials>())
			{
				FacebookSDK.Logout();
			}

			if (user.IsLoggedIn<TwitterCredentials>())
			{
				TwitterSDK.Logout();
			}
		}

		nation = null;
		region = null;
	}

    /// <summary>
    /// Must be called regularly by the owner; without it, callbacks from the client and the forced
    /// sync never run.
    /// </summary>
    public void Poll ()
    {
        if (client != null)
        {
            client.Poll();
        }

        if (forcedSync != null)
        {
            forcedSync.Poll();
        }
    }
}
