using UnityEngine;

// Used by all RVs placed in desert tracks.
public class DesertRV : MonoBehaviour
{
	[SerializeField]
	ParticleSystem smoke;

	/// <summary>Setups the specified <paramref name="vehicleQueue"/>.</summary>
	/// <param name="vehicleQueue">RV vehicle render queue.</param>
	/// <param name="smokeQueue">RV smoke render queue.</param>
	public void Setup( GameRenderQueue vehicleQueue, GameRenderQueue smokeQueue )
	{
		// This sets the shared material, so every renderer using it gets the same queue, and the
		// last Setup call wins for all of them.
		GetComponent<Renderer>().sharedMaterial.renderQueue = (int)vehicleQueue;
		smoke.GetComponent<Renderer>().sharedMaterial.renderQueue = (int)smokeQueue;
	}
}
