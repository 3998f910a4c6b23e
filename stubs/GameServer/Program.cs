// Stand-in for the game's server (the real one can't be had here): a plain server on 127.0.0.1 that answers the
// client's HTTP requests and WebSockets as the client reads them, with the balance files in Balance/ as the rules.
// Usage: GameServer [PORT] [PLAYERS_FILE] (0 or none picks a free port; the file keeps the players between runs); prints "listening on http://127.0.0.1:PORT/" first.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{(args.Length > 0 ? args[0] : "0")}");
var app = builder.Build();
app.UseWebSockets();

var balanceDir = Path.Combine(AppContext.BaseDirectory, "Balance");
Store.LoadBalance(balanceDir);
Store.Load(args.Length > 1 ? args[1] : null);
var crcMap = new JsonObject();
var zip = new MemoryStream();
using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
	foreach (var f in Directory.GetFiles(balanceDir, "*.xml").Order())
	{
		var bytes = File.ReadAllBytes(f);
		crcMap[Path.GetFileNameWithoutExtension(f)] = Crc(bytes);
		using var s = archive.CreateEntry(Path.GetFileName(f)).Open();
		s.Write(bytes);
	}

var open = new Dictionary<string, Func<JsonObject, JsonObject>>
{
	["register"] = q =>
	{
		var p = Store.Create((string)q["access_type"], (string)q["access_id"]);
		return Session(p, new JsonObject { ["access_type"] = p.AccessType, ["access_id"] = p.AccessId });
	},
	["login"] = q => Session(Store.Players.Find(p => p.AccessId == (string)q["access_id"]) ?? throw new Fail(Store.NoPlayer, "no such player"), new JsonObject()),
};

