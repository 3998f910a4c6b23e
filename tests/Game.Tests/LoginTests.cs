using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameRun;

public class LoginTests
{

	static string Balance(GameRun run, string file) => Path.Combine(run.DataPath, "LinuxPlayer", "Balance", file);

	[Fact]
	public void FirstStartRegistersAGuestAndOpensTheMainMenuAndTheNextStartLogsInFromTheCache()
	{
		using (var run = new GameRun())
		{
			string first = run.Play("until MapPage 60", "wait 2", "screen");

			Assert.Contains("→ register", first);
			Assert.Contains("← balance/download", first);
			Assert.Contains("→ player/get_info", first);
			Assert.Contains("Scene MetaGame loaded", first);
			string menu = Screen(first);
			Assert.Contains("MapPage", menu);
			Assert.Contains("nicknameText \"You\"", menu);
			Assert.Matches("Gold\\s+text \"500\"", menu);
			Assert.Matches("Gems\\s+text \"100\"", menu);
			Assert.Contains("LevelText \"1\"", menu);
			string accessId = Regex.Match(first, "\"access_id\": \"(\\w+)\"").Groups[1].Value;

			string second = run.Play("until MapPage 60", "wait 2", "screen");

			Assert.DoesNotContain("→ register", second);
			Assert.Contains("→ login", second);
			Assert.Contains("\"access_id\": \"" + accessId + "\"", second);
			Assert.Contains("Scene MetaGame loaded", second);
			Assert.Contains("MapPage", Screen(second));
		}
	}

	[Fact]
	public void TheBalanceIsDownloadedOnlyWhenTheServersCrcMapDiffersFromTheSavedOne()
	{
		using (var run = new GameRun())
		{
			run.Play("until MapPage 60");
			string settings = File.ReadAllText(Balance(run, "GameSettings.xml"));

			string same = run.Play("until MapPage 60");

			Assert.Contains("← balance/crc_map", same);
			Assert.DoesNotContain("balance/download", same);
			Assert.Contains("Scene MetaGame loaded", same);

			var crc = JObject.Parse(File.ReadAllText(Balance(run, "BALANCE_CRC.json")));
			crc["GameSettings"] = 1;
			File.WriteAllText(Balance(run, "BALANCE_CRC.json"), crc.ToString());
			File.WriteAllText(Balance(run, "GameSettings.xml"), "<rows/>");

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
			run.Play("until MapPage 60");
			run.RestartServer();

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
			var first = new Thread(() => output = run.Play("until MapPage 60", "wait 30", "click LeaderBoardItemUI(Clone)", "until PlayerInfo 30", "screen"));
			first.Start();
			Thread.Sleep(15000);

			string second = run.Play("until MapPage 60");
			first.Join();

			Assert.Contains("→ login", second);
			string answer = output.Substring(output.IndexOf("← social/player_info"));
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
			run.StopServer();

			string output = run.Play("until ServerIsDown 60", "screen", "wait 40", "screen");

			Assert.Contains("→ login", output);
			string first = output.Substring(output.IndexOf("> screen"), output.LastIndexOf("> screen") - output.IndexOf("> screen"));
			Assert.Contains("ServerIsDown \"The server is not answering. Trying again...\"", first);
			Assert.Contains("ServerIsDown \"The server is down. Please try again later.\"", Screen(output));
			Assert.Contains("Tryings : 3", Screen(output));
			Assert.Contains("quitGameButton [button]", Screen(output));
		}
	}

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
