public static class ResourcesLoader {
	/// <summary>
	/// No prefab is kept out of PoolingManager, so every one gets its config name.
	/// </summary>
	public static bool IgnorePooling(string prefabName) {
		return false;
	}
}
