using UnityEngine;

/// <summary>
/// The race camera: follows one bike from in front of the track, looking a little ahead of the
/// rider, and eases towards it. At the start it sits zoomed in by zoomTo (a share of its distance)
/// until LogicSystem has it zoom out after the countdown.
/// </summary>
[RequireComponent(typeof(Camera))]
public class BikeCamera : MonoBehaviour
{
	/// <summary>Share of the distance the camera starts closer by; 0 starts fully out.</summary>
	public float zoomTo = 0.4f;
	public float distance = 18f;
	public float height = 1.5f;
	/// <summary>Seconds of the rider's velocity the camera looks ahead.</summary>
	public float lookAhead = 0.4f;
	/// <summary>How fast the camera catches up, per second.</summary>
	public float stiffness = 6f;

	public Bike bikeToFollow { get; private set; }

	public Vector3 position
	{
		get { return transform.position; }
	}

	private Track track;
	private float zoom;
	private float zoomOutSpeed;
	private float resetBlendTime;

	public void Setup(Track track, MutableDictionary environmentInfo)
	{
		this.track = track;
		distance = environmentInfo["cameraDistance"].WithDefault(distance);
		height = environmentInfo["cameraHeight"].WithDefault(height);
		zoom = zoomTo;
		zoomOutSpeed = 0f;
	}

	/// <summary>
	/// Switches to the bike at once; both bikes hear that their focus changed.
	/// </summary>
	public void FollowBike(Bike bike)
	{
		Bike previous = bikeToFollow;
		bikeToFollow = bike;
		if (previous != null && previous != bike)
		{
			previous.CameraFocusHasChanged();
		}
		if (bike != null)
		{
			bike.CameraFocusHasChanged();
		}
		transform.position = TargetPosition();
	}

	/// <summary>
	/// Back to the start: zoomed in again and right at the bike.
	/// </summary>
	public void RestartFromBeginning()
	{
		zoom = zoomTo;
		zoomOutSpeed = 0f;
		resetBlendTime = 0f;
		transform.position = TargetPosition();
	}

	/// <summary>
	/// The bike jumped back on the track: glide to it over blendTime seconds instead of easing.
	/// </summary>
	public void BikeReset(float blendTime)
	{
		resetBlendTime = blendTime;
	}

	public void ZoomOutOver(float seconds)
	{
		zoomOutSpeed = seconds > 0f ? zoom / seconds : float.MaxValue;
	}

	public void UpdateCamera()
	{
		float dt = Time.deltaTime;
		zoom = Mathf.Max(0f, zoom - zoomOutSpeed * dt);
		Vector3 target = TargetPosition();
		float blend;
		if (resetBlendTime > 0f)
		{
			blend = Mathf.Clamp01(dt / resetBlendTime);
			resetBlendTime -= dt;
		}
		else
		{
			blend = 1f - (float)System.Math.Exp(-stiffness * dt);
		}
		transform.position = Vector3.Lerp(transform.position, target, blend);
	}

	private Vector3 TargetPosition()
	{
		if (bikeToFollow == null)
		{
			return transform.position;
		}
		Vector2 look = bikeToFollow.riderPos + bikeToFollow.riderVelocity * lookAhead;
		float laneZ = bikeToFollow.transform.position.z;
		if (track != null)
		{
			// Never lower than the ground under the point looked at.
			look.y = Mathf.Max(look.y, track.GetInterpolatedHeightAt(look.x));
		}
		return new Vector3(look.x, look.y + height, laneZ - distance * (1f - zoom));
	}
}
