/*
 * Fits an NGUI background sprite around a label's printed text and sizes the first child box
 * collider to the same width and height. Update reassigns the text every frame, and a null or
 * empty text destroys this component.
 */
using UnityEngine;

public class LabelWithBackground : AnnotationSign
{
	[SerializeField] private Vector4 adjustments;
	[SerializeField] private UISprite background;
	[SerializeField] private UILabel label;

	public string text
	{
		get
		{
			return label.text;
		}
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				Destroy(this);
			}
			else
			{
				SetText(value);
			}
		}
	}

	private void Start()
	{
		SetText(label.text);
	}

	new private void Update()
	{
		// Reassigning the same text reruns SetText each frame.
		text = text;
	}

	private void SetText(string text)
	{
		// For example, defaultSize 20 and fontSize 40 give a ratio of 0.5, which doubles the
		// printed size.
		float scaleRatio = (float)label.bitmapFont.defaultSize / label.fontSize;
		Vector2 printedSize = label.printedSize / scaleRatio;

		Vector4 border = background.border;
		label.text = text;
		background.transform.position = label.transform.position + (Vector3)(Vector2)adjustments;
		// The x and y of adjustments both offset the background and, together with z and w, pad
		// the border.
		border += adjustments;

		printedSize.x += border.z;
		printedSize.y += border.w;

		background.width  = Mathf.RoundToInt(printedSize.x);
		background.height = Mathf.RoundToInt(printedSize.y);

		NGUITools.AddWidgetCollider(gameObject);
		var colliders = GetComponentsInChildren<BoxCollider>(true);

		if (colliders.Length > 0)
		{
			BoxCollider bc = colliders[0];
			// Subtracting delta makes the collider's x and y equal the background's width and
			// height, with its depth unchanged.
			Vector2 delta = new Vector2(bc.size.x - background.width, bc.size.y - background.height);
			Vector3 change = bc.size;
			change.x -= delta.x;
			change.y -= delta.y;

			bc.size = change;
		}
	}
}
