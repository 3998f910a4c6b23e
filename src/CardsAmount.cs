/*
 * Labels one rarity's card count on a chest offer, taking its type text from a localisation key.
 */
using UnityEngine;
using UnityEngine.UI;

public class CardsAmount : MonoBehaviour {

  public Text cardType;

  public Text Amount;

  /// <summary>
  /// The key is set before Localize because Localize reads it.
  /// </summary>
  public void InitCardType(string type)
  {
    this.cardType.GetComponent<Localizator>().key = type;
    this.cardType.GetComponent<Localizator>().Localize();
  }
}
