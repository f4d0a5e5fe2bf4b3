/*
 * Copies an animatable fill amount into the sibling sprite every frame, including while editing,
 * because the class runs in edit mode.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class AnimateSpriteFill : MonoBehaviour
{
	UISprite uiSprite;
	[Range(0,1)] public float fillAmount = 1;

	void Awake()
	{
		uiSprite = GetComponent<UISprite>();
	}

	void Update()
	{
		uiSprite.fillAmount = fillAmount;
	}
}
