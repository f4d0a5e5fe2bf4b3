/*
 * Stamps a rendered number-plate texture into a bike's sprite texture and drives a brief
 * rocket-flame effect. AddPlate stores the plate's atlas rect, offset and scale and asks
 * PlateRenderManager to render the text. Update then polls each frame until the texture is ready;
 * ApplyPlate blends it into the bike pixels, and setting platePaintedOnBike stops the polling.
 * OnDestroy releases the plate using the same text and scale. The rocketEnabled setter starts a
 * countdown that Update decrements to show or hide the flames, which only CreateRocket creates.
 */
using UnityEngine;

public class BikeNode
{
	public float plateScale { get; private set; }

	public void AddPlate(Rect bikeInAtlas, string numberPlateText, Vector2? plateOffset, float scale)
	{
		plateText = (numberPlateText ?? string.Empty);
		// Empty or null text counts as already painted, so nothing is requested and Update never
		// polls.
		this.platePaintedOnBike = string.IsNullOrEmpty(plateText);

		if (!platePaintedOnBike)
		{
			this.plateOffset = (plateOffset.HasValue ? plateOffset.Value : Vector2.zero);
			this.bikeInAtlas = bikeInAtlas;
			this.plateScale = scale;

			PlateRenderManager.instance.StartRenderPlateIfNecessary(numberPlateText, this.plateScale);
		}
	}

	private void ApplyPlate(Texture2D plateTexture)
	{
		Texture2D bikeTexture = (Texture2D)spriteMaterial.mainTexture;
		Color32[] bikeColors = bikeTexture.GetPixels32();
		Color32[] plateColors = plateTexture.GetPixels32();

		Rect bikeInAtlas = this.bikeInAtlas;
		// The stored rect is in fractions of the atlas; multiplying by the texture size gives
		// pixels, e.g. x 0.25 on a 1024-wide atlas is 256.
		bikeInAtlas.x *= bikeTexture.width;
		bikeInAtlas.y *= bikeTexture.height;
		bikeInAtlas.width *= bikeTexture.width;
		bikeInAtlas.height *= bikeTexture.height;

		float textureScale = Platform.textureScale;

		Vector2 atlasOrigin;
		// This centres the plate in the bike rect, then shifts it by the offset. For example, a
		// rect 200 wide and a plate 80 wide give (200 - 80) / 2 = 60. Y is negated, as the rect's y runs down from the
		// atlas top while the texture's rows run up from its bottom.
		atlasOrigin.x = bikeInAtlas.x + plateOffset.x * textureScale + (bikeInAtlas.width - plateTexture.width) / 2f;
		atlasOrigin.y = bikeInAtlas.yMax - bikeTexture.height - plateOffset.y * textureScale - (bikeInAtlas.height - plateTexture.height) / 2f;

		ColorUtil.AlphaBlend(
			alpha: 1f,
			overlay: plateColors,
			overlayRect: new Rect(0f, 0f, plateTexture.width, plateTexture.height),
			dst: bikeColors,
			dstRect: new Rect(0f, 0f, bikeTexture.width, bikeTexture.height),
			offset_x: Mathf.RoundToInt(atlasOrigin.x),
			offset_y: Mathf.RoundToInt(atlasOrigin.y));

		bikeTexture.SetPixels32(bikeColors);
		// Passing makeNoLongerReadable frees the CPU copy, so GetPixels32 on this texture would
		// fail afterwards; the plate can be blended only once.
		bikeTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
	}

	private void FinalizePlate()
	{
		Texture2D plateTexture = PlateRenderManager.instance.PollPlate(plateText, plateScale);
		// Unity's object truth test is false while the render is unfinished, so polling continues
		// next frame.
		if (plateTexture)
		{
			ApplyPlate(plateTexture);
			this.platePaintedOnBike = true;
		}
	}

	public void Update()
	{
		if (!this.platePaintedOnBike)
		{
			FinalizePlate();
		}

		// Clamped at zero; a 0.5 second burst lasts about 30 frames at 60 fps.
		this.rocketDurationLeft = Mathf.Max(this.rocketDurationLeft - Time.deltaTime, 0f);

		// rocket flames
		this.rocketFlames.GetComponent<Renderer>().enabled = (this.rocketDurationLeft > 0f);
	}

	public void OnDestroy()
	{
		if (PlateRenderManager.hasInstance)
		{
			// Releases under the same text and scale key used for the render request, and only
			// when a manager exists.
			PlateRenderManager.instance.ReleasePlate(plateText, plateScale);
		}
	}

	public void SetRenderQueue(int renderQueue)
	{
		this.spriteMaterial.renderQueue = renderQueue;

		// Three queue steps above the bike so the flames draw over it.
		const int rocketRenderQueueDelta = 3;
		var rocketMaterial = this.rocketFlames.GetComponent<Renderer>().sharedMaterial;
		// sharedMaterial is changed, so every renderer using this material gets the new queue.
		rocketMaterial.renderQueue = renderQueue + rocketRenderQueueDelta;
	}

	public bool rocketEnabled
	{
		get
		{
			return _rocketEnabled;
		}

		set
		{
			// Only a false-to-true change restarts the 0.5 second burst; setting true again while
			// true does not extend it.
			if (!this._rocketEnabled && value)
			{
				this.rocketDurationLeft = 0.50f;
			}
			else if (this._rocketEnabled && !value)
			{
				this.rocketDurationLeft = 0f;
			}

			this._rocketEnabled = value;
		}
	}

	protected void CreateRocket(Transform attachee, MutableDictionary dict)
	{
		MutableDictionary rocketDict = (MutableDictionary)dict["rocket"];

		if (rocketDict != null)
		{
			this.rocketFlames = (AnimatedSprite.Create(name: "flames", atlasName: "rocket_flames", materialPath: "Materials/Additive No Depth Test") as AnimatedSprite);
			this.rocketFlames.transform.parent = attachee;
			this.rocketFlames.transform.localPosition = new Vector3((float)rocketDict["x"], (float)rocketDict["y"], 0f);
			this.rocketFlames.transform.rotation = Quaternion.Euler(0f, 0f, (float)rocketDict["rotation"]);
			// The configured scale multiplies the sprite's existing size by a fixed factor.
			this.rocketFlames.size = (float)rocketDict["scale"] * this.rocketFlames.size * 0.00675f;
			this.rocketFlames.timeBetweenFrames = 0.01f;
			this.rocketFlames.GetComponent<Renderer>().enabled = false; // Off by default

			// Get the set of frames in their proper order and build an animation from it.
			AnimatedSprite.Settings settings = new AnimatedSprite.Settings();
			// The flame frames are stacked in one column of four rows, played in order.
			settings.columns = 1;
			settings.rows = 4;
			settings.frameCount = 4;
			this.rocketFlames.BuildAnimation(settings);
		}
	}

	protected HeadAnimation headAnimation;

	public Material spriteMaterial;

	private AnimatedSprite rocketFlames;

	private Rect bikeInAtlas;
	private Vector2 plateOffset;
	protected bool platePaintedOnBike;
	private string plateText;

	private float rocketDurationLeft;
	private bool _rocketEnabled;
}
