/// <summary>
/// Places a card can be in, with NotFound as the zero default.
/// </summary>
public enum CardPlace {
	NotFound,
	Collection,
	Deck,
	InDeck,
	MenuOffer,
	Shop
}