var calls = new Dictionary<string, Func<Player, JsonObject, JsonObject>>
{
	["balance/crc_map"] = (p, q) => new() { ["balance_crc_map"] = crcMap.DeepClone() },
	["player/get_info"] = (p, q) => new()
	{
		["player_status"] = p.Battle != null ? "in_battle" : "online",
		["battle_service_info"] = p.Battle?.ServiceInfo(p), ["player_info"] = Store.InfoJson(p), ["player_money"] = Store.MoneyJson(p),
		["player_cards"] = Store.CardsJson(p), ["player_decks"] = Store.DecksJson(p)
	},
	["player/get_social_info"] = (p, q) => new() { ["social_info"] = new JsonArray(p.Social.Select(s => (JsonNode)new JsonObject { ["network_type"] = s[0], ["network_id"] = s[1] }).ToArray()) },
	["social/news"] = (p, q) => new()
	{
		["news"] = new JsonArray(new JsonObject { ["id"] = 1, ["subject"] = "Welcome", ["body"] = "The arena is open.", ["image_url"] = null,
			["date"] = Store.Time(DateTime.UtcNow.Date), ["locale_id"] = (int?)q["locale_id"] ?? 0 },
			new JsonObject { ["id"] = 2, ["subject"] = "New cards", ["body"] = "New cards are in the shop every day.", ["image_url"] = null,
			["date"] = Store.Time(DateTime.UtcNow.Date.AddDays(-1)), ["locale_id"] = (int?)q["locale_id"] ?? 0 })
	},
	["player/get_quests"] = (p, q) =>
	{
		foreach (var s in p.Quests.Keys.ToList())
			if (p.Quests[s].Id == null && p.Quests[s].Appeared.AddDays(1) <= DateTime.UtcNow)
				p.Quests[s] = Store.NewQuest(p);
		return new() { ["player_quests"] = new JsonArray(p.Quests.Select(kv => (JsonNode)Store.QuestJson(kv.Key, kv.Value)).ToArray()) };
	},
	["player/get_chests"] = (p, q) =>
	{
		foreach (var c in p.Chests.Values.Where(c => c.Status == "in_progress" && c.Unlock <= DateTime.UtcNow))
			c.Status = "ready";
		return new() { ["player_chests"] = new JsonArray(p.Chests.Select(kv => (JsonNode)new JsonObject
			{ ["type"] = kv.Value.Type, ["status"] = kv.Value.Status, ["unlock_time"] = Store.Time(kv.Value.Unlock), ["slot_id"] = kv.Key }).ToArray()) };
	},
	["shop/get_shop_cards"] = (p, q) =>
	{
		if (p.ShopGenerated.AddDays(1) <= DateTime.UtcNow)
		{
			p.ShopGenerated = DateTime.UtcNow.Date;
			p.ShopBought.Clear();
			p.ShopCards = new[] { 1, 2, 3 }.Select(r => Store.CardsFor(p, r)).Where(l => l.Count > 0).Select(Store.Pick).ToList();
		}
		return new() { ["shop_cards"] = new JsonObject { ["last_generation_time"] = Store.Time(p.ShopGenerated),
			["cards_info"] = new JsonArray(p.ShopCards.Select(c => (JsonNode)new JsonObject { ["card_id"] = c, ["purchased_amount"] = p.ShopBought.GetValueOrDefault(c) }).ToArray()) } };
	},
	["player/get_leaderboard"] = (p, q) => Leaderboard(p, Store.Players),
	["player/get_friends_leaderboard"] = (p, q) =>
	{
		var ids = q["network_ids"]?.AsArray().Select(i => (string)i).ToList() ?? new();
		return Leaderboard(p, Store.Players.Where(o => o == p || o.Social.Any(s => ids.Contains(s[1]))).ToList());
	},
	["social/player_info"] = (p, q) => new() { ["player_info"] = Store.InfoJson(Store.Players.Find(o => o.Id == (int)q["player_id"]) ?? throw new Fail(Store.NoPlayer, "no such player")) },
	["player/upgrade_card"] = (p, q) =>
	{
		var c = p.Cards.GetValueOrDefault((int)q["card_id"]) ?? throw new Fail(Store.NotAllowed, "no such card");
		int rarity = Store.Rarity(c.Id);
		var next = Store.Row("CardUpgrades", $"row[@type={rarity} and @level={c.Level + 1}]") ?? throw new Fail(Store.NotAllowed, "card is at its max level");
		int spent = Store.Rows(Store.Docs["CardUpgrades"], $"row[@type={rarity} and @level>=2 and @level<={c.Level}]").Sum(r => r.I("need_amount"));
		if (c.Amount - spent < next.I("need_amount"))
			throw new Fail(Store.NotAllowed, "not enough cards");
		Store.Spend(p, 1, next.I("price"));
		c.Level++;
		Store.AddExp(p, next.I("exp"));
		return new() { ["player_level"] = p.Level, ["player_exp"] = p.Exp, ["player_money"] = Store.MoneyJson(p), ["upgraded_cards"] = new JsonArray(Store.CardJson(c)) };
	},
	["player/build_deck"] = (p, q) =>
	{
		var ids = q["card_ids"].AsArray().Select(i => (int)i).ToList();
		if (ids.Count > Store.SettingI("max_deck_size") || ids.Any(i => i != 0 && !p.Cards.ContainsKey(i)))
			throw new Fail(Store.NotAllowed, "bad deck");
		p.Deck = ids;
		return new() { ["player_decks"] = Store.DecksJson(p) };
	},
	["shop/buy_card"] = (p, q) =>
	{
		int id = (int)q["card_id"], bought = p.ShopBought.GetValueOrDefault(id);
		var settings = Store.Row("CardShopSettings", $"row[@type={Store.Rarity(id)}]");
		if (!p.ShopCards.Contains(id) || bought >= settings.I("total_available_amount"))
			throw new Fail(Store.NotAllowed, "card is not on sale");
		Store.Spend(p, settings.I("currency_id"), settings.I("price") * (1 + bought));
		Store.AddCard(p, id, 1);
		p.ShopBought[id] = bought + 1;
		return new() { ["bought_cards"] = new JsonArray(new JsonObject { ["id"] = id, ["amount"] = p.Cards[id].Amount, ["purchased_amount"] = bought + 1 }),
			["player_decks"] = Store.DecksJson(p), ["player_money"] = Store.MoneyJson(p) };
	},
	["shop/buy_chest"] = (p, q) =>
	{
		var pack = Store.Row("ChestShopPacks", $"row[@id={(int)q["pack_id"]}]") ?? throw new Fail(Store.NotAllowed, "no such pack");
		Store.Spend(p, pack.I("currency_id"), pack.I("price"));
		Store.OpenChest(p, pack.I("type"));
		return Opened(p);
	},
	["shop/buy_gold"] = (p, q) =>
	{
		var pack = Store.Row("GoldShopPacks", $"row[@level={p.Level}]/subrow[@pack_id={(int)q["pack_id"]}]") ?? throw new Fail(Store.NotAllowed, "no such pack");
		Store.Spend(p, pack.I("currency_id"), pack.I("price"));
		p.Money[1] += pack.I("amount");
		return new() { ["player_money"] = Store.MoneyJson(p) };
	},
	// No store here can verify a receipt, so every purchase is refused.
	["shop/purchase_gems"] = (p, q) => throw new Fail(Store.NotAllowed, "the receipt can't be verified"),
	["player/exchange"] = (p, q) =>
	{
		int from = (int)q["from_currency_id"], fromAmount = (int)q["from_currency_amount"], to = (int)q["to_currency_id"], toAmount = (int)q["to_currency_amount"];
		var pack = Store.Row("GoldShopPacks", $"row[@level={p.Level}]/subrow[@pack_id=1]");
		if (from != 2 || to != 1 || toAmount <= 0 || fromAmount < Math.Ceiling((double)toAmount * pack.I("price") / pack.I("amount")))
			throw new Fail(Store.NotAllowed, "bad exchange");
		Store.Spend(p, 2, fromAmount);
		p.Money[1] += toAmount;
		return new() { ["player_money"] = Store.MoneyJson(p) };
	},
	["chest/start_unlock"] = (p, q) =>
	{
		var c = p.Chests.GetValueOrDefault((int)q["slot_id"]) ?? throw new Fail(Store.NotAllowed, "no chest in the slot");
		if (c.Status != "locked" || p.Chests.Values.Any(o => o.Status == "in_progress" && o.Unlock > DateTime.UtcNow))
			throw new Fail(Store.NotAllowed, "another chest is unlocking");
		c.Status = "in_progress";
		c.Unlock = DateTime.UtcNow.AddSeconds(ChestTime(c.Type));
		return new() { ["unlock_time"] = Store.Time(c.Unlock) };
	},
	["chest/open"] = (p, q) =>
	{
		int slot = (int)q["slot_id"];
		var c = p.Chests.GetValueOrDefault(slot) ?? throw new Fail(Store.NotAllowed, "no chest in the slot");
		double left = c.Status == "locked" ? ChestTime(c.Type) : Math.Max(0, (c.Unlock - DateTime.UtcNow).TotalSeconds);
		if (left > 0 && (bool?)q["speed_up"] != true)
			throw new Fail(Store.NotAllowed, "chest is not ready");
		Store.Spend(p, 2, (int)Math.Ceiling(left * double.Parse(Store.Setting("second_to_gems_exchange"), System.Globalization.CultureInfo.InvariantCulture)));
		p.Chests.Remove(slot);
		Store.OpenChest(p, c.Type);
		return Opened(p);
	},
	["quest/get_reward"] = (p, q) =>
	{
		var quest = p.Quests.GetValueOrDefault((int)q["slot_id"]);
		if (quest?.Id == null || quest.Value < quest.Of("need_value"))
			throw new Fail(Store.NotAllowed, "quest is not finished");
		var reward = quest.Id < 0 ? Store.Row("TutorialQuestRewards", $"row[@reward_id={quest.Id}]")
			: Store.Row("QuestLevelRewards", $"row[@id={quest.Of("reward_id")}]/subrow[@difficulty_id={quest.Of("difficulty")}]");
		foreach (var m in Store.Rows(reward, quest.Id < 0 ? "subrow" : "subsubrow"))
			p.Money[m.I("currency_id")] += m.I("amount");
		Store.AddExp(p, reward.I("exp"));
		quest.Id = null;
		var answer = new JsonObject { ["quest_reward_result"] = new JsonObject { ["player_money"] = Store.MoneyJson(p), ["player_exp"] = p.Exp, ["player_level"] = p.Level } };
		if (reward.I("chest_types") != 0)
		{
			Store.OpenChest(p, reward.I("chest_types"));
			answer["chest_reward_result"] = Opened(p);
		}
		return answer;
	},
	["quest/change"] = (p, q) =>
	{
		int slot = (int)q["slot_id"];
		if (!p.Quests.ContainsKey(slot))
			throw new Fail(Store.NotAllowed, "no such slot");
		Store.PayOrUseFree(p, ref p.FreeChanges, q, "daily_change_quests_cost");
		p.Quests[slot] = Store.NewQuest(p);
		return new() { ["player_money"] = Store.MoneyJson(p), ["new_quest_info"] = Store.QuestJson(slot, p.Quests[slot]) };
	},
	["player/personalize"] = (p, q) =>
	{
		if (((string)q["nickname"] ?? "").Length < Store.SettingI("min_nickname_length"))
			throw new Fail(Store.BadNickname, "bad nickname");
		Store.PayOrUseFree(p, ref p.FreePersonalizations, q, "personalization_cost");
		p.Nickname = (string)q["nickname"];
		p.FaceId = (int?)q["face_id"] ?? p.FaceId;
		p.SkinId = (int?)q["skin_id"] ?? p.SkinId;
		return new() { ["player_money"] = Store.MoneyJson(p) };
	},
	["player/bind_credentials"] = (p, q) =>
	{
		var other = Store.Players.Find(o => o != p && o.AccessId == (string)q["access_id"]);
		if (other != null)
			return new() { ["success"] = false, ["player_info"] = new JsonObject { ["nickname"] = other.Nickname, ["level"] = other.Level } };
		p.AccessType = (string)q["access_type"];
		p.AccessId = (string)q["access_id"];
		return new() { ["success"] = true };
	},
	["player/bind_social_network"] = (p, q) =>
	{
		p.Social.RemoveAll(s => s[0] == (string)q["network_type"]);
		p.Social.Add(new[] { (string)q["network_type"], (string)q["network_id"] });
		return new();
	},
	["player/set_avatar_url"] = (p, q) => { p.AvatarUrl = (string)q["avatar_url"]; return new(); },
	["player/get_online"] = (p, q) => new() { ["game_online"] = Store.Online },
	["player/declare_battle_against_bot"] = (p, q) => Room.Create((bool?)q["is_training"] == true ? BattleType.Training : BattleType.Bot, p).ServiceInfo(p),
	["player/declare_tutorial_battle"] = (p, q) => Room.Create(BattleType.Tutorial, p).ServiceInfo(p),
	["player/get_last_battle_info"] = (p, q) => new() { ["last_battle_info"] = p.LastBattle?.DeepClone() },
	["cheats/give_cards"] = (p, q) =>
	{
		var given = new JsonArray();
		foreach (var c in q["cards_info"].AsArray())
		{
			if (Store.Row("CardParams", $"row[@id={(int)c["card_id"]}]") == null)
				throw new Fail(Store.NotAllowed, "no such card");
			Store.AddCard(p, (int)c["card_id"], (int)c["amount"]);
			given.Add(Store.CardJson(p.Cards[(int)c["card_id"]]));
		}
		return new() { ["given_cards"] = given };
	},
	["cheats/give_money"] = (p, q) => { p.Money[(int)q["currency_id"]] = p.Money.GetValueOrDefault((int)q["currency_id"]) + (int)q["value"]; return new() { ["player_money"] = Store.MoneyJson(p) }; },
	["cheats/add_exp"] = (p, q) => { Store.AddExp(p, (int)q["delta_exp"]); return new() { ["player_level"] = p.Level, ["player_exp"] = p.Exp }; },
};

