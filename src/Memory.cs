using System.Diagnostics;

public static class Memory {
	/// <summary>
	/// The process's working set, e.g. "RAM: 85 MB".
	/// </summary>
	public static string RamMB() {
		return string.Format("RAM: {0} MB", Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024));
	}
}
