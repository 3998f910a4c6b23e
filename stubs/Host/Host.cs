// Stand-in for the Unity player host (the engine can't be had here): creates the first scene's objects from
// the settings file's "Scene" list, starts the console device and runs the player loop until quit.
using System;
using System.IO;
using UnityEngine;

static class Host
{
	static void Main(string[] args)
	{
		Default("GAME_RESOURCES", "Resources");
		Default("GAME_SETTINGS", "Settings.json");
		// "Scene" lists prefab names, or {"name", "tag", "parent", "components", fields...} for a plain object.
		PrefabBuilder.SpawnScene();
		var serverUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		if (!string.IsNullOrEmpty(serverUrl)) App.Instance.prodLoginUrl = serverUrl.TrimEnd('/') + "/";
		ConsoleDevice.Start(args.Length > 0 ? args[0] : null, args.Length == 0);
		EngineLoop.Run();
	}

	static void Default(string variable, string inSrc)
	{
		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable))) return;
		foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj")))
				{
					Environment.SetEnvironmentVariable(variable, Path.Combine(dir.FullName, "src", inSrc));
					return;
				}
	}
}