app.Run(async ctx =>
{
	string path = Regex.Replace(ctx.Request.Path.Value ?? "", "/+", "/").Trim('/');
	if (ctx.WebSockets.IsWebSocketRequest)
	{
		var socket = await ctx.WebSockets.AcceptWebSocketAsync();
		var player = SessionPlayer(ctx.Request.Query["session_id"]);
		if (player == null)
			await Room.SendAsync(socket, new JsonObject { ["error_code"] = Store.NoSession, ["error_message"] = "session expired" });
		else if (path.EndsWith("declare_matchmaking"))
			await Room.Matchmaking(player, socket);
		else if (path.EndsWith("join_battle"))
			await Room.Join(player, socket);
		await Room.CloseAsync(socket);
		return;
	}
	if (path == "balance/download")
	{
		ctx.Response.ContentType = "application/zip";
		await ctx.Response.Body.WriteAsync(zip.ToArray());
		return;
	}
	string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
	var request = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body).AsObject();
	JsonObject answer = null;
	try
	{
		lock (Store.Gate)
			if (open.TryGetValue(path, out var o))
				answer = o(request);
			else if (calls.TryGetValue(path, out var call))
				answer = call(SessionPlayer((string)request["session_id"]) ?? throw new Fail(Store.NoSession, "session expired"), request);
	}
	catch (Fail f)
	{
		answer = new JsonObject { ["error_code"] = f.Code, ["error_message"] = f.Message };
	}
	lock (Store.Gate)
		Store.Save();
	if (answer == null)
	{
		ctx.Response.StatusCode = 404;
		await ctx.Response.WriteAsync("no such request: " + path);
		return;
	}
	answer["error_code"] ??= 0;
	answer["error_message"] ??= "";
	answer["server_time"] = Store.Time(DateTime.UtcNow);
	ctx.Response.ContentType = "application/json";
	await ctx.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()));
});

