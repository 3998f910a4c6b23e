// Stand-in for the game's battle and matchmaking services: a small field, two sides (players or a bot), each
// turn a move, the card on the landing cell acting as the balance says, until a side's health or the turns run out.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

class Side
{
	public Player P;
	public string Token = Guid.NewGuid().ToString("N")[..12], Nick;
	public int Level, Face, Skin, X, Y, InitX, InitY, Health, Max, MoveX, MoveY;
	public bool Ready, Moved;
	public WebSocket Ws;
	public Dictionary<int, int> Deck = new(), Uses = new(), Damage = new();
}

class Room
{
	const int W = 6, H = 5;
	static readonly SemaphoreSlim SendGate = new(1, 1);
	static readonly List<(Player P, WebSocket Ws, TaskCompletionSource Paired)> Waiting = new();
	public string Id = Guid.NewGuid().ToString("N");
	public BattleType Type;
	public int Env;
	public Side[] Sides;
	public bool Started, Finished;
	int Turn;
	DateTime TurnStart;
	Timer timer;
	readonly int[][] cells = Enumerable.Range(0, W).Select(_ => new int[H]).ToArray();
	readonly List<(int X, int Y, int Card, string Creator)> hidden = new();
	readonly List<(WebSocket, JsonObject)> outbox = new();
	static int Period => Store.SettingI("turn_period");

	public static Room Create(BattleType type, Player a, Player b = null)
	{
		// A tutorial mission is fought in its arena (TutorialBattleArenas), any other battle in the first environment.
		var room = new Room { Type = type, Env = type == BattleType.Tutorial ? Store.Row("TutorialBattleArenas", $"row[@id={a.Tutor.Count + 1}]").I("battle_env_id")
			: Store.Rows(Store.Docs["BattleEnvironments"]).First().I("id") };
		room.Sides = new[] { room.MakeSide(a, a, 1), room.MakeSide(b, a, W - 2) };
		foreach (var s in room.Sides)
		{
			if (s.P != null)
			{
				s.P.Battle?.End(null, false);
				s.P.Battle = room;
			}
			foreach (var card in s.Deck.Keys)
			{
				var at = room.FreeCell();
				room.cells[at.X][at.Y] = card;
			}
		}
		return room;
	}

	Side MakeSide(Player p, Player like, int x)
	{
		var s = new Side { P = p, X = x, Y = H / 2, InitX = x, InitY = H / 2, Nick = p == null ? "Bot" : p.Nickname ?? Store.Setting("default_nickname"),
			Level = (p ?? like).Level, Face = p?.FaceId ?? Store.Rnd.Next(1, 5), Skin = p?.SkinId ?? 1, Ready = p == null };
		s.Health = s.Max = Store.Row("PersonLevels", $"row[@level={s.Level}]").I("health");
		if (p != null)
			foreach (var id in p.Deck.Where(id => id != 0))
				s.Deck[id] = p.Cards[id].Level;
		else
			foreach (var c in Store.Rows(Store.Docs["CardParams"]).Where(c => c.I("playable") > 0 && c.I("player_level") <= s.Level).OrderBy(_ => Store.Rnd.Next()).Take(Store.SettingI("max_deck_size")))
				s.Deck[c.I("id")] = 1;
		return s;
	}

	(int X, int Y) FreeCell()
	{
		var free = (from x in Enumerable.Range(0, W) from y in Enumerable.Range(0, H)
			where cells[x][y] == 0 && !hidden.Any(h => h.X == x && h.Y == y) && !Sides.Any(s => s != null && s.X == x && s.Y == y) select (x, y)).ToList();
		return free.Count == 0 ? (-1, -1) : Store.Pick(free);
	}

	public JsonObject ServiceInfo(Player p) => new() { ["battle_id"] = Id, ["battle_token"] = Sides.First(s => s.P == p).Token, ["service_info"] = Store.Root };

	void Post(Side s, JsonObject frame)
	{
		if (s.Ws != null)
			outbox.Add((s.Ws, frame));
	}

	void PostAll(Func<Side, JsonObject> frame)
	{
		foreach (var s in Sides)
			Post(s, frame(s));
	}

	JsonObject Frame(string action) => new() { ["action_id"] = action, ["turn_id"] = Turn };

	JsonArray Generated() => new(hidden.Select(h => (JsonNode)new JsonObject { ["x"] = h.X, ["y"] = h.Y, ["creator"] = h.Creator }).ToArray());

