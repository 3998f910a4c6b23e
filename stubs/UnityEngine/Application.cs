// Stand-in for UnityEngine's Application (the engine can't be had here): a desktop player in English,
// data kept under GAME_DATA, the URL opener prints the URL, Quit ends EngineLoop.Run.
using System;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXPlayer, IPhonePlayer, Android, LinuxPlayer }
	public enum SystemLanguage { Afrikaans, English, Russian, Ukrainian, Unknown }
	public enum LogType { Error, Assert, Warning, Log, Exception }

	public sealed class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;

		static string dataPath;
		static bool logging;

		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static SystemLanguage systemLanguage => SystemLanguage.English;
		public static bool isEditor => false;
		public static bool isMobilePlatform => false;
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;
		public static string bundleIdentifier => "com.game.client";

		public static string persistentDataPath
		{
			get
			{
				if (dataPath == null)
				{
					dataPath = Environment.GetEnvironmentVariable("GAME_DATA");
					if (string.IsNullOrEmpty(dataPath))
						dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "game");
					Directory.CreateDirectory(dataPath);
				}
				return dataPath;
			}
		}

		public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
		public static void Quit() => EngineLoop.quit = true;

		internal static void Log(string condition, string stackTrace, LogType type)
		{
			if (logging) return;
			logging = true;
			try { logMessageReceived?.Invoke(condition, stackTrace, type); }
			catch (Exception e) { Console.WriteLine("Exception in a log handler: " + e); }
			finally { logging = false; }
		}
	}
}
