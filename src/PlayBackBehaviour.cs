/// <summary>
/// Three playback choices: StealOldest 0, StealNewest 1, StealQuetest 2.
/// </summary>
public enum PlayBackBehaviour {
	StealOldest,
	StealNewest,
	StealQuetest
}
