/// <summary>
/// battle_type from the server. The map's Pvp and PvpWithBots are the Player and Bot battles.
/// </summary>
public enum BattleType {
	Player = 1,
	Bot = 2,
	Training = 3,
	Tutorial = 4,
	Pvp = Player,
	PvpWithBots = Bot
}
