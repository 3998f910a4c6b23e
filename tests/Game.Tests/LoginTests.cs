/*
 * Tests for starting and logging in, each run against a server of its own. They cover registering
 * into the tutorial, downloading the balance when the CRC map differs, an unknown account, a
 * session taken by another login, a stopped server, and protocol versions. Each test plays device
 * scripts and checks the protocol log and the screen dumps, using GameRun's Screen helpers.
 */
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameRun;

public class LoginTests
{

	/// <summary>
	/// Path of a file in the unpacked balance folder under the run's data folder.
	/// </summary>
	static string Balance(GameRun run, string file) => Path.Combine(run.DataPath, "LinuxPlayer", "Balance", file);

	[Fact]
	public void ANewPlayerIsRegisteredIntoTheFirstTutorialMissionAndTheNextStartLogsInToAMenuThatLeadsToTheTutorialChest()
	{
		// No cached account, so the first start registers.
		using (var run = new GameRun(newPlayer: true))
		{
			// The first start quits the tutorial battle early; the second only opens the tutorial
			// chest.
			string first = run.Play("until PersonBaloon(Clone) 60", "screen", "key Mouse0", "until nextRoundMessageRoot/NextRound 30", "wait 1", "screen",
				"click pvpQuitPanel", "click okButton", "until EndBattle 30", "click okButton", "until MapPage 60");
			string next = run.Play("until MapPage 60", "wait 2", "click tutorialButton", "wait 1", "screen");

			Assert.True(first.IndexOf("→ register") < first.IndexOf("→ player/declare_tutorial_battle"));
			// The battle scene loads before any menu scene.
			Assert.DoesNotContain("MetaGame", first.Substring(0, first.IndexOf("Scene Battle loaded")));
			Assert.Contains("\"battle_type\": 4", first);
			Assert.Contains("\"battle_env_id\": 1", first);
			Assert.Contains("Hi, I'm your trainer!", Screen(first, 1));
			Assert.Contains("See the slingshot?", Screen(first, 2));
			Assert.Contains("\"chest_type\": -1", first.Substring(first.IndexOf("← finish_battle")));
			string menu = Screen(next);
			Assert.DoesNotContain("→ register", next);
			Assert.Contains("→ login", next);
			Assert.Contains("finishedTutorMissionsCount \"1/5\"", menu);
			Assert.Contains("buttonTapToUnlock \"Tap to unlock\"", menu);
			Assert.Contains("messageText \"Open the sphere first\"", menu);
			Assert.DoesNotContain("declare_tutorial_battle", next);
			Assert.Contains("nicknameText \"You\"", menu);
			Assert.Matches("Gold\\s+text \"500\"", menu);
			Assert.Matches("Gems\\s+text \"100\"", menu);
			Assert.Contains("LevelText \"1\"", menu);
		}
	}

	[Fact]
	public void TheBalanceIsDownloadedWhenTheServersCrcMapDiffersFromTheOneSavedAfterTheLastUnpack()
	{
		using (var run = new GameRun())
		{
			// The first start unpacks the balance; its GameSettings.xml is kept to compare later.
			run.Play("until MapPage 60");
			string settings = File.ReadAllText(Balance(run, "GameSettings.xml"));

			string same = run.Play("until MapPage 60");

			Assert.Contains("← balance/crc_map", same);
			Assert.DoesNotContain("balance/download", same);
			Assert.Contains("Scene MetaGame loaded", same);

			var crc = JObject.Parse(File.ReadAllText(Balance(run, "BALANCE_CRC.json")));
			// A CRC that differs from the server's forces a download on the next start.
			crc["GameSettings"] = 1;
			File.WriteAllText(Balance(run, "BALANCE_CRC.json"), crc.ToString());
			// A folder where the file goes makes the unpack fail; the next start downloads again.
			File.Delete(Balance(run, "GameSettings.xml"));
			Directory.CreateDirectory(Balance(run, "GameSettings.xml"));
			// A fixed wait, since the menu never loads here.
			string failed = run.Play("wait 10");
			// The folder is replaced by a placeholder file; the final Equal shows the next unpack
			// rewrote it.
			Directory.Delete(Balance(run, "GameSettings.xml"));
			File.WriteAllText(Balance(run, "GameSettings.xml"), "<rows/>");

			Assert.Contains("← balance/download", failed);
			Assert.DoesNotContain("Scene MetaGame loaded", failed);

			string changed = run.Play("until MapPage 60");

			Assert.Contains("← balance/download", changed);
			Assert.Contains("Scene MetaGame loaded", changed);
			Assert.Equal(settings, File.ReadAllText(Balance(run, "GameSettings.xml")));
		}
	}

