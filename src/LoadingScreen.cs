/*
 * Picks which loading panel to show for a scene change and returns how long it must stay up.
 * InitLoadingScreen hides every panel first. For the game scene it then chooses a jam event,
 * versus, remove-ads, next-bike or default panel, based on game mode, purchases and random rolls.
 * FadeIn and FadeOut show the camera and play the fade clips, and isAnimating reports whether the
 * last clip is still running. The bike panel previews the first locked bike above the player's
 * class, using the pose that Start reads from file, so it needs Start to have run.
 */
using UnityEngine;

public class LoadingScreen : MonoBehaviour
{
	/// <summary>
	/// Minimum seconds each panel stays visible; InitLoadingScreen returns one of these.
	/// </summary>
	private const float defaultMinLoadingTime = 0.25f;
	private const float bikeMinLoadingTime = 1.7f;
	private const float versusMinLoadingTime = 1.7f;
    private const float removeAdsMinLoadingTime = 1.7f;
    private const float jamEventMinLoadingTime = 2.25f;
    private const float blackMinLoadingTime = 0f;

	[SerializeField]
	private UICamera camera;

	[SerializeField]
	private Animation fadeAnimation;

	/// <summary>
	/// Last fade clip played; it stays null until FadeIn or FadeOut runs.
	/// </summary>
	private ActiveAnimation activeFadeAnimation;

	public bool isAnimating
	{
		get
		{
			return this.activeFadeAnimation != null && this.activeFadeAnimation.isPlaying;
		}
	}

	[SerializeField]
	private GameObject screenDefault;

	[SerializeField]
	private GameObject screenBike;

	[SerializeField]
	private VersusLoading screenVersus;

    [SerializeField]
    private JamEventLoading screenJamEvent;

    [SerializeField]
    private GameObject screenRemoveAds;

	[SerializeField]
	private BikeRequirements bikeRequirements;

	[SerializeField]
	private GameObject background;

	[SerializeField]
	private UILabel loadingTextLabel;

	private BikePose bikePose;

	private void Awake()
	{
		// The camera stays hidden until a fade starts. FadeIn and FadeOut reactivate its object,
		// while its enabled flag is left to SetEnableTouches.
		this.camera.gameObject.SetActive(false);
		this.camera.enabled = false;
	}

    public float InitLoadingScreen(string scene, GameSystem.GameMode gameMode, string loadingText, Drasania.Net.JamEvent jamEvent)
	{
		// Clearing every panel first keeps a panel from an earlier load from showing alongside the
		// new one.
		this.HideAll();
        this.loadingTextLabel.text = (loadingText != null) ? loadingText : string.Empty;
		float minLoadingTime = LoadingScreen.defaultMinLoadingTime;


		// Only the game scene gets a panel; any other scene hides the background and keeps the
		// 0.25 s default.
		if (scene == Scenes.gameScene)
		{
			this.background.SetActive(true);
			bool isBlackLoadingTime = false;
			if (isBlackLoadingTime)
			{
				this.background.SetActive(false);
			}
			else if (gameMode == GameSystem.GameMode.Jam
                     && jamEvent != null && jamEvent.exists)
            {
                // Jam mode without an existing event falls through to ShowRandomScreen.
                this.ShowJamEvent(loadingText, jamEvent);
                minLoadingTime = jamEventMinLoadingTime;
            }
            else if (gameMode == GameSystem.GameMode.Challenge)
			{
				// A challenge shows the remove-ads panel only after at least one game has been
				// played, for a player who has bought nothing, on a roll below 0.2. For example, a
				// roll of 0.15 after 3 games gives remove-ads for 1.7 s, while a roll of 0.5 gives
				// the versus panel.
				float randomVersusScreen = UnityEngine.Random.value;
                bool hasBoughtAnything = MonoSingleton<Purchases>.instance.HasBoughtAnything();

                Drasania.Net.Challenge challenge = MonoSingleton<ChallengeController>.instance.currentChallenge;
                if(challenge.totalGamesPlayed > 0 && !hasBoughtAnything && randomVersusScreen < 0.2f)
                {
                    this.screenRemoveAds.SetActive(true);
                    minLoadingTime = removeAdsMinLoadingTime;
                }
                else
                {                    
				    this.screenVersus.Show();
				    minLoadingTime = versusMinLoadingTime;
                }
			}
			else
			{
				minLoadingTime = this.ShowRandomScreen();
			}
		}
		else
		{
			this.background.SetActive(false);
		}
		return minLoadingTime;
	}

