/*
 * An analytics tracker: Analytics calls Init once with null, then LogEvent for each event.
 */
using System.Collections.Generic;

public interface IAnalytics {
	void Init(string appId);
	void LogEvent(AnalyticsEvent analyticsEvent, IDictionary<string, object> dict = null);
}
