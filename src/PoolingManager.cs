using UnityEngine;

public static class PoolingManager {
	/// <summary>
	/// A new copy of the prefab named name (not "name(Clone)"), so callers can tell the prefabs apart.
	/// </summary>
	public static GameObject Instantiate(GameObject prefab, bool dontDestroyOnLoad, string name) {
		GameObject instance = Object.Instantiate(prefab);
		instance.name = name;
		if (dontDestroyOnLoad) {
			Object.DontDestroyOnLoad(instance);
		}
		return instance;
	}
}
