/*
 * Shows a chest sphere sprite, animates it towards a numbered slot, and on arrival calls back and
 * hides itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FlyingSphereIcon: MonoBehaviour
{
    public Action onDestinationReached;

    public Image sphere;
	public List<Sprite> icons = new List<Sprite>();

	public void Init(int chestType, int slotId)
    {
        int sphereIcon = SingletonMonoBehaviour<Player>.Instance.GetChestIconType(chestType);
		// Chest icon types start at 1, so type 1 uses element 0. Slot 2 fires the trigger
		// FlyToSlot_2.
		sphere.sprite = icons[sphereIcon - 1];

        GetComponent<Animator>().SetTrigger("FlyToSlot_" + slotId);
    }

    public void DestinationReached()
    {
        if (onDestinationReached != null)
        {
            onDestinationReached();
        }

        gameObject.SetActive(false);
    }
}
