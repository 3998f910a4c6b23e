/*
 * Keeps reusable instances of named prefabs. Awake makes one hidden holder per prefab and prewarms
 * poolCount copies. PullOutObject activates a free copy, growing the pool when none is free, and
 * ReturnObjectToPool hides a copy and moves it back under its holder. Pooled objects hear about
 * each step through IPooledObject callbacks. An instance's GameObject name is the key that links
 * it back to its list and holder, so it must stay equal to its prefab entry's name.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class Pool : MonoBehaviour
{
	[Serializable]
	public class ObjectPrefab
	{
		public string name;
		public GameObject prefab;
		public int poolCount;
	}

	public List<ObjectPrefab> objectPrefabs;

	private Dictionary<string, List<GameObject>> pool = new Dictionary<string, List<GameObject>>();
	private List<GameObject> activeObjects = new List<GameObject>();
	private Dictionary<string, Transform> innerRoots = new Dictionary<string, Transform>();

	protected virtual void Awake() 
	{
		foreach (ObjectPrefab objPrefab in objectPrefabs) 
		{
			pool.Add(objPrefab.name, new List<GameObject>());

			GameObject objectRoot = new GameObject();
			objectRoot.name = objPrefab.name;
			objectRoot.transform.SetParent(transform, false);
			innerRoots.Add(objPrefab.name, objectRoot.transform);

			for (int i = 0; i < objPrefab.poolCount; i++) 
			{
				CreateObjectInPool(objPrefab);
			}
		}
	}

	GameObject CreateObjectInPool(ObjectPrefab objPrefab) 
	{
		GameObject go = Instantiate(objPrefab.prefab);
		go.transform.SetParent(innerRoots[objPrefab.name], false);
		// The name is the lookup key used by ReturnObjectToPool and GetActiveObjects, so renaming
		// an instance breaks those lookups.
		go.name = objPrefab.name;
		go.gameObject.SetActive(false);

		pool[objPrefab.name].Add(go);

		IPooledObject[] pos = go.GetComponents<IPooledObject>();
		foreach (IPooledObject po in pos) 
		{
			po.OnCreatedInPool();
		}

		return go;
	}

	public virtual GameObject PullOutObject(string pooledObjectName, Vector3 position, Transform parentTransform = null) 
	{
		// pooledObjectName must match an objectPrefabs entry, or the dictionary lookup below
		// throws.
		ObjectPrefab objPrefab = objectPrefabs.Find(op => op.name == pooledObjectName);
		GameObject go = pool[pooledObjectName].Find(po => po != null && !po.activeSelf && !activeObjects.Contains(po));

		if (go == null) 
		{
			go = CreateObjectInPool(objPrefab);
			Debug.LogWarning(string.Format("Added additional pool object : {0}", pooledObjectName));
		}

		activeObjects.Add(go);

		go.SetActive(true);

		if (parentTransform != null) 
		{
			go.transform.SetParent(parentTransform, false);
		}

		// Only x and y come from the caller; z is copied from the prefab's own position.
		position.z = objPrefab.prefab.transform.position.z;
		go.transform.position = position;

		IPooledObject[] pos = go.GetComponents<IPooledObject>();
		foreach (IPooledObject po in pos) 
		{
			po.OnTakedOutFromPool();
		}

		return go;
	}

	public virtual void ReturnObjectToPool(GameObject activeObject) 
	{
		if (activeObject == null) 
		{
			Debug.Log("null parameter at ReturnObjectToPool");
			return;
		}

		if (activeObjects.Contains(activeObject)) 
		{
			IPooledObject[] pos = activeObject.GetComponents<IPooledObject>();
			foreach (IPooledObject po in pos) 
			{
				po.OnWillBeReturnedToPool();
			}
		
			activeObjects.Remove(activeObject);
		
			activeObject.SetActive(false);
			// This SetParent keeps the world position, so the hidden object stays where it was.
			activeObject.transform.SetParent(innerRoots[activeObject.name]);
		}
	}

	public List<GameObject> GetActiveObjects(string name = "") 
	{
		return string.IsNullOrEmpty(name) ? activeObjects : activeObjects.FindAll(go => go != null && go.name == name);
	}

	public virtual void ReturnAllObjects() 
	{
		// GetActiveObjects with no name returns the live list, which ReturnObjectToPool edits, so
		// a copy is iterated.
		List<GameObject> pooledObjects = new List<GameObject>(GetActiveObjects());

		if (pooledObjects != null) 
		{
			foreach (GameObject go in pooledObjects) 
			{
				ReturnObjectToPool(go);
			}
		}
	}
}