	[Fact]
	public void AServerThatDoesNotKnowTheCachedAccountAnswersFiveAndTheNoSuchPlayerWindowOpens()
	{
		using (var run = new GameRun())
		{
			// The cached accessId no longer matches any player on the server.
			run.ChangePlayer(p => p["AccessId"] = "another");

			string output = run.Play("until NoSuchPlayer 60", "screen");

			Assert.Contains("→ login", output);
			Assert.Contains("\"error_code\": 5", output);
			Assert.DoesNotContain("→ register", output);
			Assert.Contains("Your account was not found on the server.", Screen(output));
			Assert.DoesNotContain("MapPage", Screen(output));
		}
	}

	[Fact]
	public void ALoginElsewhereExpiresTheSessionAndTheNextRequestSignsInAgainAndIsRepeated()
	{
		using (var run = new GameRun())
		{
			run.Play("until MapPage 60");
			string output = null;
			// This game waits 30 s in the menu; the second start, 15 s in, logs the same account
			// in elsewhere, so its leaderboard click finds the session expired.
			var first = new Thread(() => output = run.Play("until MapPage 60", "wait 30", "click LeaderBoardItemUI(Clone)", "until PlayerInfo 30", "screen"));
			first.Start();
			Thread.Sleep(15000);

			string second = run.Play("until MapPage 60");
			first.Join();

			Assert.Contains("→ login", second);
			string answer = output.Substring(output.IndexOf("← social/player_info"));
			// Only the answer's first object, up to its first '}', is searched.
			Assert.Contains("\"error_code\": 4", answer.Substring(0, answer.IndexOf('}')));
			Assert.Contains("[ReSID, Started]", output);
			Assert.Contains("[ReSID, repeat original request]", output);
			Assert.Matches("\\n\\s+PlayerInfo\\n", Screen(output));
		}
	}

	[Fact]
	public void WithTheServerStoppedTheLoginFromTheCacheShowsServerIsDownWhichRetriesThreeTimesThenOffersQuit()
	{
		using (var run = new GameRun())
		{
			run.Play("until MapPage 60");
			// The URL stays, so login finds nothing listening.
			run.StopServer();

			string output = run.Play("until ServerIsDown 60", "screen", "wait 40", "screen");

			Assert.Contains("→ login", output);
			// The text between the first and the last screen, i.e. while retrying.
			string first = output.Substring(output.IndexOf("> screen"), output.LastIndexOf("> screen") - output.IndexOf("> screen"));
			Assert.Contains("ServerIsDown \"The server is not answering. Trying again...\"", first);
			Assert.Contains("ServerIsDown \"The server is down. Please try again later.\"", Screen(output));
			Assert.Contains("Tryings : 3", Screen(output));
			Assert.Contains("quitGameButton [button]", Screen(output));
		}
	}

	/// <summary>
	/// Writes a copy of the settings with the given client protocol version into the data folder
	/// and points the run at it. With "0" the script waits for UpdateGame, otherwise for the menu.
	/// </summary>
	static string PlayWithClientProtocol(GameRun run, string version)
	{
		var settings = JObject.Parse(File.ReadAllText(run.SettingsPath));
		settings["App"]["prodClientProtocolVersion"] = version;
		run.SettingsPath = Path.Combine(run.DataPath, "Settings.json");
		File.WriteAllText(run.SettingsPath, settings.ToString());
		return run.Play(version == "0" ? "until UpdateGame 60" : "until MapPage 60", "screen");
	}

	[Fact]
	public void AClientOlderThanTheServersProtocolOpensTheUpdateGameWindowAndGoesNoFurther()
	{
		using (var run = new GameRun())
		{
			string output = PlayWithClientProtocol(run, "0");

			Assert.Contains("Current server protocol version : 1", output);
			Assert.Contains("UpdateGame", Screen(output));
			Assert.DoesNotContain("→ player/get_info", output);
		}
	}

	[Fact]
	public void AClientNewerThanTheServersProtocolShowsAMessageAndGoesOn()
	{
		using (var run = new GameRun())
		{
			string output = PlayWithClientProtocol(run, "2");

			Assert.Contains("Client net:2 > server net:1", output);
			Assert.Contains("MapPage", Screen(output));
		}
	}
}
