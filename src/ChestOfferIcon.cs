using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Chest offer tile showing how many common, rare and epic cards the chest gives.
/// </summary>
public class ChestOfferIcon : OfferIcon {

  public Text ChestName;

  public Image Icon;

  public CardsAmount commonCardsAmountObject;

  public CardsAmount rareCardsAmountObject;

  public CardsAmount epicCardsAmountObject;

  public GridBuilder CardAmountGrid;

  public GameObject[] cardBacks;

  public int chestType;

  public void InitTutorial(int chestType)
  {
    string xpath = string.Format("row[@chest_type={0}]", chestType);
    XmlNode xmlNode = SingletonMonoBehaviour<Balance>.Instance.Docs["TutorialChestRewards"].SelectSingleNode(xpath);
    this.chestType = SingletonMonoBehaviour<Player>.Instance.GetChestIconType(chestType);
    this.InitIcon(this.chestType);
    xpath = "subrow";
    XmlNodeList xmlNodeList = xmlNode.SelectNodes(xpath);
    // Each rarity appears in the tutorial data as "id,count" pairs split by ';'; a later pair of
    // the same rarity replaces the earlier count.
    Dictionary<CardRarity, int> dictionary = new Dictionary<CardRarity, int>() { { CardRarity.Common, 0 }, { CardRarity.Rare, 0 }, { CardRarity.Epic, 0 } };
    for (int index3 = 0; index3 < xmlNodeList.Count; ++index3)
    {
      string str3 = xmlNodeList[index3].GetStr("cards");
      char[] chArray = new char[1] { ';' };
      foreach (string text in str3.Split(chArray))
      {
        char[] separator = new char[1] { ',' };
        string[] strArray = text.Split(separator);
        int key = int.Parse(strArray[0]);
        int num = int.Parse(strArray[1]);
        CardRarity cardRarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(key);
        dictionary[cardRarity] = num;
      }
    }
    int num1 = 0;
    this.commonCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Common] > 0);
    this.commonCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Common]);
    if (dictionary[CardRarity.Common] > 0)
      ++num1;
    this.rareCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Rare] > 0);
    this.rareCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Rare]);
    if (dictionary[CardRarity.Rare] > 0)
      ++num1;
    this.epicCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Epic] > 0);
    this.epicCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Epic]);
    if (dictionary[CardRarity.Epic] > 0)
      ++num1;
    // One grid column per rarity with cards, and the card-back art picked by that count; with zero
    // rarities no back is shown.
    this.CardAmountGrid.colCount = num1;
    this.CardAmountGrid.Build();
    for (int index3 = 0; index3 < this.cardBacks.Length; ++index3)
      this.cardBacks[index3].SetActive(index3 == num1 - 1);
  }

  public void Init(int index)
  {
    this.chestType = index;
    base.Init(this.chestType);
    this.InitIcon(this.chestType);
    this.SetCardAmounts();
  }

  /// <summary>
  /// Picks the icon animation trigger for the chest state, e.g. "SphereLocked_2" for chest type 2.
  /// </summary>
  public void SetLocked(SphereState state)
  {
    string str = string.Empty;
    switch (state)
    {
      case SphereState.Locked:
        str = "SphereLocked_" + this.chestType;
        break;
      case SphereState.Unlocking:
        str = "SphereUnlocking_" + this.chestType;
        break;
      case SphereState.Opened:
        str = "SphereUnlocked_" + this.chestType;
        break;
    }
    this.Icon.GetComponent<Animator>().SetTrigger(str);
  }

  private void InitIcon(int chestType)
  {
    this.ChestName.GetComponent<Localizator>().key = "chest_offer_" + chestType;
    this.ChestName.GetComponent<Localizator>().Localize();
  }

  private void SetCardAmounts()
  {
    string xpath1 = string.Format("row[@type=\"{0}\"]", this.chestType);
    XmlNode xmlNode1 = SingletonMonoBehaviour<Balance>.Instance.Docs["Chests"].SelectSingleNode(xpath1);
    // Card counts depend on the player's level; the balance data needs a subrow for every level,
    // or the node is null.
    string xpath2 = string.Format("subrow[@level=\"{0}\"]", SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
    XmlNode xmlNode2 = xmlNode1.SelectSingleNode(xpath2);
    int num1 = 0;
    float floatValue1 = xmlNode2.GetFloat("common");
    // Fractional balance values are floored, so 0.7 shows the row as hidden.
    int num2 = Mathf.FloorToInt(floatValue1);
    int num3 = num2 > 0 ? 1 : 0;
    if (num3 != 0)
      ++num1;
    this.commonCardsAmountObject.gameObject.SetActive(num3 != 0);
    this.commonCardsAmountObject.Amount.text = num2.ToString();
    float floatValue2 = xmlNode2.GetFloat("rare");
    int num4 = Mathf.FloorToInt(floatValue2);
    int num5 = num4 > 0 ? 1 : 0;
    if (num5 != 0)
      ++num1;
    this.rareCardsAmountObject.gameObject.SetActive(num5 != 0);
    this.rareCardsAmountObject.Amount.text = num4.ToString();
    float floatValue3 = xmlNode2.GetFloat("epic");
    int num6 = Mathf.FloorToInt(floatValue3);
    int num7 = num6 > 0 ? 1 : 0;
    if (num7 != 0)
      ++num1;
    this.epicCardsAmountObject.gameObject.SetActive(num7 != 0);
    this.epicCardsAmountObject.Amount.text = num6.ToString();
    this.CardAmountGrid.colCount = num1;
    this.CardAmountGrid.Build();
    for (int index = 0; index < this.cardBacks.Length; ++index)
      this.cardBacks[index].SetActive(index == num1 - 1);
  }
}
