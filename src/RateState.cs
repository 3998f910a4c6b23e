/// <summary>
/// Rate states; NotDiscarded aliases NotRated at 0, and Rated is 4.
/// </summary>
public enum RateState {
	NotRated,
	NotDiscarded = NotRated,
	DiscardFirstTime,
	DiscardSecondTime,
	DiscardForever,
	Rated
}
