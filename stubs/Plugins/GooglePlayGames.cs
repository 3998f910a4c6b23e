// Stand-in for the Google Play Games plug-in (no sign-in here): configures and activates, never signed in.
using GooglePlayGames.BasicApi;

namespace GooglePlayGames.BasicApi
{
	public struct PlayGamesClientConfiguration
	{
		public class Builder
		{
			public PlayGamesClientConfiguration Build() => new PlayGamesClientConfiguration();
		}
	}
}

namespace GooglePlayGames
{
	public class PlayGamesPlatform
	{
		public static PlayGamesPlatform Instance { get; } = new PlayGamesPlatform();
		public static bool DebugLogEnabled { get; set; }

		public static void InitializeInstance(PlayGamesClientConfiguration configuration) { }

		public static PlayGamesPlatform Activate() => Instance;

		public void SignOut() { }
	}
}
