/*
 * Applies one animatable uniform scale to the local transform after each frame's updates.
 */
using UnityEngine;

public class AnimatedScale : MonoBehaviour
{
    Transform myTransform;
	public float scale = 1;

	void Awake()
    {
        myTransform = transform;
        // Applies the scale right away, so it holds before the first LateUpdate.
        LateUpdate();
    }

    void LateUpdate()
	{
        myTransform.localScale = new Vector3(scale, scale, scale);
	}
}
