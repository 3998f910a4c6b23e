/// <summary>
/// States of a Facebook request, INIT 0 through FINISH 5.
/// </summary>
public enum FacebookRequestState {
	INIT,
	PROCESS,
	DONE_SUCCESS,
	DONE_FAIL,
	CANCELED,
	FINISH
}
