/// <summary>
/// Where a card came from, Chest being 0 and Shop 1.
/// </summary>
public enum CardSource {
	Chest,
	Shop
}
