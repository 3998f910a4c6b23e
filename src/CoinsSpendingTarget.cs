/// <summary>
/// What coins are spent on: UpgradeCard 0 or BuyCard 1.
/// </summary>
public enum CoinsSpendingTarget {
	UpgradeCard,
	BuyCard
}
