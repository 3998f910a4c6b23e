/// <summary>
/// HardCurrency takes CurrencyId.Gems's value 2, so the two cast into each other.
/// </summary>
public enum CurrencyType {
	HardCurrency = CurrencyId.Gems
}
