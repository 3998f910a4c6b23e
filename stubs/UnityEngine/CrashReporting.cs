// Stand-in for UnityEngine.CrashLog.CrashReporting (no crash service here): Init does nothing.
namespace UnityEngine.CrashLog
{
	public static class CrashReporting
	{
		public static void Init(string cloudProjectId, string appVersion, string userMetadata) { }
	}
}
