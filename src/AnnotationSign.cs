/*
 * Forwards press and click events on this object to optional callbacks, passing itself.
 */
using UnityEngine;
using System;

public class AnnotationSign : MonoBehaviour {
	public Action<AnnotationSign> onPress = null;
	public Action<AnnotationSign> onClick = null;

	void OnPress()
	{
		if(onPress != null) onPress(this);
	}

	void OnClick()
	{
		if(onClick != null) onClick(this);
	}
}
