/// <summary>
/// What a report holds, from None 0 to All 4.
/// </summary>
public enum SendReportContent {
	None,
	NoLogs,
	CurrentLogs,
	AlreadySavedLogs,
	All
}
