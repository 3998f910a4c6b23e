/// <summary>
/// Cast from and to the server's currency_id.
/// </summary>
public enum ShopCurrency {
	None = 0,
	Gold = CurrencyId.Gold,
	Gems = CurrencyId.Gems
}
