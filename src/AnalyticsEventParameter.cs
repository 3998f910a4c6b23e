/// <summary>
/// Keys of the analytics event parameters.
/// </summary>
public static class AnalyticsEventParameter {
	/// <summary>
	/// Each key's text equals its constant's name, so the literals "CoinsCount" and "CoinsSource"
	/// in EndBattleWindow match these keys.
	/// </summary>
	public const string CoinsCount = "CoinsCount";
	public const string CoinsSource = "CoinsSource";
	public const string CrystalsCount = "CrystalsCount";
	public const string CrystalsSpended = "CrystalsSpended";
	public const string CrystalsSpendingTarget = "CrystalsSpendingTarget";
	public const string ShopScreenOrigin = "ShopScreenOrigin";
}
