/*
 * Pooled one-shot effect whose Play coroutine triggers an optional camera quake, a screen flash
 * and a crater under the cell its sorter finds, restarts its child particle systems and animators,
 * and starts a delayed coroutine for each spec event. Callers bind data and a callback to a named
 * spec event through FollowSpecEvent before Play. Play then waits until particles and animators
 * are idle, the minimum life time has passed and no spec-event coroutine is pending, and hands the
 * effect to RapidEffectPool.ReturnEffect.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class RapidEffect : MonoBehaviour, IPooledObject
{
	/// <summary>
	/// Named delayed event; onEvent and data are bound at runtime by FollowSpecEvent and cleared in
	/// OnWillBeReturnedToPool.
	/// </summary>
	[Serializable]
	public class SpecEvent
	{
		public string name;
		public Action<RapidEffect, object> onEvent;
		public object data;
		public Quake quakeEffect;

		public float delay;
	}

	/// <summary>
	/// Number of spec-event coroutines still waiting; Play does not return the effect while it is
	/// non-zero.
	/// </summary>
	private int activeSpecEventCoroutinesCount;
	public int craterLifeRounds = 2;

	public List<SpecEvent> specEvents = new List<SpecEvent>();

	public Quake quakeEffectOnPlay;
	public bool flash;
	public string craterType;

	int playAnimationHash;

	float lifeTimer;

	public float minLifeTime = 0.2f;

	private SpriteRenderer[] spriteRenderers;
	private ParticleSystem[] psystems;
	private Animator[] animators;
	private LayerOrderSorter sorter;

	public LayerOrderSorter Sorter {
		get {
			return sorter;
		}
	}

	public Action<RapidEffect> onReturnToPool;

	void Awake() 
	{	
		psystems = GetComponentsInChildren<ParticleSystem>();
		animators = GetComponentsInChildren<Animator>();
		spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
		
		playAnimationHash = Animator.StringToHash("Play");

		sorter = GetComponent<LayerOrderSorter>();
	}

	public bool HasSpecEvent(string name)
	{
		SpecEvent se = specEvents.Find(delegate(SpecEvent s) {
			return s.name == name;
		});

		return se != null;
	}

	/// <summary>
	/// Requires a spec event with this name, which HasSpecEvent can check; only the first match is
	/// bound.
	/// </summary>
	public SpecEvent FollowSpecEvent(string name, object data, Action<RapidEffect, object> onEvent) {
		SpecEvent se = specEvents.Find(delegate(SpecEvent s) {
			return s.name == name;
		});

		se.data = data;
		se.onEvent = onEvent;

		return se;
	}

	private IEnumerator SpecEventWaiting(SpecEvent specEvent)
	{
		activeSpecEventCoroutinesCount++;
		yield return new WaitForSeconds(specEvent.delay);

		// An event with no callback bound still waits out its delay and keeps the counter raised,
		// but neither calls nor quakes.
		if (specEvent.onEvent != null) {
			specEvent.onEvent(this, specEvent.data);

			if (specEvent.quakeEffect != Quake.none) {
				SingletonMonoBehaviour<BattleCamera>.Instance.Quake(specEvent.quakeEffect);
			}
		}

		activeSpecEventCoroutinesCount--;
	}

	public IEnumerator Play()
	{
		if (quakeEffectOnPlay != Quake.none) {
			SingletonMonoBehaviour<BattleCamera>.Instance.Quake(quakeEffectOnPlay);
		}

		if (flash) {
			RapidEffectPool.Instance.GetEffect("Flash", Vector3.zero, SingletonMonoBehaviour<App>.Instance.mainCamera.transform);
		}

		if (!string.IsNullOrEmpty(craterType) && Sorter != null) {
			var cell = Sorter.GetCellUnder();
			if (cell != null) {
				CraterPool.Instance.GetCrater(craterType, cell.transform.position, craterLifeRounds);
			}
		}

		// Systems tagged RapidEffectAutoPlayException are not restarted here.
		Array.ForEach(psystems, ps => {
			if (ps.gameObject.tag != "RapidEffectAutoPlayException"){			
				ps.Stop();
				// Необходимо дополнительно очистить эффект частиц от старых линий, которые иногда остаются
				ps.Clear();
				ps.Play(); 
			}
		});
		Array.ForEach(animators, ar => {
			if (ar.gameObject.activeSelf)
				ar.Play(playAnimationHash,0); 
		});

		foreach (var specEvent in specEvents) {
			StartCoroutine(SpecEventWaiting(specEvent));
		}

		// HasActivity returns true once everything is idle, so this loop runs until then, adding
		// each frame's time to lifeTimer.
		while (!HasActivity()) {
			yield return null;
			lifeTimer += Time.deltaTime;
		}

		// Waits one more frame, then until every spec-event coroutine has finished.
		yield return null;
		while (activeSpecEventCoroutinesCount != 0) {
			yield return null;
		}

		RapidEffectPool.Instance.ReturnEffect(this);
	}
	
	private bool HasActivity()
	{
		int currParticles = GetCurrentParticlesNum();
		int currAnimators = GetCurrentPlayingAnimatorsNum();

		// True means idle: e.g. 0 particles and 0 playing animators but lifeTimer 0.1 against
		// minLifeTime 0.2 still gives false.
		bool hasActivity = currParticles == 0 && currAnimators == 0 && lifeTimer >= minLifeTime;

		return hasActivity;
	}

	private int GetCurrentParticlesNum()
	{
		int particlesCount = 0;

		Array.ForEach(psystems, ps => {
			particlesCount += ps.particleCount;
		});

		return particlesCount;
	}

	private int GetCurrentPlayingAnimatorsNum()
	{
		int playingAnimatorsCount = 0;
		
		Array.ForEach(animators, ar => {
			float normalizedTime = ar.GetCurrentAnimatorStateInfo(0).normalizedTime;
			bool isLoop = ar.GetCurrentAnimatorStateInfo(0).loop;
			// Looping states always count as playing; non-looping ones count only while normalized
			// time is strictly between 0 and 1, so a clip at exactly 1.0 counts as finished.
			if((!isLoop && normalizedTime > 0.0f && normalizedTime < 1.0f) || isLoop)
				playingAnimatorsCount++;
		});
		
		return playingAnimatorsCount;
	}

	public void TurnEmission(bool on)
	{
		Array.ForEach(psystems, ps => {
			ps.enableEmission = on;
		});
	}

	public void OnCreatedInPool(){}

	public void OnTakedOutFromPool(){
		// Restarts the minimum-life countdown for each reuse.
		lifeTimer = 0.0f;	
	}
	
	public void OnWillBeReturnedToPool(){

		// Cancels pending spec-event coroutines so none fires on a pooled effect, then resets the
		// counter, emission and every spec event binding.
		StopAllCoroutines();
		activeSpecEventCoroutinesCount = 0;
		TurnEmission(true);
		foreach(var se in specEvents){
			se.onEvent = null;
			se.data = null;
		}
		if (onReturnToPool != null) {
			onReturnToPool(this);
		}

		// Keeps lifeTimer below any non-negative minLifeTime until OnTakedOutFromPool resets it.
		lifeTimer = -1f;
	}
}
