using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Runs the game's start (stubs/Host) as a user does, driven by a device script, against a server stand-in of
/// its own on a free loopback port (or none), with its own persistent data folder.
/// </summary>
public sealed class GameRun : IDisposable
{
	static readonly string Bin = AppContext.BaseDirectory;
	static readonly string Src = Path.GetFullPath(Path.Combine(Here(), "..", "..", "..", "src"));
	Process server;
	public readonly string DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
	public string ServerUrl { get; private set; } = "http://127.0.0.1:9/";

	public GameRun(bool withServer = true)
	{
		Directory.CreateDirectory(DataPath);
		if (!withServer)
			return;
		server = Start("GameServer.dll", "0");
		string first = server.StandardOutput.ReadLine();
		ServerUrl = first.Substring(first.IndexOf("http"));
		server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
	}

	/// <summary>Runs the game with the device commands (one a line, `quit` added) and returns all it printed.</summary>
	public string Play(params string[] commands)
	{
		string script = Path.Combine(DataPath, "script.txt");
		File.WriteAllLines(script, commands);
		File.AppendAllText(script, "quit\n");
		Process game = Start("Host.dll", script);
		var output = new StringBuilder();
		game.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		game.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		game.BeginOutputReadLine();
		game.BeginErrorReadLine();
		if (!game.WaitForExit(180000))
			game.Kill(true);
		game.WaitForExit();
		lock (output) return output.ToString();
	}

	Process Start(string dll, string argument)
	{
		var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Bin };
		info.ArgumentList.Add(Path.Combine(Bin, dll));
		info.ArgumentList.Add(argument);
		info.Environment["GAME_DATA"] = DataPath;
		info.Environment["GAME_RESOURCES"] = Path.Combine(Src, "Resources");
		info.Environment["GAME_SETTINGS"] = Path.Combine(Src, "Settings.json");
		info.Environment["GAME_SERVER_URL"] = ServerUrl;
		return Process.Start(info);
	}

	static string Here([CallerFilePath] string file = "") => file;

	public void Dispose()
	{
		if (server != null && !server.HasExited)
			server.Kill(true);
		try { Directory.Delete(DataPath, true); } catch (IOException) { }
	}
}
