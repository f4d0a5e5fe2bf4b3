// The race scene's parts: the game system's bike, replay and track prefabs, camera and HUD; the results screen, plate renderer, lights and atlases.
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
	static readonly bool raceParts = Parts("GameSystem", go =>
	{
		var dust = Prefab("DustEmitter", "DustEmitter", "dustPrefab", Prefab("Dust", "DustParticleSystem"),
			"lumpsPrefab", Prefab("Lumps", "DustParticleSystem", "particlesPerSecond", 20f, "particleSize", 0.15f, "throwSpeed", 5f),
			"contactCooldown", 6f, "throttlePowerIncrease", 0.5f, "throttlePowerDecrease", 1f, "throttlePowerPenetrationBoost", 2f,
			"throttlePowerAngVelBoost", 0.5f, "strengthFalloff", 0.1f, "minAngVel", 5f, "maxAngVel", 40f, "maxPenetration", 0.05f);
		var track = Prefab("Track", "UnityEngine.MeshRenderer,TrackMesh");
		Component system = go.GetComponent(Find("GameSystem"));
		Set(system, "bikePrefab", Prefab("Bike", "PlayerBike", "dustPrefab", dust));
		Set(system, "replayBikePrefab", Prefab("ReplayBike", "ReplayBike", "dustPrefab", dust));
		var side = Prefab("TrackSide", "TrackSideMesh", "skirtBaseMaterial", new Material(Shader.Find("Unlit/Color")));
		Set(system, "trackLayerPrefab", Prefab("TrackLayer", "TrackLayer", "trackPrefab", track, "trackSideFarPrefab", side,
			"trackSideNearPrefab", side, "finishLineShader", Shader.Find("Drasania/Alpha Blend")));
		Set(system, "bikeStartX", 39.6f);
		var camera = Node(go, "Bike Camera", "UnityEngine.Camera,BikeCamera");
		camera.gameObject.tag = "MainCamera";
		Set(system, "bikeCamera", camera);
		Set(system, "hud", Hud(go));
	});

	// The race HUD: throttle, brake, idle, lean, rocket, restart and pause buttons (each a collider with its
	// image as first child), the lap strip and the rest the HUD fills in.
	static Component Hud(GameObject parent)
	{
		var hud = new GameObject("HUD");
		hud.transform.parent = parent.transform;
		var pedals = Node(hud, "Pedals", "UIAnchor").gameObject;
		var lean = Node(hud, "Lean", "UIAnchor").gameObject;
		var rocket = Button(hud, "Rocket");
		var restart = Node(hud, "Restart", "UIWidget").gameObject;
		var buttons = new[] { Button(pedals, "Accelerate"), Button(pedals, "Brake"), Button(pedals, "Idle"), Button(lean, "LeanLeft"), Button(lean, "LeanRight") };
		var labels = new UILabel[4];
		for (int i = 0; i < labels.Length; i++)
			labels[i] = (UILabel)Node(hud, "Lap" + i, "UILabel");
		var refs = System.Activator.CreateInstance(Find("LapStrip+References"));
		foreach (var (field, value) in new (string, object)[] { ("lapLabel", labels[0]), ("lapShadowLabel", labels[1]), ("valueLabel", labels[2]),
			("valueShadowLabel", labels[3]), ("stripSprite", Node(hud, "Strip", "UISprite")), ("stripAnimation", StripAnimation(hud)),
			("lapAnimation", Node(hud, "LapAnimation", "UnityEngine.Animation")), ("valueAnimation", Node(hud, "ValueAnimation", "UnityEngine.Animation")) })
			refs.GetType().GetField(field).SetValue(refs, value);
		foreach (var t in Types("UIRoot,HUD"))
			hud.AddComponent(t);
		// The restart button's animator highlights it after a crash.
		var restartButton = Button(restart, "Restart").gameObject;
		restartButton.AddComponent<Animator>();
		return Setup(hud.GetComponent(Find("HUD")), "accelerateAndBrake", pedals, "accelerate", buttons[0].gameObject, "brake", buttons[1].gameObject,
			"idle", buttons[2].gameObject, "lean", lean, "leanLeft", buttons[3].gameObject, "leanRight", buttons[4].gameObject, "rocket", rocket.gameObject,
			"rocketButton", rocket, "restart", restart, "restartButton", restartButton, "pauseIcon", Button(hud, "Pause").gameObject,
			"bikeControlButtons", buttons, "stripLap", Node(hud, "LapStrip", "LapStrip", "refs", refs));
	}

	/// <summary>The lap banner's animation, whose clip keeps it up for two seconds.</summary>
	static Animation StripAnimation(GameObject hud)
	{
		var animation = (Animation)Node(hud, "StripAnimation", "UnityEngine.Animation");
		animation.clip = new AnimationClip { name = "LapStrip", length = 2f };
		return animation;
	}

	/// <summary>A HUD button of that type: its collider, with the button's image as first child.</summary>
	static BoxCollider Button(GameObject parent, string type)
	{
		var button = Node(parent, type, "UnityEngine.BoxCollider,HUDButton", "type", System.Enum.Parse(Find("HUDButton+Type"), type));
		Node(button.gameObject, "Image", "UISprite");
		return button.GetComponent<BoxCollider>();
	}

	/// <summary>A child holding the components (the last one returned), given the field values before the rest is filled.</summary>
	static Component Node(GameObject parent, string name, string types, params object[] fields)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		foreach (var t in Types(types))
			if (go.GetComponent(t) == null)
				go.AddComponent(t);
		return Setup(go.GetComponent(Types(types).Last()), fields);
	}

	static Component Setup(Component c, params object[] fields)
	{
		for (int i = 0; i < fields.Length; i += 2)
			Set(c, (string)fields[i], fields[i + 1]);
		foreach (var k in c.GetComponents<Component>())
			if (!(k is Transform))
				Host.Fill(k);
		return c;
	}

	// The results screen: Next, Restart and Exit buttons (shown once the level is finished), the tweet bubble and the ranked row template.
	static readonly bool resultParts = Parts("RaceResultVS", go =>
	{
		var menu = go.GetComponent(Find("RaceResultVS"));
		var buttons = Node(go, "Buttons", "UIWidget").gameObject;
		var bubble = Node(go, "Speech Bubble", "UIWidget").gameObject;
		Node(bubble, "Text", "UILabel");
		Node(bubble, "Bubble", "UISprite");
		Setup(menu, "buttonAnimations", buttons, "tweetSpeechBubble", bubble, "restartButton", MenuButton(buttons, "Restart", menu),
			"exitToMenuButton", MenuButton(buttons, "ExitToMenu", menu), "tweetButton", MenuButton(bubble, "Tweet", menu));
		MenuButton(buttons, "Next", menu);
	});

	static Component MenuButton(GameObject parent, string function, Component target)
	{
		return Node(parent, function, "MenuButton", "functionName", function, "clickTarget", target);
	}

	// The number plate renderer: a camera that sees a panel holding the plate's label, sprite and emoji.
	static readonly bool plateParts = Parts("RenderPlate", go =>
	{
		Child(go, "Camera", "UnityEngine.Camera", "RenderState");
		var panel = Child(go, "Panel", "UIPanel");
		var plate = go.GetComponent(Find("RenderPlate"));
		Set(plate, "label", Child(panel, "Label", "UILabel").GetComponent<UILabel>());
		Set(plate, "sprite", Child(panel, "Ace", "UISprite").GetComponent<UISprite>());
		Set(plate, "emoji", Child(panel, "Emoji", "UITexture").GetComponent<UITexture>());
	});

	// Each environment's light: its direction, colour and the ambient colour the track is lit with.
	static readonly bool lightParts = Light("Mountain", 0.55f) && Light("Desert", 0.65f) && Light("Stadium", 0.5f);

	static bool Light(string environment, float ambient)
	{
		return Parts("Lights/" + environment + "Light", go =>
		{
			go.transform.localRotation = Quaternion.Euler(50, -30, 0);
			Set(go.GetComponent(Find("TrackLight")), "ambientLight", new Color(ambient, ambient, ambient, 1));
			go.GetComponent<Light>().intensity = 0.6f;
		});
	}

	// Each environment's atlas: the track side, fence and rock sprites that its environment file and the track layer name.
	static readonly bool atlasParts = Atlas("mountain", "mountain_side_back_00", "mountain_side_back_01", "mountain_side_front_00", "mountain_side_front_01",
			"mountain_fence_near_00", "mountain_fence_far_00", "mountain_rock_back_00", "mountain_rock_back_01", "mountain_rock_back_02",
			"mountain_rock_front_00", "mountain_rock_front_01")
		&& Atlas("desert", "desert_side_back_00", "desert_side_back_01", "desert_side_front_00", "desert_side_front_01",
			"desert_trackprops_bush_1", "desert_trackprops_bush_2", "desert_trackprops_rock_1", "desert_trackprops_rock_2")
		&& Atlas("stadium", "box_blue", "box_red", "cylinder_blue");

	static bool Atlas(string environment, params string[] sprites)
	{
		return Parts("Atlases/" + environment, go =>
		{
			var atlas = go.GetComponent<UIAtlas>();
			atlas.spriteMaterial = new Material(Shader.Find("Unlit/Transparent Colored")) { mainTexture = new Texture2D(2048, 2048) };
			for (int i = 0; i < sprites.Length; i++)
				atlas.spriteList.Add(new UISpriteData { name = sprites[i], x = i % 8 * 256, y = i / 8 * 128, width = 256, height = 128 });
		});
	}

	/// <summary>A prefab asset of the components (the last one returned) with the given field values, as the scene holds it.</summary>
	static Component Prefab(string name, string types, params object[] fields)
	{
		var type = Types(types).Last();
		Host.Prefabs["Race/" + name] = Types(types);
		Parts("Race/" + name, go =>
		{
			for (int i = 0; i < fields.Length; i += 2)
				Set(go.GetComponent(type), (string)fields[i], fields[i + 1]);
		});
		return (Component)Resources.Load("Race/" + name, type);
	}
}
