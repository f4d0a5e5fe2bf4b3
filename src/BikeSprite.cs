using UnityEngine;

/// <summary>
/// The drawn piece of one bike or rider part: a sprite cut from the skin atlas by the skin part's
/// rect. spriteTransform carries the part's pose inside the bike node.
/// </summary>
public class BikeSprite
{
	public readonly BikePart part;
	public readonly BikeSkinPart skinPart;
	public readonly Sprite sprite;

	public Transform spriteTransform
	{
		get { return sprite.transform; }
	}

	public BikeSprite(BikePart part, BikeSkinPart skinPart, Transform parent, Material material)
	{
		this.part = part;
		this.skinPart = skinPart;
		Texture atlas = material.mainTexture;
		Rect r = skinPart.atlasRect;
		Rect uv = new Rect(0f, 0f, 1f, 1f);
		if (atlas != null && atlas.width > 0 && atlas.height > 0 && r.width > 0f)
		{
			uv = new Rect(r.x / atlas.width, 1f - r.yMax / atlas.height, r.width / atlas.width, r.height / atlas.height);
		}
		sprite = Sprite.Create(part.ToString(), material, uv);
		sprite.size = skinPart.size;
		sprite.anchorPoint = skinPart.anchor;
		sprite.ReMesh();
		sprite.initialized = true;
		spriteTransform.parent = parent;
		spriteTransform.localPosition = Vector3.zero;
		spriteTransform.localScale = Vector3.one;
	}

	/// <summary>
	/// Places the part at (x, y) of the bike node turned by rot radians; z sets its draw order.
	/// </summary>
	public void SetPose(float x, float y, float rot, float z)
	{
		spriteTransform.localPosition = new Vector3(x, y, z);
		spriteTransform.localRotation = Quaternion.Euler(0f, 0f, rot * Mathf.Rad2Deg);
	}
}
