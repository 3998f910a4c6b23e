/// <summary>
/// Card rarity; Unknown aliases Undefined at 0, and the rarities run 1 to 3.
/// </summary>
public enum CardRarity {
	Undefined = 0,
	Unknown = Undefined,
	Common = 1,
	Rare = 2,
	Epic = 3
}
