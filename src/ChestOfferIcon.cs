/*
 * Fills in a chest offer tile: the chest name, the card count per rarity read from the balance
 * XML, and a grid sized to the rarities that have cards. Init uses the chest's row for the
 * player's current level. InitTutorial uses the tutorial reward row, whose "cards" attribute lists
 * "id,count" pairs separated by semicolons. In both, the card back at index (rarities shown − 1)
 * is the only one left active.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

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
    // The attribute is matched as a bare number here, unlike the quoted match in SetCardAmounts.
    string xpath = string.Format("row[@chest_type={0}]", chestType);
    XmlNode xmlNode = SingletonMonoBehaviour<Balance>.Instance.Docs["TutorialChestRewards"].SelectSingleNode(xpath);
    // The stored chestType is the player's icon type for the tutorial chest, not the tutorial
    // chest type itself.
    this.chestType = SingletonMonoBehaviour<Player>.Instance.GetChestIconType(chestType);
    this.InitIcon(this.chestType);
    xpath = "subrow";
    XmlNodeList xmlNodeList = xmlNode.SelectNodes(xpath);
    Dictionary<CardRarity, int> dictionary = new Dictionary<CardRarity, int>() { { CardRarity.Common, 0 }, { CardRarity.Rare, 0 }, { CardRarity.Epic, 0 } };
    for (int index = 0; index < xmlNodeList.Count; ++index)
    {
      string cards = xmlNodeList[index].GetStr("cards");
      char[] chArray = new char[1] { ';' };
      foreach (string pair in cards.Split(chArray))
      {
        char[] separator = new char[1] { ',' };
        string[] strArray = pair.Split(separator);
        int cardId = int.Parse(strArray[0]);
        int count = int.Parse(strArray[1]);
        CardRarity cardRarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(cardId);
        // Assigns rather than adds, so the last pair read for a rarity sets its count.
        dictionary[cardRarity] = count;
      }
    }
    int raritiesWithCards = 0;
    this.commonCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Common] > 0);
    this.commonCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Common]);
    if (dictionary[CardRarity.Common] > 0)
      ++raritiesWithCards;
    this.rareCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Rare] > 0);
    this.rareCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Rare]);
    if (dictionary[CardRarity.Rare] > 0)
      ++raritiesWithCards;
    this.epicCardsAmountObject.gameObject.SetActive(dictionary[CardRarity.Epic] > 0);
    this.epicCardsAmountObject.Amount.text = string.Concat(dictionary[CardRarity.Epic]);
    if (dictionary[CardRarity.Epic] > 0)
      ++raritiesWithCards;
    // Column count equals the number of visible rarity widgets, so Build lays out only those.
    this.CardAmountGrid.colCount = raritiesWithCards;
    this.CardAmountGrid.Build();
    // With no rarity shown the index is −1, and every card back is hidden.
    for (int index = 0; index < this.cardBacks.Length; ++index)
      this.cardBacks[index].SetActive(index == raritiesWithCards - 1);
  }

  public void Init(int index)
  {
    this.chestType = index;
    base.Init(this.chestType);
    this.InitIcon(this.chestType);
    this.SetCardAmounts();
  }

  /// <summary>
  /// Trigger names join the state and the chest type, for example "SphereLocked_2"; any other state
  /// leaves the trigger empty.
  /// </summary>
  public void SetLocked(SphereState state)
  {
    string trigger = string.Empty;
    switch (state)
    {
      case SphereState.Locked:
        trigger = "SphereLocked_" + this.chestType;
        break;
      case SphereState.Unlocking:
        trigger = "SphereUnlocking_" + this.chestType;
        break;
      case SphereState.Opened:
        trigger = "SphereUnlocked_" + this.chestType;
        break;
    }
    this.Icon.GetComponent<Animator>().SetTrigger(trigger);
  }

  private void InitIcon(int chestType)
  {
    this.ChestName.GetComponent<Localizator>().key = "chest_offer_" + chestType;
    this.ChestName.GetComponent<Localizator>().Localize();
  }

  /// <summary>
  /// Picks the subrow for the player's level in this chest's row; the common, rare and epic values
  /// are floored, and a rarity shows only if its count is at least 1.
  /// </summary>
  private void SetCardAmounts()
  {
    string chestXPath = string.Format("row[@type=\"{0}\"]", this.chestType);
    XmlNode chestNode = SingletonMonoBehaviour<Balance>.Instance.Docs["Chests"].SelectSingleNode(chestXPath);
    string levelXPath = string.Format("subrow[@level=\"{0}\"]", SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
    XmlNode levelNode = chestNode.SelectSingleNode(levelXPath);
    int raritiesWithCards = 0;
    float commonValue = levelNode.GetFloat("common");
    int commonCount = Mathf.FloorToInt(commonValue);
    int commonShown = commonCount > 0 ? 1 : 0;
    if (commonShown != 0)
      ++raritiesWithCards;
    this.commonCardsAmountObject.gameObject.SetActive(commonShown != 0);
    this.commonCardsAmountObject.Amount.text = commonCount.ToString();
    float rareValue = levelNode.GetFloat("rare");
    int rareCount = Mathf.FloorToInt(rareValue);
    int rareShown = rareCount > 0 ? 1 : 0;
    if (rareShown != 0)
      ++raritiesWithCards;
    this.rareCardsAmountObject.gameObject.SetActive(rareShown != 0);
    this.rareCardsAmountObject.Amount.text = rareCount.ToString();
    float epicValue = levelNode.GetFloat("epic");
    int epicCount = Mathf.FloorToInt(epicValue);
    int epicShown = epicCount > 0 ? 1 : 0;
    if (epicShown != 0)
      ++raritiesWithCards;
    this.epicCardsAmountObject.gameObject.SetActive(epicShown != 0);
    this.epicCardsAmountObject.Amount.text = epicCount.ToString();
    this.CardAmountGrid.colCount = raritiesWithCards;
    this.CardAmountGrid.Build();
    for (int index = 0; index < this.cardBacks.Length; ++index)
      this.cardBacks[index].SetActive(index == raritiesWithCards - 1);
  }
}
