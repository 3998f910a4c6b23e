using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameRun;

public class SocialAndSettingsTests
{

	/// <summary>
	/// Waits for the main screen before the test's commands, the same way as the report tests.
	/// </summary>
	static string Play(GameRun run, params string[] commands) => run.Play(new[] { "until settingsButton 60", "wait 3" }.Concat(commands).ToArray());

	/// <summary>
	/// Goes from the main screen to the nickname input: opens the profile, chooses to personalize,
	/// picks male and the AvatarBlue_m_3 avatar.
	/// </summary>
	static readonly string[] ToNicknameWindow = { "click nicknameText", "click personalizeButton", "click MaleButton", "click nextButton", "wait 1",
		"click AvatarBlue_m_3", "click nextButton", "wait 1" };

	// Leaderboard

	[Fact]
	public void ALeaderboardEntryOpensThatPlayersInfo()
	{
		using (var run = new GameRun())
		{
			// A second player named Rival is registered straight on the server, so the leaderboard
			// lists two entries.
			string session = (string)run.Post("register", new JObject { ["access_type"] = "unknown" })["session_id"];
			run.Post("player/personalize", new JObject { ["session_id"] = session, ["nickname"] = "Rival", ["face_id"] = 2, ["skin_id"] = 2, ["for_free"] = true });

			// Opens the first entry, closes it, then opens the second, so one of the two info
			// windows shows Rival and the other shows the own player.
			string output = Play(run, "screen", "click LeaderBoardItemUI(Clone)#1", "wait 2", "screen", "click closeButton", "click LeaderBoardItemUI(Clone)#2", "wait 2", "screen");

			Assert.Contains("nickLabelWithFlag \"Rival\"", output);
			Assert.Contains("→ social/player_info", output);
			Assert.Contains("PlayerName \"Rival\"", output);
			Assert.Contains("PlayerName \"You\"", output);
			Assert.Contains("PlayerInfo", Screen(output));
		}
	}

	[Fact]
	public void TheFriendsTabNotSignedInAsksForASignInAndListsNoOne()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "click FriendsTab", "wait 2", "screen");

			// Only the part of the last screen from the leaderboard page onward is checked.
			string page = Screen(output).Substring(Screen(output).IndexOf("LeaderBoardPageUI"));
			Assert.Contains("facebookConnectButton \"Please sign in\"", page);
			Assert.DoesNotContain("LeaderBoardItemUI", page);
			// Without a sign-in, no friends leaderboard is requested.
			Assert.DoesNotContain("get_friends_leaderboard", output);
		}
	}

	// Profile

	[Fact]
	public void ANewNicknameAndAvatarReachTheServerAndShowAfterARestart()
	{
		using (var run = new GameRun())
		{
			// The tutorial used the free change, so this one costs 50 of the 100 gems.
			string output = Play(run, ToNicknameWindow.Concat(new[] { "type nickname Hero_1", "click nextButton", "wait 1", "screen", "click buyButton", "wait 2", "screen" }).ToArray());

			// The first screen, taken before buyButton, asks whether to pay gems.
			Assert.Contains("messageText \"Change your avatar for gems?\"", Screen(output, 1));
			Assert.Contains("→ player/personalize", output);
			Assert.Contains("\"face_id\": 3", output);
			Assert.Contains("\"for_free\": false", output);
			// The server's stored player now has 50 under money key "2".
			Assert.Equal(50, (int)run.Player()["Money"]["2"]);
			Assert.Contains("nicknameText \"Hero_1\"", Screen(output));
			// A new start still shows the new nickname, so it came from the server.
			Assert.Contains("nicknameText \"Hero_1\"", Screen(Play(run, "screen")));
		}
	}

	[Fact]
	public void AnEmptyNicknameIsRefusedByTheClientAndByTheServer()
	{
		using (var run = new GameRun())
		{
			// "!!" leaves no usable nickname, so the client refuses it without sending a request.
			string output = Play(run, ToNicknameWindow.Concat(new[] { "type nickname !!", "click nextButton", "click buyButton", "wait 1", "screen" }).ToArray());

			Assert.DoesNotContain("→ player/personalize", output);
			Assert.Contains("messageText \"This nickname can't be used\"", Screen(output));
			string session = (string)run.Post("register", new JObject { ["access_type"] = "unknown" })["session_id"];
			// A fresh player sends an empty nickname straight to the server, which answers with
			// error_code 47.
			Assert.Equal(47, (int)run.Post("player/personalize", new JObject { ["session_id"] = session, ["nickname"] = "", ["for_free"] = true })["error_code"]);
		}
	}

	// News

	[Fact]
	public void TheNewsLetterListsTheServersNews()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "click newsButton", "click NewsToggle(Clone)#1", "screen", "click NewsToggle(Clone)#2", "screen");

			// The news comes from the server, and the toggles show each item's name and message.
			Assert.Contains("→ /social/news", output);
			Assert.Contains("newsName \"Welcome\"", output);
			Assert.Contains("newsMessage \"New cards are in the shop every day.\"", Screen(output));
		}
	}

	// Settings

	[Fact]
	public void SwitchingToRussianChangesTheTextsAndIsKeptAcrossARestart()
	{
		using (var run = new GameRun())
		{
			// The first screen is still in English; the last one is taken after switching to
			// Russian.
			string output = Play(run, "click settingsButton", "screen", "click RussianLanguage", "screen");

			Assert.Contains("isSoundOnText \"On\"", output);
			string russian = Screen(output);
			Assert.Contains("isSoundOnText \"Вкл\"", russian);
			Assert.Contains("playerIdText \"ID игрока: 1\"", russian);
			Assert.Contains("settingsButton \"Настройки\"", russian);
			// A new start still shows Russian texts, so the language choice was kept.
			Assert.Contains("nicknameText \"Вы\"", Screen(Play(run, "screen")));
		}
	}

	[Fact]
	public void SoundAndMusicSwitchedOffStayOffAfterARestart()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "click settingsButton", "click soundImage", "click musicImage", "screen");
			Assert.Contains("isSoundOnText \"Off\"", Screen(output));

			// This is a new start, so both Off states were stored.
			string again = Screen(Play(run, "click settingsButton", "screen"));

			Assert.Contains("isSoundOnText \"Off\"", again);
			Assert.Contains("isMusicOnText \"Off\"", again);
		}
	}

	[Fact]
	public void TheSettingsWindowHidesItsNewGameButtonSoTheGameStaysOnThePlayer()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "click settingsButton", "screen", "click newGameButton", "wait 2");

			Assert.Contains("Settings", Screen(output));
			// The button is hidden, so the script's click fails, and no new registration is sent.
			Assert.Contains("error: no active object newGameButton", output);
			Assert.DoesNotContain("→ register", output);
		}
	}
}
