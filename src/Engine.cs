using UnityEngine;

/// <summary>
/// The engine of a bike (the "Engine_4Stroke" prefab): holds its revs, throttle load, loudness and
/// the pan-like curve variance, and sets its audio source from them when the prefab has one.
/// </summary>
public class Engine : MonoBehaviour
{
	public const float minRPM = 1500f;
	public const float maxRPM = 12000f;

	public float RPM { get; private set; }
	/// <summary>0 coasting .. 1 full throttle.</summary>
	public float load { get; private set; }
	/// <summary>0 silent .. 1 full volume, from the distance to the camera.</summary>
	public float volume { get; private set; }
	/// <summary>-1 .. 1, the side of the camera the engine is on.</summary>
	public float curveVariance { get; private set; }

	private AudioSource source;

	private void Awake()
	{
		RPM = minRPM;
		volume = 1f;
		source = GetComponent<AudioSource>();
	}

	public void UpdateEngineTo(float rpm, float load, float volume, float curveVariance)
	{
		RPM = Mathf.Clamp(rpm, minRPM, maxRPM);
		this.load = Mathf.Clamp01(load);
		this.volume = Mathf.Clamp01(volume);
		this.curveVariance = Mathf.Clamp(curveVariance, -1f, 1f);
		if (source != null)
		{
			// Pitch rises with the revs from half at idle; louder under load.
			source.pitch = RPM / minRPM * 0.5f;
			source.volume = this.volume * (0.6f + 0.4f * this.load);
			source.panStereo = this.curveVariance;
		}
	}
}
