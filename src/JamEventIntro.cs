/*
 * Runs a one-time sign-up screen for the current jam event, where the player enters an email
 * and/or phone number. OnEnter loads the event's images and background and prefills the fields
 * from the private profile. Update re-checks both fields every frame, and UpdateState redraws the
 * texts, indicators and buttons only when one of those checks flips. Continuing stores the details
 * and the opted-in event id in the profile, may ask about sponsor email, sends the registration
 * and finally calls onContinue. Skipping calls onContinue without registering.
 */
using System;
using System.Linq;

using UnityEngine;
using System.Text;

using Drasania.Net;

public class JamEventIntro : Menu
{
    /// <summary>
    /// Called by Continue after the intro's event id is written to PlayerPrefs; kept across stash
    /// restores.
    /// </summary>
    [RestoreFromStash]
    public Action onContinue;
    [SerializeField]
    private GameObject skipButton = null;
    [SerializeField]
    private GameObject continueButton = null;
    [SerializeField]
    private GameObject enterButton = null;

    [SerializeField]
    private UIInput emailInputField = null;
    [SerializeField]
    private UIInput smsInputField = null;

    [SerializeField]
    private UILabel description = null;
    [SerializeField]
    private UILabel footnote = null;

    [SerializeField]
    private UISprite banner = null;
    [SerializeField]
    private UISprite logo = null;

    [SerializeField]
    private UISprite emailOk = null;
    [SerializeField]
    private UISprite emailNotOk = null;
    [SerializeField]
    private UISprite smsOk = null;
    [SerializeField]
    private UISprite smsNotOk = null;

    [SerializeField]
    private GameObject privacyPolicy;

    /// <summary>
    /// Shown while the registration request is in flight and hidden by either of its callbacks.
    /// </summary>
    private SharedActivityPopup activityPopup = new SharedActivityPopup();
    /// <summary>
    /// Recomputed from the input text every frame by ValidateEmail; changes trigger UpdateState.
    /// </summary>
    private bool emailIsValid = false;
    /// <summary>
    /// Recomputed from the filtered input every frame by ValidateSMS.
    /// </summary>
    private bool smsIsValid = false;
    private string lastOptedEvent = null;
    private string currentEventId = null;
    /// <summary>
    /// Set from the values stored in the profile at OnEnter, not from what the player types
    /// afterwards.
    /// </summary>
    private bool hasEmail = false;
    private bool hasSMS = false;
    /// <summary>
    /// True when the profile's last opted event is the event on screen, or after the join button is
    /// pressed.
    /// </summary>
    private bool hasOptedIn = false;
    /// <summary>
    /// The handle returned by RegisterEmail; Update polls it every frame once it is set.
    /// </summary>
    private Pollable registerEmailPoll = null;

    /// <summary>
    /// The intro is needed unless the profile already records this event's id as the last one opted
    /// into; the debug flag forces it on every time.
    /// </summary>
    public static bool IsMenuNeeded(JamEvent evnt)
    {
        PrivateProfile profile = MonoSingleton<PrivateProfile>.instance;
        string lastOptedEvent = profile.lastOptedEvent;
        return (lastOptedEvent != evnt.id) || DebugSettings.instance.alwaysRegisterForEvents;
    }

    /// <summary>
    /// Starts country detection early if no country code is known yet, so Update and Subscribe have
    /// a code to use.
    /// </summary>
    private void Awake()
    {
        CountryDetection country = MonoSingleton<CountryDetection>.instance;
        if (string.IsNullOrEmpty(country.countryCode))
            country.Locate();
    }

