/// <summary>
/// Screen or shortage that opened the shop, with Undefined 0 as default.
/// </summary>
public enum ShopScreenOrigin {
	Undefined,
	MapScreen,
	CardScreen,
	LeaderboardScreen,
	ClanScreen,
	NotEnoughGemsForUnlockChest,
	NotEnoughGemsToBuyCoins,
	NotEnoughtGemsForBuyingChest
}
