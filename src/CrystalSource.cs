/// <summary>
/// Crystal sources, QuestReward 0 and BoughtInShop 1.
/// </summary>
public enum CrystalSource {
	QuestReward,
	BoughtInShop
}
