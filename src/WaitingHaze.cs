using System.Collections;
using UnityEngine;

/// <summary>
/// Covers the screen while the game waits for an answer: body blocks input at once, and haze
/// darkens the screen after the delay when asked for.
/// </summary>
public class WaitingHaze : SingletonMonoBehaviour<WaitingHaze> {
	public GameObject body;
	public GameObject haze;

	private bool isShown;
	public bool IsShown { get { return isShown; } }

	protected override void Awake() {
		base.Awake();
		HideNow();
	}

	public void Show(bool withHaze, float hazeDelay = 0.5f) {
		StopAllCoroutines();
		isShown = true;
		body.SetActive(true);
		haze.SetActive(false);
		if (withHaze) {
			StartCoroutine(ShowHaze(hazeDelay));
		}
	}

	/// <summary>
	/// Not immediately, the haze goes at the next frame, so a Show in this frame keeps it up.
	/// </summary>
	public void Hide(bool immediately = false) {
		StopAllCoroutines();
		if (immediately) {
			HideNow();
		} else {
			StartCoroutine(HideNextFrame());
		}
	}

	private IEnumerator ShowHaze(float delay) {
		yield return new WaitForSeconds(delay);
		haze.SetActive(true);
	}

	private IEnumerator HideNextFrame() {
		yield return null;
		HideNow();
	}

	private void HideNow() {
		isShown = false;
		body.SetActive(false);
		haze.SetActive(false);
	}
}
