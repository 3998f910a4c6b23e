/// <summary>
/// Where a chest came from: Battle 0, Bought 1, Quest 2.
/// </summary>
public enum ChestSource {
	Battle,
	Bought,
	Quest
}
