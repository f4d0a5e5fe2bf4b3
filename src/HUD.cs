/*
 * Runs the in-race touch overlay. At Start it picks the diagonal or straight throttle layout and
 * the phone or tablet restart layout, destroys the unused set and nulls its references, so later
 * code tests for null to learn which layout is live. Start then scales colliders and labels to the
 * physical screen height and records the resulting button positions, which InvertControls mirrors
 * from. ProcessTouches compares the current touches with those of its previous call and sends
 * press and release events to HUDButton components, which write into touchController. Update
 * refreshes the crash restart animation, race position, challenge timer and button visibility,
 * while the public race-event methods schedule taunt and lap displays through Invoke.
 */
using System;

using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using static Controls;
using Random = UnityEngine.Random;

public class HUD : MonoBehaviour
{
	/// <summary>
	/// Read in LateUpdate for manualHeight, the UI height that screen pixels are converted into.
	/// </summary>
	private UIRoot uiRoot;
	[SerializeField] private UICamera uiCamera;

	[SerializeField] private Material lineMaterial;

	[SerializeField] private OpponentArrow opponentArrowTemplate;

	[SerializeField] private GameObject accelerateAndBrake;
	[SerializeField] private GameObject accelerate;
	[SerializeField] private GameObject brake;
	[SerializeField] private GameObject idle;

	[SerializeField] private GameObject accelerateAndBrakeDiagonal;
	[SerializeField] private GameObject accelerateDiagonal;
	[SerializeField] private GameObject brakeDiagonal;
	[SerializeField] private GameObject idleDiagonal;

	[SerializeField] private GameObject lean;
	[SerializeField] private GameObject leanLeft;
	[SerializeField] private GameObject leanRight;

	[SerializeField] private GameObject rocket;
	[SerializeField] private UISprite rocketSprite;
	[SerializeField] private UIAnchor rocketAnchor;

	[SerializeField] private GameObject restart;
	[SerializeField] private GameObject restartButton;

	[SerializeField] private GameObject restartTablet;
	[SerializeField] private GameObject restartTabletButton;
	[SerializeField] private GameObject restartTabletTimer;
	[SerializeField] private UIAnchor restartTabletAnchor;

	[SerializeField] private UILabel restartPrice;
	[SerializeField] private UILabel restartTabletPrice;

	[SerializeField] private GameObject positionTabletNode;
	[SerializeField] private UILabel positionTabletCurrent;
	[SerializeField] private UILabel positionTabletMax;

	[SerializeField] private GameObject positionNode;
	[SerializeField] private UILabel positionCurrent;
	[SerializeField] private UILabel positionMax;

	[SerializeField] private GameObject pauseIcon;
	[SerializeField] private GameObject exitIcon;

	[SerializeField] private PVPTimer pvpTimerPhone;
	[SerializeField] private PVPTimer pvpTimerTablet;
	/// <summary>
	/// Set in Start to the phone or tablet timer; Update shows it only in live challenges.
	/// </summary>
	private PVPTimer pvpTimer;

	[SerializeField] private BoxCollider[] bikeControlButtons;
	[SerializeField] private BoxCollider rocketButton;

	[SerializeField] private MultiVsStrip stripMultiVs;
	[SerializeField] private OneVsOneStrip stripOneVsOne;
	[SerializeField] private LapStrip stripLap;

	[SerializeField] private StoppieDisplay stoppieDisplay;

	[SerializeField] private UILabel numberOfRocketsLabel;

	[SerializeField] private GameObject autoThrottleButton;
	[SerializeField] private UIAnchor autoThrottleAnchor;

	[SerializeField] private GameObject tauntNode;
	[SerializeField] private UILabel tauntLabel;
	[SerializeField] private Animation tauntAnimation;

	/// <summary>
	/// Animator on whichever restart button survived Start; its "crashed" bool drives the restart
	/// prompt.
	/// </summary>
	private Animator restartAnimator;
	/// <summary>
	/// raceClock value from the last frame the player was seen crashed; 0 means no crash is
	/// pending.
	/// </summary>
	private float crashTime;

	/// <summary>
	/// Point into whichever throttle layout survived Start, so Update can toggle them under
	/// auto-throttle without checking the layout.
	/// </summary>
	private GameObject brakeButton;
	private GameObject idleButton;

	/// <summary>
	/// Filled by HUDButton.OnButtonPress during ProcessTouches; pause and restart are reset at the
	/// start of every ProcessTouches call.
	/// </summary>
	public Controls.InputController touchController { get; private set; }

	/// <summary>
	/// Objects currently held down, kept across ProcessTouches calls so a held button gets exactly
	/// one press and one release.
	/// </summary>
	private List<GameObject> touchedGameObjects = new List<GameObject>();
	/// <summary>
	/// Scratch lists rebuilt and emptied within each ProcessTouches call.
	/// </summary>
	private List<GameObject> newlyTouchedGameObjects = new List<GameObject>();
	private List<GameObject> newlyReleasedGameObjects = new List<GameObject>();