    /// <summary>
    /// With no current event, the menu pops itself and shows the alert once the pop finishes,
    /// skipping the rest of setup.
    /// </summary>
    public override void OnEnter()
    {
        JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
        if (!jamEventManager.hasCurrentEvent) {
            MonoSingleton<MenuSystem>.instance.Pop(m => {
                Alert.Show(Language.GetTranslatedText("JAMEVENTINTRO_NOEVENTAVAILABLE"));
            });
            return;
        }
        JamEvent evnt = jamEventManager.cachedCurrentEvent.Get();

        // Each image is hidden when its event sprite has not loaded after one poll, rather than
        // showing an empty sprite.
        EventMenuHelper.SpriteRestore spriteRestoreBanner = new EventMenuHelper.SpriteRestore(jamEventManager.cachedCurrentEvent, banner, "jam_event_intro_banner");
        spriteRestoreBanner.Poll();
        if (!spriteRestoreBanner.hasLoadedEvent)
            banner.gameObject.SetActive(false);

        EventMenuHelper.SpriteRestore spriteRestoreLogo = new EventMenuHelper.SpriteRestore(jamEventManager.cachedCurrentEvent, logo, "jam_event_intro_logo");
        spriteRestoreLogo.Poll();
        if (!spriteRestoreLogo.hasLoadedEvent)
            logo.gameObject.SetActive(false);

        // Falls back to the default background when the event has no background texture; OnExit
        // restores it again.
        UnityEngine.Texture2D bgTex = jamEventManager.GetTexture(evnt, "jam_background");
        if (bgTex != null)
            MonoSingleton<MenuSystem>.instance.ChangeBackground(bgTex);
        else
            MonoSingleton<MenuSystem>.instance.RestoreBackground();

        currentEventId = evnt.id;
        var profile = MonoSingleton<PrivateProfile>.instance;

        lastOptedEvent = profile.lastOptedEvent;
        // Opted in only if the stored last opted event matches this event's id; opting into an
        // earlier event does not count.
        hasOptedIn = (lastOptedEvent == currentEventId);

        string email = profile.eventEmail;
        hasEmail = !string.IsNullOrEmpty(email);
        if (hasEmail)
            emailInputField.value = email;

        string sms = profile.eventSMS;
        hasSMS = !string.IsNullOrEmpty(sms);
        if (hasSMS)
            smsInputField.value = sms;

        UpdateState();
    }

    /// <summary>
    /// Picks texts and visible controls from the stored-contact, opted-in and validity flags.
    /// Example: email and phone both stored but not opted in shows the join text, hides the inputs
    /// and privacy link, and shows skip and enter. After OnClickJoinEvent the inputs return, and
    /// skip becomes continue once either field validates.
    /// </summary>
    void UpdateState()
    {
        string enterEmailText = string.Empty;
        string joinText = string.Empty;
        string emailOkText = string.Empty;
        string enterEmailFootnote = string.Empty;
        string joinFootnote = string.Empty;
        string emailOkFootnote = string.Empty;

        JamEvent evnt = MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.Get();
        evnt.texts.TryGetValue("jam_event_intro_enter_email_text", out enterEmailText);
        evnt.texts.TryGetValue("jam_event_intro_join_text", out joinText);
        evnt.texts.TryGetValue("jam_event_intro_email_ok_text", out emailOkText);
        evnt.texts.TryGetValue("jam_event_intro_enter_email_footnote", out enterEmailFootnote);
        evnt.texts.TryGetValue("jam_event_intro_join_footnote", out joinFootnote);
        evnt.texts.TryGetValue("jam_event_intro_email_ok_footnote", out emailOkFootnote);

        // Counts as subscribed only when both an email and a phone number were stored in the
        // profile.
        bool isSubscribed = hasEmail && hasSMS;
        if (hasEmail && hasSMS)
        {
            if (hasOptedIn) 
            { 
                // User has email & sms and is already opted in
                description.text = emailOkText;
                footnote.text = emailOkFootnote;
            } 
            else
            {
                // User has email & sms but needs to opt in
                description.text = joinText;
                footnote.text = joinFootnote;
            }
        }
        else if (emailIsValid || smsIsValid)
        {
            // If the player entered a valid email/sms then send them to the valid state
            description.text = emailOkText;
            footnote.text = emailOkFootnote;
        }
        else
        {
            // The user did not enter a valid email/sms so get them to enter some info
            description.text = enterEmailText;
            footnote.text = enterEmailFootnote;
        }

        emailOk.gameObject.SetActive(emailIsValid);
        emailNotOk.gameObject.SetActive(!emailIsValid);

        smsOk.gameObject.SetActive(smsIsValid);
        smsNotOk.gameObject.SetActive(!smsIsValid);

        // Inputs are shown to anyone not fully stored yet, and to stored players once they have
        // opted in.
        bool showInputFields = !isSubscribed || hasOptedIn;
        emailInputField.gameObject.SetActive(showInputFields);
        smsInputField.gameObject.SetActive(showInputFields);

        // Continue replaces skip only while inputs are shown and at least one field is valid.
        // Enter is shown instead of the inputs.
        bool showContinue = (showInputFields && (emailIsValid || smsIsValid));
        skipButton.SetActive(!showContinue);
        continueButton.SetActive(showContinue);
        enterButton.SetActive(!showInputFields);

        privacyPolicy.SetActive(showInputFields);
    }

    void OnClickSkip()
    {
        Continue();
    }

