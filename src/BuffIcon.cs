/*
 * Shows a buff's icon, power and remaining duration; the icon comes from Resources under
 * UI/BuffIcons, named by the buff's integer value.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class BuffIcon : MonoBehaviour
{
	public Image buffImage;
	public Text remainingStepsText;
	public Text powerText;
	public Image powerIcon;
	public List<Sprite> icons = new List<Sprite>();

	public void SetSprite(BattleItem id)
	{
		string path = string.Format("UI/BuffIcons/{0}", (int)id);
		Sprite spr = Resources.Load<Sprite>(path);
		buffImage.sprite = spr;
		if (powerIcon != null && icons.Count > 1)
		{
			// ARROW_BLEED uses the second power sprite and all other buffs use the first; both are
			// needed, hence the count check.
			powerIcon.sprite = id == BattleItem.ARROW_BLEED ? icons[1] : icons[0];
		}
	}

	public void SetParameters(int duration, int power, BattleItem id)
	{
		// TRAP_MAGNET hides the power value and icon; every other buff shows them.
		if (id == BattleItem.TRAP_MAGNET)
		{
			powerText.gameObject.SetActive(false);
			if (powerIcon != null)
			{
				powerIcon.gameObject.SetActive(false);
			}
		}
		else
		{
			powerText.gameObject.SetActive(true);
			if (powerIcon != null)
			{
				powerIcon.gameObject.SetActive(true);
			}
		}
		// A power of zero shows an empty label.
		powerText.text = power != 0 ? power.ToString() : string.Empty; 
		// Duration shows only from 1 to 99; for example, 0 or 100 leave the label blank.
		remainingStepsText.text = duration > 0 && duration < 100 ? duration.ToString() : string.Empty; 
	}
}