	private OpponentArrow[] opponentArrows;

	/// <summary>
	/// Un-inverted collider and image x offsets captured by StoreButtonPositions; InvertControls
	/// negates these, never the current values.
	/// </summary>
	private float accelerateColliderX;
	private float brakeColliderX;
	private float accelerateImageX;
	private float brakeImageX;

	private Vector3 accelerateDiagonalPos;
	private Vector3 brakeDiagonalPos;
	private float accelerateDiagonalRotation;
	private float brakeDiagonalRotation;

	private Vector3 leanLeftPos;
	private Vector3 leanRightPos;
	private float leanLeftRotation;
	private float leanRightRotation;

	/// <summary>
	/// Un-inverted x positions captured by StoreButtonPositions; stay 0 when the tablet restart
	/// layout was destroyed.
	/// </summary>
	private float rocketX;

	private float restartTabletButtonX;
	private float restartTabletTimerXRight;
	private float restartTabletTimerXLeft;

	private float restartTabletPriceXRight;
	private float restartTabletPriceXLeft;

	/// <summary>
	/// Gates the crash restart logic in Update so the prompt is not animated while the HUD is
	/// hidden.
	/// </summary>
	private bool isShowingHUD = true;

	/// <summary>
	/// Indexed by race position, with index 0 as the "-" fallback; Start replaces it when more than
	/// two bikes race, e.g. four bikes give "-", "1", "2", "3", "4".
	/// </summary>
	private string[] positionStrings = { "-" };

	public bool isShowingRaceButtons { get; private set; }

	void Awake()
	{
		uiRoot = GetComponent<UIRoot>();
		touchController = new InputController();

		stripOneVsOne.gameObject.SetActive(false);
	}

	/// <summary>
	/// Because touchedGameObjects is emptied, buttons held at this point get no release call;
	/// clearing touchController resets their state instead.
	/// </summary>
	public void Reset()
	{
		touchController.Clear();
		touchedGameObjects.Clear();
		newlyTouchedGameObjects.Clear();
		newlyReleasedGameObjects.Clear();
	}

	void UpdatePauseButton()
	{
		GameSystem gameSystem = GameSystem.instance;
		// Replays, both Gumbler modes and the Editor show the exit icon in place of pause.
		bool gumbler = gameSystem.gameMode == GameSystem.GameMode.Gumbler || gameSystem.gameMode == GameSystem.GameMode.GumblerJam;
		bool exitMode = gameSystem.isWatchingReplay || gumbler || gameSystem.gameMode == GameSystem.GameMode.Editor;
		pauseIcon.SetActive(!exitMode);
		exitIcon.SetActive(exitMode);
	}

	/// <summary>
	/// Restart buttons follow show directly, but race buttons and opponent arrows also stay hidden
	/// while a replay is watched.
	/// </summary>
	void ShowButtons(bool show)
	{
		if (restartTablet != null)
		{
			restartTablet.SetActive(show);
		}

		if (restart != null)
		{
			restart.SetActive(show);
		}

		bool watchingReplay = GameSystem.instance.isWatchingReplay;

		ShowRaceButtons(show && !watchingReplay);

		if (opponentArrows != null)
		{
			for (int i = 0; i < opponentArrows.Length; ++i)
			{
				opponentArrows[i].gameObject.SetActive(show && !watchingReplay);
			}
		}
	}

	/// <summary>
	/// Disabling uiCamera stops UI rendering; the one-vs-one strip is paused for as long as the HUD
	/// is hidden.
	/// </summary>
	public void ShowHUD(bool show)
	{		
		isShowingHUD = show;
		uiCamera.enabled = show;
		ShowButtons(show);

		UpdateRocketCount();

		stripOneVsOne.isPaused = !show;
	}

	/// <summary>
	/// Acts only in a live Challenge with a non-empty opponent taunt; cancelling all three taunt
	/// invokes first keeps at most one taunt step pending, so a restart during a hide cannot leave
	/// a stale HideTaunt running.
	/// </summary>
	void InvokeTauntAnimation(string methodName, float time)
	{
		GameSystem gameSystem = GameSystem.instance;

		if (gameSystem.gameMode == GameSystem.GameMode.Challenge && !gameSystem.isWatchingReplay)
		{
			string currentChallengeTaunt = ChallengeController.instance.currentChallenge.opponentTaunt;
			if (!string.IsNullOrEmpty(currentChallengeTaunt))
			{
				CancelInvoke("ShowTauntAnimated");
				CancelInvoke("HideTauntAnimated");
				CancelInvoke("HideTaunt");
				Invoke(methodName, time);
			}
		}
	}

	void ShowTauntAnimated()
	{
		string challengeTaunt = ChallengeController.instance.currentChallenge.opponentTaunt;
		tauntNode.SetActive(true);
		tauntAnimation.Stop();
		tauntAnimation.Play("Ingame Taunt In");
		tauntLabel.text = challengeTaunt;
	}

