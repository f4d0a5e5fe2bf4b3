/*
 * Abstract base for a bike-and-rider object. Awake creates the dust emitter, and Setup builds bike
 * and rider shadows, attaches an engine prefab to the bike sprite, tints the dust from environment
 * info and can recolor materials. Each frame, Update advances the bike node and shows the rider's
 * left-side parts only after a crash. LateUpdate then moves the shadows to the bikePos and
 * riderPos values that subclasses publish. Awake must run before Setup or SetPlayerStartNumber,
 * because both use dust.
 */
using UnityEngine;

public abstract class Bike : MonoBehaviour {
	public const int NumBikes = 10;

	public DustEmitter dust { get; private set; }
	public MutableDictionary environmentInfo;
	public SimpleShadow bikeShadow;
	public SimpleShadow riderShadow;
	[SerializeField]
	private DustEmitter dustPrefab;
	public Engine engine;
	public bool riderIsInContact;
	public bool riderTorsoIsInContact;
	public BikeNode bikeNode;

	public float loadConstant = 100000;
	public BikeSound.RiderVoice voice = BikeSound.RiderVoice.Male;

	protected Color? color;
	public int bikeClass;
	public static readonly int defaultClass = 0;
	public abstract bool isJumping { get; }
	public abstract bool isLanding { get; }

	public Vector2 riderPos { get; protected set; }
	public Vector2 bikePos { get; protected set; }
	public float bikeRotation { get; protected set; }
	public Vector2 riderVelocity { get; protected set; }

	public bool hasCameraFocus {
		get { return GameSystem.hasInstance && GameSystem.instance.bikeCamera.bikeToFollow == this; }
	}

	public int playerStartNumber { get; private set; }
	public void SetPlayerStartNumber(int value) {
		// The start number is clamped to 0..NumBikes inclusive, and each number gets its own band
		// of four render-queue values. For example, number 2 gives offset 8: the bike node draws
		// at 3010 and the dust at 3011 and 3012, so a higher start number draws over lower ones.
		playerStartNumber = Mathf.Clamp(value, 0, NumBikes);
		int numRiderPartsAtFrontGroup = 4;
		int dustOffset = playerStartNumber * numRiderPartsAtFrontGroup;
		SetBikeNodeRenderQueue(3002 + dustOffset);
		dust.SetRenderQueue(3003 + dustOffset, 3004 + dustOffset);
	}
	protected void SetBikeNodeRenderQueue(int renderQueue) {
		bikeNode.SetRenderQueue(renderQueue);
	}

	public bool isReplay { get; protected set; }
	public bool isThrottling { get; set; }

	public bool hasCrashed { get; set; }

	public abstract BikeSprite this[BikePart part] {
		get;
	}

	public Transform bikeTransform { get; private set; }

	protected virtual void Awake() {
		dust = Instantiate(dustPrefab) as DustEmitter;
		dust.name = "DustEmitter";
		GameObjectTools.AddChild(transform, dust.transform);
	}

	void OnDestroy() {
		// The shadows are separate GameObjects created in Setup, so they are destroyed here rather
		// than with the bike.
		if(bikeNode != null) {
			bikeNode.OnDestroy();
		}
		if(bikeShadow != null) {
			Destroy(bikeShadow.gameObject);
			bikeShadow = null;
		}
		if(riderShadow != null) {
			Destroy(riderShadow.gameObject);
			riderShadow = null;
		}
	}

	static readonly BikePart[] leftSideParts = new BikePart[] { BikePart.LeftFoot, BikePart.LeftHand, BikePart.LeftLeg, BikePart.LeftShoulder };
	/// <summary>
	/// Parts for which the subclass indexer returns null are skipped, so a bike without some
	/// left-side sprite still works.
	/// </summary>
	protected void ShowLeftSide(bool shouldShowSide) {
		for(int i = 0; i < leftSideParts.Length; i++) {
			BikeSprite sprite = this[leftSideParts[i]];
			if(sprite != null) {
				sprite.spriteTransform.gameObject.SetActive(shouldShowSide);
			}
		}
	}

