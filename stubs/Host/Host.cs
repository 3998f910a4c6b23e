// Stand-in for the Unity player host (the engine can't be had here): creates the first scene's objects from
// the settings file's "Scene" list, points the game at GAME_SERVER_URL / GAME_MAIL_SERVER (host:port) when set,
// starts the console device and runs the player loop until quit.
using System;
using UnityEngine;

static class Host
{
	static void Main(string[] args)
	{
		// "Scene" lists prefab names, or {"name", "tag", "parent", "components", fields...} for a plain object.
		PrefabBuilder.SpawnScene();
		var serverUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		if (!string.IsNullOrEmpty(serverUrl)) App.Instance.prodLoginUrl = serverUrl.TrimEnd('/') + "/";
		var mailServer = Environment.GetEnvironmentVariable("GAME_MAIL_SERVER")?.Split(':');
		if (mailServer?.Length == 2) (Logger.Instance.mailHost, Logger.Instance.mailPort) = (mailServer[0], int.Parse(mailServer[1]));
		ConsoleDevice.Start(args.Length > 0 ? args[0] : null, args.Length == 0);
		EngineLoop.Run();
	}
}
