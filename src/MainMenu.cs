using Drasania.Net;
using UnityEngine;

/// <summary>
/// The bottom of the menu stack: career (game mode, then division select), jam, challenges, the
/// pits, customizing, the track editor, account and options. Back does nothing here.
/// </summary>
public class MainMenu : Menu
{
	[SerializeField]
	private UILabel versionLabel;
	[SerializeField]
	private UILabel usernameLabel;

	/// <summary>Set while a sign-in asked for by a button is going on.</summary>
	private TurboNetLoginFlow login;
	/// <summary>Set while the jam's current round is fetched before the jam opens.</summary>
	private FileCacheListener jamRoundListener;

	protected override void Start()
	{
		addBackButton = false;
		base.Start();
		versionLabel.text = Game.version;
	}

	public override void OnEnter()
	{
		usernameLabel.text = PublicProfile.GetMe().name ?? string.Empty;
		if (SelectLanguagePopup.shouldAskAboutLanguage)
		{
			SelectLanguagePopup.ShowPopup();
		}
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.main_menu.enter");
		FreeRocketManager.TryGetDailyFreeRocket();
	}

	protected override void Update()
	{
		if (login != null)
		{
			login.Poll();
		}
		if (jamRoundListener != null)
		{
			jamRoundListener.Poll();
		}
		base.Update();
	}

	protected override void DoBack()
	{
	}

	protected override void DoContextMenu()
	{
		OnClickOptions();
	}

	/// <summary>The next action behaves like picking career.</summary>
	protected override void DoNextMenu()
	{
		OnClickCareer();
	}

	private void OnClickCareer()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.Push(menuSystem.CreateMenu<GameMode>());
	}

	/// <summary>
	/// The weekly jam; needs a signed-in player (the sign-in is offered first) and the current round
	/// (fetched first when none is held). The current event's intro comes first while the player
	/// hasn't seen or opted into it.
	/// </summary>
	public void OnClickJam()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		turboNet.EnsureJamManagerExists();
		if (turboNet.jamManager == null)
		{
			login = new TurboNetLoginFlow(gameObject, "main_menu", () => { login = null; OnClickJam(); }, () => login = null, () => login = null);
			login.Start();
			return;
		}
		if (turboNet.jamManager.jamRound == null)
		{
			ActivityPopup.Show(Language.GetTranslatedText("CHALLENGECONTROLLER_LOADING"), popup => jamRoundListener = null);
			jamRoundListener = new FileCacheListener((fileStatus, status, errorMessage) =>
			{
				jamRoundListener = null;
				MonoSingleton<PopupSystem>.instance.Pop();
				if (status == FileCacheStatus.Success)
				{
					OnClickJam();
				}
				else
				{
					Alert.ShowError(Language.GetTranslatedText("MAINMENU_COULDNOTLOADJAM"), errorMessage, Alert.Type.Ok);
				}
			});
			turboNet.jamManager.cachedJamRound.RefreshNow(jamRoundListener);
			return;
		}

		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		JamEventManager jamEventManager = turboNet.jamEventManager;
		JamEvent evnt = jamEventManager.hasCurrentEvent ? jamEventManager.cachedCurrentEvent.Get() : null;
		bool needsEventIntro = evnt != null && evnt.exists && jamEventManager.GetCurrentAtlas() != null
			&& JamEventIntro.IsMenuNeeded(evnt) && PlayerPrefs.GetString("lastSeenJamEventIntro", string.Empty) != evnt.id;
		if (needsEventIntro)
		{
			JamEventIntro intro = menuSystem.CreateMenu<JamEventIntro>();
			intro.onContinue = () => menuSystem.Push(menu => menuSystem.Remove<JamEventIntro>(), CreateJamMain());
			menuSystem.Push(intro);
		}
		else
		{
			menuSystem.Push(CreateJamMain());
		}
	}

	private static JamMain CreateJamMain()
	{
		JamMain jamMain = MonoSingleton<MenuSystem>.instance.CreateMenu<JamMain>();
		if (jamMain != null)
		{
			jamMain.InitWithCurrentRound();
		}
		return jamMain;
	}

	/// <summary>Player versus player challenges.</summary>
	public void OnClickChallenges()
	{
		MonoSingleton<ChallengeController>.instance.OpenChallengeMode();
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push("Pits");
	}

	private void OnClickCustomize()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.Push(menuSystem.CreateMenu<CustomizeCharacter>());
	}

	private void OnClickEditor()
	{
		TrackEditor.EditTrack();
	}

	private void OnClickAccount()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.Push(menuSystem.CreateMenu<AccountSettingsMenu>());
	}

	private void OnClickOptions()
	{
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}
}