await app.StartAsync();
Store.Root = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
Console.WriteLine("listening on " + Store.Root);
await app.WaitForShutdownAsync();

static Player SessionPlayer(string session)
{
	lock (Store.Gate)
		return session == null ? null : Store.Players.Find(p => p.Session == session);
}

static JsonObject Session(Player p, JsonObject answer)
{
	p.Session = Guid.NewGuid().ToString("N");
	answer["player_id"] = p.Id;
	answer["session_id"] = p.Session;
	answer["service_info"] = Store.Root;
	return answer;
}

static JsonObject Opened(Player p) => new() { ["player_cards"] = Store.CardsJson(p), ["player_decks"] = Store.DecksJson(p), ["player_money"] = Store.MoneyJson(p) };

static int ChestTime(int type) => (type < 0 ? Store.Row("TutorialChestRewards", $"row[@chest_type={type}]") : Store.Row("Chests", $"row[@type={type}]")).I("time");

static JsonObject Leaderboard(Player me, List<Player> players)
{
	var sorted = players.OrderByDescending(o => o.Rating).ThenBy(o => o.Id).ToList();
	int at = sorted.IndexOf(me), half = Store.SettingI("neighbour_size") / 2;
	JsonArray Range(IEnumerable<int> idx) => new(idx.Select(i => (JsonNode)Store.Leader(sorted[i], i + 1)).ToArray());
	return new()
	{
		["top"] = Range(Enumerable.Range(0, Math.Min(sorted.Count, Store.SettingI("top_size")))),
		["neighbouring"] = Range(Enumerable.Range(0, sorted.Count).Where(i => Math.Abs(i - at) <= half)),
		["me"] = Store.Leader(me, at + 1)
	};
}

static uint Crc(byte[] data)
{
	uint c = ~0u;
	foreach (var b in data)
	{
		c ^= b;
		for (int k = 0; k < 8; k++)
			c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
	}
	return ~c;
}
