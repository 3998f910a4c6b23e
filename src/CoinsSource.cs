/// <summary>
/// Coin sources; EndBattleWindow logs BattleReward as its int under the CoinsSource key.
/// </summary>
public enum CoinsSource {
	BattleReward,
	QuestReward,
	BoughtInShop,
	CrystalsExchangedIfNotEnough
}
