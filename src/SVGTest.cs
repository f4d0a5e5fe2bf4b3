using UnityEngine;

//Used to visually test the SVG output and Sprite conversion

public class SVGTest : MonoBehaviour {


	void Start () {
		// Logs ellipse centres only. The file is loaded from app content data.
		var svg = SVGHandler.Load(Paths.AppContentDataPath + "/stadium_camera_flashes_0.svg", new Vector2(0.5f, 0.5f));

		foreach(var e in svg.ellipses) {
			Debug.Log (e.center);
		}

	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
