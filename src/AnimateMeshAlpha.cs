using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class AnimateMeshAlpha : MonoBehaviour
{
	public float alpha;
	public bool controlledByAnimatedAlpha;
	public List<Renderer> targets;
	public bool sharedMaterial = true;
	public List<Material> meshMaterials;

	AnimatedAlpha animatedAlpha;

	void Start()
	{
		if (controlledByAnimatedAlpha) 
		{
			animatedAlpha = GetComponent<AnimatedAlpha>();
		}

		// Appends to meshMaterials, so materials set in the inspector are kept with these added
		// after them.
		for (int i = 0; i < targets.Count; ++i) 
		{
			if (sharedMaterial) 
			{
				meshMaterials.Add( targets[i].sharedMaterial );
			} 
			else 
			{
				// In play mode Renderer.material makes a per-renderer copy, so only these targets fade;
				// sharedMaterial changes every renderer using it and is used in edit mode.
				meshMaterials.Add(Application.isPlaying ? targets[i].material : targets[i].sharedMaterial);
			}
		}
	}

	void Update()
	{
		if (controlledByAnimatedAlpha) 
		{
			// Needs an AnimatedAlpha on the same object when this flag is set.
			alpha = animatedAlpha.alpha;
		}

		for (int i = 0; i < meshMaterials.Count; ++i) 
		{
			if (meshMaterials[i] != null) 
			{
				Color col = meshMaterials[i].color;
				// Only alpha changes; the material's RGB stays as it is.
				col.a = alpha;
				meshMaterials[i].color = col;
			}
		}
	}
}
