/// <summary>
/// A single member, none, with value 0.
/// </summary>
public enum Quake {
	none
}
