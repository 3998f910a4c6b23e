/// <summary>
/// Shop offer kinds: Card 0, Chest 1, Gems 2, Gold 3.
/// </summary>
public enum ShopOfferType {
	Card,
	Chest,
	Gems,
	Gold
}
