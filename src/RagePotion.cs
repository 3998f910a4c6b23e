/*
 * Pooled effect whose MomentWhenAuraAppears call notifies a listener with the potion itself; its
 * pool hooks do nothing.
 */
using UnityEngine;
using System;

public class RagePotion : MonoBehaviour, IPooledObject
{
	public Action <RagePotion> onPersonAuraAppears;

	public void OnCreatedInPool(){
	}

	public void OnTakedOutFromPool(){
	}

	public void OnWillBeReturnedToPool(){
	}

	public void MomentWhenAuraAppears(){
		if (onPersonAuraAppears != null) {
			onPersonAuraAppears(this);
		}
	}
}