	public void Setup(Track track, MutableDictionary environmentInfo, int bikeClass, Color? color = null) {
		DebugSettings settings = DebugSettings.instance;

		this.bikeClass = bikeClass;

		bikeTransform = transform;

		GameObject shadow = new GameObject("Bike Shadow");
		bikeShadow = shadow.AddComponent<SimpleShadow>();
		bikeShadow.Setup(track, 1.7f, 2.8f, 5, 1, environmentInfo);
		bikeShadow.offset = new Vector3(-0.1f, 0, -0.05f);
		bikeShadow.gameObject.SetActive(!EasterEggManager.useAracuanBike);

		shadow = new GameObject("Rider Shadow");
		riderShadow = shadow.AddComponent<SimpleShadow>();
		riderShadow.Setup(track, 0.5f, 2f, 5, 1, environmentInfo);
		riderShadow.offset = new Vector3(0.16f, 0, -0.7f);
		dust.track = track;

		GameObject enginePrefab = Instantiate(GameResources.LoadPrefab("Engine_4Stroke")) as GameObject;
		engine = enginePrefab.GetComponent<Engine>();
		Transform engineTransform = engine.transform;
		engineTransform.parent = this[BikePart.Bike].sprite.transform;
		engineTransform.position = Vector3.zero;

		Color dustColor = new Color();
		// The dust color comes from the environment's "dustColor" entry, reading its x, y and z as
		// red, green and blue.
		dustColor.r = (float)environmentInfo["dustColor"]["x"];
		dustColor.g = (float)environmentInfo["dustColor"]["y"];
		dustColor.b = (float)environmentInfo["dustColor"]["z"];
		dust.SetColor(dustColor);

		this.color = color;
		// A colored bike switches to the colored no-depth-test shader. The rider shadow then takes
		// the bike shadow's shared material, so one later color change tints both shadows.
		if(color != null) {
			bikeNode.spriteMaterial.shader = Resources.Load<Shader>("Materials/Alpha Blend Shader No Depth Test Colored");
			bikeNode.spriteMaterial.color = color.Value;
			bikeShadow.GetComponent<Renderer>().sharedMaterial.color = color.Value;
			bikeShadow.GetComponent<Renderer>().sharedMaterial.shader = bikeNode.spriteMaterial.shader;
			riderShadow.GetComponent<Renderer>().sharedMaterial = bikeShadow.GetComponent<Renderer>().sharedMaterial;
		}

		// The hideBikes debug setting hides the shadows and the bike together.
		bikeShadow.gameObject.SetActive(!settings.hideBikes);
		riderShadow.gameObject.SetActive(!settings.hideBikes);
		gameObject.SetActive(!settings.hideBikes);
	}

	/// <summary>
	/// Unlike Setup, this leaves shaders untouched, and a null color leaves the current materials
	/// as they are.
	/// </summary>
	public void SetColor(Color? color) {
		this.color = color;
		if(color != null) {
			bikeNode.spriteMaterial.color = color.Value;
			bikeShadow.GetComponent<Renderer>().sharedMaterial.color = color.Value;

			// Reduce dust effect with transparency.
			dust.enabled = color.Value.a > 0;
		}
	}

	public void PlayFenceSound() { PlaySound("fence"); }
	public void PlayFlipSound() { PlaySound("flip"); }
	void PlaySound(string name) {
		GameSoundManager sounds = MonoSingleton<GameSoundManager>.instance;
		GameSoundManager.Sound sound = null;
		// Nothing plays while race sound is disabled. Otherwise the effect plays once preloaded,
		// through the bike's AudioSource, and one is added if the bike has none.
		if(sounds.isRaceSoundEnabled) sounds.PreloadEffect(name, ref sound, s => sounds.PlayEffect(GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>(), s, 1f, 0, 1f));
	}

	public void CameraFocusHasChanged() {
		dust.SetHasCameraFocus(hasCameraFocus);
	}

	protected virtual void Update() {
		if(bikeNode != null) {
			bikeNode.Update();
		}
		// Left-side rider parts stay hidden during normal riding and appear only once the bike has
		// crashed.
		ShowLeftSide(hasCrashed);
	}
	protected virtual void LateUpdate() {
		// Shadows update in LateUpdate, after Update has set this frame's positions. They keep the
		// bike's own z so they stay on its depth plane.
		if(bikeShadow) {
			bikeShadow.UpdateShadow(new Vector3(bikePos.x, bikePos.y, transform.position.z));
		}

		if(riderShadow) {
			riderShadow.UpdateShadow(new Vector3(riderPos.x, riderPos.y, transform.position.z));
		}
	}
}
