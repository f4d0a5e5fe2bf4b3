using UnityEngine;

/// <summary>
/// A square sprite that steps through the frames of a texture laid out as a grid, left to right
/// and top to bottom, one frame every timeBetweenFrames seconds, looping.
/// </summary>
public class AnimatedSprite : MonoBehaviour
{
	public class Settings
	{
		public int columns = 1;
		public int rows = 1;
		public int frameCount = 1;
	}

	/// <summary>Edge length in world units; starts as the texture's width in pixels.</summary>
	public float size = 100f;
	public float timeBetweenFrames = 0.1f;
	public int currentFrame { get; private set; }

	private Sprite sprite;
	private Settings settings = new Settings();
	private float frameTime;

	/// <summary>
	/// The texture is Sprites/&lt;atlasName&gt;, drawn with a copy of the material at materialPath.
	/// </summary>
	public static AnimatedSprite Create(string name, string atlasName, string materialPath)
	{
		Sprite sprite = Sprite.Create(name, "Sprites/" + atlasName, materialPath);
		AnimatedSprite animated = sprite.gameObject.AddComponent<AnimatedSprite>();
		animated.sprite = sprite;
		Texture texture = sprite.GetComponent<Renderer>().sharedMaterial.mainTexture;
		if (texture != null && texture.width > 0)
		{
			animated.size = texture.width;
		}
		return animated;
	}

	public void BuildAnimation(Settings settings)
	{
		this.settings = settings;
		currentFrame = 0;
		frameTime = 0f;
		ShowFrame();
	}

	private void Update()
	{
		frameTime += Time.deltaTime;
		if (frameTime >= timeBetweenFrames && timeBetweenFrames > 0f)
		{
			int steps = (int)(frameTime / timeBetweenFrames);
			frameTime -= steps * timeBetweenFrames;
			currentFrame = (currentFrame + steps) % Mathf.Max(1, settings.frameCount);
			ShowFrame();
		}
	}

	private void ShowFrame()
	{
		int columns = Mathf.Max(1, settings.columns), rows = Mathf.Max(1, settings.rows);
		float w = 1f / columns, h = 1f / rows;
		sprite.uvRect = new Rect(currentFrame % columns * w, 1f - (currentFrame / columns + 1) * h, w, h);
		sprite.size = new Vector2(size, size);
		sprite.ReMesh();
	}
}
