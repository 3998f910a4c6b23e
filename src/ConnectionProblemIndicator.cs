/*
 * Connection-problem banner that appears only if Show is not cancelled within 5 seconds. Update
 * then moves it from the "Appears" state to "Permanent", and after "Disappears" finishes it
 * deactivates the body.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Lean.Touch;
using UnityEngine.UI;

public class ConnectionProblemIndicator : SingletonMonoBehaviour<ConnectionProblemIndicator>
{
	private const float delay = 5f;
	
	public Animator bodyAnimator;
	public GameObject body;

	private Coroutine coroutine;
	
	public void Show()
	{
		// Repeated calls while the timer runs keep the first timer instead of restarting it.
		if (coroutine != null)
			return;
		coroutine = StartCoroutine(DelayedPlay());
	}
	
	private IEnumerator DelayedPlay()
	{
		yield return new WaitForSeconds(delay);
		//
		body.SetActive(true);
		yield return null;
		
		bodyAnimator.Play("Appears", 0, 0f);		
		coroutine = null;
	}

	void Update()
	{
		var body = this.body;
		if (body.activeSelf)
		{
			# region Switch to idle
			var state = bodyAnimator.GetCurrentAnimatorStateInfo(0);
			if (state.IsName("Appears"))
			{
				// normalizedTime reaching 1 means the appear clip has played once through.
				if (state.normalizedTime >= 1f)
					bodyAnimator.Play("Permanent", 0, 0f);
			}
			else if (state.IsName("Disappears"))
			{
				if (state.normalizedTime >= 1f)
					body.SetActive(false);
			}
			#endregion
		}
	}
	
	public void Hide()
	{
		// Before the banner is visible, Hide only cancels the pending timer; once visible, it
		// starts the disappear clip and Update deactivates the body when that ends.
		if (!body.activeSelf)
		{
			if (coroutine != null)
			{
				StopCoroutine(coroutine);
				coroutine = null;
			}
		}
		else
		{
			bodyAnimator.Play("Disappears", 0, 0f);		
		}
	}
}
