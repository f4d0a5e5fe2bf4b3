/*
 * Menu presenting a newly unlocked bike. Awake loads a fixed pose; Initialize builds a preview of
 * that bike under the panel with the player's colours and plate text; equipping sets the player's
 * bike to that number, saves the profile and leaves the menu.
 */
using UnityEngine;
using System.IO;

public class UnlockedBike : Menu
{
	private BikePose bikePose;
	private int bikeNumber;
	private bool selected;

	[SerializeField]
	private GameObject panel;

	[SerializeField]
	private UILabel bikeClassLabel;

	private void Awake()
	{
		string path = Path.Combine(Paths.AppContentDataPath, "Menus/PitsBikePose.data");
		this.bikePose = new BikePose();
		this.bikePose.ReadFromFile(path);
		this.bikePose.CenterBikeAt(0f, 0f);
	}

	public void Initialize(int bikeNumber)
	{
		PublicProfile me = PublicProfile.GetMe();

		BikeSkin newBikeSkin = me.playerSkin.bikeSkin;
		// The preview starts from the unlocked bike number, then copies the colours and plate text
		// from the player's current skin.
		BikeSkin bikeSkin = new BikeSkin(bikeNumber, 0, null);

		bikeSkin.CopyColorsFromSkin(newBikeSkin);
		bikeSkin.numberPlateText = newBikeSkin.numberPlateText;
		Debug.Log(bikeSkin.numberPlateText);
		this.bikeNumber = bikeNumber;

		MenuBike menuBike = MenuBike.Create(bikeSkin, false, false, 60f);
		menuBike.SetPose(this.bikePose);
		menuBike.transform.localPosition = new Vector3(25, 150f, 0f);

		GameObjectTools.AddChild(panel.transform, menuBike.transform);

		// Shown 1-based, so bikeNumber 2 displays "#3".
		this.bikeClassLabel.text = "#" + (bikeNumber + 1);
	}

	public override void OnExit()
	{
		GameAnalytics.UpdateSessionUserProperties();

		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.race.unlocked_bike.exit");
	}

	protected override void Update()
	{
		// Accelerate acts as confirm, and is ignored during scene loads and menu transitions.
		if(!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning() && Drasania.Input.GetButtonUp("Accelerate"))
		{
			this.OnClickEquipBike();
		}
		
		base.Update();
	}

	private void OnClickEquipBike()
	{
		Debug.Log("Equip unlocked bike #" + (bikeNumber + 1));

		PublicProfile madMe = PublicProfile.GetMe();

		// Both the skin's bike id and the profile's bike class take the same number.
		madMe.playerSkin.bikeId = bikeNumber;
		madMe.bikeClass = bikeNumber;

		madMe.UpdateModificationDateAndSave();

		this.OnClickBack();	
	}

}
