using UnityEngine;

/// <summary>
/// The "Pause" menu of a race: resume, restart, options and leaving to the menus. Back resumes.
/// </summary>
public class PauseMenu : Menu
{
	[SerializeField]
	private UILabel trackLabel;

	protected override void Start()
	{
		addBackButton = false;
		base.Start();
	}

	public override void OnEnter()
	{
		TrackDescriptor track = MonoSingleton<GameSystem>.instance.currentTrackDescriptor;
		trackLabel.text = track != null ? track.name : string.Empty;
	}

	protected override void DoBack()
	{
		OnClickResume();
	}

	/// <summary>The race goes on once the menu is gone.</summary>
	private void OnClickResume()
	{
		MonoSingleton<MenuSystem>.instance.Pop(menu => MonoSingleton<GameSystem>.instance.isPaused = false);
	}

	private void OnClickRestart()
	{
		RaceResults.RestartTrack();
	}

	private void OnClickOptions()
	{
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}

	private void OnClickExit()
	{
		RaceResults.ExitToMenu();
	}
}
