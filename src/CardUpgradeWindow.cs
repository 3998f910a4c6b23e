/*
 * Plays the upgrade reveal: first the card animation, then each queued upgrade field in order. A
 * tap speeds up whatever is playing, and a tap after everything has finished closes the window and
 * runs the finish action. animationPhase counts finished animations, so fields must be created
 * with CreateCardUpElement before the card animation ends. Init resets the phase, but it does not
 * clear the field list.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class CardUpgradeWindow : Window
{
	public GameObject upgradedFieldPrefab;

	public Transform upgradeFieldsRoot;

	/// <summary>
	/// Field i is placed at i times this offset; for example, the third field sits at 2 ×
	/// deltaPosition.
	/// </summary>
	public Vector3 deltaPosition;

	public float cardsCounterAnimationTime = 0.5f;
	public float upgradedFieldCounterAnimationTime = 0.5f;

	private List<GameObject> UpgradedFields = new List<GameObject>();

	private Action finishAction;

	private int playedAnimationFields;

	private float fieldAnimationSpeed;

	public CardUpgrade cardUpgradeElement;

	public Transform stonesBack;

	public void Init(int cardId, Action onFinish)
	{
		Utils.ScaleForActualAspectRatio(App.Instance.canvasScaler, stonesBack);
		animationPhase = 0;
		fieldAnimationSpeed = 1f;
		cardUpgradeElement.GetComponent<Animator> ().speed = fieldAnimationSpeed;
		cardUpgradeElement.Init(cardId);
		finishAction = onFinish;
		Audio.AudioService.Instance.Play("sphere_opening_ambient");
		Audio.AudioService.Instance.Play("main_card_levelup");
	}

	/// <summary>
	/// Unsubscribes each field before destroying it, so destroyed fields no longer call back.
	/// </summary>
	public void ClearUpElementList()
	{
		for (int i = 0; i < UpgradedFields.Count; i++) 
		{
			UpgradedFields[i].GetComponent<UpgradeInfoBlock>().OnAnimationEnded -= FieldAnimationFinished;
			Destroy(UpgradedFields[i].gameObject);
		}
		UpgradedFields.Clear();
	}

	/// <summary>
	/// The new field starts hidden and is shown by FieldAnimationFinished when its turn comes.
	/// </summary>
	public void CreateCardUpElement(string spriteName, string locKey, int value, int deltaValue)
	{
		GameObject element = Instantiate(upgradedFieldPrefab);
		element.transform.SetParent(upgradeFieldsRoot, false);
		element.transform.localPosition = UpgradedFields.Count * deltaPosition;
		element.SetActive(false);

		UpgradeInfoBlock info = element.GetComponent<UpgradeInfoBlock>();
		info.OnAnimationEnded += FieldAnimationFinished;
		info.Init(spriteName, locKey, value, deltaValue);

		UpgradedFields.Add(element);
	}

	private void Start()
	{
		cardUpgradeElement.OnAnimationEnded += CardAnimationFinished;
	}

	private void OnDestroy()
	{
		cardUpgradeElement.OnAnimationEnded -= CardAnimationFinished;
		for (int i = 0; i < UpgradedFields.Count; i++) 
		{
			UpgradedFields[i].GetComponent<UpgradeInfoBlock>().OnAnimationEnded -= FieldAnimationFinished;
		}
	}

	public void CardAnimationFinished()
	{
		FieldAnimationFinished();
	}

	/// <summary>
	/// With two fields: the end of the card animation sets the phase to 1 and shows field 0; its
	/// end sets 2 and shows field 1; its end sets 3, which shows nothing and lets OnClick close the
	/// window.
	/// </summary>
	public void FieldAnimationFinished()
	{
		animationPhase++;

		if(animationPhase-1 < UpgradedFields.Count)
		{
			fieldAnimationSpeed = 1f;
			UpgradedFields[animationPhase-1].SetActive(true);
			UpgradedFields[animationPhase-1].GetComponent<Animator>().speed = fieldAnimationSpeed;
		}
	}

	/// <summary>
	/// Phase 0 speeds up the card animation. Phases from 1 to the field count speed up the current
	/// field. Field count plus 1 closes the window.
	/// </summary>
	public void OnClick()
	{
		if(animationPhase == 0)
		{
			cardUpgradeElement.GetComponent<Animator>().speed = 10f;
		}
		else if(animationPhase > 0 && animationPhase < UpgradedFields.Count + 1)
		{
			fieldAnimationSpeed = 10f;
			UpgradedFields[animationPhase-1].GetComponent<Animator>().speed = fieldAnimationSpeed;
		}
		else if(animationPhase == UpgradedFields.Count + 1)
		{
			Close();
			if(finishAction != null)
			{
				// Cleared after the call so the action runs only once.
				finishAction();
				finishAction = null;
			}
		}
	}

	private int animationPhase;

	/// <summary>
	/// Refreshes the pages and any open windows that show player data changed by the upgrade.
	/// </summary>
	public override void OnClose()
	{
		base.OnClose();
		CardsPage.Instance.UpdateWindow();
		ShopPage.Instance.UpdatePage();
		MetaGameUI.Instance.UpdateMenu ();
		if (WindowManager.Instance.IsWindowOpened<BuyCardWindow>()) {
			WindowManager.Instance.GetOpenedWindow<BuyCardWindow>().Refresh();
		}
		if (WindowManager.Instance.IsWindowOpened<PlayerInfoWindow> ()) {
			WindowManager.Instance.GetOpenedWindow<PlayerInfoWindow> ().Init ();
		}
		Audio.AudioService.Instance.Stop("sphere_opening_ambient");
	}
}
