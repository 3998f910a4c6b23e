/// <summary>
/// Three states, Locked, Unlocking and Opened, with implicit values 0, 1 and 2.
/// </summary>
public enum SphereState {
	Locked,
	Unlocking,
	Opened
}
