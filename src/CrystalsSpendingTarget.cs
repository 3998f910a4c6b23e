/// <summary>
/// What crystals are spent on, seven targets numbered 0 to 6.
/// </summary>
public enum CrystalsSpendingTarget {
	BuyCard,
	BuyChest,
	BuyCoinsPack,
	ChangeAvatar,
	ExchangeIfNotEnoughCoins,
	RefreshQuest,
	UnlockChest
}
