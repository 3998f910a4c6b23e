/*
 * Plays scripted sessions through GameRun to check chest unlocking, opening and speeding up, and
 * the quests window's list, free quest change and rewards. The helpers seed the saved player with
 * ChangePlayer before any Play, so each test starts from a known state: either a wooden chest in
 * slot 1, or three fixed quests. A test then reads the screen dumps, the request lines in the
 * output and the player JSON left at the end. Money key 1 is gold and key 2 is gems, starting at
 * 500 and 100.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameRun;

public class ChestsAndQuestsTests
{
	const string UnlockChest = "click buttonTapToUnlock", StartUnlock = "click startOpenButton";

	/// <summary>
	/// Returns the output from the first occurrence of "&gt; " plus the command to its end, so
	/// assertions see only what followed that step. A command that never appears gives -1 from
	/// IndexOf, and Substring then throws.
	/// </summary>
	static string After(string output, string command) => output.Substring(output.IndexOf("> " + command));

	/// <summary>
	/// Escapes the part so that parentheses and quotes match literally; matches do not overlap.
	/// </summary>
	static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

	// Chests: a wooden chest (10 s to unlock), as a won battle leaves it, in slot 1.
	static GameRun WithAChest()
	{
		// The chest is a JObject with only Type set, written before any Play so that the first
		// start already shows it.
		var run = new GameRun();
		run.ChangePlayer(p => p["Chests"]["1"] = new JObject { ["Type"] = 1 });
		return run;
	}

	// Quests: slot 1 "Use Fireball 3 times" at firstValue of 3, slot 2 far from done, slot 3 "Win 2 battles" done.
	static GameRun WithQuests(int firstValue)
	{
		var run = new GameRun();
		run.ChangePlayer(p =>
		{
			// The first quest's existing Appeared value is kept and given to all three new quests,
			// so only their contents change.
			var appeared = p["Quests"]["1"]["Appeared"];
			// With firstValue 3, slot 1 reaches its Need of 3 and is finished as well; with 0,
			// only slot 3 is finished and slot 2 is 0 of 50.
			p["Quests"] = new JObject
			{
				["1"] = JObject.FromObject(new { Id = 2, Difficulty = 2, Value = firstValue, Need = 3, Reward = 1, Appeared = appeared }),
				["2"] = JObject.FromObject(new { Id = 3, Difficulty = 2, Value = 0, Need = 50, Reward = 1, Appeared = appeared }),
				["3"] = JObject.FromObject(new { Id = 4, Difficulty = 1, Value = 2, Need = 2, Reward = 1, Appeared = appeared }),
			};
		});
		return run;
	}

	[Fact]
	public void ANewPlayersChestUnlocksInItsSlotAndOpensWhenReady()
	{
		using (var run = WithAChest())
		{
			string output = run.Play("until buttonTapToUnlock 40", "click closeButton", UnlockChest, "until startOpenButton 5", "screen", StartUnlock,
				"until buttonUnlockNow 10", "screen", "until textOpen 20", "click textOpen", "until tapToContinue 15", "screen",
				"click OpenChest", "click OpenChest", "click OpenChest", "click OpenChest", "wait 1", "screen");

			Assert.Contains("startOpenButton [button] \"Start unlock\"", Screen(output, 1));
			Assert.Contains("Start unlocking this chest?", Screen(output, 1));
			Assert.Contains("→ chest/start_unlock", output);
			Assert.Contains("buttonUnlockNow \"Unlock now\"", Screen(output, 2));
			Assert.Contains("→ chest/open", output);
			// The chest opens by waiting out its timer, so no speed_up field is sent at any point.
			Assert.DoesNotContain("\"speed_up\"", output);
			Assert.Contains("Tap to continue", Screen(output, 3));
			Assert.DoesNotContain("OpenChest", Screen(output, 4));
			// Once the chest is opened and taken, all 4 slots show Empty slot, Chests is empty,
			// and the 20 gold it gave makes 520.
			Assert.Equal(4, Count(Screen(output, 4), "textEmptySlot \"Empty slot\""));
			var player = run.Player();
			Assert.Empty((JObject)player["Chests"]);
			Assert.Equal(520, (int)player["Money"]["1"]);
		}
	}

	[Fact]
	public void AnUnlockingChestIsSpedUpForGemsAndOpensAtOnce()
	{
		using (var run = WithAChest())
		{
			string output = run.Play("until buttonTapToUnlock 40", "click closeButton", UnlockChest, "until startOpenButton 5", StartUnlock,
				"until buttonUnlockNow 10", "click buttonUnlockNow", "until speedUpButton 5", "screen", "click speedUpButton", "until tapToContinue 15", "screen");

			Assert.Contains("speedUpButton [button] \"Open now\"", Screen(output, 1));
			// Opening early is sent with speed_up true and costs the 1-gem open-now price, leaving
			// 99 of 100.
			Assert.Contains("\"speed_up\": true", output);
			Assert.Contains("Tap to continue", Screen(output, 2));
			var player = run.Player();
			Assert.Empty((JObject)player["Chests"]);
			Assert.Equal(99, (int)player["Money"]["2"]);
		}
	}

	[Fact]
	public void AChestNotReadyShowsItsCountdownInsteadOfOpening()
	{
		using (var run = WithAChest())
		{
			string output = run.Play("until buttonTapToUnlock 40", "click closeButton", UnlockChest, "until startOpenButton 5", StartUnlock,
				"until buttonUnlockNow 10", "click buttonUnlockNow", "until speedUpButton 5", "screen");

			string info = Screen(output, 1);
			Assert.Contains("unlockingTakes \"Unlocking takes\"", info);
			// The seconds are matched with \d+ because the time left depends on how long the
			// earlier steps took.
			Assert.Matches("unlockingTakesTime\\s+priceText \"\\d+ s\"", info);
			Assert.DoesNotContain("→ chest/open", output);
			Assert.Equal("in_progress", (string)run.Player()["Chests"]["1"]["Status"]);
		}
	}

	[Fact]
	public void WithTooFewGemsSpeedingUpSendsNothingAndClosesTheWindow()
	{
		using (var run = WithAChest())
		{
			// Gems are set to 0, below the 1-gem open-now price, before the run starts.
			run.ChangePlayer(p => p["Money"]["2"] = 0);

			string output = run.Play("until buttonTapToUnlock 40", UnlockChest, "until startOpenButton 5", StartUnlock,
				"until buttonUnlockNow 10", "click buttonUnlockNow", "until speedUpButton 5", "screen", "click speedUpButton", "wait 1", "screen");

			Assert.Matches("openNowPrice\\s+priceText \"1\"", Screen(output, 1));
			// The tap sends no open request and the chest stays in_progress.
			Assert.DoesNotContain("→ chest/open", output);
			Assert.DoesNotContain("ChestInfo", Screen(output, 2));
			Assert.Equal("in_progress", (string)run.Player()["Chests"]["1"]["Status"]);
		}
	}

	// Quests: three slots from the balance's quests; a free change a day, then gems.

	[Fact]
	public void TheQuestsWindowListsTheQuestsAndChangesOneForFree()
	{
		using (var run = new GameRun())
		{
			string output = run.Play("until QuestButtonNormal 40", "wait 3", "click closeButton", "click QuestButtonNormal", "until QuestIcon(Clone) 5", "wait 1", "screen",
				"click refreshButton", "until freeButton 5", "screen", "click freeButton", "wait 3", "screen");

			Assert.Equal(3, Count(Screen(output, 1), "questName \""));
			Assert.Contains("titleText \"Replace quest\"", Screen(output, 2));
			Assert.Contains("\"for_free\": true", output);
			// Reads the new quest's id from the request's new_quest_info object. The pattern stops
			// at the first closing brace, so it needs that object to hold no nested object.
			int newQuest = (int)JObject.Parse(Regex.Match(output, "\"new_quest_info\": (\\{[^}]*\\})").Groups[1].Value)["quest_id"];
			var player = run.Player();
			// The one free change is used up, and the new quest lands in slot 3.
			Assert.Equal(0, (int)player["FreeChanges"]);
			Assert.Equal(newQuest, (int)player["Quests"]["3"]["Id"]);
			Assert.DoesNotContain("ChangeQuest", Screen(output, 3));
			Assert.Equal(3, Count(Screen(output, 3), "questName \""));
		}
	}

	[Fact]
	public void AFinishedQuestGivesItsRewardAndItsSlotWaitsForTheNextQuest()
	{
		using (var run = WithQuests(0))
		{
			// Slot 3 is the only finished quest here, so tapping buttonImage sends slot_id 3 and
			// pays 40 gold and 10 experience: 500 + 40 = 540.
			string output = run.Play("until QuestButtonNormal 40", "click QuestButtonNormal", "until GetRewardText 5", "screen", "click buttonImage", "until emptySlot 10", "wait 2", "screen");

			Assert.Contains("questComplete \"Complete\"", Screen(output, 1));
			Assert.Contains("\"slot_id\": 3", After(output, "click buttonImage"));
			Assert.Contains("You got 40 gold", output);
			Assert.Contains("You got 10 experience", output);
			Assert.Contains("emptySlot \"A new quest comes in\"", Screen(output, 2));
			var player = run.Player();
			Assert.Equal(540, (int)player["Money"]["1"]);
			Assert.Equal(10, (int)player["Exp"]);
			// The emptied slot keeps its entry, with a null Id, until the next quest arrives.
			Assert.Equal(JTokenType.Null, player["Quests"]["3"]["Id"].Type);
		}
	}

	[Fact]
	public void TwoFinishedQuestsTakenOneRightAfterTheOtherEachEmptyTheirOwnSlot()
	{
		using (var run = WithQuests(3))
		{
			// Slots 1 and 3 are both finished and are tapped one right after the other, so two
			// slots empty and the gold rewards add up to 40 + 40 = 80.
			string output = run.Play("until QuestButtonNormal 40", "click QuestButtonNormal", "until GetRewardText 5", "wait 3", "click buttonImage#1", "click buttonImage#3",
				"until emptySlot 10", "wait 2", "screen");

			Assert.Equal(2, Count(Screen(output), "emptySlot \"A new quest comes in\""));
			// Each reply is taken for the slot it was asked for, not for the slot tapped last.
			Assert.Contains("You got 80 gold", output);
		}
	}

	[Fact]
	public void AnUnfinishedQuestsRewardButtonIsDisabledAndSendsNothing()
	{
		using (var run = new GameRun())
		{
			// A new player's three quests are all unfinished here, so each reward button is
			// disabled with its hint, and tapping one sends no get_reward.
			string output = run.Play("until QuestButtonNormal 40", "wait 3", "click closeButton", "click QuestButtonNormal", "until QuestIcon(Clone) 5", "wait 2", "screen",
				"click buttonImage", "wait 1");

			Assert.Equal(3, Count(Screen(output, 1), "buttonImage [button, disabled]"));
			Assert.Equal(3, Count(Screen(output, 1), "Complete the quest to get the reward"));
			Assert.DoesNotContain("→ quest/get_reward", output);
		}
	}
}