	void HideTauntAnimated()
	{
		tauntAnimation.Stop();
		tauntAnimation.Play("Ingame Taunt Out");
		AnimationState animationState = tauntAnimation["Ingame Taunt Out"];
		// Deactivates the node only once the out animation has played its full length.
		Invoke("HideTaunt", animationState.length);
	}

	void HideTaunt()
	{
		tauntNode.SetActive(false);
	}

	void Start()
	{
		GameSystem gameSystem = GameSystem.instance;

		// The uiCamera's own mouse and touch handling is switched off; ProcessTouches raycasts and
		// dispatches touches itself.
		uiCamera.useMouse = false;
		uiCamera.useTouch = false;

		// Only one throttle layout survives; StoreButtonPositions and InvertControls check the
		// container fields for null to tell which.
		if (Platform.hasDiagonalControls)
		{			
			accelerateAndBrakeDiagonal.SetActive(true);
			brakeButton = brakeDiagonal;
			idleButton = idleDiagonal;

			Destroy(accelerateAndBrake);
			accelerateAndBrake = null;
			accelerate = null;
			brake = null;
		}
		else
		{
			accelerateAndBrake.SetActive(true);
			brakeButton = brake;
			idleButton = idle;

			Destroy(accelerateAndBrakeDiagonal);
			accelerateAndBrakeDiagonal = null;
			accelerateDiagonal = null;
			brakeDiagonal = null;
		}

		// The tablet layout uses the tablet restart button's animator and timer; the phone layout
		// uses the phone ones.
		if (Platform.isTablet)
		{
			restartTablet.SetActive(true);
			restart.SetActive(false);

			Destroy(restart);
			restart = null;
			restartButton = null;

			restartAnimator = restartTabletButton.GetComponent<Animator>();

			pvpTimer = pvpTimerTablet;
		}
		else
		{
			restartTablet.SetActive(false);
			restart.SetActive(true);

			Destroy(restartTablet);
			restartTablet = null;
			restartTabletButton = null;
			restartTabletTimer = null;
			restartTabletAnchor = null;

			restartAnimator = restartButton.GetComponent<Animator>();

			bikeControlButtons = bikeControlButtons.Where(button => button.gameObject != restartTablet).ToArray();

			pvpTimer = pvpTimerPhone;
		}

		// Both timers start hidden, and Update later activates only the one chosen here.
		pvpTimerTablet.gameObject.SetActive(false);
		pvpTimerPhone.gameObject.SetActive(false);

		// the number of positions to show
		if (gameSystem.allBikes.Count > 2)
		{
			// With two or fewer bikes positionStrings stays { "-" } and the position nodes are
			// never shown by ShowRaceButtons.
			positionMax.text = positionTabletMax.text = gameSystem.allBikes.Count.ToString();
			positionStrings = new string[gameSystem.allBikes.Count + 1];
			for (int i = 0; i < positionStrings.Length; ++i)
			{
				if (i == 0)
				{
					positionStrings[i] = "-";
				}
				else
				{
					positionStrings[i] = i.ToString();
				}
			}
		}

		// to avoid refering to the wrong one we null these as we are finished with the internals
		pvpTimerPhone = null;
		pvpTimerTablet = null;
		
		HideTaunt();

		// Shrinks the HUD on tall physical screens; e.g. height 1536 px at 264 dpi is about 5.82
		// in, moveForDevice about 2.91, maxScale = 2.1 / 2.91 ≈ 0.72. When dpi is not positive, no
		// scaling happens and maxScale stays 1.
		float maxScale = 1;
		float maximumMovePos = 2.1f;
		if (Platform.dpi > 0)
		{
			float pos = 0;
			float deviceHeight = 2f;
			// realHeight is the physical height of the screen, in inches.
			float realHeight = Screen.height / Platform.dpi;
			float moveForDevice = realHeight / deviceHeight;
			if (moveForDevice > maximumMovePos)
			{
				maxScale = maximumMovePos / moveForDevice;
			}
			
			// Ramps from 0 to 1 as moveForDevice goes from 1 to 2.1; e.g. 1.55 gives 0.5, which
			// scales the pos and rocketButtonPos offsets.
			float lerpedAmount = Mathf.Clamp01((moveForDevice - 1) / (maximumMovePos - 1));
			float moveBy = pos * lerpedAmount;

			for (int i = 0; i < bikeControlButtons.Length; ++i)
			{
				Vector3 pos2 = bikeControlButtons[i].transform.localPosition;
				pos2.y += moveBy;
				bikeControlButtons[i].transform.localPosition = pos2;
			}

			float rocketButtonPos = 0;
			float moveRocketButtonBy = rocketButtonPos * lerpedAmount;

			{
				Vector3 pos2 = rocketButton.transform.localPosition;
				pos2.y += moveRocketButtonBy;
				rocketButton.transform.localPosition = pos2;

				if (restartTablet != null)
				{
					Vector3 pos3 = restartTablet.transform.localPosition;
					pos3.y += moveRocketButtonBy;
					restartTablet.transform.localPosition = pos3;
				}
			}

			// We are using the same settings for both tablet and phone which causes issues for the restart text, price for
			// the phone and pvp timers. Fix it by grabbing the original button pos.
			BoxCollider[] bcs = GetComponentsInChildren<BoxCollider>(true);
			List<Component> scaleStuff = new List<Component>();
			foreach (var boxCollider in bcs)
			{
				scaleStuff.Add(boxCollider);
			}

			if (pvpTimer != null)
			{
				scaleStuff.Add(pvpTimer);
			}

			scaleStuff.Add(restartPrice);
			scaleStuff.Add(restartTabletPrice);

			for (int i = 0; i < scaleStuff.Count; ++i)
			{
				Vector3 pos3 = scaleStuff[i].transform.localPosition;
				pos3.x *= maxScale;
				pos3.y *= maxScale;
				scaleStuff[i].transform.localPosition = pos3;
				scaleStuff[i].transform.localScale = new Vector3(maxScale, maxScale, maxScale);
			}
		}


		// Must follow the scaling so the stored positions are the scaled ones, and must precede
		// InvertControls, which mirrors from them.
		StoreButtonPositions(maxScale);
		InvertControls(Config.instance.invertControls);
		UpdateRocketCount();
	}

