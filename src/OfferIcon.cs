/*
 * Sets the attached Image's sprite to an Icons entry chosen by a one-based index.
 */
using UnityEngine;
using UnityEngine.UI;

public class OfferIcon : MonoBehaviour
{
	public Sprite[] Icons;

	public OfferIcon()
	{
	}

	public virtual void Init(int index)
	{
		Image GUI = this.GetComponent<Image>();
		// Index 1 picks Icons[0]; 0 or anything above Icons.Length throws.
		GUI.sprite = Icons[index - 1];
	}
}
