/// <summary>
/// Gender with Unknown as the zero default, Male 1, Female 2.
/// </summary>
public enum Gender {
	Unknown,
	Male,
	Female
}
