/// <summary>
/// luck_id of a card effect.
/// </summary>
public enum Luck {
	NONE = 0,
	DOUBLE_POWER = 1,
	DOUBLE_DURATION = 2,
	TRIPLE_DURATION = 3
}
