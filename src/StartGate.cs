using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The gate across the start: stands at the front wheels of the starting bikes, closed until the
/// race clock starts, then drops once (with its sound and, when the prefab has one, its
/// animation).
/// </summary>
public class StartGate : MonoBehaviour
{
	public bool isOpen { get; private set; }

	/// <summary>
	/// Stands the gate on the track just ahead of the bike furthest forward, across all lanes.
	/// </summary>
	public void Setup(Track track, List<Bike> bikes)
	{
		float x = track.startLapPosition;
		float zMin = 0f, zMax = 0f;
		for (int i = 0; i < bikes.Count; i++)
		{
			x = i == 0 ? bikes[i].bikePos.x : Mathf.Max(x, bikes[i].bikePos.x);
			float z = bikes[i].transform.position.z;
			zMin = i == 0 ? z : Mathf.Min(zMin, z);
			zMax = i == 0 ? z : Mathf.Max(zMax, z);
		}
		x += 1f;
		transform.position = new Vector3(x, track.GetInterpolatedHeightAt(x), (zMin + zMax) * 0.5f);
		transform.localScale = new Vector3(1f, 1f, Mathf.Max(1f, zMax - zMin + 2f));
		Reset();
	}

	public void Reset()
	{
		isOpen = false;
		transform.localRotation = Quaternion.identity;
	}

	public void Open()
	{
		if (isOpen)
		{
			return;
		}
		isOpen = true;
		MonoSingleton<GameSoundManager>.instance.PlayOpenStartGate();
		Animation animation = GetComponent<Animation>();
		if (animation != null)
		{
			animation.Play();
		}
		else
		{
			// Falls forward flat onto the track.
			transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
		}
	}
}
