// The host's part of the device: the scene table, the prefab table, the boot and the input steps.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
	/// <summary>Scene name to its objects, each "name:Component,Component"; an object gets the parts registered under its name.</summary>
	static readonly Dictionary<string, string[]> scenes = new Dictionary<string, string[]>
	{
		{ "InstallAssets", new[] { "Camera:Camera,UICamera", "InstallAssets:InstallAssets" } },
		{ "MenuScene", new[] { "Camera:Camera,UICamera", "UI Root:UIRoot,MenuRoot" } },
		{ "GameScene", new[] { "Camera:Camera,UICamera", "GameSystem:GameSystem", "LogicSystem:LogicSystem", "MadSkillsPhysics:MadSkillsPhysics" } },
		{ "TrackEditor", new[] { "Camera:Camera,UICamera", "TrackEditor:TrackEditor", "TrackEditorMenu:TrackEditorMenu" } },
		{ "TrackPreview", new[] { "Camera:Camera,UICamera", "TrackPreview:TrackPreview" } },
		{ "BailoutScene", new[] { "Camera:Camera,UICamera", "Bailout:Bailout" } },
	};

	/// <summary>Resources path of each menu, popup and system prefab to the components on its root; a name alone carries the class of that name.</summary>
	static readonly string[] prefabs =
	{
		"MenuSystem", "PopupSystem", "LoadingScreen", "MainMenu", "GameMode", "DivisionSelect", "TrackSelect:UIPanel,TrackSelect", "TrackLeaderboard",
		"JamMain", "JamTrack", "JamEventIntro", "AccountSettingsMenu", "AcedCongrats", "UnlockedDivision", "UnlockedBike", "RaceResults",
		"RaceResultVS", "GameOver", "PVPMegaShowdown", "PVPPauseMenu", "PVPEndRace", "PVPChooseOpponent", "PVPCollect",
		"PvPChallenges:PvPChallengesMenu", "PvPChallengesItem", "Options:OptionsMenu", "Pause:PauseMenu", "Pits", "CustomizeCharacter:UIPanel,CustomizeCharacter",
		"ActivityPopup", "BuyCustomizeItemPopup", "BuyTimePopup", "DownloadTrackPopup", "FindFriend", "JamDivisionUpdate", "LoginFlowAttach",
		"LoginFlowFirst", "LoginFlowNation", "LoginFlowUsername", "PVPResultsPopup", "PVPShareTauntPopup", "PVPTrackSelect", "PVPUseOneClockPopup",
		"PlayerProfilePopup", "PremiumJamPopup", "PremiumTrackPreviewNag", "SendToServerPopup", "SubscribePopup", "TrackEditorTrackOptionsPopup",
		"TweetPopup", "BonusTrackLockedPopup", "PremiumJamNagTeaser", "BuyRockets:BuyRocketsPopup", "FindingOpponent:Animator,FindingOpponentPopup",
		"GoldenFrameUnlocked:GoldenFrameUnlock", "JamTutorialPopup:TutorialPopup", "MessagePopup:MessagePopup,MenuAnimation",
		"PVPCollectPopup:PVPCollect", "RedBullHelmetUnlocked:RedbullHelmetUnlock", "SelectLanguage:SelectLanguagePopup",
		"TrackEditorFileSelectPopup:TrackEditorFileSelect", "InJamTutorial:LocalizedMultiMessagePopup", "LevelBadge", "PitsBikeItem",
		"AchievementNotification:UnityEngine.Animation,AchievementNotification", "DailyRocketNotification:DailyRocket", "PushNotification", "TrackUserInfo",
		"EquipAchievementItem", "Engine_4Stroke:Engine", "RenderPlate", "Atlases/mountain:UIAtlas", "Atlases/desert:UIAtlas", "Lights/MountainLight:UnityEngine.Light,TrackLight",
		"Atlases/stadium:UIAtlas", "Stadium/TrackBlock:MeshRenderer,MeshFilter,TrackBlock", "Lights/DesertLight:UnityEngine.Light,TrackLight", "Lights/StadiumLight:UnityEngine.Light,TrackLight",
	};

	/// <summary>Registers the code that adds a prefab's named parts (see Host.PrefabParts).</summary>
	static bool Parts(string prefab, Action<GameObject> parts)
	{
		Host.PrefabParts[prefab] = parts;
		return true;
	}

	/// <summary>Adds a child holding the components (each filled as a prefab part) and returns it.</summary>
	static GameObject Child(GameObject parent, string name, params string[] components)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		foreach (var t in components.Select(Find))
			Host.Fill(go.AddComponent(t));
		return go;
	}

	/// <summary>Sets a field, public or serialized, of a component or other object (or of its base class) by name.</summary>
	static void Set(object c, string field, object value)
	{
		const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
		var t = c.GetType();
		while (t.GetField(field, any) == null)
			t = t.BaseType;
		t.GetField(field, any).SetValue(c, value);
	}

	public static Type Find(string name)
	{
		return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name)).FirstOrDefault(t => t != null);
	}

	static Type[] Types(string list)
	{
		return list.Split(',').Select(Find).Where(t => t != null).ToArray();
	}

	/// <summary>Starts the engine on a data folder (null: the setting, else a fresh one), loads the boot scene and runs frames until the game leaves it.</summary>
	public static void Boot(string dataFolder = null)
	{
		Host.Start(dataFolder);
		foreach (var scene in scenes)
		{
			var objects = scene.Value;
			Host.Scenes[scene.Key] = () =>
			{
				foreach (var spec in objects)
				{
					var go = new GameObject(spec.Split(':')[0]);
					foreach (var t in Types(spec.Split(':')[1]))
						if (go.GetComponent(t) == null)
							go.AddComponent(t);
					if (Host.PrefabParts.TryGetValue(go.name, out var parts))
						parts(go);
					foreach (var t in Types(spec.Split(':')[1]))
						Host.Fill(go.GetComponent(t));
				}
			};
		}
		foreach (var spec in prefabs)
		{
			var parts = spec.Split(':');
			Host.Prefabs[parts[0]] = Types(parts.Length > 1 ? parts[1] : parts[0]);
		}
		Application.LoadLevel("InstallAssets");
		for (int i = 0; i < 600 && Application.loadedLevelName == "InstallAssets"; i++)
			Host.RunFrame();
		Host.RunFrames(10);
	}

	/// <summary>Runs the steps (see README); returns false on an unknown step.</summary>
	public static bool Run(IList<string> args)
	{
		for (int i = 0; i < args.Count; i++)
		{
			switch (args[i])
			{
				case "frames": Host.RunFrames(int.Parse(args[++i])); break;
				case "click": Click(args[++i], i + 1 < args.Count && !steps.Contains(args[i + 1]) ? args[++i] : null); break;
				case "hold":
					string button = args[++i];
					Input.SetButton(button, true);
					Host.RunFrames(int.Parse(args[++i]));
					Input.SetButton(button, false);
					Host.RunFrame();
					break;
				case "key":
					var key = (KeyCode)Enum.Parse(typeof(KeyCode), args[++i]);
					Input.SetKey(key, true);
					Host.RunFrame();
					Input.SetKey(key, false);
					Host.RunFrame();
					break;
				case "type":
					// Typing goes to the field last tapped, else to the newest field on the screen, as a tap on it would choose.
					if (UIInput.selection == null)
						UICamera.Tap(Host.AllObjects.Where(g => g.activeInHierarchy && g.GetComponent<UIInput>() != null).LastOrDefault());
					UIInput.TypeIntoSelected(args[++i]);
					Host.RunFrame();
					break;
				case "dump": Console.Write(Dump()); break;
				default: Console.Error.WriteLine("unknown step " + args[i]); return false;
			}
		}
		return true;
	}

	static readonly string[] steps = { "frames", "click", "hold", "key", "type", "dump" };

	/// <summary>
	/// Taps the active button whose handler is function (and whose arguments hold arg, or whose
	/// item, the button's parent, is named arg). The prefabs
	/// here carry no buttons, so a click target that has the handler gets its button as the prefab
	/// would hold it.
	/// </summary>
	public static bool Click(string function, string arg = null)
	{
		Type buttonType = Find("MenuButton"), targetType = Find("ClickTarget");
		var active = Host.AllObjects.Where(g => g.activeInHierarchy).Reverse().ToList();
		var button = active.SelectMany(g => g.GetComponents(buttonType)).FirstOrDefault(b =>
			"OnClick" + buttonType.GetField("functionName").GetValue(b) == function
			&& (arg == null || ((List<string>)buttonType.GetField("arguments").GetValue(b)).Contains(arg) || b.transform.parent.name == arg));
		if (button == null)
		{
			var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
			var target = active.SelectMany(g => g.GetComponents<MonoBehaviour>()).FirstOrDefault(t => t.GetType().GetMethod(function, flags) != null);
			if (target == null)
			{
				Console.WriteLine("no active button for " + function);
				return false;
			}
			var go = new GameObject("Button " + function);
			go.transform.parent = target.transform;
			if (targetType.IsInstanceOfType(target))
			{
				button = go.AddComponent(buttonType);
				Host.Fill(button);
				buttonType.GetField("functionName").SetValue(button, function.Substring("OnClick".Length));
				buttonType.GetField("clickTarget").SetValue(button, target);
				if (arg != null)
					((List<string>)buttonType.GetField("arguments").GetValue(button)).Add(arg);
			}
			else
			{
				// A plain UI button whose click runs the handler, as NGUI's inspector wires it.
				var method = target.GetType().GetMethod(function, flags);
				button = go.AddComponent<UIButton>();
				((UIButton)button).onClick.Add(new EventDelegate(() => method.Invoke(target, null)));
			}
		}
		bool tapped = UICamera.Tap(button.gameObject);
		Host.RunFrame();
		return tapped;
	}

	/// <summary>The scene, the menu and popup stacks (bottom first), the text of every shown label, the name of every shown sprite and the menu bikes.</summary>
	public static string Dump()
	{
		var text = new System.Text.StringBuilder("scene: " + Application.loadedLevelName + "\n");
		Type stackType = Find("MenuStack");
		foreach (var system in new[] { "MenuSystem", "PopupSystem" })
		{
			var owner = UnityEngine.Object.FindObjectOfType(Find(system)) as Component;
			var stack = owner == null ? null : owner.GetComponent(stackType);
			var menus = stack == null ? null : stackType.GetField("menuStack", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(stack) as System.Collections.IEnumerable;
			text.Append(system + ": " + (menus == null ? "-" : string.Join(" > ", menus.Cast<UnityEngine.Object>().Reverse().Select(m => m.name))) + "\n");
		}
		foreach (var widget in Host.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<UIWidget>()).Where(w => w.enabled))
		{
			string shown = widget is UILabel ? ((UILabel)widget).text : widget is UISprite ? ((UISprite)widget).spriteName : null;
			if (!string.IsNullOrEmpty(shown))
				text.Append((widget is UILabel ? "label " : "sprite ") + widget.gameObject.name + ": " + shown + "\n");
		}
		// A bike shown in a menu: the first colour of its drawn parts and its plate.
		foreach (var bike in Host.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MenuBike>()))
		{
			var parts = new[] { BikePart.Bike, BikePart.Body, BikePart.FrontWheel, BikePart.RearWheel }.Where(p => bike.bikeNode[p] != null && bike.bikeNode[p].skinPart.colors != null);
			text.Append("bike: " + string.Join(", ", parts.Select(p => p + " " + ColorUtil.ColorToHex(bike.bikeNode[p].skinPart.colors[0].color))) + ", plate " + bike.bikeNode.skin.numberPlateText + "\n");
		}
		return text.ToString();
	}
}
