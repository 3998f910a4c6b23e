/*
 * Pool of effects with one static instance. GetEffect pulls an effect out at a position and starts
 * its Play coroutine one frame later, running it on this pool's component.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class RapidEffectPool : Pool
{
	private static RapidEffectPool instance;
	public static RapidEffectPool Instance
	{
		get { return instance; }
	}
	
	protected override void Awake()
	{
		base.Awake();

		if (instance != null) 
		{
			Debug.LogError("More than one instance of RapidEffectPool");
		}
		else 
		{
			instance = this;
		}
	}

	void OnDestroy() 
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public RapidEffect GetEffect(string effectName, Vector3 position, Transform parentTransform = null) 
	{
		GameObject effectGo = PullOutObject(effectName, position, parentTransform);
		RapidEffect rapidEffect = effectGo.GetComponent<RapidEffect>();

		// GetEffect returns before Play starts, so the caller can still set up the effect in the
		// same frame.
		StartCoroutine(WaitUntilObjectGetsActive(rapidEffect));

		return rapidEffect;
	}

	IEnumerator WaitUntilObjectGetsActive(RapidEffect rapidEffect) 
	{
		yield return null;

		StartCoroutine(rapidEffect.Play());
	}

	public void ReturnEffect(RapidEffect effect) 
	{
		ReturnObjectToPool(effect.gameObject);
	}
}