	void OnClickPrivacy()
	{
		Application.OpenURL("http://www.motogame.example/privacy");
	}
	
    /// <summary>
    /// Opting in only changes local state here; nothing is saved until continue is pressed.
    /// </summary>
    void OnClickJoinEvent()
    {
        hasOptedIn = true;
        UpdateState();
    }

    /// <summary>
    /// Checks the phone prefix against the player's nation before saving. Example: with nation code
    /// 44, "44…" and "+44…" pass, but "0…" shows a Yes/No alert. Yes proceeds anyway, and No leaves
    /// the player on the screen to edit. An empty phone field or no nation skips the check.
    /// </summary>
    void OnClickContinue()
    {
        string smsNumber = smsInputField.value;

        if (smsNumber.Length > 0)
        {
            Drasania.Net.Nation nation = PublicProfile.GetMe().nation;

            if (nation != null)
            {
                string countryCode = PhoneCountryCode.Get(nation.id);
                if (!(smsNumber.StartsWith(countryCode) || smsNumber.StartsWith("+" + countryCode)))
                {
                    // Give the user a chance to change their phone number to a valid one
                    string text = Language.GetTranslatedText("JAMEVENTINTRO_BADPHONENUMBER", smsNumber, nation.name, countryCode);
                    Alert.Show(text, Alert.Type.YesNo, (popup, action) =>
                    {
                        if (action == "Yes")
                        {
                            ContinueToSubscribe();
                        }
                    });
                    return;
                }
            }
        }

        ContinueToSubscribe();
    }

    /// <summary>
    /// Holds the sponsor choice from the last Subscribe call. Once it is true, later continues
    /// reuse it without asking again.
    /// </summary>
    bool selectedToSubscribe = false;
    /// <summary>
    /// Stores the contacts and the opted event before any network call, so the opt-in is kept even
    /// if registration fails.
    /// </summary>
    void ContinueToSubscribe()
    {
        PrivateProfile profile = MonoSingleton<PrivateProfile>.instance;
        profile.eventEmail = emailInputField.value;
        profile.eventSMS = smsInputField.value;
        profile.lastOptedEvent = currentEventId;
        profile.UpdateModificationDateAndSave();

        // Subscribes directly when the choice was already made or no popup could be shown.
        // Otherwise the popup's buttons call Subscribe.
        if (selectedToSubscribe || !ShowSubscribePopup())
            Subscribe(selectedToSubscribe);
    }

    /// <summary>
    /// Returns whether a sponsor popup was pushed. It is shown only when the event supplies a
    /// subscribe text, and its two buttons call Subscribe with true or false.
    /// </summary>
    bool ShowSubscribePopup()
    {
        JamEvent evnt = MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.Get();
        string privacyPolicyUrl = string.Empty;
        string subscribeText = string.Empty;
        evnt.texts.TryGetValue("jam_event_intro_email_subscribe_text", out subscribeText);
        evnt.texts.TryGetValue("jam_event_intro_email_subscribe_policy_url", out privacyPolicyUrl);

        bool showingPopup = !string.IsNullOrEmpty(subscribeText);
        if (showingPopup)
        {
            SubscribePopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<SubscribePopup>("SubscribePopup");
            popup.Init(() => Subscribe(true),   // subscribe
                       () => Subscribe(false),  // skip
                       privacyPolicyUrl,        // url to privacy policy
                       subscribeText            // localized text for checkbox
                       );
            MonoSingleton<PopupSystem>.instance.Push(popup);
        }
        return showingPopup;
    }

    /// <summary>
    /// Sends the trimmed email, the filtered phone number, the detected country and the nation id
    /// (null without a nation). On success it hides the activity popup and continues. On failure it
    /// shows the error, where Cancel continues and Ok leaves the screen open to retry.
    /// </summary>
    void Subscribe(bool subscribeToSponsor)
    {
        // Continue is passed to the activity popup as its callback, alongside the two callbacks
        // below.
        activityPopup.Show(Language.GetTranslatedText("JAMEVENTINTRO_SENDINGINFORMATION"), () => Continue());

        selectedToSubscribe = subscribeToSponsor;
        string emailAddress = emailInputField.value.Trim();
        // Sends the same filtered form used for validation, digits plus an optional leading plus.
        string smsNumber = FilterSmsDigits();
        string countryCode = MonoSingleton<CountryDetection>.instance.countryCode;
        Drasania.Net.Nation nation = PublicProfile.GetMe().nation;
        string nationId = nation == null ? null : nation.id;
        registerEmailPoll = MonoSingleton<TurboNet>.instance.jamManager.RegisterEmail(emailAddress, smsNumber, countryCode, nationId, subscribeToSponsor, // subscribe sponsor to email list
            // On success, continue
            delegate
            {
                activityPopup.Hide();
                Continue();
            },

            // On failure, popup now to give the user the chance to skip and do it later
            delegate(string errorMsg)
            {
                activityPopup.Hide();

                Alert.Show(
                    Language.GetTranslatedText("JAMEVENTINTRO_FAILEDTOSUBSCRIBE_TITLE"),
                    Language.GetTranslatedText("JAMEVENTINTRO_FAILEDTOSUBSCRIBE_TEXT") + " " + errorMsg,
                    Alert.Type.OkCancel,
                    (popup, action) => { if (action == "Cancel") Continue(); }
                    );
            }
        );
    }

