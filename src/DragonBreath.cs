/*
 * Pooled effect that passes its stored data to the damage callback when MomentWhenPersonDamaged
 * runs; returning to the pool clears that data.
 */
using UnityEngine;
using System;

public class DragonBreath : MonoBehaviour, IPooledObject
{
	public BoxCollider2D personShield;
	public Action<object> onPersonDamaged;

	public object data;

	public void OnCreatedInPool(){
	}

	public void OnTakedOutFromPool(){
	}

	public void OnWillBeReturnedToPool(){
		data = null;
	}

	public void MomentWhenPersonDamaged()
	{
		if (onPersonDamaged != null) {

			onPersonDamaged(data);
		}
	}
}