	public void FadeIn()
	{
		this.camera.gameObject.SetActive(true);
		this.activeFadeAnimation = ActiveAnimation.Play(this.fadeAnimation, "Loading Fade In", AnimationOrTween.Direction.Forward, AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
		this.loadingTextLabel.MarkAsChanged();
	}

	public void FadeOut()
	{
		this.camera.gameObject.SetActive(true);
		this.activeFadeAnimation = ActiveAnimation.Play(this.fadeAnimation, "Loading Fade Out", AnimationOrTween.Direction.Forward, AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
	}

	private float ShowRandomScreen()
	{
		int nextBikeIndex = this.GetNextBikeIndex();
		float randomScreen = UnityEngine.Random.value;
        bool hasBoughtAnything = MonoSingleton<Purchases>.instance.HasBoughtAnything();

		// The bike panel appears when a locked bike remains and either the roll is below 0.6 or
		// the player has bought something. Buyers therefore see it whenever one remains, and
		// otherwise the default panel. Non-buyers see remove-ads on the other 40% of rolls or when
		// no bike remains.
		if (nextBikeIndex >= 0 && (randomScreen < 0.6f || hasBoughtAnything))
		{
			this.ShowNextBike();
			return LoadingScreen.bikeMinLoadingTime;
		}

        if (!hasBoughtAnything)
        {
            this.screenRemoveAds.SetActive(true);
            return LoadingScreen.removeAdsMinLoadingTime;
        }

		this.screenDefault.SetActive(true);
		return LoadingScreen.defaultMinLoadingTime;
	}

	private void Start()
	{
		string path = Paths.Combine(new string[]
		{
			Paths.AppContentDataPath,
			"Menus",
			"PitsBikePose.data"
		});
		this.bikePose = new BikePose();
		this.bikePose.ReadFromFile(path);
		// The pose is centred at the origin; InitBike then places the bike at a fixed offset
		// inside the bike position.
		this.bikePose.CenterBikeAt(0f, 0f);
	}

	private void SetupBikeText()
	{
		int nextBikeIndex = this.GetNextBikeIndex();
		// The index is recomputed here and in InitBike; -1 hides the requirements panel in both.
		if (nextBikeIndex < 0)
		{
			this.bikeRequirements.gameObject.SetActive(false);
		}
		else
		{
			this.bikeRequirements.bikeNumber = nextBikeIndex;
			this.bikeRequirements.gameObject.SetActive(true);
			this.bikeRequirements.ShowAchievements(MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + nextBikeIndex));
		}
	}

	private void InitBike()
	{
		int nextBikeIndex = this.GetNextBikeIndex();
		if (nextBikeIndex < 0)
		{
			this.bikeRequirements.gameObject.SetActive(false);
		}
		else
		{
			PublicProfile publicProfileMe = PublicProfile.GetMe();
			BikeSkin bikeSkin = publicProfileMe.playerSkin.bikeSkin;
			// Builds a skin for the next bike that takes the player's colours and number plate, so
			// the preview looks like their own bike.
			BikeSkin bikeSkinCopy = new BikeSkin(new int?(nextBikeIndex), null, null, null);
			bikeSkinCopy.CopyColorsFromSkin(bikeSkin);
			bikeSkinCopy.numberPlateText = bikeSkin.numberPlateText;
			MenuBike menuBike = MenuBike.Create(bikeSkinCopy, false, false, 60f);
			menuBike.SetPose(this.bikePose);
			menuBike.transform.localPosition = new Vector3(-64f, 80f, 0f);
            // Moving the whole hierarchy to the requirements panel's layer puts the bike on the
            // same layer as the panel.
            menuBike.gameObject.layer = bikeRequirements.gameObject.layer;
            LoadingScreen.SetLayerInChildren(menuBike.gameObject, bikeRequirements.gameObject.layer);
			this.bikeRequirements.bike = menuBike;
			GameObjectTools.AddChild(this.bikeRequirements.bikePosition.transform, menuBike.transform);
		}
	}

    public static void SetLayerInChildren(GameObject go, int layerNumber)
    {
        // Passing true includes inactive children, and the root's own Transform is in the list
        // too.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layerNumber;
        }
    }

