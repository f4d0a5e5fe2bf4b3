using UnityEngine;
using System.Collections;

//Controls the display of the user info above the bike of the other riders (nearby)

public class TrackUserInfo : MonoBehaviour {

	Bike bike;
	Profile profile;

	[SerializeField] UISprite spriteImage;
	[SerializeField] UILabel labelName;

	//User info is set after this node and its parent bike is created and activated offscreen
	//Because the profile is downloaded async we use this callback to set it
	public void Init(Bike bike, Profile profile) {

		this.bike = bike;
		this.profile = profile;

		gameObject.SetActive (true);

		//Set the pos of the node
		transform.localPosition = new Vector3 (bike.riderPos.x + 5f, bike.riderPos.y + 0.2f, bike.transform.position.z);

		//Set the name from the profile
		if(this.profile != null) {
			labelName.text = profile.name;
		}
		else {
			labelName.text = "Unknown";
		}

    }


	void Update () {
		// Skips the update once the bike is gone, so the label stays where it was last placed.
		if(bike != null && bike.gameObject != null) { //This can be destroyed while leaving the screen despite being in Destroy Queue
			transform.localPosition = new Vector3 (bike.riderPos.x, bike.riderPos.y + 3f, bike.transform.position.z);
		}
    }
}
