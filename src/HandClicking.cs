/*
 * Tutorial pointer singleton that shows an animated hand or arrow over UI. Show places it and
 * picks the animator; Follow makes Update track a moving object. Block turns off raycasts on the
 * app canvas's Images, except the listed ones, and disables the Pages scroll; Unblock restores
 * exactly the Images that Block changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Adds a hand movement on any UI object
/// </summary>
public class HandClicking:MonoBehaviour
{
	private static HandClicking instance;
	public static HandClicking Instance { get { return instance; } }
	//
	public Image handImage;
	public Image arrowImage;
	public CanvasGroup canvasGroup;
	public Animator animator;
	public Animator arrowAnimator;
	//
	private GameObject followedGameObject;
	//
	private bool follow;
	private List<Canvas> canvases = new List<Canvas>();
	private List<Image> imagesToRestoreRaycasting = new List<Image>();

	public bool IsBlocking { get; private set; }

	void Awake()
	{
		// A second instance logs an error and the first one stays registered; each instance starts
		// hidden until Show.
		if (instance != null) {
			Debug.LogError ("More than one instance of HandClicking");		
		}
		else {
			instance = this;
		}
		gameObject.SetActive (false);
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public void Follow( GameObject followedGameObject)
	{
		this.followedGameObject = followedGameObject;
		follow = true;
	}

	public void Unfollow()
	{
		follow = false;
	}

	void Update()
	{
		if (follow && followedGameObject != null) {
			transform.position = followedGameObject.transform.position;
		}
	}

	public void Show( Vector3 position, bool isArrow = false, bool flip = false)
	{
		transform.position = position;
		animator.enabled = !isArrow;
		arrowAnimator.enabled = isArrow;
		// The animation restarts only when the pointer becomes visible, so moving a pointer that
		// is already shown keeps its animation running.
		if (!gameObject.activeSelf) {
			gameObject.SetActive (true);
			// play only if shown again, not on stop/resume
			if (isArrow)
				arrowAnimator.Play ("ArrowTutorial", 0, 0f);
			else
				animator.Play ("PlayFrames", 0, 0.0f);
		}

		var canvas = SingletonMonoBehaviour<App>.Instance.canvas.transform;
		var rt = transform as RectTransform;
		var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds (canvas, transform);
		var halfWidth = (canvas as RectTransform).rect.width * 0.5f;
		var halfHeight = (canvas as RectTransform).rect.height * 0.5f;

		// A 180-degree Y turn mirrors the pointer when it would cross the right edge; arrows are
		// also turned 180 degrees around Z past the top. Example: halfWidth 540 and max.x 600
		// mirror it.
		rt.rotation = Quaternion.Euler (0, bounds.max.x > halfWidth ? 180 : 0, (bounds.max.y > halfHeight && isArrow) ? 180 : 0);
		handImage.gameObject.SetActive (!isArrow);
		arrowImage.gameObject.SetActive (isArrow);
	}

	public void Hide()
	{
		Unfollow ();
		gameObject.SetActive (false);
		// Rewinding both animators keeps the next Show starting from the first frame.
		animator.Play ("PlayFrames", 0, 0.0f);
		arrowAnimator.Play ("ArrowTutorial", 0, 0.0f);
	}

	public void Block( List<Image> exceptions)
	{
		IsBlocking = true;
		if (Pages.DoesInstanceExist ())
			Pages.Instance.mfScroll.enabled = false;
		canvases.Clear ();
		canvases.Add (SingletonMonoBehaviour<App>.Instance.canvas);
		foreach (var canvas in canvases) {
			Utils.DoIterate (canvas.gameObject, (GameObject g) => {
				var image = g.GetComponent<Image>();
				if (image != null)
				{
					var isException = exceptions.Contains(image);
					// Only Images that were raycast targets are recorded, so Unblock does not
					// enable ones that were off before Block.
					if (!isException && image.raycastTarget)
					{
						image.raycastTarget = false;
						imagesToRestoreRaycasting.Add(image);
					}
				}

			});
		}
	}

	public void Unblock()
	{
		IsBlocking = false;
		if (Pages.DoesInstanceExist ())
			Pages.Instance.mfScroll.enabled = true;
		foreach (Image image in imagesToRestoreRaycasting) {
			image.raycastTarget = true;
		}
		imagesToRestoreRaycasting.Clear ();
	}
}