	JsonObject State() => new()
	{
		["action_id"] = "get_battle_state", ["turn_id"] = Turn, ["turn_start_time"] = Started ? Store.Time(TurnStart) : null, ["turn_period"] = Period,
		["is_enemy_cards_active"] = true, ["room_status"] = Finished ? "closed" : Started ? "active" : "waiting", ["battle_type"] = (int)Type,
		["battle_env_id"] = Env,
		["cells"] = new JsonArray(cells.Select(col => (JsonNode)new JsonArray(col.Select(c => (JsonNode)c).ToArray())).ToArray()),
		["generated_cells"] = Generated(),
		["players"] = new JsonArray(Sides.Select(s => (JsonNode)new JsonObject
		{
			["token"] = s.Token, ["initial_x"] = s.InitX, ["initial_y"] = s.InitY, ["x"] = s.X, ["y"] = s.Y, ["is_moved"] = s.Moved,
			["move_position"] = s.Moved ? new JsonObject { ["x"] = s.MoveX, ["y"] = s.MoveY } : null, ["face_id"] = s.Face, ["skin_id"] = s.Skin,
			["deck"] = new JsonArray(s.Deck.Select(d => (JsonNode)new JsonObject { ["card_id"] = d.Key, ["level"] = d.Value, ["amount"] = 1 }).ToArray()),
			["health"] = s.Health, ["health_max"] = s.Max, ["nickname"] = s.Nick, ["level"] = s.Level, ["move_range"] = 1, ["rage_coeff"] = 1,
			["rage_progress"] = 0, ["rating"] = s.P?.Rating ?? 0, ["avatar_url"] = s.P?.AvatarUrl, ["effects"] = new JsonArray()
		}).ToArray())
	};

	void Handle(Side s, JsonObject msg)
	{
		switch ((string)msg["action_id"])
		{
			case "ready_to_start":
				s.Ready = true;
				if (!Started && Sides.All(o => o.Ready))
				{
					Started = true;
					NextTurn();
					PostAll(o => BattleStarted());
				}
				else
					Post(s, Started ? BattleStarted() : Frame("ready_to_start"));
				break;
			case "move_player":
				if (!Started || Finished || s.Moved)
					break;
				int x = (int)msg["x"], y = (int)msg["y"];
				bool ok = x >= 0 && x < W && y >= 0 && y < H && Math.Max(Math.Abs(x - s.X), Math.Abs(y - s.Y)) <= 1;
				(s.Moved, s.MoveX, s.MoveY) = (true, ok ? x : s.X, ok ? y : s.Y);
				if (Sides.All(o => o.Moved || o.P == null))
					Step();
				else
					foreach (var o in Sides)
						Post(o, o == s ? Frame("move_player") : new JsonObject { ["action_id"] = "move_performed", ["token"] = s.Token });
				break;
			case "emote_player":
				PostAll(o => new JsonObject { ["action_id"] = "emotion_appeared", ["token"] = s.Token, ["emotion_id"] = (int)msg["emotion_id"] });
				break;
			case "suicide_player":
				Post(s, Frame("suicide_player"));
				if (Finished)
					break;
				s.Health = 0;
				PostAll(o => Steps(new JsonObject { ["step_id"] = (int)BattleStep.DEATH_AFTER_MOVE, ["players"] = new JsonArray(new JsonObject { ["token"] = s.Token, ["status"] = "killed" }) }));
				End(Sides.First(o => o != s), true);
				break;
			case "quit_battle":
				Post(s, Frame("quit_battle"));
				if (!Finished)
					End(null, true, s);
				break;
		}
	}

	JsonObject BattleStarted() => new() { ["action_id"] = "battle_started", ["turn_id"] = Turn, ["turn_start_time"] = Store.Time(TurnStart), ["turn_period"] = Period };

	void NextTurn()
	{
		TurnStart = DateTime.UtcNow;
		int turn = Turn;
		timer?.Dispose();
		timer = new Timer(_ =>
		{
			List<(WebSocket, JsonObject)> frames;
			lock (Store.Gate)
			{
				if (Finished || Turn != turn)
					return;
				Step();
				frames = Take();
			}
			_ = Deliver(frames);
		}, null, (Period + 1) * 1000, Timeout.Infinite);
	}

	JsonObject Steps(params JsonObject[] steps)
	{
		var frame = Frame("battle_step");
		frame["turn_start_time"] = Store.Time(TurnStart);
		frame["turn_period"] = Period;
		frame["battle_step_info"] = new JsonArray(steps.Where(st => st != null).ToArray());
		return frame;
	}

