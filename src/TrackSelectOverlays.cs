/*
 * Animates a texture shared by all OverlayObject meshes in the scene. Once, each mesh's UVs are
 * shifted by its world position, scaled and skewed by the other axis, so every mesh samples a
 * position-dependent part of the texture. After that, Update scrolls the shared material's offset
 * along one axis, and whenever the offset passes ±1 it wraps and holds at zero for delayTime.
 */
using UnityEngine;

public class TrackSelectOverlays : MonoBehaviour
{
	public float scale = 0.4f;
	public float scew = 0.2f;
	public float animationSpeed = 0.6f;
	public float delayTime;
	public bool horizontal = true;
	
	private float delayTimer;
	private bool initialized;
	private Material sharedMaterial;
	private OverlayObject[] meshObjects;
	
	private void Start()
	{
		delayTimer = this.delayTime;
		// Meshes are found once; objects added later are ignored. If none are found, Init never
		// sets initialized, and Update keeps calling it.
		this.meshObjects = GameObject.FindObjectsOfType<OverlayObject>();
		if (this.meshObjects.Length != 0)
		{
			this.sharedMaterial = this.meshObjects[0].GetComponent<Renderer>().sharedMaterial;
			this.sharedMaterial.SetTextureOffset("_MainTex", Vector2.zero);
		}
	}
	
	private void Init()
	{
		if (this.meshObjects.Length != 0)
		{
			this.sharedMaterial = this.meshObjects[0].GetComponent<Renderer>().sharedMaterial;

			OverlayObject[] overlayObjects = this.meshObjects;
			for (int i = 0; i < overlayObjects.Length; i++)
			{
				OverlayObject overlayObject = overlayObjects[i];
				MeshFilter meshFilter = overlayObject.GetComponent<MeshFilter>();
				// Reading MeshFilter.mesh gives each object its own mesh instance, so the UV edits
				// do not touch the shared asset.
				Mesh mesh = meshFilter.mesh;
				Vector2[] array = mesh.uv;
				for (int j = 0; j < array.Length; j++)
				{
					if (this.horizontal)
					{
						// For example, with scale 0.4, scew 0.2 and position (2, 1), u shifts by
						// -(0.8 - 0.2) = -0.6.
						array[j].x = array[j].x - (overlayObject.transform.position.x * this.scale - overlayObject.transform.position.y * this.scew);
					}
					else
					{
						array[j].y = array[j].y - (overlayObject.transform.position.y * this.scale - overlayObject.transform.position.x * this.scew);
					}
				}
				mesh.uv = array;
			}
			this.initialized = true;
		}
	}
	
	private void Update()
	{
		if (this.delayTimer > 0f)
		{
			this.delayTimer -= Time.deltaTime;
			if (this.initialized)
			{
				this.sharedMaterial.SetTextureOffset("_MainTex", new Vector2(0f, 0f));
			}
		}
		else if (this.initialized)
		{
			Vector2 textureOffset = this.sharedMaterial.GetTextureOffset("_MainTex");
			if (this.horizontal)
			{
				textureOffset.x += this.animationSpeed * Time.deltaTime;
				// The range check runs before wrapping, so crossing ±1 restarts the delay.
				if (textureOffset.x < -1f || textureOffset.x > 1f)
				{
					this.delayTimer = this.delayTime;
				}
				// Dropping the integer part wraps the offset, for example 1.05 to 0.05.
				textureOffset.x -= (float)((int)textureOffset.x);
			}
			else
			{
				textureOffset.y += this.animationSpeed * Time.deltaTime;
				if (textureOffset.y < -1f || textureOffset.y > 1f)
				{
					this.delayTimer = this.delayTime;
				}
				textureOffset.y -= (float)((int)textureOffset.y);
			}
			this.sharedMaterial.SetTextureOffset("_MainTex", textureOffset);
		}
		else
		{
			this.Init();
		}
	}
}
