/// <summary>
/// currency_id of the server's money entries.
/// </summary>
public enum CurrencyId {
	Gold = 1,
	Gems = 2
}
