/// <summary>
/// A Service prefab's component; Loader waits until IsLoaded.
/// </summary>
public interface IService {
	bool IsLoaded { get; }
}