	public void RestartLevel()
	{
		ShowVersus();

		stoppieDisplay.Hide();

		HideTaunt();
		InvokeTauntAnimation("ShowTauntAnimated", 1f);

		// Clears the crash prompt on restart; Update sets it again if the bike is still crashed.
		if (restartAnimator && restartAnimator.gameObject.activeInHierarchy)
		{
			restartAnimator.SetBool("crashed", false);
		}
	}

	public void RaceStarted()
	{
		stripMultiVs.RaceStarted();
		stripOneVsOne.RaceStarted();

		// The taunt shown at level load is hidden three seconds after the start.
		InvokeTauntAnimation("HideTauntAnimated", 3f);
	}

	public void ShowLap(int lap, int maxLaps)
	{
		stripLap.gameObject.SetActive(true);
		stripLap.ShowLap(lap, maxLaps);
	}

	public void LevelLoaded()
	{
		var showVersus = ShowVersus();

		GameSystem gameSystem = GameSystem.instance;
		ShowRaceButtons(gameSystem.playerBike != null);
		UpdatePauseButton();

		// When a versus strip is shown, the first lap banner waits three seconds.
		Invoke("ShowFirstLap", showVersus ? 3 : 0);

		if (gameSystem.playerBike != null)
		{
			stoppieDisplay.Init(gameSystem.playerBike);
		}

		InvokeTauntAnimation("ShowTauntAnimated", 1f);
	}

	public void ShowStoppie(float stoppie)
	{
	}

	/// <summary>
	/// Lap banners appear only in races with opponents.
	/// </summary>
	void ShowFirstLap()
	{
		GameSystem gameSystem = GameSystem.instance;

		if (gameSystem.opponents.Any())
		{
			ShowLap(1, gameSystem.currentTrackDescriptor.laps);
		}
	}

	/// <summary>
	/// Auto-throttle off shows accelerate and brake; on and activated shows idle and brake; on but
	/// not yet activated shows only the auto-throttle button. Lean buttons hide when the
	/// accelerometer is used, and the position display needs more than two bikes.
	/// </summary>
	public void ShowRaceButtons(bool show)
	{
		isShowingRaceButtons = show;

		Config config = Config.instance;
		GameSystem gameSystem = GameSystem.instance;
		
		bool autoThrottleEnabled = config.useAutoThrottle;
		bool autoThrottleActivated = gameSystem.isAutoThrottleEnabled;

		bool showAccelerateAndBrake = show && (!autoThrottleEnabled || (autoThrottleEnabled && autoThrottleActivated));
		bool showIdleAndBrake = show && (autoThrottleEnabled && autoThrottleActivated);

		bool showPosition = show && gameSystem.allBikes.Count > 2;

		SetActiveIfNotNull(accelerateAndBrake, show);
		SetActiveIfNotNull(accelerateAndBrakeDiagonal, show);

		SetActiveIfNotNull(accelerate, show && !autoThrottleEnabled);
		SetActiveIfNotNull(accelerateDiagonal, show && !autoThrottleEnabled);

		SetActiveIfNotNull(brake, showAccelerateAndBrake);
		SetActiveIfNotNull(brakeDiagonal, showAccelerateAndBrake);

		SetActiveIfNotNull(lean, show);
		SetActiveIfNotNull(leanLeft, show && !config.useAccelerometer);
		SetActiveIfNotNull(leanRight, show && !config.useAccelerometer);

		SetActiveIfNotNull(idle, showIdleAndBrake);
		SetActiveIfNotNull(idleDiagonal, showIdleAndBrake);

		SetActiveIfNotNull(rocket, show && LogicSystem.instance.canUseRocket && config.enableRockets);

		SetActiveIfNotNull(autoThrottleButton, isShowingRaceButtons && autoThrottleEnabled && !autoThrottleActivated);

		SetActiveIfNotNull(positionNode, showPosition && !Platform.isTablet);
		SetActiveIfNotNull(positionTabletNode, showPosition && Platform.isTablet);

		// During a replay the pause or exit icon stays available even though race buttons are
		// hidden.
		if (show || gameSystem.isWatchingReplay)
		{
			UpdatePauseButton();
		}
		else
		{
			SetActiveIfNotNull(pauseIcon, false);
			SetActiveIfNotNull(exitIcon, false);
		}
	}

