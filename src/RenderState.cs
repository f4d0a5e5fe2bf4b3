using UnityEngine;

//Used for detecting frame rendering and to signal RenderPlate that it needs to delay for one render first

public class RenderState : MonoBehaviour {

	/// <summary>
	/// Goes true only on the first post render after StartCheck, then stays until StartCheck is
	/// called again.
	/// </summary>
	public bool hasRendered;
	bool startCheck;

	void Start () {
		hasRendered = false;
	}

	public void StartCheck () {
		startCheck = true;
		hasRendered = false;
	}

	void OnPostRender () {
		if(startCheck) {
			hasRendered = true;
			startCheck = false;
		}
	}

}
