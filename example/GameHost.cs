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
		"JamMain:UnityEngine.Animation,JamMain,MenuAnimation", "JamTrack", "JamEventIntro", "AccountSettingsMenu", "AcedCongrats", "UnlockedDivision", "UnlockedBike", "RaceResults",
		"RaceResultVS", "GameOver", "PVPMegaShowdown", "PVPPauseMenu", "PVPEndRace", "PVPChooseOpponent", "PVPCollect",
		"PvPChallenges:PvPChallengesMenu", "PvPChallengesItem", "Options:OptionsMenu", "Pause:PauseMenu", "Pits", "CustomizeCharacter:UIPanel,CustomizeCharacter",
		"ActivityPopup", "BuyCustomizeItemPopup", "BuyTimePopup", "DownloadTrackPopup", "FindFriend", "JamDivisionUpdate", "LoginFlowAttach",
		"LoginFlowFirst", "LoginFlowNation", "LoginFlowUsername", "PVPResultsPopup", "PVPShareTauntPopup", "PVPTrackSelect", "PVPUseOneClockPopup",
		"PlayerProfilePopup", "PremiumJamPopup", "MultiOpponentIntroPopup", "PremiumTrackPreviewNag", "SendToServerPopup", "SubscribePopup", "TrackEditorTrackOptionsPopup",
		"TweetPopup", "BonusTrackLockedPopup", "PremiumJamNagTeaser", "BuyRockets:BuyRocketsPopup", "FindingOpponent:Animator,FindingOpponentPopup",
		"GoldenFrameUnlocked:GoldenFrameUnlock", "JamTutorialPopup:TutorialPopup", "MessagePopup:MessagePopup,MenuAnimation",
		"PVPCollectPopup:PVPCollect", "RedBullHelmetUnlocked:RedbullHelmetUnlock", "SelectLanguage:SelectLanguagePopup",
		"TrackEditorFileSelectPopup:TrackEditorFileSelect", "InJamTutorial:LocalizedMultiMessagePopup", "LevelBadge", "PitsBikeItem",
		"AchievementNotification:UnityEngine.Animation,AchievementNotification", "DailyRocketNotification:DailyRocket", "PushNotification", "TrackUserInfo",
		"EquipAchievementItem", "Engine_4Stroke:Engine", "RenderPlate", "Atlases/mountain:UIAtlas", "Atlases/desert:UIAtlas", "Lights/MountainLight:UnityEngine.Light,TrackLight",
		"Lights/DesertLight:UnityEngine.Light,TrackLight", "Lights/StadiumLight:UnityEngine.Light,TrackLight", "Atlases/stadium:UIAtlas",
		"Stadium/TrackBlock:UnityEngine.MeshRenderer,UnityEngine.MeshFilter,TrackBlock",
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
					// BUTTON+BUTTON holds them together, as two thumbs would.
					string[] buttons = args[++i].Split('+');
					foreach (string button in buttons)
						Input.SetButton(button, true);
					Host.RunFrames(int.Parse(args[++i]));
					foreach (string button in buttons)
						Input.SetButton(button, false);
					Host.RunFrame();
					break;
				case "key":
					var keys = args[++i].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToList();
					keys.ForEach(k => Input.SetKey(k, true));
					Host.RunFrame();
					for (int k = keys.Count - 1; k >= 0; k--)
					{
						Input.SetKey(keys[k], false);
						Host.RunFrame();
					}
					break;
				case "drag":
					var from = new Vector3(int.Parse(args[++i]), int.Parse(args[++i]));
					var to = new Vector3(int.Parse(args[++i]), int.Parse(args[++i]));
					Input.SetMouseButton(0, true);
					for (int f = 0; f <= 10; f++)
					{
						Input.SetMousePosition(Vector3.Lerp(from, to, f / 10f));
						Host.RunFrame();
					}
					Input.SetMouseButton(0, false);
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
				// Every clip the audio stand-in has played so far, in order.
				case "sounds": Console.WriteLine("sounds: " + string.Join(", ", AudioSource.played)); break;
				default: Console.Error.WriteLine("unknown step " + args[i]); return false;
			}
		}
		return true;
	}

	static readonly string[] steps = { "frames", "click", "hold", "key", "drag", "type", "dump", "sounds" };

	/// <summary>
	/// Taps the active button whose handler is function (and whose arguments hold arg, or whose
	/// item, the button's parent, is named arg), else the toggle named arg that runs it. The prefabs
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
		var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
		// A toggle (named arg) whose change runs the handler.
		button = button ?? active.SelectMany(g => g.GetComponents<UIToggle>()).FirstOrDefault(t => (arg == null || t.name == arg)
			&& t.onChange.Any(d => (string)typeof(EventDelegate).GetField("mMethodName", flags).GetValue(d) == function));
		if (button == null)
		{
			var target = active.SelectMany(g => g.GetComponents<MonoBehaviour>()).FirstOrDefault(t => t.GetType().GetMethod(function, flags) != null);
			if (target == null || !function.StartsWith("OnClick"))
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

	/// <summary>The scene, the menu and popup stacks (bottom first), the text of every shown label, the name of every shown sprite, the size of every shown texture, the state of every shown toggle, the menu bikes and the replayed runs.</summary>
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
			var picture = widget is UITexture ? ((UITexture)widget).mainTexture : null;
			string shown = widget is UILabel ? ((UILabel)widget).text : widget is UISprite ? ((UISprite)widget).spriteName : picture != null ? picture.width + "x" + picture.height : null;
			if (!string.IsNullOrEmpty(shown))
				text.Append((widget is UILabel ? "label " : widget is UISprite ? "sprite " : "texture ") + widget.gameObject.name + ": " + shown + "\n");
		}
		foreach (var toggle in Host.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<UIToggle>()))
			text.Append("toggle " + toggle.name + ": " + (toggle.value ? "on" : "off") + "\n");
		// A bike shown in a menu: the first colour of its drawn parts and its plate.
		foreach (var bike in Host.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MenuBike>()))
		{
			var parts = new[] { BikePart.Bike, BikePart.Body, BikePart.FrontWheel, BikePart.RearWheel }.Where(p => bike.bikeNode[p] != null && bike.bikeNode[p].skinPart.colors != null);
			text.Append("bike: " + string.Join(", ", parts.Select(p => p + " " + ColorUtil.ColorToHex(bike.bikeNode[p].skinPart.colors[0].color))) + ", plate " + bike.bikeNode.skin.numberPlateText + "\n");
		}
		// The recorded runs a race replays: whose each is and its finish time.
		var race = UnityEngine.Object.FindObjectOfType<GameSystem>();
		for (int i = 0; race != null && race.opponents != null && i < Math.Min(race.replayBikeCount, race.opponents.Length); i++)
			text.Append("replay: " + race.opponents[i].name + " " + RaceTimeUtil.FormatTime(race.GetReplayBike(i).replay.opponentFinishTime, "-") + "\n");
		return text.ToString();
	}
}
