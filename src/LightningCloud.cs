/*
 * Pooled cloud effect that passes its data to callbacks at a cloud flash (together with itself)
 * and at a lightning ray.
 */
using UnityEngine;
using System;

public class LightningCloud  : MonoBehaviour, IPooledObject
{
	public Transform placeForCloudFlashTransform;

	public object data;

	public Action<object, LightningCloud> onFlashInClouds;
	public Action<object> onRay;

	/// <summary>
	/// Drops the payload so a reused cloud starts without it.
	/// </summary>
	void IPooledObject.OnWillBeReturnedToPool(){
		data = null;
	}

	public void ShowCloudFlash(){
		if (onFlashInClouds != null) {
			onFlashInClouds(data, this);
		}
	}
	
	public void ShowLightingRay(){
		if (onRay != null) {
			onRay(data);
		}
	}
	
	public void OnCreatedInPool(){
		
	}
	
	public void OnTakedOutFromPool(){

	}
}
