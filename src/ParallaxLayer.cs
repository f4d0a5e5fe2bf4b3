using UnityEngine;

/// <summary>
/// The distant backdrop (a prefab of background pieces) that slides with the camera at a share
/// of its motion, so it seems far away: 0 stands still like the track, 1 moves with the camera.
/// </summary>
public class ParallaxLayer : MonoBehaviour
{
	public float follow = 0.9f;

	private BikeCamera bikeCamera;
	private Vector3 origin;

	/// <summary>
	/// Placed behind the track at the environment's "parallaxDepth", and moved with "parallaxFollow".
	/// </summary>
	public void Setup(MutableDictionary environmentInfo, BikeCamera bikeCamera, Track track)
	{
		this.bikeCamera = bikeCamera;
		follow = environmentInfo["parallaxFollow"].WithDefault(follow);
		origin = new Vector3(0f, track.GetHeightAtStartLine(), environmentInfo["parallaxDepth"].WithDefault(200f));
		LateUpdate();
	}

	private void LateUpdate()
	{
		if (bikeCamera != null)
		{
			Vector3 camera = bikeCamera.position;
			transform.position = origin + new Vector3(camera.x * follow, (camera.y - origin.y) * follow, 0f);
		}
	}
}