    /// <summary>
    /// Records this event's intro as seen in PlayerPrefs before handing control back through
    /// onContinue, which may be unset.
    /// </summary>
    void Continue()
    {
        JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;

        // The intro has been seen, so set it as such in PlayerPrefs so it disappears next time they revisit
        var evnt = jamEventManager.cachedCurrentEvent.Get();
        PlayerPrefs.SetString("lastSeenJamEventIntro", evnt.id);

        if (onContinue != null)
            onContinue();
    }

    void ValidateEmail()
    {
        emailIsValid = false;
        string email = emailInputField.value;
        if (!string.IsNullOrEmpty(email))
        {
            String[] splits = email.Split('@');
            if (splits.Length == 2 && !string.IsNullOrEmpty(splits.First()))
            {
                splits = splits.Last().Split('.');
                emailIsValid = splits.Length >= 2 && !string.IsNullOrEmpty(splits.First()) && !string.IsNullOrEmpty(splits.Last());
            }
        }
    }

    void ValidateSMS()
    {
        // Requires at least seven kept characters, and a leading plus counts. Example: "+1 555-12"
        // filters to "+155512", which is seven and valid.
        string sms = FilterSmsDigits();
        smsIsValid = (sms.Length >= 7);
    }

    /// <summary>
    /// Keeps digits and a plus only in the first position. Example: "+44 (0) 12" becomes "+44012",
    /// while "4+4" becomes "44". Empty or null input gives an empty string.
    /// </summary>
    string FilterSmsDigits()
    {
        string val = smsInputField.value;
        if (string.IsNullOrEmpty(val))
            return string.Empty;
        var b = new StringBuilder();
        for (int i = 0; i < val.Length; ++i)
        {
            if (char.IsDigit(val[i]) || (i == 0 && val[0] == '+'))
                b.Append(val[i]);
        }
        return b.ToString();
    }

    public override void OnExit()
    {
        base.OnExit();
        MonoSingleton<MenuSystem>.instance.RestoreBackground();
    }

    /// <summary>
    /// Validation runs before the poll, so the redraw reflects the current input, and UpdateState
    /// runs only when a validity flag changed.
    /// </summary>
    protected override void Update()
    {
        bool wasEmailValid = emailIsValid;
        bool wasSMSValid = smsIsValid;

        ValidateEmail();
        ValidateSMS();

        if (wasEmailValid != emailIsValid || wasSMSValid != smsIsValid)
            UpdateState();

        if (registerEmailPoll != null)
            registerEmailPoll.Poll();

        UIInput input = smsInputField.GetComponent<UIInput>();
        // Acts only on the frame the phone field becomes selected, tracked through
        // smsInputWasSelected.
        if (input.isSelected)
        {
            if (!smsInputWasSelected)
            {
                PublicProfile me = PublicProfile.GetMe();
                // Uses the profile nation's id for the dialling code and falls back to the
                // detected country code when there is no nation.
                string countryId = me.nation == null ? MonoSingleton<CountryDetection>.instance.countryCode : me.nation.id;
                string countryCode = PhoneCountryCode.Get(countryId);

                // Prefills "+" and the dialling code only into an empty field, then puts the
                // cursor and an empty selection at the end.
                if (input.value == string.Empty)
                    input.value = "+" + countryCode;

                input.cursorPosition = input.value.Length;
                input.selectionStart = input.value.Length;
                input.selectionEnd = input.value.Length;
            }
            smsInputWasSelected = true;
        }
        else
        {
            smsInputWasSelected = false;
        }
    }

    /// <summary>
    /// The phone field's selection state from the previous frame, used to spot the moment it
    /// becomes selected.
    /// </summary>
    bool smsInputWasSelected = false;
}
