/*
 * Shows the results screen after a race, either as a head-to-head card with two names and times or
 * as a ranked list of scores. The list is built by cloning a template row. Both Init overloads
 * hide the chat input and, when LogicSystem holds a player time, call SetSpeechBubbleText(bool).
 * That method builds a tweet-template key from the game mode and race outcome, then formats the
 * template twice: once with colour tags for the on-screen bubble and once plain as the tweet
 * argument. Update polls the avatar and Twitter login helpers and reveals the buttons once the
 * level has finished. Button handlers pass their RaceResults action through ShowAdThenDoAction.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Drasania;
using Drasania.Net;

public class RaceResultVS : Menu
{
    /// <summary>
    /// One row of the ranked list. time is nullable and goes to RaceTimeUtil.FormatTime with "N/A"
    /// as the fallback text. profile must be set, because Init reads profile.userId for every row.
    /// </summary>
    public class Score
    {
        public float? time;
        public string name;
        public Profile profile;
    }

    [SerializeField]
    private UILabel lblBigTrackName;

    [SerializeField]
    private UILabel lblTrackName;

    [SerializeField]
    private UILabel lblYourName;

    [SerializeField]
    private UILabel lblYourTime;

    [SerializeField]
    private UILabel lblTheirName;

    [SerializeField]
    private UILabel lblTheirTime;

    [SerializeField]
    private UILabel lblInputText;

    [SerializeField]
    private UILabel lblResultText;

    [SerializeField]
    private UILabel lblVs;

    [SerializeField]
    private UISprite vsLine;

    [SerializeField]
    private UISprite vsFrame;

    [SerializeField]
    private UIInput input;

    [SerializeField]
    private GameObject buttonAnimations;

    [SerializeField]
    private GameObject toggleUIButton;

    [SerializeField]
    private MenuButton exitToMenuButton;

    [SerializeField]
    private MenuButton restartButton;

    [SerializeField]
    private MenuButton tweetButton;

    [SerializeField]
    private GameObject bike;

    [SerializeField]
    private GameObject wonBackground;

    [SerializeField]
    private GameObject lostBackground;

    [SerializeField]
    private GameObject tweetSpeechBubble;

    /// <summary>
    /// Holds the first BoxCollider found under the speech bubble. SetSpeechBubbleText assigns it
    /// and resizes it to the bubble sprite.
    /// </summary>
    private BoxCollider tweetCollider;

    [SerializeField]
    private GameObject panelObject;

    [SerializeField]
    private GameObject anchor;

    [SerializeField]
    private GameObject replayIcon;

    [SerializeField]
    private GameObject backIcon;

    [SerializeField]
    private RaceResultVsScore scoreTemplate;

    [SerializeField]
    private GameObject eventNode;

    [SerializeField]
    private Color color_1st;

    [SerializeField]
    private Color color_2nd;

    [SerializeField]
    private Color color_3rd;

    [SerializeField]
    private Color color_4th;

    [SerializeField]
    private Color field1;

    [SerializeField]
    private Color field2;

    [SerializeField]
    private Color fieldMe;

    /// <summary>
    /// Init(scores) requests an avatar for each row through this manager, and Update polls it every
    /// frame.
    /// </summary>
    private AvatarManager avatarManager = new AvatarManager();

    private TwitterSDKLogin twitterLoginDialog;

    /// <summary>
    /// OnEnter resets this to false, and Update sets it true on the first frame with no touches.
    /// Until then OnClickTweet returns without doing anything.
    /// </summary>
    private bool twitterButtonEnabled;

    /// <summary>
    /// Hides the action buttons and the UI toggle until Update sees that the level has finished. It
    /// starts with the replay icon shown and the back icon hidden; OnClickToggleUI flips that
    /// pairing.
    /// </summary>
    private void Awake()
    {
        buttonAnimations.SetActive(false);

        toggleUIButton.SetActive(false);

        replayIcon.SetActive(true);
        backIcon.SetActive(false);
    }

    /// <summary>
    /// Fills the two-player card. won chooses the bike, the background and the win or lose text. An
    /// empty or null rightName hides every opponent widget, leaving a single-player card.
    /// </summary>
    public void Init(string leftName, string leftScore, string rightName, string rightScore, bool playingAgainstSelf, bool won)
    {
        // weakInstance may be null, so it is tested before use further down.
        LogicSystem instance = MonoSingleton<LogicSystem>.weakInstance;

        bike.SetActive(won);

        wonBackground.SetActive(won);
        lostBackground.SetActive(!won);

        lblResultText.text = won ? Language.GetTranslatedText("RACERESULTVS_YOUWON") : Language.GetTranslatedText("RACERESULTVS_YOULOST");

        lblYourName.text = leftName;
        lblYourTime.text = leftScore;

        lblTheirName.text = rightName;
        lblTheirTime.text = rightScore;

        lblInputText.text = Language.GetTranslatedText("RACERESULTVS_SAYSOMETHING", rightName);
        lblInputText.MarkAsChanged();

        // In Career and ReplayAttack the track name is a translation key; in every other mode the
        // stored name is shown as it is.
        if (MonoSingleton<GameSystem>.hasInstance
            && (
                (MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.Career)
                ||
                (MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.ReplayAttack)
                )
        )
        {
            lblTrackName.text = Language.GetTranslatedText(MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name);
        }
        else
        {
            lblTrackName.text = MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name;
        }

        // Example: rightName "" gives visibility false, so the opponent's name, time, "vs" label,
        // line and frame are all hidden.
        bool visibility = !string.IsNullOrEmpty(rightName);
        lblTheirName.gameObject.SetActive(visibility);
        lblTheirTime.gameObject.SetActive(visibility);
        lblVs.gameObject.SetActive(visibility);
        vsLine.gameObject.SetActive(visibility);
        vsFrame.gameObject.SetActive(visibility);

        // The row template and the big track name belong to the ranked-list layout, so they are
        // hidden on this card.
        scoreTemplate.gameObject.SetActive(false);
        lblBigTrackName.gameObject.SetActive(false);

        SetupSmacktalk();

        // The tweet bubble is built only when the player has a recorded time, and here it is
        // always allowed to show.
        if (instance)
        {
            if (instance.playerTime != null)
            {
                SetSpeechBubbleText(true);
            }
        }
    }

    /// <summary>
    /// Builds the ranked list from scores in rank order, where index 0 is first place. indexOfMe
    /// marks the player's row; the default -1 highlights no row.
    /// </summary>
    public void Init(RaceResultVS.Score[] scores, int indexOfMe = -1)
    {
        bike.SetActive(true);

        // The player counts as lost only when in last place and not alone. Example: 4 scores with
        // indexOfMe 3 is lost; 1 score with indexOfMe 0 is not. An empty array with the default -1
        // also counts as lost.
        bool lost = (indexOfMe == scores.Length - 1 && indexOfMe != 0);
        wonBackground.SetActive(!lost);
        lostBackground.SetActive(lost);

        lblResultText.gameObject.SetActive(false);
        lblYourName.gameObject.SetActive(false);
        lblYourTime.gameObject.SetActive(false);
        lblTheirName.gameObject.SetActive(false);
        lblTheirTime.gameObject.SetActive(false);

        lblTheirName.gameObject.SetActive(false);
        lblTheirTime.gameObject.SetActive(false);
        lblVs.gameObject.SetActive(false);
        vsLine.gameObject.SetActive(false);
        vsFrame.gameObject.SetActive(false);

        lblTrackName.gameObject.SetActive(false);

        // Every row is spaced by the height of the template's background sprite.
        float bgHeight = scoreTemplate.bg.height;

        int len = scores.Length;

        // Walks from last place to first, so the template itself becomes rank 1 only on the final
        // pass. Every clone before that is copied from the template while it is still unchanged
        // and inactive.
        for (int i = scores.Length - 1; i >= 0; --i)
        {
            Score score = scores[i];

            RaceResultVsScore resultScore = scoreTemplate;

            if (i > 0) // this is so we can reuse the template, don't want the template hanging around and being used.
            {
                RaceResultVsScore duplicate = Instantiate<RaceResultVsScore>(scoreTemplate);
                GameObjectTools.AddChild(scoreTemplate.transform.parent, duplicate.transform);

                resultScore = duplicate;
            }

            resultScore.gameObject.SetActive(true);

            resultScore.rank.text = string.Format("{0}", i + 1);

            resultScore.name.text = score.name;
            resultScore.time.text = RaceTimeUtil.FormatTime(score.time, "N/A");

            // Reduces to y = -(i + 1) * bgHeight. Example: with a height of 40, rank 1 sits at -40
            // and rank 3 at -120, stacking the rows downward.
            resultScore.transform.localPosition = new Vector2(0f, (scores.Length-1 - i - len) * bgHeight);

            // OnClickProfile reads this userId as argument 0 when the row is tapped.
            resultScore.profileButton.SetArgument(0, score.profile.userId);

            // The player's row gets the fieldMe colour with black text. Other rows alternate
            // field1 on even indices and field2 on odd ones, with white text.
            if (i == indexOfMe)
            {
                resultScore.bg.color = fieldMe;

                resultScore.name.color = Color.black;
                resultScore.time.color = Color.black;
            }
            else
            {
                resultScore.bg.color = (i % 2 == 0 ? field1 : field2);

                resultScore.name.color = Color.white;
                resultScore.time.color = Color.white;
            }

            // Only the top three ranks get their own colours; rank 4 and below all share
            // color_4th.
            if (i == 0)
            {
                resultScore.rankBG.color = color_1st;
            }
            else if (i == 1)
            {
                resultScore.rankBG.color = color_2nd;
            }
            else if (i == 2)
            {
                resultScore.rankBG.color = color_3rd;
            }
            else
            {
                resultScore.rankBG.color = color_4th;
            }

            // fetch the profile image of all profiles.
            UISprite pic = resultScore.pic;
            // pic is captured per pass so each callback fills its own row. A callback without a
            // texture leaves the sprite unchanged.
            avatarManager.GetAvatar(score.profile, delegate(Avatar avatar)
            {
                if (avatar.texture != null)
                {
                    AvatarManager.SetPicture(avatar.texture, pic, null);
                }
            });
        }

        // The big track name shows the raw descriptor name, with no translation in any mode.
        lblBigTrackName.text = MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name;

        SetupSmacktalk();
        LogicSystem instance = MonoSingleton<LogicSystem>.weakInstance;
        if (instance && instance.playerTime != null)
        {
            // The tweet bubble may show only when there are at most three entries.
            SetSpeechBubbleText(scores.Length <= 3);
        }
    }

    /// <summary>
    /// Hides the text input. OnSubmit only logs whatever is submitted.
    /// </summary>
    private void SetupSmacktalk()
    {
        input.gameObject.SetActive(false);
    }

    /// <summary>
    /// Empty override, so the back action does nothing on this menu.
    /// </summary>
    protected override void DoBack()
    {
    }

    private void OnSubmit(string inputString)
    {
        Debug.Log("Says something: " + inputString);
    }

    protected override void Update()
    {
        base.Update();

        if (avatarManager != null)
        {
            avatarManager.Poll();
        }

        // Tweet clicks are only accepted after a frame with no fingers on the screen.
        if (!twitterButtonEnabled && UnityEngine.Input.touchCount == 0)
        {
            twitterButtonEnabled = true;
        }

        // The activeSelf check makes the reveal and its push-in animations run once, on the first
        // frame after the level is finished.
        if (MonoSingleton<GameSystem>.hasInstance && MonoSingleton<LogicSystem>.instance.isLevelFinished
            && !buttonAnimations.activeSelf)
        {
            buttonAnimations.SetActive(true);

            toggleUIButton.SetActive(true);

            MenuAnimation.PlayAnimations(buttonAnimations, MenuAnimation.Direction.PushIn, 0.0F, null);

            MenuAnimation.PlayAnimations(toggleUIButton, MenuAnimation.Direction.PushIn, 0.0F, null);
        }

        if (twitterLoginDialog != null)
        {
            twitterLoginDialog.Poll();
        }

        // The Restart and Accelerate inputs act as shortcuts for restart and next, but are ignored
        // while a menu transition is running.
        if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            if (Drasania.Input.GetButton("Restart"))
            {
                OnClickRestart();
            }

            if (Drasania.Input.GetButton("Accelerate"))
            {
                OnClickNext();
            }
        }
    }

    /// <summary>
    /// Resets the tweet guard on every entry. In Jam mode it also adds the event logo; Jam, Career
    /// and ReplayAttack each show their own results ad, and other modes show none.
    /// </summary>
    public override void OnEnter()
    {
        base.OnEnter();

        twitterButtonEnabled = false;

        if (MonoSingleton<GameSystem>.hasInstance)
        {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            AdManager adManager = MonoSingleton<AdManager>.instance;
            switch (gameSystem.gameMode)
            {
            case GameSystem.GameMode.Jam:
                {
                    SetupEvent();
                    adManager.ShowAd("Race Results Jam", null);
                    break;
                }
            case GameSystem.GameMode.Career:
            case GameSystem.GameMode.ReplayAttack:
                {
                    adManager.ShowAd("Race Results Career", null);
                    break;
                }
            default:
                break;
            }
        }
    }

    /// <summary>
    /// Builds the Jam event logo under eventNode from the "jam_logo" sprite in the current event
    /// atlas. Nothing is created when either the atlas or the sprite is missing. The logo becomes
    /// clickable only when a current event is cached.
    /// </summary>
    private void SetupEvent()
    {
        JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
        UIAtlas atlas = jamEventManager.GetCurrentAtlas();
        if (atlas != null)
        {
            UISpriteData logoSpriteData = atlas.GetSprite("jam_logo");
            if (logoSpriteData != null)
            {
                GameObject logoGameObject = new GameObject("EventLogo");
                logoGameObject.layer = LayerMask.NameToLayer("Menu");
                logoGameObject.transform.parent = eventNode.transform;
                UISprite logoSprite = logoGameObject.AddComponent<UISprite>();
                logoSprite.atlas = atlas;
                logoSprite.spriteName = "jam_logo";
                // MakePixelPerfect sets the sprite's native size first; the platform scaling below
                // then resizes that size.
                logoSprite.MakePixelPerfect();
                logoSprite.depth = 5;
                logoSprite.pivot = UIWidget.Pivot.Bottom;
                logoSprite.width = Platform.GetMenuWidgetSize(logoSprite.width);
                logoSprite.height = Platform.GetMenuWidgetSize(logoSprite.height);

                JamEvent currentEvent = jamEventManager.cachedCurrentEvent.Get();
                if (currentEvent != null)
                {
                    BoxCollider collider = logoGameObject.AddComponent<BoxCollider>();
                    collider.isTrigger = true;
                    // The Bottom pivot puts the sprite's origin on its bottom edge, so the
                    // collider is raised by half the height to cover the whole logo.
                    collider.center = new Vector3(0.0f, logoSprite.height * 0.5f, 0.0f);
                    collider.size = new Vector2(logoSprite.width, logoSprite.height);

                    UIButton button = logoGameObject.AddComponent<UIButton>();
                    button.defaultColor = button.disabledColor = button.hover = Color.white;
                    button.pressed = EventConstants.eventLogoPressedColor;
                    button.duration = 0.0F;
                    button.onClick.Add(new EventDelegate(delegate
                    {
                        string url = null;
                        // A missing or empty "jam_url" text leaves the click with no effect.
                        currentEvent.texts.TryGetValue("jam_url", out url);
                        if (!string.IsNullOrEmpty(url))
                        {
                            Application.OpenURL(url);
                        }
                    }));

                    logoSprite.color = Color.white;
                }

                logoGameObject.transform.localPosition = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Reads tweetTemplates.json from the app content folder and maps key to a translation key,
    /// then to text. If a "tail" entry exists, its translated text is added after a space. Any
    /// exception is logged, and the text built so far, possibly empty, is returned, so callers
    /// always receive a string.
    /// </summary>
    private string GetTweetTemplate(string key)
    {
        string dirPath = Paths.AppContentDataPath;
        string filePath = "tweetTemplates.json";
        string templateString = string.Empty;

        try
        {
            MutableDictionary templates = new MutableDictionary(System.IO.Path.Combine(dirPath, filePath), false);

            string templateNameKey = templates[key].WithDefault(templateString);
            templateString = Language.GetTranslatedText(templateNameKey);

            string tailKey = "tail";
            if (templates.HasKey(tailKey))
            {
                string tailNameKey = (string)templates[tailKey];
                templateString += " " + Language.GetTranslatedText(tailNameKey);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        return templateString;
    }

    /// <summary>
    /// Builds the tweet key step by step, with each piece ending in a space. Example: a win in
    /// Career against an ace gives "won against ace in career". A Jam race against three opponents,
    /// beating one and losing to two, gives "middle against multiple opponents in jam". It then
    /// formats the template and passes it to the bubble.
    /// </summary>
    private void SetSpeechBubbleText(bool showTweetBubble)
    {
        if (MonoSingleton<GameSystem>.hasInstance)
        {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            LogicSystem instance = MonoSingleton<LogicSystem>.instance;

            bool didWin = gameSystem.didPlayerWin;
            bool isPlayingAgainstSelf = gameSystem.isPlayingAgainstMyself;

            bool opponentHasTwitter = false;
            string opponentTwitter = string.Empty;
            if (gameSystem.opponent != null)
            {
                opponentHasTwitter = !string.IsNullOrEmpty(gameSystem.opponent.profile.twitterHandle);
                opponentTwitter = gameSystem.opponent.profile.GetNameForTwitter();
            }

            string key = didWin ? "won " : "lost ";

            int opponentLen = gameSystem.opponents.Length;
            List<string> won = new List<string>();
            List<string> lost = new List<string>();
            // Each opponent's time is read from replayBikes at the same index, so the two arrays
            // must line up. A tie, or a missing player time, puts the opponent in the lost list.
            // Example: player 61.2 against opponent 62.0 counts as a win.
            for (int i = 0; i < opponentLen; ++i)
            {
                float time = gameSystem.replayBikes[i].replay.opponentFinishTime;

                string opponentName = gameSystem.opponents[i].profile.GetNameForTwitter();
                if (instance.playerTime != null && instance.playerTime.Value < time)
                {
                    won.Add(opponentName);
                }
                else
                {
                    lost.Add(opponentName);
                }
            }

            // The coloured lists wrap each name in NGUI colour tags for the bubble label; the
            // plain lists below are for the tweet text.
            string formattedWonAgainstString = MakeAggregatedString(won, "[009999]", "[-]");
            string formattedLostAgainstString = MakeAggregatedString(lost, "[009999]", "[-]");

            string wonAgainstString = MakeAggregatedString(won);
            string lostAgainstString = MakeAggregatedString(lost);

            // did you win 
            // who against
            // where did you win/lose
            // twitter account of opponent

            if (gameSystem.gameMode == GameSystem.GameMode.Career || gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
            {
                bool againstAI = gameSystem.gameMode == GameSystem.GameMode.Career && !gameSystem.isRacingAce;
                bool againstAce = gameSystem.gameMode == GameSystem.GameMode.Career && gameSystem.isRacingAce;
                bool againstOtherPlayer = gameSystem.gameMode == GameSystem.GameMode.ReplayAttack;
                if (againstAI)
                {
                    key += "against standard ai ";
                }
                else if (againstAce)
                {
                    key += "against ace ";
                }
                else if (isPlayingAgainstSelf)
                {
                    key += "against myself ";
                }
                else if (againstOtherPlayer)
                {
                    key += "against other player ";
                    if (opponentHasTwitter)
                    {
                        key += "who has twitter ";
                    }
                }
                key += "in career";
            }
            else if (gameSystem.gameMode == GameSystem.GameMode.Jam)
            {
                if (isPlayingAgainstSelf)
                {
                    key += "against myself ";
                }
                else if (gameSystem.opponents.Length > 1)
                {
                    // Multi-opponent Jam throws away the "won "/"lost " prefix and picks the
                    // outcome from the two lists instead. It is "won" if nobody beat the player,
                    // "lost" if the player beat nobody, otherwise "middle".
                    key = string.Empty;
                    if (lost.Count == 0)
                    {
                        key += "won against ";
                    }
                    else if (won.Count == 0)
                    {
                        key += "lost against ";
                    }
                    else
                    {
                        key += "middle against ";
                    }
                    key += "multiple opponents ";
                }
                else
                {
                    key += "against other player ";
                    if (opponentHasTwitter)
                    {
                        key += "who has twitter ";
                    }
                }
                key += "in jam";
            }

            string tweetFormattedTemplate = GetTweetTemplate(key);
            string track = gameSystem.currentTrackDescriptor.name;
            if (gameSystem.gameMode == GameSystem.GameMode.Career ||
                gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
            {
                // Matches Init: track names are translation keys only in Career and ReplayAttack.
                track = Language.GetTranslatedText(gameSystem.currentTrackDescriptor.name);
            }

            string time2 = RaceTimeUtil.FormatTime(instance.playerTime, "N/A");

            // Uses the caller's guarantee that playerTime is set. With no winTime the difference
            // equals the player's own time. Example: 61.2 against a winTime of 60.0 gives 1.2.
            float timeDiff = Mathf.Abs(instance.playerTime.Value - (instance.winTime != null ? instance.winTime.Value : 0.0F));

            string tweetFormatted = tweetFormattedTemplate;
            // The name placeholders are replaced first. string.Format then fills {0} and {1} with
            // the colour tags, {2} with the track hashtag, {3} with the formatted time, {4} with
            // the difference and {5} with the opponent's Twitter name.
            tweetFormatted = tweetFormatted.Replace("[wonagainstnames]", formattedWonAgainstString);
            tweetFormatted = tweetFormatted.Replace("[lostagainstnames]", formattedLostAgainstString);
            string tweet = string.Format(tweetFormatted,
                "[009999]",
                "[-]",
                "#" + MakeTwitterFriendly(track),
                time2,
                timeDiff,
                opponentTwitter);

            // Fetches the same template again for the plain version. Here empty strings stand in
            // place of the colour tags and the untagged name lists are used.
            string formattedTweetString = GetTweetTemplate(key);
            formattedTweetString = formattedTweetString.Replace("[wonagainstnames]", wonAgainstString);
            formattedTweetString = formattedTweetString.Replace("[lostagainstnames]", lostAgainstString);
            
            string formattedTweet = string.Format(
                formattedTweetString,
                string.Empty,
                string.Empty,
                "#" + MakeTwitterFriendly(track),
                time2,
                timeDiff,
                opponentTwitter);
            // The plain text becomes the tweet argument and the coloured text is what the bubble
            // label shows.
            SetSpeechBubbleText(formattedTweet, tweet, didWin, showTweetBubble);
        }
    }

    /// <summary>
    /// Joins names with commas and a translated "and" before the last one. Example: A, B, C gives
    /// "A, B and C" with the translated word. A single name comes back unchanged, and an empty list
    /// gives "".
    /// </summary>
    private string MakeAggregatedString(List<string> list, string prefix = "", string suffix = "")
    {
        string result = string.Empty;
        for (int i = 0; i < list.Count; ++i)
        {
            if (i > 0 && i == list.Count - 1)
            {
                result += " " + Language.GetTranslatedText("TWEETTEMPLATES_AND") + " ";
            }
            else if (i > 0)
            {
                result += ", ";
            }

            result += prefix + list[i] + suffix;
        }

        return result;
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits, for use as a hashtag. Example: "Dune
    /// Jump 2" becomes "dunejump2".
    /// </summary>
    private string MakeTwitterFriendly(string text)
    {
        StringBuilder sb = new StringBuilder();

        int length = text.Count();
        for (int i = 0; i < length; ++i)
        {
            char c = char.ToLower(text[i]);
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Takes the first label, sprite and MenuButton under the bubble, including inactive ones, so
    /// each must exist. Both the bubble button and tweetButton are given the tweet text. The bubble
    /// is visible only after a win when showTweetBubble is true. Its sprite is then sized to fit
    /// the printed label.
    /// </summary>
    private void SetSpeechBubbleText(string text, string formatedText, bool won, bool showTweetBubble)
    {
        UILabel[] labels = tweetSpeechBubble.GetComponentsInChildren<UILabel>(true);
        UILabel speechBubbleLabel = labels[0];

        UISprite[] sprites = tweetSpeechBubble.GetComponentsInChildren<UISprite>(true);
        UISprite speechBubbleSprite = sprites[0];

        MenuButton[] buttons = tweetSpeechBubble.GetComponentsInChildren<MenuButton>(true);
        MenuButton speechBubbleButton = buttons[0];

        Vector4 border = speechBubbleSprite.border * (1f / Platform.textureScale);

        Transform speechBubbleTransform = speechBubbleLabel.transform;

        speechBubbleLabel.text = formatedText;
        speechBubbleButton.functionName = "Tweet";
        speechBubbleButton.SetArgument(0, text);

        tweetButton.SetArgument(0, text);
        tweetSpeechBubble.SetActive(won && showTweetBubble);

        float fontAdjustment = 8;
        // The label is placed at (border.w, border.y - 8), using the border already divided by the
        // platform texture scale.
        speechBubbleTransform.localPosition = new Vector3(border.w, border.y - fontAdjustment, speechBubbleTransform.localPosition.z);

        Vector3 speechBubbleLabelPosition = speechBubbleTransform.localPosition;
        Vector2 speechBubbleLabelSize = speechBubbleLabel.printedSize;

        // After border.x is set equal to border.z, width = printed width + z + label x, and height
        // = printed height + w + label y. Example: border (10,12,10,14) with a printed size of
        // 200x40 puts the label at (14,4) and gives a 224x58 sprite.
        border.x = border.z;

        speechBubbleLabelSize.x += border.x + border.z + (speechBubbleLabelPosition.x - border.x);
        speechBubbleLabelSize.y += border.y + border.w + (speechBubbleLabelPosition.y - border.y);

        speechBubbleSprite.width = Mathf.RoundToInt(speechBubbleLabelSize.x);
        speechBubbleSprite.height = Mathf.RoundToInt(speechBubbleLabelSize.y);

        // resize the BoxCollider on the bubble itself
        NGUITools.AddWidgetCollider(tweetSpeechBubble);
        BoxCollider[] boxColliders = tweetSpeechBubble.GetComponentsInChildren<BoxCollider>(true);
        if (boxColliders.Length > 0)
        {
            tweetCollider = boxColliders[0];

            // Subtracting the difference sets the collider to exactly the sprite's width and
            // height. Centring at half that size makes it span from the local origin to the
            // sprite's far corner.
            Vector2 sizeDiff = new Vector2(
                tweetCollider.size.x - speechBubbleSprite.width,
                tweetCollider.size.y - speechBubbleSprite.height);

            Vector3 colliderSize = tweetCollider.size;
            colliderSize.x = colliderSize.x - sizeDiff.x;
            colliderSize.y = colliderSize.y - sizeDiff.y;
            tweetCollider.size = colliderSize;

            Vector3 colliderCenter = tweetCollider.center;
            colliderCenter.x = tweetCollider.size.x / 2f;
            colliderCenter.y = tweetCollider.size.y / 2f;
            tweetCollider.center = colliderCenter;
        }
    }


    /// <summary>
    /// Opens the profile popup for the userId that Init(scores) stored on the row's button. Clicks
    /// with no argument are ignored.
    /// </summary>
    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            PlayerProfilePopup.Show(e.arguments[0]);
        }
    }

    /// <summary>
    /// Reads the message before the guard, so every click event must carry an argument. There are
    /// three paths: the native iOS composer, the tweet popup when already logged in, or a fresh
    /// login. On login success it pops the activity popup and replays this same click. The login
    /// dialog is kept so Update can poll it. Every path past the guard hides the bubble.
    /// </summary>
    void OnClickTweet(MenuButton.ClickEvent evnt)
    {
        Analytics analytics = MonoSingleton<Analytics>.instance;
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

        string message = evnt.arguments[0];

        if (!twitterButtonEnabled)
        {
            return;
        }

        analytics.TrackOnlySwrve("social.tweet.race_results");

        if (TwitterSDK.CanIOSUserTweet())
        {
            analytics.TrackOnlySwrve("social.tweet.race_results.ios_native.open");
            TwitterSDK.ShowIOSTweetComposer(message);
        }
        else if (TwitterSDK.IsLoggedIn())
        {
            analytics.TrackOnlySwrve("social.tweet.race_results.tweet_popup.open");
            TweetPopup tweetPopup = popupSystem.CreatePopup<TweetPopup>("TweetPopup");
            tweetPopup.Init(message);
            popupSystem.Push(tweetPopup);
        }
        else
        {
            analytics.TrackOnlySwrve("social.tweet.race_results.connect.open");
            TwitterSDK.Logout();
            ActivityPopup.Show(Language.GetTranslatedText("RACERESULTVS_CONNECTINGTOTWITTER"));

            twitterLoginDialog = TwitterSDK.Login(
            delegate()
            {
                analytics.TrackOnlySwrve("social.tweet.race_results.connect.success");
                popupSystem.Pop();
                if (TwitterSDK.IsLoggedIn())
                {
                    OnClickTweet(evnt);
                }
            },
            delegate()
            {
                analytics.TrackOnlySwrve("social.tweet.race_results.connect.cancel");
                popupSystem.Pop();
            },
            delegate(string error)
            {
                analytics.TrackOnlySwrve("social.tweet.race_results.connect.fail");
                popupSystem.Pop();
                Alert.ShowError(Language.GetTranslatedText("RACERESULTVS_COULDNOTLOGINTWITTER"), error, Alert.Type.Ok);
            });
        }
        tweetSpeechBubble.gameObject.SetActive(false);
    }

    private void OnClickExitToMenu()
    {
        ShowAdThenDoAction(RaceResults.ExitToMenu);
    }

    private void OnClickRestart()
    {
        ShowAdThenDoAction(RaceResults.RestartTrack);
    }

    /// <summary>
    /// Without a GameSystem this simply pops the menu. Challenge races with opponents go to
    /// PVPCollect, then to PVPTrackSelect, with no ad. Every other case shows an ad and then exits
    /// to the menu, goes back to the challenges menu, or pops, depending on the mode.
    /// </summary>
    private void OnClickNext()
    {
        if (!MonoSingleton<GameSystem>.hasInstance)
        {
            MonoSingleton<MenuSystem>.instance.Pop();
        }
        else
        {
            GameSystem gs = MonoSingleton<GameSystem>.instance;

            if (gs.gameMode == GameSystem.GameMode.Challenge && gs.opponents.Length > 0)
            {
                PVPCollect menu = MonoSingleton<MenuSystem>.instance.CreateMenu<PVPCollect>();

                menu.continueAction = delegate()
                {
                    MonoSingleton<MenuSystem>.instance.Push("PVPTrackSelect");
                };

                MonoSingleton<MenuSystem>.instance.Push(menu);
            }
            else
            {
                ShowAdThenDoAction(delegate()
                    {
                        if (gs.gameMode == GameSystem.GameMode.Jam)
                        {
                            RaceResults.ExitToMenu();
                        }
                        else if (gs.gameMode == GameSystem.GameMode.Challenge)
                        {
                            Debug.Log("Exit to menu");
                            SceneLoader.Load(Scenes.menuScene, delegate()
                            {
                                MonoSingleton<MenuSystem>.instance.Push("MainMenu", "PvPChallenges");
                                MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.race.exit_to_menu." + GameAnalytics.GetGameModeName());
                            });
                        }
                        else
                        {
                            MonoSingleton<MenuSystem>.instance.Pop();
                        }
                    });
            }
        }
    }

    /// <summary>
    /// Passes action to AdManager.ShowAd under a placement name for the current mode. Modes without
    /// a placement run the action at once.
    /// </summary>
    private void ShowAdThenDoAction(Action action)
    {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        AdManager adManager = MonoSingleton<AdManager>.instance;
        switch (gameSystem.gameMode)
        {
        case GameSystem.GameMode.Jam:
            {
                adManager.ShowAd("Race Results Button Jam", action);
                break;
            }
        case GameSystem.GameMode.Career:
        case GameSystem.GameMode.ReplayAttack:
            {
                adManager.ShowAd("Race Results Button Career", action);
                break;
            }
        case GameSystem.GameMode.Challenge:
            {
                adManager.ShowAd("Race Results Button Versus", action);
                break;
            }
        default:
            {
                action();
                break;
            }
        }
    }

    /// <summary>
    /// Toggles the result panel anchor, swaps the two icons and toggles the menu backgrounds. A
    /// second call restores the earlier state.
    /// </summary>
    void OnClickToggleUI()
    {
        anchor.SetActive(!anchor.activeSelf);

        replayIcon.SetActive(!replayIcon.activeSelf);
        backIcon.SetActive(!backIcon.activeSelf);

        MonoSingleton<MenuSystem>.instance.menuStack.ToggleBackgrounds();
    }
}