	static JsonObject StepOf(BattleStep step, IEnumerable<JsonObject> players, string key = null, JsonArray extra = null)
	{
		var list = players.ToArray();
		if (list.Length == 0 && extra == null)
			return null;
		var st = new JsonObject { ["step_id"] = (int)step, ["players"] = new JsonArray(list) };
		if (key != null)
			st[key] = extra;
		return st;
	}

	// One turn: reveal the cards dealt last turn, move (a bot or a player who did not move goes to a free neighbouring
	// cell or stays), play the landing cells' cards, sync health, deaths, and deal one hidden card per side.
	void Step()
	{
		var opened = new JsonArray(hidden.Select(h => (JsonNode)new JsonObject { ["x"] = h.X, ["y"] = h.Y, ["card_id"] = h.Card }).ToArray());
		foreach (var h in hidden)
			cells[h.X][h.Y] = h.Card;
		var reveal = hidden.Count > 0 ? StepOf(BattleStep.SHOW_HIDDEN_CELLS, new JsonObject[0], "opened_cells", opened) : null;
		hidden.Clear();
		foreach (var s in Sides.Where(s => !s.Moved && s.P == null))
		{
			var other = Sides.First(o => o != s);
			var near = (from x in Enumerable.Range(s.X - 1, 3) from y in Enumerable.Range(s.Y - 1, 3)
				where x >= 0 && x < W && y >= 0 && y < H && (x, y) != (s.X, s.Y) && (x, y) != (other.X, other.Y) && !(other.Moved && (x, y) == (other.MoveX, other.MoveY)) select (x, y)).ToList();
			var to = near.Count > 0 ? Store.Pick(near) : (s.X, s.Y);
			(s.Moved, s.MoveX, s.MoveY) = (true, to.Item1, to.Item2);
		}
		foreach (var s in Sides.Where(s => !s.Moved))
			(s.MoveX, s.MoveY) = (s.X, s.Y);
		var (a, b) = (Sides[0], Sides[1]);
		if ((b.MoveX, b.MoveY) == (a.MoveX, a.MoveY))
			(b.MoveX, b.MoveY) = (b.X, b.Y);
		if ((a.MoveX, a.MoveY) == (b.MoveX, b.MoveY))
			(a.MoveX, a.MoveY) = (a.X, a.Y);
		foreach (var s in Sides)
			(s.X, s.Y, s.Moved) = (s.MoveX, s.MoveY, false);
		var move = StepOf(BattleStep.MOVE_PLAYERS, Sides.Select(s => new JsonObject { ["token"] = s.Token, ["x"] = s.X, ["y"] = s.Y }));
		var heal = new List<JsonObject>();
		var weapon = new List<JsonObject>();
		foreach (var s in Sides)
		{
			int card = cells[s.X][s.Y];
			if (card == 0)
				continue;
			cells[s.X][s.Y] = 0;
			var other = Sides.First(o => o != s);
			bool heals = Store.Row("CardParams", $"row[@id={card}]").I("base_effect") == 2;
			var target = heals ? s : other;
			int power = Store.Row("CardLevelPowers", $"row[@card_id={card}]/subrow[@card_level={s.Deck.GetValueOrDefault(card, 1)}]").I("power");
			int delta = heals ? Math.Min(power, target.Max - target.Health) : -Math.Min(power, target.Health);
			target.Health += delta;
			s.Uses[card] = s.Uses.GetValueOrDefault(card) + 1;
			s.Damage[card] = s.Damage.GetValueOrDefault(card) - Math.Min(0, delta);
			(heals ? heal : weapon).Add(new JsonObject
			{
				["token"] = s.Token, ["influences"] = new JsonArray(new JsonObject
				{
					["id"] = card, ["epicenters"] = new JsonArray(new JsonObject
					{
						["coords"] = new JsonArray(target.X, target.Y), ["scope"] = 0, ["columns"] = 1, ["rows"] = 1,
						["targets"] = new JsonArray(new JsonObject { ["token"] = target.Token, ["health_changes"] = new JsonObject { ["delta"] = delta, ["corrects"] = new JsonArray(), ["lucky"] = false }, ["effects"] = new JsonArray() })
					})
				})
			});
		}
		var sync = StepOf(BattleStep.SYNC_PLAYER_STATES, Sides.Select(s => new JsonObject { ["token"] = s.Token, ["health"] = s.Health, ["health_max"] = s.Max }));
		var dead = Sides.Where(s => s.Health <= 0).ToList();
		var deaths = StepOf(BattleStep.DEATH_AFTER_CELL_ACTIONS, dead.Select(s => new JsonObject { ["token"] = s.Token, ["status"] = "killed" }));
		JsonObject deal = null;
		if (dead.Count == 0)
		{
			foreach (var s in Sides)
			{
				var at = FreeCell();
				if (at.X >= 0 && s.Deck.Count > 0)
					hidden.Add((at.X, at.Y, Store.Pick(s.Deck.Keys.ToList()), s.Token));
			}
			if (hidden.Count > 0)
				deal = StepOf(BattleStep.GENERATE_CELLS, new JsonObject[0], "generated_cells", Generated());
		}
		Turn++;
		NextTurn();
		PostAll(o => Steps(reveal?.DeepClone().AsObject(), move.DeepClone().AsObject(), StepOf(BattleStep.ACTIVATE_AND_APPLY_WEAPON_CELL, weapon.Select(w => w.DeepClone().AsObject())),
			StepOf(BattleStep.ACTIVATE_AND_APPLY_HEAL_CELL, heal.Select(h => h.DeepClone().AsObject())), sync.DeepClone().AsObject(), deaths?.DeepClone().AsObject(), deal?.DeepClone().AsObject()));
		if (dead.Count > 0 || Turn >= Store.SettingI("max_turns"))
			End(dead.Count == 1 ? Sides.First(s => s != dead[0]) : dead.Count == 0 && Sides[0].Health != Sides[1].Health ? Sides.OrderBy(s => s.Health).Last() : null, true);
	}

