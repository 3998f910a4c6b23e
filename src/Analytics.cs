using System.Collections.Generic;

/// <summary>
/// Hands each game event to every tracker; a Service of the Init scene, loaded once its trackers are set up.
/// </summary>
public class Analytics : SingletonMonoBehaviour<Analytics>, IService {
	public bool IsLoaded { get; private set; }

	private List<IAnalytics> trackers = new List<IAnalytics>() { new GoogleAnalyticsTracker() };

	protected override void Awake() {
		base.Awake();
		foreach (IAnalytics tracker in trackers) {
			tracker.Init(null);
		}
		IsLoaded = true;
	}

	public void LogEvent(AnalyticsEvent analyticsEvent, Dictionary<string, object> parameters = null) {
		foreach (IAnalytics tracker in trackers) {
			tracker.LogEvent(analyticsEvent, parameters);
		}
	}
}
