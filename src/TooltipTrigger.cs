using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// A tap on this object shows the tip with its message (a text or a localization key), the next tap hides it.
/// </summary>
public class TooltipTrigger : MonoBehaviour, IPointerDownHandler
{
	public GameObject tip;
	public Text tipText;

	public Action onTooltipTriggered;

	private string message;
	private string messageKey;

	public void SetTipMessage(string message)
	{
		this.message = message;
		messageKey = null;
	}

	public void SetTipMessageKey(string key)
	{
		messageKey = key;
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if (tip.activeSelf)
		{
			HideTip();
			return;
		}
		tipText.text = messageKey != null ? LocalizedStrings.Instance.GetLocalizedString(messageKey, Localizator.language) : message;
		tip.SetActive(true);
		if (onTooltipTriggered != null)
			onTooltipTriggered();
	}

	public void HideTip()
	{
		tip.SetActive(false);
	}
}