	// Ends the battle: results, rating, gold and a chest for the winner, quests, stats; finish_battle and save_stats.
	public void End(Side winner, bool tell, Side quitter = null)
	{
		Finished = true;
		timer?.Dispose();
		bool ranked = Type == BattleType.Player || Type == BattleType.Bot;
		var finish = new JsonObject { ["action_id"] = "finish_battle", ["turn_id"] = Turn, ["winner_token"] = winner?.Token, ["players"] = new JsonArray() };
		var stats = new Dictionary<Side, JsonObject>();
		foreach (var s in Sides)
		{
			var p = s.P;
			var entry = new JsonObject { ["token"] = s.Token, ["nickname"] = s.Nick, ["rating"] = p?.Rating ?? 0, ["rating_delta"] = 0, ["gold"] = 0 };
			finish["players"].AsArray().Add(entry);
			if (p == null)
				continue;
			var save = stats[s] = new JsonObject { ["action_id"] = "save_stats", ["turn_id"] = Turn };
			int delta = !ranked || winner == null ? 0 : winner == s ? 20 : -Math.Min(10, p.Rating);
			int gold = winner == s ? 10 * s.Level : winner == null ? 2 * s.Level : 0;
			if (winner == null) p.Draws++; else if (winner == s) p.Wins++; else p.Loses++;
			p.Rating += delta;
			p.MaxRating = Math.Max(p.MaxRating, p.Rating);
			p.Money[1] += gold;
			entry["rating"] = p.Rating;
			entry["rating_delta"] = delta;
			entry["gold"] = gold;
			// A tutorial mission counts when its battle ends: the first gives the tutorial chest, the last the tutorial quest.
			bool mission = Type == BattleType.Tutorial && p.Tutor.Count < Store.TutorialMissions;
			if (winner == s && ranked || mission && p.Tutor.Count == 0)
			{
				int type = mission ? Store.TutorialChest : Store.Pick(Store.Rows(Store.Docs["Chests"]).Select(c => c.I("type")).ToList());
				Store.GiveChest(p, type, save);
				if (save["chest_slot_id"] != null)
					entry["chest_type"] = type;
			}
			if (mission)
				p.Tutor.Add(p.Tutor.Count + 1);
			if (mission && p.Tutor.Count == Store.TutorialMissions)
			{
				var quest = Store.Rows(Store.Docs["TutorialQuests"]).First();
				p.Quests[1] = new Quest { Id = quest.I("id"), Value = quest.I("need_value"), Appeared = DateTime.UtcNow };
			}
			foreach (var q in p.Quests.Values.Where(q => q.Id > 0))
			{
				int param = q.Of("parameter_id");
				q.Value += q.Of("template_id") switch { 1 => s.Uses.GetValueOrDefault(param), 3 => s.Damage.GetValueOrDefault(param), 2 => winner == s ? 1 : 0, _ => 1 };
			}
			if (p.Battle == this)
				p.Battle = null;
		}
		foreach (var s in stats.Keys)
		{
			var f = (JsonObject)finish.DeepClone();
			s.P.LastBattle = new JsonObject { ["me"] = new JsonObject { ["token"] = s.Token }, ["battle_id"] = Id, ["finish_battle_info"] = f.DeepClone(), ["battle_type"] = (int)Type, ["turn_id"] = Turn };
			if (tell && s != quitter)
				Post(s, f);
			if (tell)
				Post(s, stats[s]);
		}
	}

