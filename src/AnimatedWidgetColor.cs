using UnityEngine;

[RequireComponent(typeof(UIWidget))]
public class AnimatedWidgetColor : MonoBehaviour
{
	UIWidget widget;
	public Color color = Color.white;
	Color originalColor;

	void Awake()
	{
		widget = GetComponent<UIWidget>();
		// Captures the authored color once; the animated color tints it instead of replacing it.
		originalColor = widget.color;
	}

	void LateUpdate ()
	{
		// NOTE: it multiplies the alpha and the color, so everything is applied correcly
		widget.color = color * originalColor;
	}
}
