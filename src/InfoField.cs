/*
 * One labelled row in the info grid, with an icon chosen by name and a value text. It can add
 * green rich-text markers that show the gain after an upgrade.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class InfoField : MonoBehaviour
{
    public Image        Icon;
    public Image        GreenBack;
    public Text         Name;
    public Text         Value;

    public string       GreenColor;

    public List<IconByName> InfoFieldIcons = new List<IconByName>();

    /// <summary>
    /// If the name is not found, the error is logged and the current icon is kept.
    /// </summary>
    public void InitSprite(string spriteName)
    {
        if (InfoFieldIcons.Find(i=> i.name == spriteName) != null)
        {
            Icon.sprite = InfoFieldIcons.Find(i => i.name == spriteName).sprite;
        }
        else
        {
            Debug.LogError("No sprite named " + spriteName + " was found in InfoFieldIcons!");
        }
    
    }
	/// <summary>
	/// Appends to the text instead of replacing it, so the value must be reset before each call, or
	/// the markers pile up.
	/// </summary>
	public void UpgradeValueIncrease(string valueIncrease)
    {
        GreenBack.gameObject.SetActive(true);
        Value.text += "<color="+ GreenColor + "> + "+valueIncrease+"</color>";
    }


    /// <summary>
    /// Replaces the whole text. For example, (true, 10, 2, 5, 1) gives "10 + 2 / 5 + 1". If the
    /// second increase is 0 or less, it shows "10 + 2 / 5" instead, and only the first increase is
    /// green.
    /// </summary>
    public void UpgradeValueForDamage(bool secondValueNeeded, int value1, int additionalValue1, int value2, int additionalValue2)
    {
        GreenBack.gameObject.SetActive(true);
        if (secondValueNeeded)
        {
            if (additionalValue2 > 0)
            {
                Value.text = value1 + "<color=" + GreenColor + "> + " + additionalValue1 + "</color> / " + value2 + "<color=" + GreenColor + "> + " + additionalValue2 + "</color>";
            }
            else
                Value.text = value1 + "<color=" + GreenColor + "> + " + additionalValue1 + "</color> / " + value2;
        }
        else
            Value.text = value1 + "<color=" + GreenColor + "> + " + additionalValue1 + "</color>";
    }
}
