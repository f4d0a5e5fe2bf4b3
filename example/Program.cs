// The host: sets up the stand-in engine with the scene and prefab tables, boots, runs the steps given as arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static class Program
{
	static readonly Dictionary<string, string[]> sceneObjects = new Dictionary<string, string[]>
	{
		{ "InstallAssets", new[] { "UI Root:UIRoot,MenuRoot", "Camera:Camera,UICamera", "InstallAssets:InstallAssets" } },
		{ "MenuScene", new[] { "UI Root:UIRoot,MenuRoot", "Camera:Camera,UICamera" } },
		{ "GameScene", new[] { "Camera:Camera,UICamera", "GameSystem:GameSystem" } },
		{ "TrackEditor", new[] { "Camera:Camera,UICamera", "TrackEditor:TrackEditor" } },
		{ "TrackPreview", new[] { "Camera:Camera,UICamera", "TrackPreview:TrackPreview" } },
		{ "BailoutScene", new[] { "UI Root:UIRoot", "Camera:Camera,UICamera", "Bailout:Bailout" } },
	};

	static Type Find(string name)
	{
		return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
	}

	static void Spawn(string spec)
	{
		var parts = spec.Split(':');
		var go = new GameObject(parts[0]);
		foreach (var t in parts[1].Split(',').Select(Find).Where(t => t != null))
			Host.Fill(go.GetComponent(t) ?? go.AddComponent(t));
	}

	static int Main(string[] args)
	{
		Host.Start();
		foreach (var scene in sceneObjects)
		{
			var specs = scene.Value;
			Host.Scenes[scene.Key] = () => { foreach (var s in specs) Spawn(s); };
		}
		Application.LoadLevel("InstallAssets");
		Host.RunFrames(3);
		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "frames": Host.RunFrames(int.Parse(args[++i])); break;
				case "click": Click(args[++i], i + 1 < args.Length && !IsStep(args[i + 1]) ? args[++i] : null); break;
				case "hold":
					Input.SetButton(args[++i], true);
					Host.RunFrames(int.Parse(args[++i]));
					Input.SetButton(args[i - 1], false);
					Host.RunFrame();
					break;
				case "key":
					var key = (KeyCode)Enum.Parse(typeof(KeyCode), args[++i]);
					Input.SetKey(key, true); Host.RunFrame();
					Input.SetKey(key, false); Host.RunFrame();
					break;
				case "type": UIInput.TypeIntoSelected(args[++i]); Host.RunFrame(); break;
				case "dump": Dump(); break;
				default: Console.Error.WriteLine("unknown step " + args[i]); return 2;
			}
		}
		return 0;
	}

	static bool IsStep(string s)
	{
		return new[] { "frames", "click", "hold", "key", "type", "dump" }.Contains(s);
	}

	static void Click(string function, string arg)
	{
		var menuButton = Find("MenuButton");
		var button = Host.AllObjects.Where(g => g.activeInHierarchy)
			.SelectMany(g => menuButton == null ? new Component[0] : g.GetComponents(menuButton))
			.FirstOrDefault(b => (string)menuButton.GetField("functionName").GetValue(b) == function
				&& (arg == null || ((List<string>)menuButton.GetField("arguments").GetValue(b)).Contains(arg)));
		if (button == null)
		{
			Console.WriteLine("no active button for " + function + (arg == null ? "" : " " + arg));
			return;
		}
		UICamera.Tap(button.gameObject);
		Host.RunFrame();
	}

	static void Dump()
	{
		Console.WriteLine("scene: " + Application.loadedLevelName);
		var stackType = Find("MenuStack");
		foreach (var system in new[] { "MenuSystem", "PopupSystem" })
		{
			var t = Find(system);
			var owner = t == null ? null : UnityEngine.Object.FindObjectOfType(t) as Component;
			var stack = owner == null ? null : owner.GetComponent(stackType);
			var menus = stack == null ? null : stackType.GetField("menuStack", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(stack) as System.Collections.IEnumerable;
			Console.WriteLine(system + ": " + (menus == null ? "-" : string.Join(" > ", menus.Cast<UnityEngine.Object>().Reverse().Select(m => m.name))));
		}
		foreach (var label in Host.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<UILabel>()))
			if (!string.IsNullOrEmpty(label.text))
				Console.WriteLine("label " + label.gameObject.name + ": " + label.text);
	}
}
