/*
 * Drives the account settings screen. It shows the signed-in username and the connect or
 * disconnect state for Facebook, Twitter and a Google Play slot, lets the user page through
 * candidate profile pictures, and runs a confirmed logout. Start loads the default picture,
 * refreshes the labels, starts a login flow when the user is not authenticated, and begins the
 * avatar downloads. Update polls the avatar manager, any login flow and forced sync, applies a
 * ten-second avatar timeout, and re-renders the connection labels whenever the cached login flags
 * change. Avatars are gathered into a priority-sorted list and counted in and out, so the selector
 * appears only once every request has answered; DoBack uploads or clears the picture before
 * leaving, but only if the selection changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This is the menu when you press the person icon in the navigation bar. You can go here to change your username
/// or profile picture, or to connect with Facebook/Twitter/Google Play.
/// </summary>
public class AccountSettingsMenu : Menu {

    /// <summary>
    /// For connecting to Facebook, Twitter, Google Sign-In.
    /// </summary>
    [Serializable]
    public class LoginMethod {
        public UILabel label;
        public UIButton button;
        public UISprite icon;
    }
    
    /// <summary>
    /// Represents a selectable profile picture, with the icon of the service it comes from.
    /// </summary>
    class AvatarGroup {
        public Texture2D texture; // If null, it means "No avatar".
        /// <summary>
        /// Sprite name of the service the picture came from. Null hides the overlay, as
        /// UpdateCurrentAvatar shows.
        /// </summary>
        public string icon;
        
        public AvatarGroup(Texture2D texture, string icon) {
            this.texture = texture;
            this.icon = icon;
        }
    }
    
    /// <summary>
    /// Candidate pictures keyed by negated priority, so the ascending SortedList order puts the
    /// highest priority first: profile picture (-4), Facebook (-3), Twitter (-2), Google Play (-1),
    /// then the default at 0. avatarIndex indexes into Values, not into the keys.
    /// </summary>
    private SortedList<int, AvatarGroup> availableAvatars = new SortedList<int, AvatarGroup>();
    
    [SerializeField]
    private LoginMethod twitterMethod;
    [SerializeField]
    private LoginMethod facebookMethod;
    [SerializeField]
    private LoginMethod vendorSpecificMethod;

    [SerializeField]
    private UILabel usernameLabel;

    [SerializeField]
    private UITexture avatar;
    [SerializeField]
    private UISprite avatarIcon;

    [SerializeField]
    private GameObject avatarSelector;
    [SerializeField]
    private UIButton avatarNextArrow;
    [SerializeField]
    private UIButton avatarLastArrow;
    [SerializeField]
    private GameObject avatarLoading;
    [SerializeField]
    private GameObject avatarRetryButton;
    [SerializeField]
    private UILabel avatarUsageInfo;

    /// <summary>
    /// Cached connection flags that Update compares against live TurboNet state.
    /// UpdateConnectionStatus reads only these caches, so they must be assigned before it is
    /// called.
    /// </summary>
    private bool isAuthenticated;
    private bool isConnectedToFacebook;
    private bool isConnectedToTwitter;
    private bool isConnectedToVendorSpecific;
    /// <summary>
    /// Active login flow, polled every frame in Update. The callbacks of the connect handlers reset
    /// it to null.
    /// </summary>
    private TurboNetLoginFlow login;
    private ForcedSynchronization forcedSync;
    /// <summary>
    /// Generation counter for logout syncs. Each sync captures the value it started with, and its
    /// callbacks act only while the counter is unchanged, so bumping it discards a running sync's
    /// result.
    /// </summary>
    private int logoutSyncId;

    /// <summary>
    /// numAvatarsToAdd counts requests issued and numAddedAvatars counts callbacks received,
    /// including those with no texture. The selector is shown when the second catches up with the
    /// first.
    /// </summary>
    private int numAddedAvatars;
    private int numAvatarsToAdd;
    /// <summary>
    /// Set only after every request has been issued, so a callback that answers synchronously
    /// cannot show the selector while later requests are still uncounted.
    /// </summary>
    private bool readyToShowAvatars;
    /// <summary>
    /// Seconds the loading indicator has been visible; Update stops waiting at 10.
    /// </summary>
    private float avatarLoadingTime;
    
    private int avatarIndex;
    /// <summary>
    /// Texture the profile already uses. ShowAvatarsIfDownloaded and DoBack compare it by reference
    /// to pick the starting index and to decide whether anything needs saving.
    /// </summary>
    private Texture2D currentAvatarTexture;
    private Texture2D defaultAvatarTexture;

    /// <summary>
    /// Set if any avatar-related web requests is currently being performed.
    /// Otherwise null.
    /// </summary>
    private AvatarManager avatarManager;

    /// <summary>
    /// Order matters: the default texture is loaded before RefreshAvatars, which uses it as
    /// fallback and baseline. UpdateConnectionStatus runs here with all cached flags still false,
    /// so every service first shows its connect label until the first Update notices the real
    /// state.
    /// </summary>
    protected override void Start() {
        base.Start();

        defaultAvatarTexture = GameResources.LoadTexture("default_profile_picture");
        avatar.mainTexture = defaultAvatarTexture;

        string vendorSpecificType = null;
        vendorSpecificType = "google";

        // A null type hides the vendor button and drops the reference. Otherwise the type string
        // doubles as the icon's sprite name.
        if (vendorSpecificType == null) {
            vendorSpecificMethod.button.gameObject.SetActive(false);
            vendorSpecificMethod = null;
        }
        else {
            vendorSpecificMethod.button.gameObject.SetActive(true);
            vendorSpecificMethod.icon.spriteName = vendorSpecificType;
        }

        UpdateConnectionStatus();
        // PopupLogin does nothing when the user is already authenticated. RefreshAvatars returns
        // early without authentication, and the login success callback calls it again.
        PopupLogin();
        RefreshAvatars();
    }

    protected override void OnClickBack() {
        DoBack();
    }
    
    /// <summary>
    /// Leaves the menu, first saving the picture if the selector is showing and the selected
    /// texture differs from currentAvatarTexture. Example: the profile picture is shown at index 0,
    /// the user steps to the Facebook entry and presses back; UploadAvatar runs, and base.DoBack
    /// waits for its callback.
    /// </summary>
    protected override void DoBack() {
        // Save altered avatar, if any.
        if (avatarSelector.gameObject.activeSelf && availableAvatars.Count > 0) {
            AvatarGroup avatarGroup = availableAvatars.Values[avatarIndex];

            if (avatarGroup.texture != currentAvatarTexture) {
                // The timeout in Update may have set the manager to null, so a fresh one is
                // created for the save.
                if (avatarManager == null) {
                    avatarManager = new AvatarManager();
                }
                
                ActivityPopup.Show(Language.GetTranslatedText("ACTIVITYPOPUP_SAVING"));

                // Choosing the default picture clears the profile picture instead of uploading the
                // placeholder texture.
                if (avatarGroup.texture == defaultAvatarTexture) {
				    avatarManager.ClearAvatar(
					    delegate {
							MonoSingleton<PopupSystem>.instance.Pop();
						    base.DoBack();
					    },
					    delegate(string error) {
							// On failure the activity popup is still popped and the menu still
							// closes, after an error alert.
							MonoSingleton<PopupSystem>.instance.Pop();
						    Alert.ShowError(
							    Language.GetTranslatedText("INFOPOPUP_PROFILEPICNOTSAVED"),
							    error,
							    Alert.Type.Ok);
						    Debug.LogError(error);
						    base.DoBack();
					    }
				    );
                }
                else {
                    avatarManager.UploadAvatar(avatarGroup.texture,
                        delegate {
						    MonoSingleton<PopupSystem>.instance.Pop();
						    base.DoBack();
					    },
					    delegate(string error) {
						    MonoSingleton<PopupSystem>.instance.Pop();
						    Alert.ShowError(
							    Language.GetTranslatedText("INFOPOPUP_PROFILEPICNOTSAVED"),
							    error,
							    Alert.Type.Ok);
						    Debug.LogError(error);
						    base.DoBack();
					    }
				    );
                }
                
                // Returning here keeps base.DoBack from running twice; the save callbacks call it
                // instead.
                return;
            }
        }
        
        base.DoBack();
    }
    
    /// <summary>
    /// Hides every avatar widget and empties the list. When the user is authenticated, it then
    /// issues one request per picture source and counts each one before sending it. Example:
    /// profile picture set, Facebook linked, no Twitter id gives four expected pictures (profile,
    /// extra default, Facebook, Google Play).
    /// </summary>
    private void RefreshAvatars() {
        avatarSelector.SetActive(false);
        avatarLoading.SetActive(false);
        avatarRetryButton.SetActive(false);
        avatarUsageInfo.gameObject.SetActive(false);
        
        availableAvatars.Clear();

        // Unauthenticated users see no avatar widgets at all. The login flow's success callback
        // calls back into this method.
        if (MonoSingleton<TurboNet>.instance.IsAuthenticated() == false) {
            return;
        }
        
        avatarLoading.SetActive(true);
        
        avatarManager = new AvatarManager();

        avatarIndex = 0;
        currentAvatarTexture = defaultAvatarTexture;

        numAddedAvatars = 0;
        numAvatarsToAdd = 0;
        avatarLoadingTime = 0;
        readyToShowAvatars = false;

        PublicProfile me = PublicProfile.GetMe();

        ++numAvatarsToAdd;
        avatarManager.GetAvatar(me,
            delegate(Avatar avatar) {
                Texture2D texture = avatar.texture;
                // A user who chose no picture gets the default as the current picture, stored at
                // priority 4. In every other case, including a missing texture, a separate default
                // entry at priority 0 is counted and added first, so numAddedAvatars never
                // overtakes numAvatarsToAdd.
                if (avatar.hasChosenAvatar && texture == null) { // No avatar.
                    texture = defaultAvatarTexture;
                }
                else {
                    ++numAvatarsToAdd;
                    AddAvatar(defaultAvatarTexture, null, 0);
                }
                
                // A null texture here leaves currentAvatarTexture at the default set above, and
                // AddAvatar only counts the response.
                if (texture != null) {
                    currentAvatarTexture = texture;
                }

                AddAvatar(texture, null, 4);
            }
        );

        // The Facebook picture is requested only when the profile has a Facebook id and the
        // session holds Facebook credentials. Twitter needs only the id, and Google Play is always
        // requested.
        if (string.IsNullOrEmpty(me.facebookId) == false
                && MonoSingleton<TurboNet>.instance.IsLoggedIn<Drasania.Net.FacebookCredentials>()) {
            ++numAvatarsToAdd;
            avatarManager.GetFacebookAvatar(me.facebookId,
                delegate(Avatar avatar) {
                    AddAvatar(avatar.texture, "facebook", 3);
                }
            );
        }

        if (string.IsNullOrEmpty(me.twitterId) == false) {
            ++numAvatarsToAdd;
            avatarManager.GetTwitterAvatar(me.twitterId,
                delegate(Avatar avatar) {
                    AddAvatar(avatar.texture, "twitter", 2);
                }
            );
        }

        ++numAvatarsToAdd;
        avatarManager.GetGooglePlayAvatar(
            delegate(Avatar avatar) {
                AddAvatar(avatar.texture, "google", 1);
            }
        );

        // Called here in case every callback already ran synchronously. Otherwise the last
        // AddAvatar call shows the selector.
        readyToShowAvatars = true;
        ShowAvatarsIfDownloaded();
    }

    /// <summary>
    /// Records one response. Null textures are counted but not listed, and the negated priority key
    /// makes higher priorities sort earlier.
    /// </summary>
    private void AddAvatar(Texture2D texture, string icon, int priority) {
        if (texture != null) {
            availableAvatars.Add(-priority, new AvatarGroup(texture, icon));
        }
        
        ++numAddedAvatars;
        
        ShowAvatarsIfDownloaded();
    }
    
    /// <summary>
    /// Shows the avatars, as long as they're all ready.
    /// </summary>
    private void ShowAvatarsIfDownloaded() {
        // Waits until every request has been issued and has answered, or until the timeout in
        // Update has forced the counts equal.
        if (readyToShowAvatars == false || numAddedAvatars < numAvatarsToAdd) {
            return;
        }
        
        avatarSelector.SetActive(true);
        avatarLoading.SetActive(false);
        avatarRetryButton.SetActive(false);
        
        // Start on the current avatar, so leaving untouched saves nothing.
        int currentIndex = -1;
        for (int i = 0; i < availableAvatars.Count; ++i) {
            if (availableAvatars.Values[i].texture == currentAvatarTexture) {
                currentIndex = i;
                break;
            }
        }
        // When the current texture is not among the candidates, key 0 is set to a default entry
        // (added or overwritten) and selected, so the list is never empty past this point.
        if (currentIndex < 0) {
            availableAvatars[0] = new AvatarGroup(defaultAvatarTexture, null);
            currentIndex = availableAvatars.IndexOfKey(0);
        }
        avatarIndex = currentIndex;
        
        // With a single candidate there is nothing to page through, so the arrows and the usage
        // hint stay hidden.
        bool multiple = availableAvatars.Count > 1;
        avatarNextArrow.gameObject.SetActive(multiple);
        avatarLastArrow.gameObject.SetActive(multiple);
        avatarUsageInfo.gameObject.SetActive(multiple);

        UpdateCurrentAvatar();
    }

    /// <summary>
    /// Shows the entry at avatarIndex. A null texture hides the picture object, and the service
    /// icon is shown only for entries that carry one.
    /// </summary>
    private void UpdateCurrentAvatar() {
        if (availableAvatars.Count == 0) {
            return;
        }

        AvatarGroup avatarGroup = availableAvatars.Values[avatarIndex];
        avatar.mainTexture = avatarGroup.texture;
        avatar.gameObject.SetActive(avatarGroup.texture != null);

        // The sprite name is assigned only when present. The enabled flag below hides the overlay
        // for entries without a source icon.
        if (avatarGroup.icon != null) {
            avatarIcon.spriteName = avatarGroup.icon;
        }

        avatarIcon.enabled = (avatarGroup.icon != null);   // Facebook for example.
    }
    
    /// <summary>
    /// Retry restarts the whole fetch with a new manager and new counters, not just the failed
    /// request.
    /// </summary>
    private void OnClickRetryAvatarDownload() {
        RefreshAvatars();
    }
    
    /// <summary>
    /// Starts a login flow only when the user is unauthenticated. Success reloads the avatars;
    /// either other outcome closes the menu.
    /// </summary>
    private void PopupLogin() {
        if (MonoSingleton<TurboNet>.instance.IsAuthenticated() == false) {
            login = new TurboNetLoginFlow(gameObject, "account_settings",
                delegate {
                    RefreshAvatars();
                },
                delegate {
                    DoBack();
                },
                delegate {
                    DoBack();
                }
            );
            
            login.Start();
        } 
    }
    
    /// <summary>
    /// Toggles Facebook. When connected, it asks for confirmation and logs out on Yes; otherwise it
    /// starts a Facebook-only login flow. No label update is needed here, because Update notices
    /// the changed login state.
    /// </summary>
    private void OnClickFacebook() {
        if (CheckFacebookLogin()) {
            string name = MonoSingleton<TurboNet>.instance.user.GetCredentials<Drasania.Net.FacebookCredentials>().name;
            Alert.Show(Language.GetTranslatedText("INFOPOPUP_WANTTODISCONNECTFACEBOOK", name), Alert.Type.YesNo,
                delegate(MessagePopup popup, string action) {
                    if (action == "Yes") {
                        MonoSingleton<TurboNet>.instance.LogOutHard<Drasania.Net.FacebookCredentials>();
                    }
                }
            );
        }
        else {
            login = new TurboNetLoginFlow(gameObject, "account_settings",
                delegate {
                    login = null;
                    Alert.Show(Language.GetTranslatedText("INFOPOPUP_NOWCONNECTEDTOFACEBOOK"));
                    RefreshAvatars();
                },
                LoginCancelled,
                LoginCancelled
            );

            // The flow's attach popup is turned off for connections started from this menu.
            login.showAttachPopup = false;
            login.LoginFacebook();
        }
    }
    
    /// <summary>
    /// Twitter has no disconnect here. When already logged in, the click only logs a message, and
    /// UpdateConnectionStatus also disables the button in that state.
    /// </summary>
    void OnClickConnectTwitter() {
        if(MonoSingleton<TurboNet>.instance.IsLoggedIn<Drasania.Net.TwitterCredentials>()) {
            Debug.Log("Already logged in");
        }
        else {
            login = new TurboNetLoginFlow(gameObject, "account_settings",
                delegate {
                    login = null;
                    Alert.Show(Language.GetTranslatedText("INFOPOPUP_NOWCONNECTEDTOTWITTER"));
                    RefreshAvatars();
                },
                LoginCancelled,
                LoginCancelled
            );

            login.showAttachPopup = false;
            login.LoginTwitter();
        }
    }
    
    /// <summary>
    /// Disconnecting clears the TurboNet credentials and also signs out of the Google Play games
    /// service. Connecting follows the same flow as Facebook.
    /// </summary>
    void OnClickConnectVendorSpecific() {
        if (CheckVendorSpecificLogin()) {
            string alias = MonoSingleton<TurboNet>.instance.user.GetCredentials<Drasania.Net.GooglePlayCredentials>().alias;
            
            Alert.Show(Language.GetTranslatedText("INFOPOPUP_WANTTODISCONNECTGOOGLEPLAY", alias), Alert.Type.YesNo,
                delegate(MessagePopup popup, string action) {
                    if (action == "Yes") {
                        MonoSingleton<TurboNet>.instance.LogOutHard<Drasania.Net.GooglePlayCredentials>();
                        PlayGameServices.signOut();
                    }
                }
            );
        }
        else {
            login = new TurboNetLoginFlow(gameObject, "account_settings",
                delegate {
                    login = null;
                    Alert.Show(Language.GetTranslatedText("INFOPOPUP_NOWCONNECTEDTOGOOGLEPLAY"));
                    RefreshAvatars();
                },
                LoginCancelled,
                LoginCancelled
            );

            login.showAttachPopup = false;
            login.LoginGooglePlay();
        }
    }
    
    private void OnClickFindFriend() {
        if (MonoSingleton<TurboNet>.instance.IsAuthenticated()) {
            MonoSingleton<PopupSystem>.instance.Push("FindFriend");    
        }
    }
    
    /// <summary>
    /// Wraps from the first entry to the last. Next wraps with a modulo instead, so index 3 of 4
    /// goes to 0.
    /// </summary>
    private void OnClickPreviousAvatar() {
        --avatarIndex;
    
        if (avatarIndex < 0) {
            avatarIndex = availableAvatars.Count - 1;
        }
        
        UpdateCurrentAvatar();
    }
    
    private void OnClickNextAvatar() {
        avatarIndex = (avatarIndex + 1) % availableAvatars.Count;
        UpdateCurrentAvatar();
        
    }
    
    private void OnClickChangeUsername() {
        Alert.Show(Language.GetTranslatedText("INFOPOPUP_NOTYETIMPLEMENTED"));
    }

    private void OnClickChangeCountryRegion() {
        Alert.Show(Language.GetTranslatedText("INFOPOPUP_NOTYETIMPLEMENTED"));
    }

    // When a login has been started but the user taps on the popup background.
    private void LoginCancelled() {
        login = null;
    }
    
    /// <summary>
    /// Reached only for the current sync generation. It pops the logout activity popup and
    /// disconnects the user.
    /// </summary>
    private void OnLogoutSyncSuccess() {
        forcedSync = null;
        MonoSingleton<PopupSystem>.instance.Pop();
        
        MonoSingleton<TurboNet>.instance.DisconnectUser();
    }

    /// <summary>
    /// Shown when the sync before logout fails or is cancelled. It offers to log out anyway through
    /// SwapUser, or to stay logged in.
    /// </summary>
    private void OnLogoutSyncFailure(Drasania.Net.ResponseStatus status, string errorMessage) {
        forcedSync = null;
        
        // Show an informative message and allow the user to choose what to do.
        Action<MessagePopup, string> action = delegate(MessagePopup popup, string action2) {
            
            switch (action2) {
            case "logout":
                SwapUser();
                break;
            case "cancel":
                // Nothing to do. The dialog will go away.
                break;
            default:
                Debug.LogError("no action specified for " + action2);
                break;
            }
        };

        Alert.Show(Language.GetTranslatedText("INFOPOPUP_COULDNOTUPLOADPROGRESS_TITLE"),
            Language.GetTranslatedText("INFOPOPUP_COULDNOTUPLOADPROGRESS_TEXT"),
            action, false, "cancel",
            new Alert.Button(Language.GetTranslatedText("BUTTON_LOGOUT"), "logout"),
            new Alert.Button(Language.GetTranslatedText("BUTTON_CANCEL"), "cancel")
        );
    }

    /// <summary>
    /// Cancelling the logout activity popup treats the sync as failed with the message "Cancelled",
    /// so the same log-out-anyway dialog appears.
    /// </summary>
    private void CancelPopup(ActivityPopup popup) {
        // The running sync no longer reports back once the popup is cancelled.
        ++logoutSyncId;
        OnLogoutSyncFailure(Drasania.Net.ResponseStatus.FAILED, "Cancelled");
    }
    
    /// <summary>
    /// Disconnects without syncing, then asks the user to log in again. A successful login reloads
    /// the avatars.
    /// </summary>
    private void SwapUser() {
        MonoSingleton<TurboNet>.instance.DisconnectUser();

        // Get the user to log in again.
        PopupLogin();
    }
    
    /// <summary>
    /// Asks for confirmation, then syncs before disconnecting. The popup's cancel path and both
    /// sync callbacks end in OnLogoutSyncSuccess or OnLogoutSyncFailure.
    /// </summary>
    private void OnClickSwapUser() {

        Action<MessagePopup, string> action = delegate(MessagePopup popup, string action2) {
            switch (action2) {
            case "logout":
                ActivityPopup.Show(Language.GetTranslatedText("INFOPOPUP_LOGOUTPROGRESS"), new ActivityPopup.CancelDelegate(CancelPopup));
                {
                    bool force = false;
                    // Captures this sync's generation. If CancelPopup or a later logout bumps the
                    // counter, these callbacks do nothing.
                    int syncId = ++logoutSyncId;
                    MonoSingleton<Synchronizer>.instance.ForceSynchronization(force,
                        delegate {
                            if (syncId == logoutSyncId) {
                                OnLogoutSyncSuccess();
                            }
                        },
                        delegate(Drasania.Net.ResponseStatus status, string errorMessage) {
                            if (syncId == logoutSyncId) {
                                // This callback pops the activity popup itself because
                                // OnLogoutSyncFailure does not; CancelPopup reaches that method
                                // without popping.
                                MonoSingleton<PopupSystem>.instance.Pop();
                                OnLogoutSyncFailure(status, errorMessage);
                            }
                        });
                }
                break;
            case "cancel":
                // Nothing to do. The dialog will go away.
                break;
            default:
                Debug.LogError("no action specified for " + action2);
                break;
            }
            
        };

        Alert.Show(Language.GetTranslatedText("INFOPOPUP_VERIFYLOGOUT_TITLE"),
            Language.GetTranslatedText("INFOPOPUP_VERIFYLOGOUT_TEXT"),
            action, false, "cancel",
            new Alert.Button(Language.GetTranslatedText("BUTTON_LOGOUT"), "logout"),
            new Alert.Button(Language.GetTranslatedText("BUTTON_CANCEL"), "cancel")
        );
    }
    
    bool CheckFacebookLogin() {
        TurboNet tn = MonoSingleton<TurboNet>.instance;
        return tn.IsLoggedIn<Drasania.Net.FacebookCredentials>();
    }

    /// <summary>
    /// Counts as connected only if TurboNet holds Google Play credentials and the game service also
    /// reports the player as authenticated.
    /// </summary>
    bool CheckVendorSpecificLogin() {
        TurboNet tn = MonoSingleton<TurboNet>.instance;

        if (tn.IsLoggedIn<Drasania.Net.GooglePlayCredentials>()) {
            return GameService.Binding.isPlayerAuthenticated;
        }

        return false;
    }

    protected override void Update() {
        base.Update();

        TurboNet tn = MonoSingleton<TurboNet>.instance;
        
        if (avatarManager != null) {
            // While the manager is retrying and the selector is not yet shown, the spinner is
            // swapped for the retry button.
            if (avatarManager.isRetrying && avatarSelector.gameObject.activeSelf == false) {
                avatarLoading.SetActive(false);
                avatarRetryButton.SetActive(true);
            }
            
            avatarManager.Poll();
        }
        
        // After 10 seconds of visible loading, and only once all requests have been issued, the
        // counts are forced equal so the selector opens with whatever arrived. The manager is then
        // dropped and no longer polled. At 60 frames per second this is about 600 frames.
        if (avatarLoading.activeSelf) {
            avatarLoadingTime += Time.deltaTime;
            
            if (avatarLoadingTime >= 10 && readyToShowAvatars) {
                numAddedAvatars = numAvatarsToAdd;
                ShowAvatarsIfDownloaded();
                avatarManager = null;
            }
        }

        if (login != null) {
            login.Poll();
        }
        
        if (forcedSync != null) {
            forcedSync.Poll();
        }

        bool fb = CheckFacebookLogin();
        bool vendorSpecific = CheckVendorSpecificLogin();
        // Labels refresh only when one of the four cached flags differs from the live state. The
        // caches are updated first because UpdateConnectionStatus reads them.
        if (tn.IsAuthenticated() != isAuthenticated
                || fb != isConnectedToFacebook
                || tn.IsLoggedIn<Drasania.Net.TwitterCredentials>() != isConnectedToTwitter
                || vendorSpecific != isConnectedToVendorSpecific) {
            isAuthenticated = tn.IsAuthenticated();
            isConnectedToFacebook = fb;
            isConnectedToTwitter = tn.IsLoggedIn<Drasania.Net.TwitterCredentials>();
            isConnectedToVendorSpecific = vendorSpecific;
            UpdateConnectionStatus();
        }
    }
    
    private void UpdateConnectionStatus() {
        TurboNet tn = MonoSingleton<TurboNet>.instance;

        usernameLabel.gameObject.SetActive(isAuthenticated);
        // Twitter's button is disabled while connected, whereas the Google Play button is enabled
        // in both states.
        twitterMethod.button.isEnabled = isConnectedToTwitter == false;
        
        if (isAuthenticated) {
            usernameLabel.text = MonoSingleton<TurboNet>.instance.user.username;
        }
        else {
            usernameLabel.text = Language.GetTranslatedText("ACCOUNTSETTINGS_USERNAME");
        }

        if (isConnectedToFacebook) {
            facebookMethod.label.text = Language.GetTranslatedText("ACCOUNTSETTINGS_DISCONNECT") + "\n" +
                MonoSingleton<TurboNet>.instance.user.GetCredentials<Drasania.Net.FacebookCredentials>().name;
        }
        else {
            facebookMethod.label.text = Language.GetTranslatedText("ACCOUNTSETTINGS_CONNECT_FACEBOOK");
        }

        if (isConnectedToTwitter) {
            twitterMethod.label.text = "@" + MonoSingleton<TurboNet>.instance.user.GetCredentials<Drasania.Net.TwitterCredentials>().twitterHandle;
        }
        else {
            twitterMethod.label.text = Language.GetTranslatedText("ACCOUNTSETTINGS_CONNECT_TWITTER");
        }

        if (isConnectedToVendorSpecific) {
            string alias = tn.user.GetCredentials<Drasania.Net.GooglePlayCredentials>().alias;
            vendorSpecificMethod.label.text = Language.GetTranslatedText("ACCOUNTSETTINGS_DISCONNECT") + "\n" + alias;
            vendorSpecificMethod.button.isEnabled = true;
        }
        else {
            vendorSpecificMethod.label.text = Language.GetTranslatedText("ACCOUNTSETTINGS_CONNECT_VENDOR");
            vendorSpecificMethod.button.isEnabled = true;
        }
    }
}