	private void SetActiveIfNotNull(GameObject gameObject, bool setActive)
	{
		if (gameObject != null)
		{
			gameObject.SetActive(setActive);
		}
	}

	/// <summary>
	/// Replays show no strip. Career shows the one-vs-one strip only when the opponent profile has
	/// a userId; other modes show the multi strip for two or more opponents and the one-vs-one
	/// strip for exactly one. Returns whether either strip is shown.
	/// </summary>
	bool ShowVersus()
	{
		bool showMultiVs = false;
		bool showOneVsOne = false;

		GameSystem gameSystem = GameSystem.instance;
		if (!gameSystem.settings.isWatchingReplay)
		{
			if (gameSystem.gameMode == GameSystem.GameMode.Career)
			{
				if (gameSystem.opponents.Length > 0)
				{
					showOneVsOne = gameSystem.opponent.profile.userId != null; // show the race vs strip if the community user
				}
			}
			else
			{
				showMultiVs = gameSystem.opponents.Length > 1;
				showOneVsOne = gameSystem.opponents.Length == 1;
			}

			
		}
		
		if (showMultiVs)
		{
			stripMultiVs.gameObject.SetActive(true);

			stripMultiVs.Init(PublicProfile.GetMe(), gameSystem.opponents);
		}
		else
		{
			stripMultiVs.gameObject.SetActive(false);
		}
		
		if (showOneVsOne)
		{
			stripOneVsOne.gameObject.SetActive(true);
			Profile profile = PublicProfile.GetMe();
			stripOneVsOne.Init(profile, gameSystem.opponent);
		}
		else
		{
			stripOneVsOne.gameObject.SetActive(false);
		}

		return showMultiVs || showOneVsOne;
	}

	/// <summary>
	/// Records positions before any inversion so InvertControls always mirrors from the same
	/// source; layout-specific values are read only when their container survived Start.
	/// </summary>
	private void StoreButtonPositions(float scale)
	{
		if (accelerateAndBrake != null)
		{
			accelerateColliderX = accelerate.GetComponent<BoxCollider>().center.x;
			accelerateImageX = accelerate.transform.GetChild(0).localPosition.x;
			brakeColliderX = brake.GetComponent<BoxCollider>().center.x;
			brakeImageX = brake.transform.GetChild(0).localPosition.x;
		}

		if (accelerateAndBrakeDiagonal != null)
		{
			accelerateDiagonalPos = accelerateDiagonal.transform.localPosition;
			brakeDiagonalPos = brakeDiagonal.transform.localPosition;
			accelerateDiagonalRotation = accelerateDiagonal.transform.localRotation.eulerAngles.z;
			brakeDiagonalRotation = brakeDiagonal.transform.localRotation.eulerAngles.z;
		}

		leanLeftPos = leanLeft.transform.localPosition;
		leanRightPos = leanRight.transform.localPosition;
		leanLeftRotation = leanLeft.transform.localRotation.eulerAngles.z;
		leanRightRotation = leanRight.transform.localRotation.eulerAngles.z;

		rocketX = rocket.transform.localPosition.x;

		restartTabletButtonX = restartTablet == null ? 0 : restartTabletButton.transform.localPosition.x;
		restartTabletTimerXRight = restartTablet == null ? 0 :  restartTabletTimer.transform.localPosition.x;
		// The left-side timer position sits 60 scaled units further right; with maxScale 0.72 that
		// is about 43 units.
		restartTabletTimerXLeft = restartTablet == null ? 0 : restartTabletTimer.transform.localPosition.x + (60 * scale);

		restartTabletPriceXRight = restartTablet == null ? 0 :  restartTabletPrice.transform.localPosition.x;
		restartTabletPriceXLeft = restartTablet == null ? 0 : restartTabletPrice.transform.localPosition.x;
	}

	public void SetRestartPrice(string price)
	{
		if (restartPrice != null)
		{
			// A null price shows as an empty label.
			restartPrice.text = price ?? string.Empty;
		}

		if (restartTabletPrice != null)
		{
			restartTabletPrice.text = price ?? string.Empty;
		}
	}

