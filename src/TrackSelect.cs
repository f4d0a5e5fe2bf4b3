/*
 * Track selection menu for the current division. Awake sizes the per-button arrays and staggers
 * the animation delays of the twelve Item buttons. Start calls CheckDivisionUnlocked, then fills
 * each button from its track descriptor, indexed by track number. SetTrackButton records aced
 * state so that a locked bonus track can show which of the three tracks before it are aced. A
 * click opens the track leaderboard in replay attack, starts the track in career, or shows the
 * locked bonus popup; DoNextMenu picks a track automatically.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackSelect : Menu
{
	private Transform[] trackButtonTransforms;
	private bool[] aced;
	[SerializeField]
	private List<TrackSelectTrackButton> trackButtons;

	public TrackSelect()
	{
	}

	/// <summary>
	/// A locked bonus track reads aced for the three previous indices, so its index must be at
	/// least 3 and those buttons must already be set.
	/// </summary>
	public void SetTrackButton(int index, TrackDescriptor trackDesc)
	{
		Transform target = this.trackButtons[index].transform;
		if (target == null)
		{
			Debug.LogError("Button not found: Item" + index);
			return;
		}
		
		trackButtonTransforms[index] = target;
		
		TrackSelectTrackButton trackButton = this.trackButtons[index];
		
		trackButton.nameLabel.text = Language.GetTranslatedText(trackDesc.name);
		trackButton.nameLabel.enabled = trackDesc.unlocked;

		aced[index] = trackDesc.aced;

		// Regular tracks and unlocked bonus tracks show ace and finished badges, with each
		// disabled sprite shown when its badge is off; a locked bonus track instead shows three
		// markers for the preceding tracks.
		if ((trackDesc.bonusTrack && trackDesc.unlocked) || !trackDesc.bonusTrack)
		{
			trackButton.spriteAce.SetActive(trackDesc.unlocked && trackDesc.aced);
			trackButton.spriteAceDisabled.enabled = !trackButton.spriteAce.activeSelf;
			trackButton.spriteFinished.SetActive(trackDesc.unlocked && trackDesc.completed);
			trackButton.spriteFinishedDisabled.enabled = !trackButton.spriteFinished.activeSelf;
			if (trackDesc.bonusTrack)
				trackButton.bonus.SetActive(false);
		}
		else
		{
			trackButton.spriteAce.SetActive(false);
			trackButton.spriteAceDisabled.enabled = false;
			trackButton.spriteFinished.SetActive(false);
			trackButton.spriteFinishedDisabled.enabled = false;
			trackButton.one.SetActive(aced[index - 3]);
			trackButton.oneDisabled.enabled = !trackButton.one.activeSelf;
			trackButton.two.SetActive(aced[index - 2]);
			trackButton.twoDisabled.enabled = !trackButton.two.activeSelf;
			trackButton.three.SetActive(aced[index - 1]);
			trackButton.threeDisabled.enabled = !trackButton.three.activeSelf;
		}

		if (GameMode.chosenMode == GameSystem.GameMode.ReplayAttack)
		{
			// Hide the "finished" badge when in attack mode
			trackButton.spriteFinished.SetActive(false);
			trackButton.spriteFinishedDisabled.enabled = false;
			// The leaderboard icon appears only for unlocked tracks.
			trackButton.spriteLeaderboard.enabled = trackDesc.unlocked;
		}
		else
		{
			trackButton.spriteLeaderboard.enabled = false;
		}

		trackButton.spriteLock.enabled = !trackDesc.unlocked;
		// Locked bonus tracks stay clickable so ClickTrack can show the locked popup; other locked
		// tracks are disabled.
		trackButton.btnBackground.isEnabled = trackDesc.unlocked || trackDesc.bonusTrack;
		trackButton.boxCollider.enabled = trackDesc.unlocked || trackDesc.bonusTrack;
		trackButton.trackDesc = trackDesc;
	}
	
	private void Awake()
	{
		trackButtonTransforms = new Transform[trackButtons.Count];
		aced = new bool[trackButtons.Count];

		Transform trackButtonsRoot = FindTransform("TrackButtons");

		// 4 columns by 3 rows. Push-in delay grows 0.08s per column and per row; the other delays
		// grow 0.02s per row but shrink toward the last column. For example, i = 5 (column 1, row
		// 1) gives push-in 0.31 and 0.06 for the rest.
		for (int i = 0; i < 4 * 3; i++)
		{
			Transform target = trackButtonsRoot.Find("Item" + i);
			MenuAnimation anim = target.gameObject.GetComponent<MenuAnimation>();
			anim.sameInAndOutDelay = false;
			anim.pushInDelay = 0.15f + 0.08f * (i % 4) + 0.08f * (i / 4);
			anim.popInDelay = anim.popOutDelay = anim.pushOutDelay = 0.0f + 0.02f * (3 - (i % 4)) + 0.02f * (i / 4);
		}
	}

	public override void OnEnter()
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.track_select.enter." + GameAnalytics.GetGameModeName());
	}

	protected override void Start()
	{
		base.Start();
		var divisions = Divisions.instance;
		{
			divisions.CheckDivisionUnlocked(null, false, false, false, false);
			foreach (TrackDescriptor trackDesc in divisions.currentDivision.tracks)
			{
				this.SetTrackButton(trackDesc.trackNumber, trackDesc);
			}
		}
		
		GetComponent<UIPanel>().Refresh();
	}
	
	private void OnClickTrack(MenuButton.ClickEvent e)
	{
		// The button's first argument is its index.
		this.ClickTrack(int.Parse(e.arguments[0]));
	}
	
	private void ClickTrack(int index)
	{
		TrackSelectTrackButton trackButton = this.trackButtons[index];
		TrackDescriptor trackDesc = trackButton.trackDesc;

		if (trackDesc.bonusTrack && !trackDesc.unlocked)
		{
			MonoSingleton<PopupSystem>.instance.Push("BonusTrackLockedPopup");
		}
		else
		{
			// In any other mode, the click does nothing.
			if (GameMode.chosenMode == GameSystem.GameMode.ReplayAttack)
			{
				string trackNumberToDisplay = trackDesc.ToTrackNumberName();
				MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.attack.open_leaderboard." + trackDesc.division.filename + "." + trackNumberToDisplay);
				var trackLeaderboard = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>();
				trackLeaderboard.Init(trackDesc, false, true, null);
				
				MonoSingleton<MenuSystem>.instance.Push(trackLeaderboard);
			}
			else if (GameMode.chosenMode == GameSystem.GameMode.Career)
			{
				GameSystem.StartLevel(GameSystem.GameMode.Career, trackDesc, new GameSystemSettings());
			}
		}
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push("Pits");
	}
	
	private void OnClickBuyRockets()
	{
		PopupSystem popups = MonoSingleton<PopupSystem>.instance;
		var popup = popups.CreatePopup<BuyRocketsPopup>("BuyRockets");
		popup.Init(false, "track_select");
		popups.Push(popup);
	}
	
	protected override void DoContextMenu()
	{
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}
	
	protected override void DoNextMenu()
	{
		// The first unlocked, uncompleted track wins; if there is none, the first completed track
		// that is not aced; if there is none, a random index.
		int lastAced = -1;
		int firstNonFinished = -1;
		List<TrackDescriptor> tracks = Divisions.instance.currentDivision.tracks;
		
		for (int i = 0; i < tracks.Count; ++i)
		{
			TrackDescriptor trackDesc = tracks[i];
			
			if (!trackDesc.completed)
			{	
				
				if (trackDesc.unlocked)
				{
					firstNonFinished = i;
					break;
				}
			}
			else
			{
				if (!trackDesc.aced && lastAced == -1)
				{
					lastAced = i;
				}
			}
			
		}
		
		if (firstNonFinished >= 0)
		{
			ClickTrack(firstNonFinished);
		}
		else if (lastAced >= 0)
		{
			ClickTrack(lastAced);
		}
		else
		{
			ClickTrack(UnityEngine.Random.Range(0, tracks.Count - 1));
		}
	}
}
