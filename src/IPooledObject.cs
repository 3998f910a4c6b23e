/// <summary>
/// Hooks a pooled object gets on creation, take-out and return to the pool.
/// </summary>
public interface IPooledObject {
	void OnCreatedInPool();
	void OnTakedOutFromPool();
	void OnWillBeReturnedToPool();
}
