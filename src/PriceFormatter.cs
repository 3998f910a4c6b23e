using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A price (or a time) next to its currency icon; a price the player can't afford is shown in notEnoughColor.
/// </summary>
public class PriceFormatter : MonoBehaviour
{
	public Text priceText;
	public Image currencyIcon;
	public Color notEnoughColor = Color.red;
	public bool enough = true;

	private Color enoughColor;
	private bool colorSaved;

	public void Format(bool enough = true)
	{
		if (!colorSaved)
		{
			enoughColor = priceText.color;
			colorSaved = true;
		}
		this.enough = enough;
		priceText.color = enough ? enoughColor : notEnoughColor;
	}
}
