using UnityEngine;

/// <summary>
/// One instance per class, set in Awake; a read before that Awake finds the object in the scene.
/// </summary>
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour {
	private static T instance;

	public static T Instance {
		get {
			if (instance == null) {
				instance = FindObjectOfType<T>();
			}
			return instance;
		}
	}

	public static bool DoesInstanceExist() {
		return Instance != null;
	}

	protected virtual void Awake() {
		instance = this as T;
	}

	protected virtual void OnDestroy() {
		if (ReferenceEquals(instance, this)) {
			instance = null;
		}
	}
}
