/// <summary>
/// Loader's load steps. SceneLoaded is the step after OnSceneLoaded, when every prefab and url is in.
/// </summary>
public enum LoadingEvent {
	UnloadOldScene,
	LoadAssets,
	PrefabInstantiated,
	SceneAndObjectsAreLoaded,
	AfterLoadScene,
	SceneLoaded = SceneAndObjectsAreLoaded
}
