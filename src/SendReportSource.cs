/// <summary>
/// Where a report was sent from: None 0, plus five windows or gestures.
/// </summary>
public enum SendReportSource {
	None,
	ConsoleWindow,
	LongTouch,
	NoSuchPlayerWindow,
	RateWindow,
	SettingsWindow
}
