// Stand-in for the analytics plug-in (the reporting service is not rebuilt): hits are built and dropped, nothing is sent.
public enum GoogleAnalyticsHitType { EVENT, TRANSACTION }

public class GoogleAnalyticsSettings
{
	public static GoogleAnalyticsSettings Instance { get; } = new GoogleAnalyticsSettings();
	public bool IsTestingModeEnabled { get; set; }
}

public static class GoogleAnalytics
{
	public static GoogleAnalyticsClient Client { get; } = new GoogleAnalyticsClient();
}

public class GoogleAnalyticsClient
{
	public void CreateHit(GoogleAnalyticsHitType type) { }
	public void SetEventCategory(string category) { }
	public void SetEventAction(string action) { }
	public void SetEventLabel(string label) { }
	public void SetEventValue(int value) { }
	public void SetCustomDimension(int index, string value) { }
	public void SetTransactionRevenue(float revenue) { }
	public void SetProductCategory(int index, string category) { }
	public void SetProductSKU(int index, string sku) { }
	public void SetSetProductName(int index, string name) { }
	public void SetProductPrice(int index, float price) { }
	public void SetCurrencyCode(string code) { }
	public void Send() { }
}