	private int GetNextBikeIndex()
	{
		int bikeClass = PublicProfile.GetMe().bikeClass;
        // Scans bikes 1 to 9 for the first that is still locked and above the player's class. For
        // example, class 3 with bike 4 bought and bike 5 locked returns 5; -1 means none is left.
        for (int bikeNumber = 1; bikeNumber < 10; bikeNumber++)
		{
			if (!this.IsBikeUnlocked(bikeNumber) && bikeNumber > bikeClass)
			{
				return bikeNumber;
			}
		}
		return -1;
	}

	private bool IsBikeUnlocked(int bikeNumber)
	{
		// A bike counts as unlocked if it is bike 0, was purchased, or its "bike" + number
		// achievement is unlocked; a missing achievement counts as locked.
		bool unlocked = bikeNumber == 0;
		unlocked |= MonoSingleton<Purchases>.instance.IsBikePurchased(bikeNumber);
		Achievements.Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + bikeNumber);
		unlocked |= (achievement != null && achievement.unlocked);
		return unlocked;
	}

	public void SetEnableTouches(bool enabled)
	{
		// The flag is inverted: passing true disables this camera component, and passing false
		// enables it.
		this.camera.enabled = !enabled;
	}

	public void ShowNextBike()
	{
		this.screenBike.SetActive(true);
		this.SetupBikeText();
		this.InitBike();
	}

    public void ShowJamEvent(string loadingText, Drasania.Net.JamEvent evnt)
    {
        var jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;

        UIAtlas atlas = jamEventManager.GetAtlas(evnt);

        // Both sprites start hidden and are shown only when the event's atlas has the matching
        // sprite.
        this.screenJamEvent.logo.gameObject.SetActive(false);
        this.screenJamEvent.banner.gameObject.SetActive(false);
        if (atlas != null)
        {
            UISpriteData logoSprite = atlas.GetSprite("jam_loading_logo");
            UISpriteData bannerSprite = atlas.GetSprite("jam_loading_banner");
            if (logoSprite != null)
            {
                this.screenJamEvent.logo.atlas = atlas;
                this.screenJamEvent.logo.spriteName = logoSprite.name;
                this.screenJamEvent.logo.gameObject.SetActive(true);
                ResizeEventSprite(this.screenJamEvent.logo, logoSprite);
            }
            if (bannerSprite != null)
            {
                this.screenJamEvent.banner.atlas = atlas;
                this.screenJamEvent.banner.spriteName = bannerSprite.name;
                this.screenJamEvent.banner.gameObject.SetActive(true);
                ResizeEventSprite(this.screenJamEvent.banner, bannerSprite);
            }
        }

        string text = null;
        if (evnt != null)
        {
            // The text stays null when there is no event or no such key, and null is then assigned
            // to the label.
            evnt.texts.TryGetValue("jam_loading_text", out text);
        }

        this.screenJamEvent.eventText.text = text;
        this.screenJamEvent.gameObject.SetActive(true);
    }

    private void ResizeEventSprite(UISprite sprite, UISpriteData eventSpriteData)
    {
        // Keeps the sprite's height and sets its width from the source aspect; for example, a
        // 512×128 sprite at height 60 gets width 240.
        float aspect = (float)eventSpriteData.width / eventSpriteData.height;
        sprite.keepAspectRatio = UIWidget.AspectRatioSource.Free;
        sprite.width = System.Convert.ToInt32(sprite.height * aspect);
    }

    public void ShowJamEventReturnToMenu(Drasania.Net.JamEvent evnt)
    {
        var jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;

        // Nothing is shown here; the event's atlas is only kept for the next scene.
        jamEventManager.KeepAtlasInNextScene(evnt);
    }

    public void HideAll()
	{
		this.screenDefault.SetActive(false);
		this.screenBike.SetActive(false);
		this.screenJamEvent.gameObject.SetActive(false);
		this.screenVersus.gameObject.SetActive(false);
		this.screenRemoveAds.SetActive(false);
	}

    /// <summary>
    /// Set from code only; while it is true, LateUpdate marks every child label as changed on every
    /// frame.
    /// </summary>
    [System.NonSerialized]
    public bool garbledTextFixEnabled;
	public void LateUpdate()
	{
        if(garbledTextFixEnabled)
        {
		    foreach (UILabel label in base.GetComponentsInChildren<UILabel>())
		    {
			    label.MarkAsChanged();
		    }
        }
	}
}
