using System.Collections.Generic;

/// <summary>
/// Hands each game event to every tracker.
/// </summary>
public class Analytics : SingletonMonoBehaviour<Analytics> {
	public string appId;

	private List<IAnalytics> trackers = new List<IAnalytics>() { new GoogleAnalyticsTracker() };

	protected override void Awake() {
		base.Awake();
		foreach (IAnalytics tracker in trackers) {
			tracker.Init(appId);
		}
	}

	public void LogEvent(AnalyticsEvent analyticsEvent, Dictionary<string, object> parameters = null) {
		foreach (IAnalytics tracker in trackers) {
			tracker.LogEvent(analyticsEvent, parameters);
		}
	}
}
