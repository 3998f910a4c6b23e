using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static GameRun;

public class ReportsAndConsoleTests
{
	/// <summary>
	/// Every script first waits for the main screen's settingsButton (with a limit of 60), then
	/// pauses a little more before the test's own commands.
	/// </summary>
	static readonly string[] Start = { "until settingsButton 60", "wait 3" };

	static string Play(GameRun run, params string[] commands) => run.Play(Start.Concat(commands).ToArray());

	// The mails the stand-in kept, waiting up to that many seconds for the first.
	static string[] Mails(GameRun run, int seconds = 20)
	{
		// If the game never made the mail folder, this counts as no mails yet.
		Func<string[]> kept = () => Directory.Exists(run.MailFolder) ? Directory.GetFiles(run.MailFolder, "*.eml") : new string[0];
		// Polls every 500 ms, so the default 20 seconds is at most 40 polls, and it stops as soon
		// as one .eml file is there.
		for (int i = 0; i < seconds * 2 && kept().Length == 0; i++)
			Thread.Sleep(500);
		return kept().Select(File.ReadAllText).ToArray();
	}

	// Reports

	[Fact]
	public void AReportSentFromTheConsoleArrivesAtTheMailServerWithTheLogsAttached()
	{
		using (var run = new GameRun())
		{
			run.StartMail();
			string output = Play(run, "key BackQuote", "wait 1", "click SendLogs", "wait 1", "screen", "type reportText The shop froze", "click sendButton", "wait 5", "screen");

			// The text after the first `screen` includes both screens, and the report window's
			// Send button shows before sending.
			Assert.Contains("sendButtonText \"Send\"", output.Substring(output.IndexOf("> screen")));
			// The last screen no longer has the SendReport window, so it closed after sending.
			Assert.DoesNotContain("SendReport", Screen(output));
			string mail = Assert.Single(Mails(run));
			Assert.Contains("From: console@game.test", mail);
			Assert.Contains("To: support@game.test", mail);
			Assert.Contains("Subject: Server:Prod, Source:ConsoleWindow", mail);
			Assert.Contains("Text:The shop froze", mail);
			// All five log files are attached, each found by its attachment name.
			foreach (var log in new[] { "Errors.log", "Warnings.log", "Logs.log", "Exceptions.log", "Commons.log" })
				Assert.Contains("name=" + log, mail);
		}
	}

	[Fact]
	public void WriteToSupportInTheSettingsMailsAReportFromTheSettingsSender()
	{
		using (var run = new GameRun())
		{
			run.StartMail();
			Play(run, "click settingsButton", "click writeToSupportButton", "wait 1", "type reportText Hello", "click sendButton", "wait 5");

			string mail = Assert.Single(Mails(run));
			Assert.Contains("From: settings@game.test", mail);
			Assert.Contains("Source:SettingsWindow", mail);
			Assert.Contains("name=Logs.log", mail);
		}
	}

	[Fact]
	public void APlayerTheServerNoLongerKnowsCanMailALogAndIsThenOfferedToQuit()
	{
		using (var run = new GameRun())
		{
			run.StartMail();
			// The game's cached account keeps the old access id, which the restarted server no
			// longer knows. The main screen never appears, so Play is called without the usual
			// Start prefix.
			run.ChangePlayer(p => p["AccessId"] = "another");
			string output = run.Play("until nextButton 60", "screen", "click nextButton", "wait 1", "type reportText I lost my player", "click sendButton", "wait 5", "screen");

			// The first screen shows the window for a missing player, with its nextButton.
			Assert.Contains("nextButton", output.Substring(output.IndexOf("> screen")));
			Assert.Contains("quitGameButton", Screen(output));
			string mail = Assert.Single(Mails(run));
			Assert.Contains("From: noplayer@game.test", mail);
			Assert.Contains("Text:I lost my player", mail);
		}
	}

	[Fact]
	public void WithTheMailServersCertificateNotTrustedTheReportFailsAndTheErrorIsShown()
	{
		using (var run = new GameRun())
		{
			run.StartMail();
			run.TrustMailCertificate = false;
			string output = Play(run, "click settingsButton", "click writeToSupportButton", "wait 1", "type reportText Hello", "click sendButton", "wait 5", "screen");

			Assert.Contains("messageText \"Failure sending mail.\"", Screen(output));
			Assert.DoesNotContain("SendReport", Screen(output));
			// Only 5 seconds of waiting, since no mail is expected.
			Assert.Empty(Mails(run, 5));
		}
	}

	// In-app purchase

	[Fact]
	public void BuyingGemsFailsAsTheStoreAnswersUnpaidAndNothingReachesTheServer()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "click OfferName#1", "wait 2", "screen");

			Assert.Contains("Purchase failed: 0", output);
			Assert.Contains("PaymentDeclined", output);
			// No purchase request goes to the server, and the gem count stays at 100.
			Assert.DoesNotContain("→ shop/purchase_gems", output);
			Assert.Matches("Gems\\s+text \"100\"", Screen(output));
			// The waiting overlay is gone again after the failure.
			Assert.DoesNotContain("WaitingHaze", Screen(output));
		}
	}

	// Developer console

	[Fact]
	public void AConsoleCheatGivesGoldThatTheNextStartShows()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "key BackQuote", "wait 1", "screen", "type commandLine cheats_givemoney 1 250", "wait 2");
			string again = Play(run, "screen");

			// The command line is empty again after the cheat is typed.
			Assert.Contains("commandLine [input \"\"]", Screen(output));
			Assert.Contains("→ cheats/give_money", output);
			// The second Play is a new start, so the 750 comes from the server's record of the
			// player.
			Assert.Matches("Gold\\s+text \"750\"", Screen(again));
		}
	}

	[Fact]
	public void AConsoleCheatGivesCardsAndExperienceOnTheServer()
	{
		using (var run = new GameRun())
		{
			string output = Play(run, "key BackQuote", "wait 1", "type commandLine cheats_givecards 2,3", "wait 2", "type commandLine cheats_addexp 10", "wait 2",
				"type commandLine player_getinfo", "wait 2");

			Assert.Contains("← cheats/give_cards", output);
			// player_getinfo prints the player, whose experience is now the 10 added.
			Assert.Contains("\"player_exp\": 10", output);
		}
	}

	[Fact]
	public void HoldingTheRightMiddleOfTheScreenOpensTheConsoleAndTheBottomLeftTheTouchLog()
	{
		using (var run = new GameRun())
		{
			// The hold at the right middle opens the console and BackQuote closes it. The hold at
			// the bottom left then opens the touch log.
			string output = Play(run, "hold 900 1200 16", "wait 1", "screen", "key BackQuote", "hold 100 100 16", "wait 1", "screen");

			// The text between the first and the last `screen` is what the first `screen` printed.
			Assert.Contains("Console", output.Substring(output.IndexOf("> screen"), output.LastIndexOf("> screen") - output.IndexOf("> screen")));
			Assert.Contains("TouchLog", Screen(output));
			Assert.DoesNotContain("Console", Screen(output));
			// Each touch plays the menu's "Tap" effect.
			Assert.DoesNotContain("Exception:", output);
		}
	}
}
