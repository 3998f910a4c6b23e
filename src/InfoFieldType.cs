/// <summary>
/// Index into InfoBlock.infoFields, in the order InfoBlock.Show sets them up.
/// </summary>
public enum InfoFieldType {
	BaseEffect,
	Power,
	DoT,
	DPH,
	Luck,
	Splash,
	Duration,
	Target
}
