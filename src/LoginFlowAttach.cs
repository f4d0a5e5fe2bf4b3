/*
 * Lets the player link Facebook, Twitter or Google Play to their game user, and shows buttons to
 * like the Facebook page and follow the Twitter account. Each login button starts a provider login
 * flow. On success, the flow registers any friend manager, connects the user and copies it into
 * the public profile. It then either grants one-time bonus rockets after a forced sync or just
 * hides the shared activity popup. Update polls the pending sync every frame and disables the
 * login buttons for credentials the user already holds. Each login stage is sent to analytics
 * under a global key and under a key built from the menu name passed to Init.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class LoginFlowAttach : Popup
{
    /// <summary>
    /// Called after DoBack when Done is clicked; it may be left null.
    /// </summary>
    public Action onClickDone;

    [SerializeField] private UIButton facebookButton;
    [SerializeField] private UIButton facebookLikeButton;
    [SerializeField] private UIButton twitterButton;
    [SerializeField] private UIButton twitterFollowButton;
    [SerializeField] private UIButton vendorSpecificButton;
    [SerializeField] private UISprite vendorSpecificButtonIcon;

    /// <summary>
    /// Set by GiveBonusRockets. Update calls Poll on it every frame while it is non-null.
    /// </summary>
    private ForcedSynchronization forcedSync;
    /// <summary>
    /// One activity popup is shared by all three login flows and the bonus sync. Whichever step
    /// finishes the sequence is the one that hides it.
    /// </summary>
    private SharedActivityPopup activityPopup = new SharedActivityPopup();
    /// <summary>
    /// Menu name embedded in the analytics keys. It stays "unknown" unless Init is called before a
    /// login click.
    /// </summary>
    private string openedFromMenu = "unknown";

    private void Awake()
    {
        deactivateOnPushOut = false;
        // The vendor button's label and icon are set in code, to match the Google Play flow that
        // OnClickVendorSpecific starts.
        vendorSpecificButton.GetComponentInChildren<UILabel>().text = "Google Play";
        vendorSpecificButtonIcon.spriteName = "google";
        ShowOrHideSocialLikeButtons();
    }

    /// <summary>
    /// A like or follow button appears only for a service the user is logged into and has not yet
    /// liked or followed. This is re-run after logins and after each like or follow, so a used
    /// button disappears.
    /// </summary>
    private void ShowOrHideSocialLikeButtons()
    {
        User user = MonoSingleton<TurboNet>.instance.user;
        facebookLikeButton.gameObject.SetActive(!GamePrefs.isFacebookLiked && user.IsLoggedIn<FacebookCredentials>());
        twitterFollowButton.gameObject.SetActive(!GamePrefs.isTwitterFollowed && user.IsLoggedIn<TwitterCredentials>());
    }

    public void Init(string openedFromMenu)
    {
        this.openedFromMenu = openedFromMenu;
    }

    void OnClickFacebook()
    {
        TrackStage("facebook", "start");
        // The three lambdas are the success, failure and cancel callbacks. Only success changes
        // any state; the other two only record analytics.
        FacebookLoginFlow.Login(gameObject, activityPopup, (User user, FacebookFriendManager fbFriendManager) => {
            var turboNet = MonoSingleton<TurboNet>.instance;
            // A null friend manager is skipped, and the user is still connected.
            if (fbFriendManager != null)
            {
                turboNet.SetFacebookFriendManager(fbFriendManager, true);
            }
            turboNet.ConnectUser(user);
            var me = PublicProfile.GetMe();
            me.CopyFromUser(turboNet.user);
            // Rockets are granted only if this service has not paid out before. Otherwise the
            // activity popup is hidden here. On the bonus path, GiveBonusRockets hides it itself
            // when its sync finishes or fails.
            if (!MonoSingleton<PrivateProfile>.instance.gotFacebookRockets)
            {
                GiveBonusRockets();
            }
            else
            {
                activityPopup.Hide();
            }
            ShowOrHideSocialLikeButtons();
            TrackStage("facebook", "success");
        }, () => {
            TrackStage("facebook", "fail");
        }, () => {
            TrackStage("facebook", "cancel");
        });
    }

    void OnClickFacebookLike()
    {
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("social.facebook.like.from_login_attach", null);
        // The like flag is set and saved as soon as the alert's callback runs, right after the
        // page is opened.
        Alert.Show(Language.GetTranslatedText("LOGINFLOWATTACH_DIRECTTOFACEBOOK"), Alert.Type.Ok, (MessagePopup popup, string action) => {
            Application.OpenURL("https://social.example/game-page");
            GamePrefs.isFacebookLiked = true;
            GamePrefs.Save();
            ShowOrHideSocialLikeButtons();
        });
    }

    void OnClickTwitter()
    {
        TrackStage("twitter", "start");
        // Same sequence as the Facebook flow, but checked against the Twitter bonus flag.
        TwitterLoginFlow.Login(gameObject, activityPopup, (User user, TwitterFriendManager twFriendManager) => {
            var turboNet = MonoSingleton<TurboNet>.instance;
            Debug.Log("OnClickTwitter: SUCCESS");
            if (twFriendManager != null)
            {
                turboNet.SetTwitterFriendManager(twFriendManager, true);
            }
            turboNet.ConnectUser(user);
            var me = PublicProfile.GetMe();
            me.CopyFromUser(turboNet.user);
            if (!MonoSingleton<PrivateProfile>.instance.gotTwitterRockets)
            {
                GiveBonusRockets();
            }
            else
            {
                activityPopup.Hide();
            }
            ShowOrHideSocialLikeButtons();
            TrackStage("twitter", "success");
        }, () => {
            TrackStage("twitter", "fail");
        }, () => {
            TrackStage("twitter", "cancel");
        });
    }

    void OnClickTwitterFollow()
    {
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("social.twitter.follow.from_login_attach", null);
        // The follow request is sent without a result callback. The follow is recorded locally
        // right after sending, so the follow button hides at once.
        string method = "post";
        string path = "/1.1/friendships/create.json";
        var parameters = new Dictionary<string, string>();
        parameters.Add("screen_name", "examplegame");
        parameters.Add("follow", "true");
        TwitterSDK.PerformRequest(method, path, parameters);
        GamePrefs.isTwitterFollowed = true;
        GamePrefs.Save();
        ShowOrHideSocialLikeButtons();
    }

    void OnClickVendorSpecific()
    {
        TrackStage("googleplay", "start");
        // Same sequence as the Facebook flow, but checked against the Google Play bonus flag.
        GooglePlayLoginFlow.Login(gameObject, activityPopup, (User user, DummyFriendManager friendManager) => {
            var turboNet = MonoSingleton<TurboNet>.instance;
            if (friendManager != null)
            {
                turboNet.SetGooglePlayFriendManager(friendManager, true);
            }
            turboNet.ConnectUser(user);
            var me = PublicProfile.GetMe();
            me.CopyFromUser(turboNet.user);
            if (!MonoSingleton<PrivateProfile>.instance.gotGooglePlayRockets)
            {
                GiveBonusRockets();
            }
            else
            {
                activityPopup.Hide();
            }
            TrackStage("googleplay", "success");
        }, () => {
            TrackStage("googleplay", "fail");
        }, () => {
            TrackStage("googleplay", "cancel");
        });
    }

    private void GiveBonusRockets()
    {
        // The grant checks run only in the success callback, after the forced synchronization
        // completes, so they see the profile as it stands after syncing.
        activityPopup.Show(Language.GetTranslatedText("ACTIVITYPOPUP_SYNCHRONIZING"), null);
        bool force = true;
        forcedSync = MonoSingleton<Synchronizer>.instance.ForceSynchronization(force, () => {
            var profile = MonoSingleton<PrivateProfile>.instance;
            var purchases = MonoSingleton<Purchases>.instance;
            activityPopup.Hide();
            User user = MonoSingleton<TurboNet>.instance.user;
            bool rocketsGiven = false;
            // Each linked credential is considered in turn, and each grants its bonus only once.
            if (user.IsLoggedIn<FacebookCredentials>())
            {
                // Example: a user with Facebook and Twitter both linked and neither flag set gets
                // 5 + 5 = 10 rockets in this one pass, even though only one login just happened.
                if (!profile.gotFacebookRockets)
                {
                    // The flag is set and saved before the rockets are added. Each credential's
                    // bonus is therefore paid at most once per profile.
                    profile.gotFacebookRockets = true;
                    profile.UpdateModificationDateAndSave();
                    purchases.AddFreeRockets(5, "facebook_login");
                    purchases.Save();
                    rocketsGiven = true;
                }
            }
            if (user.IsLoggedIn<TwitterCredentials>())
            {
                if (!profile.gotTwitterRockets)
                {
                    profile.gotTwitterRockets = true;
                    profile.UpdateModificationDateAndSave();
                    purchases.AddFreeRockets(5, "twitter_login");
                    purchases.Save();
                    rocketsGiven = true;
                }
            }
            if (user.IsLoggedIn<GameCenterCredentials>())
            {
                if (!profile.gotGameCenterRockets)
                {
                    profile.gotGameCenterRockets = true;
                    profile.UpdateModificationDateAndSave();
                    purchases.AddFreeRockets(5, "game_center_login");
                    purchases.Save();
                    rocketsGiven = true;
                }
            }
            if (user.IsLoggedIn<GooglePlayCredentials>())
            {
                if (!profile.gotGooglePlayRockets)
                {
                    profile.gotGooglePlayRockets = true;
                    profile.UpdateModificationDateAndSave();
                    purchases.AddFreeRockets(5, "google_play_login");
                    purchases.Save();
                    rocketsGiven = true;
                }
            }
            if (user.IsLoggedIn<GameCircleCredentials>() && !MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets)
            {
                MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets = true;
                MonoSingleton<PrivateProfile>.instance.UpdateModificationDateAndSave();
                MonoSingleton<Purchases>.instance.AddFreeRockets(5, "gamecircle_login");
                MonoSingleton<Purchases>.instance.Save();
                rocketsGiven = true;
            }
            // When something was granted and cloud sync is on, the profile and the purchases are
            // pushed as two separate requests with empty callbacks. Their outcome is not observed.
            if (rocketsGiven && DebugSettings.instance.syncWithTurboCloud)
            {
                AuthenticatedClient client = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
                client.SetUserData(() => { }, (ResponseStatus s, string m) => { }, new Synchronizable[] { MonoSingleton<PrivateProfile>.instance });
                client.SetUserData(() => { }, (ResponseStatus s, string m) => { }, new Synchronizable[] { MonoSingleton<Purchases>.instance });
            }
        }, (ResponseStatus status, string message) => {
            // On sync failure only the popup is closed. No rockets are granted and the flags stay
            // unset, so a later successful login calls GiveBonusRockets again.
            activityPopup.Hide();
        }, null);
    }

    override protected void Update()
    {
        base.Update();
        if (forcedSync != null)
        {
            forcedSync.Poll();
        }
        User user = MonoSingleton<TurboNet>.instance.user;
        // Button states are re-evaluated every frame, so a login button turns off as soon as its
        // credential is linked. While there is no user, the buttons keep their last state.
        if (user != null)
        {
            facebookButton.isEnabled = !user.IsLoggedIn<FacebookCredentials>();
            twitterButton.isEnabled = !user.IsLoggedIn<TwitterCredentials>();
            vendorSpecificButton.isEnabled = !user.IsLoggedIn<GooglePlayCredentials>();
        }
    }

    void OnClickDone()
    {
        // DoBack runs before the callback, so the popup is already leaving when onClickDone fires.
        DoBack();
        if (onClickDone != null)
        {
            onClickDone();
        }
    }

    /// <summary>
    /// Two events are sent per stage. Example: after Init("settings"), a Facebook success sends
    /// turbonet.login.all.success and turbonet.login.from_settings.add.facebook.success.
    /// </summary>
    private void TrackStage(string loginMethod, string stage)
    {
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("turbonet.login.all." + stage, null);
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("turbonet.login.from_" + openedFromMenu + ".add." + loginMethod + "." + stage, null);
    }
}
