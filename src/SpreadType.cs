/// <summary>
/// splash_direction of the CardParams rows; 0 is no splash.
/// </summary>
public enum SpreadType {
	CrossSpread = 1
}
