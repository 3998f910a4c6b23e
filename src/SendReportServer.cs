/// <summary>
/// Report targets: Undefined 0 as the default, Prod 1.
/// </summary>
public enum SendReportServer {
	Undefined,
	Prod
}
