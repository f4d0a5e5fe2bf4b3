using UnityEngine;

/// <summary>
/// A textured quad in the world: size in world units, anchorPoint the point of the quad (0..1 of
/// its size) that sits on the transform's position, uvRect the part of the texture shown.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class Sprite : MonoBehaviour
{
	public Vector2 size = Vector2.one;
	public Vector2 anchorPoint = new Vector2(0.5f, 0.5f);
	public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
	/// <summary>Set by the creator once size and position are final.</summary>
	public bool initialized;

	/// <summary>
	/// A sprite drawn from the texture Sprites/&lt;spriteName&gt;.
	/// </summary>
	public static Sprite Create(string spriteName)
	{
		return Create(spriteName, "Sprites/" + spriteName, "Materials/Alpha Blend");
	}

	/// <summary>
	/// A sprite of a whole texture, with its own copy of the material at materialPath (a plain
	/// material with a shader of that name when there is none).
	/// </summary>
	public static Sprite Create(string name, string texturePath, string materialPath)
	{
		Material template = Resources.Load<Material>(materialPath);
		Material material = template != null ? new Material(template) : new Material(Shader.Find(materialPath));
		material.mainTexture = GameResources.LoadTexture(texturePath);
		return Create(name, material, new Rect(0f, 0f, 1f, 1f));
	}

	/// <summary>
	/// A sprite of one atlas entry, sharing the atlas material; a missing entry shows the whole
	/// texture.
	/// </summary>
	public static Sprite Create(UIAtlas atlas, UISpriteData spriteData)
	{
		Rect uv = new Rect(0f, 0f, 1f, 1f);
		Texture texture = atlas.texture;
		if (spriteData != null && texture != null && texture.width > 0 && texture.height > 0)
		{
			// Atlas rects count y from the top, texture coordinates from the bottom.
			uv = new Rect((float)spriteData.x / texture.width, 1f - (float)(spriteData.y + spriteData.height) / texture.height,
				(float)spriteData.width / texture.width, (float)spriteData.height / texture.height);
		}
		Sprite sprite = Create(spriteData != null ? spriteData.name : "Sprite", atlas.spriteMaterial, uv);
		if (spriteData != null && spriteData.height > 0)
		{
			sprite.size = new Vector2((float)spriteData.width / spriteData.height, 1f);
		}
		sprite.ReMesh();
		return sprite;
	}

	/// <summary>
	/// A sprite showing the uv rect of the material's texture.
	/// </summary>
	public static Sprite Create(string name, Material material, Rect uv)
	{
		Sprite sprite = new GameObject(name).AddComponent<Sprite>();
		sprite.GetComponent<MeshRenderer>().sharedMaterial = material ?? new Material(Shader.Find(""));
		sprite.uvRect = uv;
		sprite.ReMesh();
		return sprite;
	}

	/// <summary>
	/// Rebuilds the quad from size, anchorPoint and uvRect.
	/// </summary>
	public void ReMesh()
	{
		MeshFilter filter = GetComponent<MeshFilter>();
		Mesh mesh = filter.sharedMesh;
		if (mesh == null)
		{
			mesh = new Mesh();
			mesh.name = name;
			filter.sharedMesh = mesh;
		}
		float x0 = -anchorPoint.x * size.x, y0 = -anchorPoint.y * size.y;
		mesh.Clear();
		mesh.vertices = new Vector3[] { new Vector3(x0, y0), new Vector3(x0 + size.x, y0), new Vector3(x0, y0 + size.y), new Vector3(x0 + size.x, y0 + size.y) };
		mesh.uv = new Vector2[] { new Vector2(uvRect.xMin, uvRect.yMin), new Vector2(uvRect.xMax, uvRect.yMin), new Vector2(uvRect.xMin, uvRect.yMax), new Vector2(uvRect.xMax, uvRect.yMax) };
		mesh.triangles = new int[] { 0, 2, 1, 1, 2, 3 };
		mesh.RecalculateBounds();
	}

	/// <summary>
	/// Repeats the texture across the sprite; scale 2 shows it twice in each direction.
	/// </summary>
	public void SetTextureScale(Vector2 scale)
	{
		GetComponent<Renderer>().material.mainTextureScale = scale;
	}
}
