/*
 * Two tests play arena battles by starting the game through GameRun and reading what it prints. In
 * the first, every printed line goes to Fighter.React, which gathers the JSON frames logged under
 * "← " and "→ " headers and answers them with clicks that move next to a card each round.
 * Afterwards the test checks the Fighter's state against the log and the screen dumps. The second
 * plays a fixed script through a novice battle, a cancelled matchmaking and a bot fallback, then
 * splits the output at each "> screen".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

public class BattleTests
{
	// The field is 6 columns of 5 cells with one decorative column on each side, so cell (x, y) is the
	// ((x + 1) * 5 + y + 1)-th cell made.
	static string ClickCell(int x, int y) => "click Cell#" + ((x + 1) * 5 + y + 1);

	/// <summary>Plays a bot battle from the logged frames: each round it steps next to a card if it can.</summary>
	class Fighter
	{
		/// <summary>
		/// Token is this player's battle token, taken from any frame that carries one; Result is
		/// set only on finish_battle.
		/// </summary>
		public string Token, Result;
		/// <summary>
		/// Card ids indexed [x][y], replaced by each get_battle_state; a cell a player steps onto
		/// becomes 0.
		/// </summary>
		public JArray Cells;
		/// <summary>
		/// Player positions by token; the enemy is whichever key differs from Token.
		/// </summary>
		public readonly Dictionary<string, (int X, int Y)> At = new Dictionary<string, (int, int)>();
		public readonly Dictionary<string, int> Health = new Dictionary<string, int>();
		public readonly List<JObject> Frames = new List<JObject>();
		/// <summary>
		/// Makes the opening arena commands go out once, at the first MetaGame load.
		/// </summary>
		bool started;
		/// <summary>
		/// Lines of the JSON body after a header; null outside a frame.
		/// </summary>
		StringBuilder frame;

		public IEnumerable<string> React(string line)
		{
			if (!started && line.StartsWith("Scene MetaGame loaded"))
			{
				started = true;
				return new[] { "until MapPage/arenaButton 30", "wait 2", "click pvpModeToggle", "click arenaButton" };
			}
			// A new header drops any frame still being gathered.
			if (line.StartsWith("← ") || line.StartsWith("→ "))
				frame = new StringBuilder();
			else if (frame != null)
			{
				frame.AppendLine(line);
				// Only the top-level closing brace stands alone at the start of a line, since
				// inner ones are indented, so this ends the frame.
				if (line == "}")
				{
					var f = JObject.Parse(frame.ToString());
					frame = null;
					Frames.Add(f);
					return Play(f);
				}
			}
			return new string[0];
		}

		IEnumerable<string> Play(JObject f)
		{
			if (f["battle_token"] != null)
				Token = (string)f["battle_token"];
			string action = (string)f["action_id"];
			if (action == "get_battle_state")
			{
				Cells = (JArray)f["cells"];
				foreach (var p in f["players"])
					At[(string)p["token"]] = ((int)p["x"], (int)p["y"]);
			}
			foreach (var step in f["battle_step_info"] ?? new JArray())
			{
				foreach (var c in step["opened_cells"] ?? new JArray())
					Cells[(int)c["x"]][(int)c["y"]] = c["card_id"];
				foreach (var p in step["players"])
					if ((int)step["step_id"] == (int)BattleStep.MOVE_PLAYERS)
					{
						At[(string)p["token"]] = ((int)p["x"], (int)p["y"]);
						Cells[(int)p["x"]][(int)p["y"]] = 0;
					}
					else if ((int)step["step_id"] == (int)BattleStep.SYNC_PLAYER_STATES)
						Health[(string)p["token"]] = (int)p["health"];
			}
			if (action == "finish_battle")
			{
				// A null winner is a draw; otherwise the result compares the winner with our own
				// token.
				Result = f["winner_token"].Type == JTokenType.Null ? "Draw" : (string)f["winner_token"] == Token ? "Victory" : "Defeat";
				// Two screens: the first shows the results, the last the menu after it.
				return new[] { "until EndBattle 30", "screen", "click okButton", "until MapPage/arenaButton 40", "wait 3", "screen", "quit" };
			}
			// && binds tighter than ||, so no move is made for other actions, or once more than 40
			// battle_step frames are logged.
			if (action != "battle_started" && action != "battle_step" || Frames.Count(x => (string)x["action_id"] == "battle_step") > 40)
				return new string[0];
			var (x, y) = At[Token];
			var enemy = At.First(a => a.Key != Token).Value;
			// Candidates are the eight neighbours inside the 6×5 field, minus the enemy's cell.
			// Ordering by false before true puts cells with a card first, and ties keep the dx, dy
			// order. Example: from (0,0) with the enemy on (1,1) and both (0,1) and (1,0) empty,
			// (0,1) is picked.
			var next = (from dx in new[] { -1, 0, 1 } from dy in new[] { -1, 0, 1 }
				let c = (X: x + dx, Y: y + dy)
				where (dx != 0 || dy != 0) && c.X >= 0 && c.X < 6 && c.Y >= 0 && c.Y < 5 && c != enemy
				orderby (int)Cells[c.X][c.Y] == 0 select c).First();
			return new[] { "wait 1", "until nextRoundMessageRoot/NextRound 30", ClickCell(next.X, next.Y) };
		}
	}

	[Fact]
	public void ABotBattleIsPlayedByClicksToItsEndAndTheMenuShowsTheNewRating()
	{
		using (var run = new GameRun())
		{
			var fighter = new Fighter();
			string output = run.Drive(fighter.React);

			Assert.Contains("→ player/declare_battle_against_bot", output);
			Assert.Contains("→ ready_to_start", output);
			Assert.Contains("→ move_player", output);
			// The client plays each step's cards back itself; the sync step then checks its health against the server's.
			Assert.Matches(@"client health \[([1-9]\d?), 100\], server health \[\1, 100\]", output);
			var finish = fighter.Frames.Last(f => (string)f["action_id"] == "finish_battle");
			Assert.Contains(fighter.Health.Values, h => h == 0);
			// From the first screen on, which is the EndBattle one.
			string end = output.Substring(output.IndexOf("> screen"));
			Assert.Contains("resultText \"" + fighter.Result + "\"", end);
			foreach (var h in fighter.Health)
				Assert.Contains("\"" + h.Value + "/100\"", end);
			var me = finish["players"].First(p => (string)p["token"] == fighter.Token);
			// The last screen is the menu after the battle.
			string menu = output.Substring(output.LastIndexOf("> screen"));
			Assert.Contains("ratingText \"" + (int)me["rating"] + "\"", menu);
			Assert.DoesNotContain("EndBattle", menu);
			Assert.Contains("\"battle_service_info\": null", output.Substring(output.IndexOf("← finish_battle")));
		}
	}

	[Fact]
	public void PvpIsFirstANoviceBotBattleWhereAWastedTurnStepsOnThenMatchmakingCanBeCancelledOrFallsBackToABot()
	{
		using (var run = new GameRun())
		{
			// The first arena click starts a novice bot battle and the 20 s wait lets a turn
			// lapse. The next click is shown in matchmaking and is cancelled; the third falls back
			// to a bot.
			string output = run.Play("until MapPage/arenaButton 30", "wait 2", "click arenaButton",
				"until nextRoundMessageRoot/NextRound 60", "wait 20", "screen",
				"click pvpQuitPanel", "click okButton", "until EndBattle 30", "screen", "click okButton",
				"until MapPage/arenaButton 40", "wait 3", "click arenaButton", "wait 1", "screen", "click cancelButton", "wait 7", "screen",
				"click arenaButton", "until nextRoundMessageRoot/NextRound 60", "screen");

			string novice = output.Substring(output.IndexOf("> click arenaButton"));
			Assert.True(novice.IndexOf("→ player/get_online") < novice.IndexOf("→ player/declare_battle_against_bot"));
			// The span from battle_started up to the first screen, when no click was made.
			string wasted = novice.Substring(novice.IndexOf("← battle_started"));
			wasted = wasted.Substring(0, wasted.IndexOf("> screen"));
			Assert.DoesNotContain("→ move_player", wasted);
			Assert.Contains("TurnTimeout", wasted);
			Assert.Matches("\"turn_id\": 1", wasted.Substring(wasted.IndexOf("← battle_step")));

			// Skip(1) drops what came before the first screen, so screens[n] is the output after
			// the (n+1)-th screen.
			string[] screens = Regex.Split(output, "> screen").Skip(1).ToArray();
			Assert.Contains("resultText \"Defeat\"", screens[1]);
			Assert.Contains("MatchMaking", screens[2]);
			Assert.Contains("cancelButton", screens[2]);
			// Cut at the third arena click so that only the time after cancelling is checked.
			string cancelled = screens[3].Substring(0, screens[3].IndexOf("> click arenaButton"));
			Assert.DoesNotContain("MatchMaking", cancelled);
			Assert.DoesNotContain("get_battle_state", cancelled);
			// The fallback follows the last answer whose state is not_found.
			string fallback = output.Substring(output.LastIndexOf("\"state\": \"not_found\""));
			Assert.Contains("→ player/declare_battle_against_bot", fallback);
			Assert.Contains("← get_battle_state", fallback);
			Assert.Contains("BattleUI", screens[4]);
		}
	}
}
