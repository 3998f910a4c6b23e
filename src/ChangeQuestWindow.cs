/*
 * Shows a quest-change confirmation. Init loads the four localized texts and shows either the free
 * or the paid button, depending on the cost. OnButtonClick runs the callback set by the caller and
 * then closes.
 */
using UnityEngine.UI;
using UnityEngine;
using System;
using UnityEngine.EventSystems;

public class ChangeQuestWindow : Window
{
	public Action onButtonClick;

	public GameObject freeButton;
	public GameObject buyButton;

	public Localizator titleText;
	public Localizator messageText;

	public Localizator yesButtonText;
	public Localizator noButtonText;

	public PriceFormatter costAmount;

	public void Init(int value, string titleKey, string messageKey, string yesButtonKey, string noButtonKey)
	{
		titleText.key = titleKey;
		titleText.Localize ();
		messageText.key = messageKey;
		messageText.Localize ();
		yesButtonText.key = yesButtonKey;
		yesButtonText.Localize ();
		noButtonText.key = noButtonKey;
		noButtonText.Localize ();

		// A cost of 0 or less shows the free button.
		if (value > 0) {
			freeButton.gameObject.SetActive (false);
			buyButton.gameObject.SetActive (true);
		} else {
			freeButton.gameObject.SetActive (true);
			buyButton.gameObject.SetActive (false);
		}

		costAmount.priceText.text = value.ToString();
		// Format gets true when the player's gems are at least the cost.
		costAmount.Format (value <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value);
	}

    public void OnButtonClick()
    {
        if (onButtonClick != null)
        {
            onButtonClick();
        }

        Close();
    }

	public override void OnOpen()
	{
		base.OnOpen();

		Audio.AudioService.Instance.Play("show_popup");
	}
}
