/*
 * Scrolls a UITexture's UV rectangle by scrollSpeed per second, keeping only the fractional part
 * so the position stays within (-1, 1).
 */
using UnityEngine;

public class UITextureScroll : MonoBehaviour
{
	[SerializeField]
	private Vector2 scrollSpeed;
	
	private UITexture uiTexture;
	
	// Use this for initialization
	private void Start()
	{
		this.uiTexture = GetComponent<UITexture>();
	}
	
	// Update is called once per frame
	private void Update()
	{
		Rect uvRect = this.uiTexture.uvRect;
		Vector2 a;
		a.x = uvRect.x + this.scrollSpeed.x * Time.deltaTime;
		a.y = uvRect.y + this.scrollSpeed.y * Time.deltaTime;
		// The cast truncates toward zero, so negative speeds wrap within (-1, 0].
		a.x -= (float)((int)a.x);
		a.y -= (float)((int)a.y);
		uvRect.x = a.x;
		uvRect.y = a.y;
		this.uiTexture.uvRect = uvRect;
	}
}
