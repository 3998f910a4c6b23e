/// <summary>
/// Three play behaviours, Sequence, Random and RandomNoRepeat, with implicit values 0, 1 and 2.
/// </summary>
public enum SubItemPlayBehaviour {
	Sequence,
	Random,
	RandomNoRepeat
}