	/// <summary>
	/// Gathers every object under a touch that is down this call, deduplicated; objects not yet
	/// held get a press, and held objects missing from this call get a release. A finger sliding
	/// from brake to accelerate thus releases brake and presses accelerate, and two fingers on one
	/// button give a single press.
	/// </summary>
	public void ProcessTouches()
	{
		// Pause and restart are one-shot requests, cleared here so a button sets them only for the
		// call in which it is pressed.
		touchController.pause = false;
		touchController.restart = false;

		RaycastHit hit = new RaycastHit();

		int count = Input.touchCount;

		for (int i = 0; i < count; i++)
		{
			Touch touch = Input.GetTouch(i);

			Vector2 pos = touch.position;
			bool pressed = false;

			// Ended and Canceled touches are not pressed, so their objects drop out of this call's
			// set and get released below.
			if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)
			{
				pressed = true;
			}	
			
			GameObject newGameObject = UICamera.Raycast(pos, out hit) ? hit.collider.gameObject : null;

			if (pressed && newGameObject && !newlyTouchedGameObjects.Contains(newGameObject))
			{
				newlyTouchedGameObjects.Add(newGameObject);
			}
		}
		for (int i = 0; i < newlyTouchedGameObjects.Count; i++)
		{
			GameObject newlyTouchedGameObject = newlyTouchedGameObjects[i];
			if (newlyTouchedGameObject && !touchedGameObjects.Contains(newlyTouchedGameObject))
			{
				touchedGameObjects.Add(newlyTouchedGameObject);
				HandleButton(newlyTouchedGameObject, true);
			}
		}
		newlyReleasedGameObjects.Clear();
		for (int i = 0; i < touchedGameObjects.Count; i++)
		{
			GameObject touchedGameObject = touchedGameObjects[i];
			if (!newlyTouchedGameObjects.Contains(touchedGameObject))
			{
				newlyReleasedGameObjects.Add(touchedGameObject);
			}
		}
		newlyTouchedGameObjects.Clear();
		for (int i = 0; i < newlyReleasedGameObjects.Count; i++)
		{
			GameObject newlyReleasedGameObject = newlyReleasedGameObjects[i];
			if (touchedGameObjects.Contains(newlyReleasedGameObject))
			{
				touchedGameObjects.Remove(newlyReleasedGameObject);
				HandleButton(newlyReleasedGameObject, false);
			}
		}
		newlyReleasedGameObjects.Clear();

