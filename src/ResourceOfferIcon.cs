/*
 * Sets up an offer icon by index, localizes its name from prefix plus index, and shows the amount
 * like "x5".
 */
using UnityEngine.UI;

public class ResourceOfferIcon : OfferIcon
{
    public Text OfferName;
    public Text OfferAmount;

    public void Init(int index, string prefix, int amount)
    {
        Init(index);
        OfferName.GetComponent<Localizator>().key = prefix + index;
        OfferName.GetComponent<Localizator>().Localize();
        OfferAmount.text = "x"+amount;
    }
}
