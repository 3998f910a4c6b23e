using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;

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
	public string SettingsPath = Path.Combine(Src, "Settings.json");
	/// <summary>The server keeps its players in this file (and starts with those in it).</summary>
	public string PlayersFile;
	static readonly string CertDir = Path.Combine(Path.GetTempPath(), "game-mail-cert");
	Process mail;
	string mailServer;
	/// <summary>False: the game is not told to trust the mail stand-in's certificate.</summary>
	public bool TrustMailCertificate = true;
	public string MailFolder => Path.Combine(DataPath, "mail");

	/// <summary>With a server, the game's cached account is a player who has played the tutorial and used its free avatar change
	/// (or, with newPlayer, none: the first start registers one).</summary>
	public GameRun(bool withServer = true, bool newPlayer = false)
	{
		Directory.CreateDirectory(DataPath);
		if (!withServer)
			return;
		PlayersFile = Path.Combine(DataPath, "players.json");
		RestartServer();
		if (newPlayer)
			return;
		var account = Post("register", new JObject { ["access_type"] = "unknown" });
		ChangePlayer(p => { p["Tutor"] = new JArray(1, 2, 3, 4, 5); p["FreePersonalizations"] = 0; });
		Directory.CreateDirectory(Path.Combine(DataPath, "LinuxPlayer"));
		File.WriteAllText(Path.Combine(DataPath, "LinuxPlayer", "GlobalCache"), new JObject { ["accessId"] = account["access_id"], ["accessType"] = "unknown" }.ToString());
	}

	/// <summary>Posts a request to the server stand-in as the game does, and returns its answer.</summary>
	public JObject Post(string path, JObject body)
	{
		using (var http = new HttpClient())
			return JObject.Parse(http.PostAsync(ServerUrl + path, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
	}

	/// <summary>Stops the server stand-in (if running) and starts it again with the players in PlayersFile.</summary>
	public void RestartServer()
	{
		StopServer();
		server = Start("GameServer.dll", "0", PlayersFile);
		string first = server.StandardOutput.ReadLine();
		ServerUrl = first.Substring(first.IndexOf("http"));
		server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
	}

	/// <summary>Stops the server stand-in; the URL stays, so the game finds no server there.</summary>
	public void StopServer()
	{
		if (server != null && !server.HasExited)
			server.Kill(true);
		server?.WaitForExit();
	}

	/// <summary>Starts the mail stand-in, keeping mails in MailFolder; the game then mails there, trusting its certificate (made by cert.sh).</summary>
	public void StartMail()
	{
		lock (CertDir)
			Process.Start("bash", new[] { Path.Combine(Src, "..", "stubs", "MailServer", "cert.sh"), CertDir }).WaitForExit();
		mail = Start("MailServer.dll", "0", MailFolder, Path.Combine(CertDir, "mail.pem"), Path.Combine(CertDir, "mail.key"));
		string first = mail.StandardOutput.ReadLine();
		mailServer = first.Substring(first.LastIndexOf(' ') + 1);
		mail.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
	}

	/// <summary>Runs the game with the device commands (one a line, `quit` added) and returns all it printed.</summary>
	public string Play(params string[] commands)
	{
		string script = Path.Combine(DataPath, "script-" + Guid.NewGuid().ToString("N") + ".txt");
		File.WriteAllLines(script, commands);
		File.AppendAllText(script, "quit\n");
		return Output(Start("Host.dll", script), 180000, null);
	}

	/// <summary>Runs the game driven through its standard input: each line it prints goes to react, and the commands react
	/// returns are typed in (the game ends at `quit`, or after 400 s); returns all it printed.</summary>
	public string Drive(Func<string, IEnumerable<string>> react)
	{
		Process game = Start("Host.dll");
		return Output(game, 400000, line =>
		{
			foreach (string command in react(line))
				game.StandardInput.WriteLine(command);
		});
	}

	static string Output(Process game, int milliseconds, Action<string> onLine)
	{
		var output = new StringBuilder();
		DataReceivedEventHandler take = (s, e) =>
		{
			if (e.Data == null)
				return;
			lock (output)
			{
				output.AppendLine(e.Data);
				onLine?.Invoke(e.Data);
			}
		};
		game.OutputDataReceived += take;
		game.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		game.BeginOutputReadLine();
		game.BeginErrorReadLine();
		if (!game.WaitForExit(milliseconds))
			game.Kill(true);
		game.WaitForExit();
		lock (output) return output.ToString();
	}

	/// <summary>The first registered player as the server stand-in keeps it.</summary>
	public JObject Player() => (JObject)JArray.Parse(File.ReadAllText(PlayersFile))[0];

	/// <summary>Changes the first registered player on the server between starts (the state playing would have brought).</summary>
	public void ChangePlayer(Action<JObject> change)
	{
		StopServer();
		var players = JArray.Parse(File.ReadAllText(PlayersFile));
		change((JObject)players[0]);
		File.WriteAllText(PlayersFile, players.ToString());
		RestartServer();
	}

	/// <summary>What the n-th `screen` command printed (1 = the first).</summary>
	public static string Screen(string output, int n) => output.Split("> screen")[n];

	/// <summary>What the last `screen` command printed.</summary>
	public static string Screen(string output) => output.Substring(output.LastIndexOf("> screen"));

	Process Start(string dll, params string[] arguments)
	{
		var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Bin };
		info.ArgumentList.Add(Path.Combine(Bin, dll));
		foreach (var argument in arguments)
			info.ArgumentList.Add(argument);
		info.Environment["GAME_DATA"] = DataPath;
		info.Environment["GAME_RESOURCES"] = Path.Combine(Src, "Resources");
		info.Environment["GAME_SETTINGS"] = SettingsPath;
		info.Environment["GAME_SERVER_URL"] = ServerUrl;
		if (mailServer != null)
			info.Environment["GAME_MAIL_SERVER"] = mailServer;
		if (mailServer != null && TrustMailCertificate)
			info.Environment["SSL_CERT_FILE"] = Path.Combine(CertDir, "ca.pem");
		return Process.Start(info);
	}

	static string Here([CallerFilePath] string file = "") => file;

	public void Dispose()
	{
		StopServer();
		if (mail != null && !mail.HasExited)
			mail.Kill(true);
		try { Directory.Delete(DataPath, true); } catch (IOException) { }
	}
}
