/*
 * Pooled crater decal. It picks a random sprite when taken out of the pool, counts down rounds and
 * fires the Fade trigger at zero, and returns itself to CraterPool once its alpha drops below
 * 0.009.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class Crater : MonoBehaviour, IPooledObject {
	public SpriteRenderer spriteRenderer;
	public Animator animator;
	public List<Sprite> sprites = new List<Sprite>();

	private int roundsRest;

	public void SetRoundsRest(int rest) {
		roundsRest = rest;
		if (roundsRest <= 0) {
			animator.SetTrigger("Fade");
		}
	}

	public void DecreaseRoundsRest() {
		roundsRest--;
		if (roundsRest <= 0 && animator != null) {
			animator.SetTrigger("Fade");
		}
	}

	void Update() {
		if (spriteRenderer.color.a < 0.009f) {
			CraterPool.Instance.ReturnCrater(this);
		}
	}

    public void OnCreatedInPool() {
	}

    public void OnTakedOutFromPool() {
		if (sprites.Count > 0) {
        	int index = Random.Range(0, sprites.Count);
			spriteRenderer.sprite = sprites[index];
		}
	}

    public void OnWillBeReturnedToPool() {
		Color color = spriteRenderer.color;
		// Restoring full alpha stops a reused crater from being returned again on its first
		// Update.
		color.a = 1.0f;
		spriteRenderer.color = color;
	}
}
