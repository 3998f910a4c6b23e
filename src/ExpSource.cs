/// <summary>
/// Experience sources; CardUpgarde aliases UpgradeCard at 0, and FinishQuest is 1.
/// </summary>
public enum ExpSource {
	UpgradeCard,
	CardUpgarde = UpgradeCard,
	FinishQuest
}
