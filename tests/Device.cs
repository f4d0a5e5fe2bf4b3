using System;
using System.IO;
using UnityEngine;

/// <summary>A fresh device for each test: the host boots the game into the main menu, as the start command does.</summary>
public static class Device
{
	public static string BootToMenu()
	{
		string folder = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
		GameHost.Boot(folder);
		return folder;
	}
}
