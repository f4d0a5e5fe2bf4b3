/*
 * A menu screen that shows a translated track name and goes back when the Accelerate button is
 * released. It sends an analytics event on exit.
 */
using UnityEngine;

/// <summary>
/// Screen shown when a user aces a race.
/// </summary>
public class AcedCongrats : Menu
{
	#region Unity Inspector variables

	[SerializeField]
	private UILabel trackNameLabel;

	#endregion

	#region Public Properties

	public string trackName
	{
		private get { return trackNameLabel.text; }
		set { trackNameLabel.text = Language.GetTranslatedText(value); trackNameLabel.MarkAsChanged(); }
	}

	#endregion

	#region Monobehaviour functions

	protected override void Start()
	{
		base.Start();
	}

	public override void OnExit()
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.race.aced_congrats.exit", null);
	}
	protected override void Update()
	{
		// Input is read only while no scene load or menu transition is running, so a release
		// during either does not call DoBack.
		if(!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			var accelerate_pressed = Drasania.Input.GetButtonUp("Accelerate");
			if(accelerate_pressed)
			{
				DoBack();
			}
		}

		// Run base class update
		base.Update();
	}

	#endregion
}
