using UnityEngine;

//This script lets you turn off a gameobject in certain versions of the game (start of scene)

public class RequiresPreprocessorFlag : MonoBehaviour {

	public bool TURBO_EDITOR_ENABLED; //min build
	public bool TURBO_DEBUG;//includes editor player
	public bool TURBO_TEST;//not debug, not editor player
	public bool TURBO_RELEASE;
    public bool TURBO_ADMIN;//not debug, not editor player, not test

	/// <summary>
	/// Any flag set hides the object. TURBO_RELEASE alone leaves it active.
	/// </summary>
	void Awake () {

		//Kept by default, any of the flags below turns it off
		bool keep = true;

		//Debug/Min Build/Editor Player
		if(TURBO_EDITOR_ENABLED) {
			keep = false;
		}

		//Debug
		if(TURBO_DEBUG) {
			keep = false;
		}

		//Test
		if (TURBO_TEST) {
			keep = false;
		}

        //Nothing special required for this
        if (TURBO_RELEASE) {
        }

        //Admin
        if (TURBO_ADMIN) {
            keep = false;
        }

		//Deactivate if it's not supposed to be there
		if(!keep) {
			gameObject.SetActive (false);
		}
	}

}
