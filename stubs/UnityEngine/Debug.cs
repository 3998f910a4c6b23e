// Stand-in for UnityEngine's Debug (the engine can't be had here): messages go to the console and to
// Application.logMessageReceived (on the main thread).
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) => Write(message, LogType.Log, "");
		public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
		public static void LogWarning(object message) => Write(message, LogType.Warning, "");
		public static void LogError(object message) => Write(message, LogType.Error, Environment.StackTrace);
		public static void LogException(Exception exception) => Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
		/// <summary>
		/// Both draw methods do nothing here, whereas Unity draws the line or ray in the Scene
		/// view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }

		static void Write(object message, LogType type, string stackTrace)
		{
			string text = message == null ? "Null" : message.ToString();
			lock (typeof(Debug)) Console.WriteLine(type == LogType.Log ? text : type + ": " + text + (type == LogType.Exception ? "\n" + stackTrace : ""));
			if (EngineLoop.mainThread == 0 || EngineLoop.mainThread == Environment.CurrentManagedThreadId) Application.Log(text, stackTrace, type);
			else EngineLoop.Post(() => Application.Log(text, stackTrace, type));
		}
	}
}
