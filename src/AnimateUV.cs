/*
 * Scrolls a material's main texture by writing the UV field into its texture offset every frame,
 * so any change to UV shows up on the next frame.
 */
using UnityEngine;

public class AnimateUV : MonoBehaviour {
	
	public GameObject target;
	public Vector2 UV;
	private Material myMaterial;
	/// <summary>
	/// When true, the renderer's shared material is edited, so every object using it scrolls
	/// together; when false, Unity gives this renderer its own material instance.
	/// </summary>
	public bool sharedMaterial = false;
	
	// Use this for initialization
	void Awake () {
		if(target == null)
		{
			if(!sharedMaterial)
			{
				myMaterial = gameObject.GetComponent<Renderer>().material;
			}
			else
			{
				myMaterial = gameObject.GetComponent<Renderer>().sharedMaterial;
			}
		}
		else
		{
			if(!sharedMaterial)
			{
				myMaterial = target.GetComponent<Renderer>().material;
			}
			else
			{
				myMaterial = target.GetComponent<Renderer>().sharedMaterial;
			}
		}
	}
	
	// Update is called once per frame
	void Update () {
	
		myMaterial.SetTextureOffset("_MainTex", UV);
	}
}
