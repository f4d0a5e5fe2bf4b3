using UnityEngine;

/// <summary>
/// Reads how the device is tilted (or where the mouse is, with the debug setting) as an offset of
/// -1..1 on each axis from the pose it was first held in, smoothed; AdjustDynamicPerspective moves
/// menus by it and the race camera follows it even while paused.
/// </summary>
public class DynamicPerspective : MonoSingleton<DynamicPerspective>
{
	private const float smoothing = 6f;

	private Vector2 restPose;
	private bool hasRestPose;

	public Vector2 offset { get; private set; }

	public bool isSupported
	{
		get { return SystemInfo.supportsAccelerometer || DebugSettings.instance.useMouseAsDynamicPerspectiveInput; }
	}

	private void Update()
	{
		Vector2 target = Vector2.zero;
		if (DebugSettings.instance.useMouseAsDynamicPerspectiveInput)
		{
			Vector3 mouse = Input.mousePosition;
			target = new Vector2(mouse.x / Mathf.Max(1, Screen.width) * 2f - 1f, mouse.y / Mathf.Max(1, Screen.height) * 2f - 1f);
		}
		else if (SystemInfo.supportsAccelerometer)
		{
			Vector2 pose = new Vector2(Input.acceleration.x, Input.acceleration.y);
			if (!hasRestPose)
			{
				restPose = pose;
				hasRestPose = true;
			}
			target = pose - restPose;
		}
		target = new Vector2(Mathf.Clamp(target.x, -1f, 1f), Mathf.Clamp(target.y, -1f, 1f));
		offset = Vector2.Lerp(offset, target, Mathf.Clamp01(Time.deltaTime * smoothing));
	}
}