	List<(WebSocket, JsonObject)> Take()
	{
		var list = outbox.ToList();
		outbox.Clear();
		return list;
	}

	static async Task Deliver(List<(WebSocket Ws, JsonObject Frame)> frames)
	{
		foreach (var (ws, frame) in frames)
			await SendAsync(ws, frame);
	}

	public static async Task SendAsync(WebSocket ws, JsonObject frame)
	{
		frame["server_time"] = Store.Time(DateTime.UtcNow);
		frame["error_code"] ??= 0;
		frame["error_message"] ??= "";
		await SendGate.WaitAsync();
		try
		{
			if (ws.State == WebSocketState.Open)
				await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
		}
		catch (WebSocketException) { }
		finally { SendGate.Release(); }
	}

	public static async Task CloseAsync(WebSocket ws)
	{
		try
		{
			if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
				await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
		}
		catch (WebSocketException) { }
	}

	static async Task<JsonObject> ReceiveAsync(WebSocket ws)
	{
		var buffer = new byte[8192];
		var data = new MemoryStream();
		try
		{
			WebSocketReceiveResult r;
			do
			{
				r = await ws.ReceiveAsync(buffer, CancellationToken.None);
				if (r.MessageType == WebSocketMessageType.Close)
					return null;
				data.Write(buffer, 0, r.Count);
			} while (!r.EndOfMessage);
			try { return JsonNode.Parse(Encoding.UTF8.GetString(data.ToArray())) as JsonObject ?? new JsonObject(); }
			catch (System.Text.Json.JsonException) { return new JsonObject(); }
		}
		catch (WebSocketException)
		{
			return null;
		}
	}

	public static async Task Join(Player p, WebSocket ws)
	{
		Side side;
		JsonObject state;
		Room room;
		lock (Store.Gate)
		{
			room = p.Battle;
			side = room?.Sides.First(s => s.P == p);
			if (side != null)
			{
				side.Ws = ws;
				state = room.State();
			}
			else
				state = new JsonObject { ["action_id"] = "get_battle_state", ["error_code"] = (int)ErrorCodes.NO_PERSON_IN_BATTLE, ["error_message"] = "no battle" };
		}
		await SendAsync(ws, state);
		JsonObject msg;
		while (side != null && (msg = await ReceiveAsync(ws)) != null)
		{
			List<(WebSocket, JsonObject)> frames;
			lock (Store.Gate)
			{
				try { room.Handle(side, msg); }
				catch (Exception e) when (e is InvalidOperationException || e is NullReferenceException || e is FormatException) { }
				frames = room.Take();
			}
			await Deliver(frames);
		}
		lock (Store.Gate)
			if (side != null && side.Ws == ws)
				side.Ws = null;
	}

	// Matchmaking: "start", then "found" when another player waits at the same time, else "not_found" after a short wait.
	public static async Task Matchmaking(Player p, WebSocket ws)
	{
		var paired = new TaskCompletionSource();
		List<(WebSocket, JsonObject)> frames = new();
		lock (Store.Gate)
		{
			frames.Add((ws, new JsonObject { ["state"] = "start", ["statistics"] = new JsonObject { ["game_online"] = Store.Online } }));
			var other = Waiting.FirstOrDefault(w => w.P != p);
			if (other.P != null)
			{
				Waiting.Remove(other);
				other.Paired.TrySetResult();
				paired.TrySetResult();
				var room = Create(BattleType.Player, other.P, p);
				foreach (var (pl, sock) in new[] { (other.P, other.Ws), (p, ws) })
				{
					var found = room.ServiceInfo(pl);
					found["state"] = "found";
					frames.Add((sock, found));
				}
			}
			else
				Waiting.Add((p, ws, paired));
		}
		await Deliver(frames);
		var closed = DrainAsync(ws);
		await Task.WhenAny(paired.Task, Task.Delay(5000), closed);
		bool alone;
		lock (Store.Gate)
			alone = Waiting.RemoveAll(w => w.Ws == ws) > 0;
		if (alone && !closed.IsCompleted)
			await SendAsync(ws, new JsonObject { ["state"] = "not_found" });
		await closed;
	}

	static async Task DrainAsync(WebSocket ws)
	{
		while (await ReceiveAsync(ws) != null) { }
	}
}
