public static class ChestType {
	/// <summary>
	/// No chest: the server's chest types start at 1, and 0 is what SceneBridge starts with.
	/// </summary>
	public const int Custom = 0;
}
