using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// The game as a device runs it. The game keeps its start-up state in statics, so one test process
/// boots it once (as the game's own test scene did); a test that needs a fresh start, or a restart
/// on the same data, runs the start command as its own process.
/// </summary>
public static class Device
{
	static bool booted;

	public static void Boot()
	{
		if (!booted)
			GameHost.Boot(NewDataFolder());
		booted = true;
	}

	public static string NewDataFolder()
	{
		return Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
	}

	/// <summary>Runs the start command on the data folder with the steps and returns what it printed.</summary>
	public static string Start(string dataFolder, params string[] steps)
	{
		var info = new ProcessStartInfo("dotnet")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = AppContext.BaseDirectory,
		};
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
		foreach (string step in steps)
			info.ArgumentList.Add(step);
		info.Environment["GAME_DATA_DIR"] = dataFolder;
		using (var process = Process.Start(info))
		{
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output + error.Result;
		}
	}
}
