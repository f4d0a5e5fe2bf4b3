using UnityEngine;

/// <summary>
/// Throws dust (or lumps) from a wheel: particles per second scale with the strength, flying back
/// from the wheel's motion and up. Bikes the camera does not follow throw a third as much.
/// </summary>
[RequireComponent(typeof(ParticleSystem), typeof(MeshRenderer))]
public class DustParticleSystem : MonoBehaviour
{
	[SerializeField]
	private float particlesPerSecond = 60f;
	[SerializeField]
	private float lifetime = 0.8f;
	[SerializeField]
	private float particleSize = 0.4f;
	[SerializeField]
	private float throwSpeed = 3f;

	public bool isPaused;
	public Track track;

	private ParticleSystem particles;
	private Color32 color = new Color32(128, 110, 90, 255);
	private bool hasCameraFocus = true;
	private float rearDue;
	private float frontDue;

	public void SetHasCameraFocus(bool hasCameraFocus)
	{
		this.hasCameraFocus = hasCameraFocus;
	}

	/// <summary>
	/// Alpha is kept as it was; the environments give only r, g and b.
	/// </summary>
	public void SetColor(Color color)
	{
		Color32 c = color;
		this.color = new Color32(c.r, c.g, c.b, this.color.a);
	}

	public void Emit(bool isRearWheel, Vector3 position, Vector2 velocity, float strength)
	{
		if (isPaused || strength <= 0f)
		{
			if (isRearWheel) rearDue = 0f; else frontDue = 0f;
			return;
		}
		float due = (isRearWheel ? rearDue : frontDue) + strength * particlesPerSecond * (hasCameraFocus ? 1f : 0.33f) * Time.deltaTime;
		int count = (int)due;
		if (isRearWheel) rearDue = due - count; else frontDue = due - count;

		Vector3 throwVelocity = new Vector3(-velocity.x * 0.3f, throwSpeed * strength, 0f);
		if (track != null)
		{
			// Dust rises from the ground under the wheel, not from its axle.
			position.y = Mathf.Min(position.y, track.GetInterpolatedHeightAt(position.x) + 0.1f);
		}
		// Found on first use: a bike may emit before its dust object was ever active (and woken).
		particles = particles ?? GetComponent<ParticleSystem>();
		for (int i = 0; i < count; i++)
		{
			particles.Emit(position, throwVelocity + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * throwSpeed * 0.3f, particleSize, lifetime, color);
		}
	}
}
