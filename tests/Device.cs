using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
		StartServer();
		if (!booted)
			GameHost.Boot(NewDataFolder());
		booted = true;
	}

	public static string NewDataFolder()
	{
		return Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
	}

	static Process server;
	static bool serverChecked;

	/// <summary>
	/// Gives the game (and the programs Start runs) the game server stand-in at GAME_SERVER_URL: the
	/// one already there when it answers (CI starts one), else one started here on a free port.
	/// </summary>
	public static void StartServer()
	{
		string url = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		if (serverChecked)
			return;
		serverChecked = true;
		if (url != null && Answers(new Uri(url)))
			return;
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var root = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "GameServer")))
			root = root.Parent;
		var info = new ProcessStartInfo("dotnet") { WorkingDirectory = root.FullName, RedirectStandardOutput = true };
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
		info.Environment["GAME_SERVER_PORT"] = port.ToString();
		server = Process.Start(info);
		server.BeginOutputReadLine();
		AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
		url = "http://127.0.0.1:" + port + "/";
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
		for (int i = 0; i < 100 && !Answers(new Uri(url)); i++)
			Thread.Sleep(100);
	}

	static bool Answers(Uri url)
	{
		try
		{
			using (new TcpClient(url.Host, url.Port))
				return true;
		}
		catch (SocketException)
		{
			return false;
		}
	}

	/// <summary>Runs the start command on the data folder with the steps and returns what it printed.</summary>
	public static string Start(string dataFolder, params string[] steps)
	{
		StartServer();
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

/// <summary>
/// The in-process tests share one running game, so they run in a fixed order: those that need a
/// player who has bought nothing first, the store and the game's own suites last.
/// </summary>
public class InProcessOrder : Xunit.ITestCollectionOrderer
{
	static readonly string[] first = { "StartTests", "AdsAnalyticsTests", "AchievementTests", "RaceTests", "CareerTests", "OnlineTests" };

	public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections)
	{
		return System.Linq.Enumerable.OrderBy(collections, c =>
		{
			int i = System.Array.FindIndex(first, name => c.DisplayName.EndsWith(" " + name));
			return (i < 0 ? first.Length : i) + c.DisplayName;
		}, System.StringComparer.Ordinal);
	}
}