		// While a powerup is active, brake is forced off whatever the buttons set.
		if (touchController.powerup)
		{
			touchController.brake = false;
		}
	}

	/// <summary>
	/// Touched objects without a HUDButton component are ignored.
	/// </summary>
	void HandleButton(GameObject gameObject, bool pressed)
	{
		if (gameObject)
		{
			HUDButton button = gameObject.GetComponent<HUDButton>();
			if (button)
			{
				button.OnButtonPress(pressed, touchController);
			}
		}
	}

	/// <summary>
	/// Creates a single arrow as a clone of the template under the same parent; the template itself
	/// is always hidden. Without replay bikes or a player bike no arrow is created.
	/// </summary>
	public void CreateOpponentArrow(PlayerBike playerBike, int replayBikeCount)
	{
		if (replayBikeCount > 0 && playerBike != null)
		{
			opponentArrows = new OpponentArrow[1];

			opponentArrows[0] = Instantiate(opponentArrowTemplate);
			opponentArrows[0].transform.parent = opponentArrowTemplate.transform.parent;
			opponentArrows[0].transform.localScale = Vector3.one;

			opponentArrows[0].gameObject.SetActive(true);
		}
		opponentArrowTemplate.gameObject.SetActive(false);

	}
	public void UpdateRocketCount()
	{
		// Counts above 999 show as "999+" to keep the label short.
		long availableRockets = LogicSystem.instance.availableRockets;
		if (availableRockets > 999)
		{
			numberOfRocketsLabel.text = "999+";
		}
		else
		{
			numberOfRocketsLabel.text = availableRockets.ToString();
		}
	}

	/// <summary>
	/// Keeps the taunt bubble 0.7 world units above the head of replay bike 0. Screen pixels are
	/// converted to UI units by dividing by Screen.height and multiplying by manualHeight, then
	/// shifted so the screen centre is the origin; e.g. 1920x1080 with manualHeight 720 maps the
	/// centre pixel (960,540) to (640,360), minus half of (1280,720), giving (0,0).
	/// </summary>
	void LateUpdate()
	{
		GameSystem gameSystem = GameSystem.instance;

		if (tauntNode.activeSelf && gameSystem.opponent != null)
		{
			float windowAspect = (float)Screen.width / (float)Screen.height;
			float orthographicSize = uiRoot.manualHeight;

			Vector3 worldPos = gameSystem.replayBikes[0][BikePart.Head].spriteTransform.position + new Vector3(0, 0.7f);

			Vector3 screenPos = Camera.main.WorldToScreenPoint(worldPos);

			Vector2 barPos = (Vector2)screenPos / Screen.height * orthographicSize;

			Vector2 resolution = new Vector2(windowAspect * orthographicSize, orthographicSize);

			Vector2 resolutionOffset = resolution / 2;

			Vector2 offsetPos = barPos - resolutionOffset;
			
			tauntNode.transform.localPosition = offsetPos;
		}
	}

	/// <summary>
	/// Out-of-range positions fall back to index 0, the "-" entry.
	/// </summary>
	private string GetPositionString(int i)
	{
		if (i < 0 || i >= positionStrings.Length)
		{
			i = 0;
		}
		return positionStrings[i];
	}

	void Update()
	{
		GameSystem gameSystem = GameSystem.instance;
		LogicSystem logicSystem = LogicSystem.instance;
		Config config = Config.instance;

		bool showRestartButton = true;

		// In challenges the restart button disappears once the finish line is crossed.
		if (gameSystem.gameMode == GameSystem.GameMode.Challenge)
		{
			showRestartButton = !logicSystem.hasCrossedFinishLine;
		}

		// crashed logic
		if (gameSystem.playerBike != null && restartAnimator && showRestartButton && isShowingHUD)
		{
			// crashTime is refreshed every frame the bike is crashed, so the four-second wait
			// below counts from the last crashed frame.
			if (gameSystem.playerBike.hasCrashed)
			{
				restartAnimator.SetBool("crashed", true);
				crashTime = logicSystem.raceClock;
			}

			// After four seconds the prompt is cleared only once the player is ahead of at least
			// one replay bike.
			if (crashTime > 0 && logicSystem.raceClock - crashTime > 4)
			{
				for (int i = 0; i < gameSystem.replayBikeCount; ++i)
				{
					if (gameSystem.playerBike.bikePos.x > gameSystem.replayBikes[i].bikePos.x)
					{
						restartAnimator.SetBool("crashed", false);
						crashTime = 0;
						break;
					}
				}
			}
		}

		if (positionNode.activeSelf || positionTabletNode.activeSelf)
		{
			// did the player cross the line
			if (!logicSystem.hasCrossedFinishLine)
			{
				// Starts at last place and moves up one for each bike behind the player; e.g. four
				// bikes with the player ahead of two gives position 2. The value stops updating
				// after the finish line.
				int number = gameSystem.allBikes.Count;
				for (int i = 0; i < gameSystem.allBikes.Count; ++i)
				{
					Bike bike = gameSystem.allBikes[i];

					if (gameSystem.playerBike != bike)
					{
						// if we've passed this bike then the number goes down
						if (gameSystem.playerBike.bikePos.x > bike.bikePos.x)
						{
							number--;
						}
					}
				}

				positionTabletCurrent.text = positionCurrent.text = GetPositionString(number);
			}
		}

		if (pvpTimer != null)
		{
			if (gameSystem.gameMode == GameSystem.GameMode.Challenge && !gameSystem.settings.isWatchingReplay)
			{
				pvpTimer.gameObject.SetActive(true);
				pvpTimer.SetTime(ChallengeController.instance.currentChallenge.timeLeft);
			}
			else
			{
				pvpTimer.gameObject.SetActive(false);
			}
		}

		if (restartButton != null)
		{
			restartButton.SetActive(showRestartButton);
			restartPrice.enabled = showRestartButton;
		}

		if (restartTabletButton != null)
		{
			restartTabletButton.SetActive(showRestartButton);
			restartTabletPrice.enabled = showRestartButton;
		}

		rocket.SetActive(isShowingRaceButtons && LogicSystem.instance.canUseRocket && config.enableRockets);
		numberOfRocketsLabel.gameObject.SetActive(rocket.activeSelf);

		// Under auto-throttle, idle and brake appear only once it is activated, and the activation
		// button only before.
		if (config.useAutoThrottle)
		{
			bool autoThrottleActivated = gameSystem.isAutoThrottleEnabled;

			autoThrottleButton.SetActive(isShowingRaceButtons && !autoThrottleActivated);
			idleButton.SetActive(isShowingRaceButtons && autoThrottleActivated);
			brakeButton.SetActive(isShowingRaceButtons && autoThrottleActivated);
		}

		PlayerBike playerBike = gameSystem.playerBike;

		if (opponentArrows != null)
		{
			// The arrow tracks the replay bike whose rider is furthest along x, starting from
			// replay 0.
			ReplayBike bestReplay = gameSystem.GetReplayBike(0);
			for (int i = 1; i < gameSystem.replayBikeCount; i++)
			{
				ReplayBike replay = gameSystem.GetReplayBike(i);
				if (replay.riderPos.x > bestReplay.riderPos.x)
				{
					bestReplay = replay;
				}
			}
			opponentArrows[0].Set(bestReplay, playerBike);
		}
	}

	/// <summary>
	/// Every position comes from the values stored by StoreButtonPositions, so repeated calls with
	/// the same flag give the same layout rather than flipping back and forth.
	/// </summary>
	public void InvertControls(bool invert)
	{
		if (accelerateAndBrake != null)
		{
			AnchorLeft(accelerateAndBrake.GetComponent<UIAnchor>(), invert);

			InvertBoxColliderX(accelerate, invert, accelerateColliderX);
			InvertPositionX(accelerate.transform.GetChild(0), invert, accelerateImageX);

			// Idle sits in accelerate's slot, so it reuses accelerate's stored offsets.
			InvertBoxColliderX(idle, invert, accelerateColliderX);
			InvertPositionX(idle.transform.GetChild(0), invert, accelerateImageX);

			InvertBoxColliderX(brake, invert, brakeColliderX);
			InvertPositionX(brake.transform.GetChild(0), invert, brakeImageX);
		}

		if (accelerateAndBrakeDiagonal != null)
		{
			AnchorLeft(accelerateAndBrakeDiagonal.GetComponent<UIAnchor>(), invert);

			if (invert)
			{
				// Mirroring negates x and turns the button by -90 degrees around z.
				Vector3 mirroredAccelerateDiagonalPos = new Vector3(-accelerateDiagonalPos.x, accelerateDiagonalPos.y, accelerateDiagonalPos.z);
				Vector3 mirroredBrakeDiagonalPos = new Vector3(-brakeDiagonalPos.x, brakeDiagonalPos.y, brakeDiagonalPos.z);

				SetPositionAndRotation(accelerateDiagonal, mirroredAccelerateDiagonalPos, accelerateDiagonalRotation - 90);
				SetPositionAndRotation(idleDiagonal, mirroredAccelerateDiagonalPos, accelerateDiagonalRotation - 90);
				SetPositionAndRotation(brakeDiagonal, mirroredBrakeDiagonalPos, brakeDiagonalRotation - 90);
			}
			else
			{
				SetPositionAndRotation(accelerateDiagonal, accelerateDiagonalPos, accelerateDiagonalRotation);
				SetPositionAndRotation(idleDiagonal, accelerateDiagonalPos, accelerateDiagonalRotation);
				SetPositionAndRotation(brakeDiagonal, brakeDiagonalPos, brakeDiagonalRotation);
			}
		}

		AnchorLeft(autoThrottleAnchor, invert);
		Vector3 pos = autoThrottleButton.transform.localPosition;
		// Using the absolute x puts the button on the correct side whatever its current sign, with
		// no stored position needed.
		pos.x = Mathf.Abs(pos.x) * (invert ? -1 : 1);
		autoThrottleButton.transform.localPosition = pos;


		// Lean controls, and the tablet restart group below, anchor to the side opposite the
		// throttle.
		AnchorLeft(lean.GetComponent<UIAnchor>(), !invert);
		AnchorLeft(rocketAnchor, invert);
		InvertPositionX(rocket.transform, invert, rocketX);

		if (restartTablet != null)
		{
			AnchorLeft(restartTabletAnchor, !invert);
			InvertPositionX(restartTabletButton.transform, invert, restartTabletButtonX);
			InvertPositionX(restartTabletTimer.transform, invert, invert ? restartTabletTimerXLeft : restartTabletTimerXRight);
			InvertPositionX(restartTabletPrice.transform, invert, invert ? restartTabletPriceXLeft : restartTabletPriceXRight);
		}

		if (invert)
		{
			// Left and right swap sides: the mirrored left button takes the right button's x, and
			// the mirrored right button takes the left's.
			Vector3 mirroredLeftPos = new Vector3(-leanRightPos.x, leanRightPos.y, leanRightPos.z);
			Vector3 mirroredRightPos = new Vector3(-leanLeftPos.x, leanLeftPos.y, leanLeftPos.z);

			SetPositionAndRotation(leanLeft, mirroredLeftPos, leanLeftRotation - 90);
			SetPositionAndRotation(leanRight, mirroredRightPos, leanLeftRotation - 90);
		}
		else
		{
			SetPositionAndRotation(leanLeft, leanLeftPos, leanLeftRotation);
			SetPositionAndRotation(leanRight, leanRightPos, leanRightRotation);
		}
	}

	/// <summary>
	/// Inverted controls anchor bottom-right, otherwise bottom-left; the anchor is enabled on every
	/// call so it is active for the new side.
	/// </summary>
	private void AnchorLeft(UIAnchor anchor, bool invert)
	{
		anchor.side = invert ? UIAnchor.Side.BottomRight : UIAnchor.Side.BottomLeft;
		anchor.enabled = true;
	}

	/// <summary>
	/// Sets the collider centre x from the stored value x, negated when inverted, leaving y and z
	/// unchanged.
	/// </summary>
	private void InvertBoxColliderX(GameObject gameObject, bool invert, float x)
	{
		BoxCollider boxCollider = gameObject.GetComponent<BoxCollider>();
		Vector3 pos = boxCollider.center;
		pos.x = invert ? -x : x;
		boxCollider.center = pos;
	}

	private void InvertPositionX(Transform transform, bool invert, float x)
	{
		Vector3 pos = transform.localPosition;
		pos.x = invert ? -x : x;
		transform.localPosition = pos;
	}

	/// <summary>
	/// Only a z rotation is applied; any x or y rotation on the transform is replaced by zero.
	/// </summary>
	private void SetPositionAndRotation(GameObject gameObject, Vector3 pos, float rotation)
	{
		Transform transform = gameObject.transform;
		transform.localPosition = pos;
		transform.localRotation = Quaternion.Euler(0, 0, rotation);
	}
}
