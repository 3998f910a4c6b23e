/*
 * Builds the cards that fly out of an opened chest. InitChilds shuffles the reward packs and makes
 * one ChestCards per pack, set up as a weapon card when the id is in CardsPage.allCards and as a
 * gold card otherwise, then hides the set. PlayFlyAnimation shows it and starts the flight.
 * SetCardsClickable lets the player open cards, and it runs after the flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CardsFlyingPrefab : MonoBehaviour {

  /// <summary>
  /// One container per card slot; InitChilds fills them in order, so there must be at least as many
  /// as packs.
  /// </summary>
  public List<GameObject> cardsContainers = new List<GameObject>();

  public List<ChestCards> chestCardsPrefabs = new List<ChestCards>();

  /// <summary>
  /// Set once SetCardsClickable has run.
  /// </summary>
  public bool flyAnimationPlaied;

  public GameObject cardPrefab;

  private Animator flingtAnimator;
  /// <summary>
  /// Called from SetCardsClickable when set.
  /// </summary>
  public Action onSetCardsClickable;

  /// <summary>
  /// Keys are card ids (or resource ids) and values are the number of cards received.
  /// </summary>
  public void InitChilds(Dictionary<int, int> cardPacksValues)
  {
    // Clears cards from an earlier chest so SetCardsClickable only reaches this chest's cards.
    this.chestCardsPrefabs.Clear();
    int containerIndex = 0;
    // Sorts by a fresh random key per pack, so the cards appear in a random order.
    cardPacksValues = Enumerable.ToDictionary<KeyValuePair<int, int>, int, int>(cardPacksValues.OrderBy<KeyValuePair<int, int>, int>(x => Mathf.FloorToInt(UnityEngine.Random.Range(0, int.MaxValue))), item => item.Key, item => item.Value);
    for (int packIndex = 0; packIndex < cardPacksValues.Count; ++packIndex)
    {
      GameObject cardObject = UnityEngine.Object.Instantiate<GameObject>(this.cardPrefab);
      cardObject.transform.SetParent(this.cardsContainers[containerIndex].transform, false);
      ChestCards chestCard = cardObject.GetComponent<ChestCards>();
      if (SingletonMonoBehaviour<CardsPage>.Instance.allCards.ContainsKey(cardPacksValues.ElementAt<KeyValuePair<int, int>>(packIndex).Key))
        this.InitWearponCard(cardPacksValues.ElementAt<KeyValuePair<int, int>>(packIndex), ref chestCard);
      else
        this.InitResourceCard(cardPacksValues.ElementAt<KeyValuePair<int, int>>(packIndex), ref chestCard);
      this.chestCardsPrefabs.Add(chestCard);
      ++containerIndex;
    }
    // The cards stay hidden until PlayFlyAnimation activates them.
    this.gameObject.SetActive(false);
  }

  /// <summary>
  /// Copies a card's look and progress onto the chest card and sets the start and end counts that
  /// ChestCards.AddCardsToProgress animates.
  /// </summary>
  private void InitWearponCard(KeyValuePair<int, int> cardsPack, ref ChestCards chestCard)
  {
    Card card = SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardsPack.Key];
    // Starts at x1; the progress animation replaces it with the running gain.
    chestCard.cardAmountRecieved.text = "x" + 1;
    chestCard.cardIcon.sprite = card.icon.sprite;
    chestCard.cardLevel.text = card.cardLevel.text;
    chestCard.cardLevel.color = card.cardLevelTextColors[(int) card.state.rarity - 1];
    chestCard.cardLevelBack.sprite = card.cardLevelBackSprites[(int) card.state.rarity - 1];
    chestCard.cardName.text = card.cardName.text.ToUpper();
    chestCard.cardName.gameObject.SetActive(false);
    chestCard.cardProgress.sprite = card.progressImage.sprite;
    chestCard.cardProgress.fillAmount = card.progressImage.fillAmount;
    chestCard.cardProgressArrow.sprite = card.arrowImage.sprite;
    chestCard.cardProgressValue.text = card.progress.text;
    chestCard.cardRarity.text = card.cardRarity.text;
    chestCard.cardRarity.color = card.cardBackColors[(int) card.state.rarity - 1];
    chestCard.cardRarity.gameObject.SetActive(false);
    chestCard.shiningBackLeveledCard.color = card.cardBackColors[(int) card.state.rarity - 1];
    chestCard.resourceCard = false;
    // A card is new if the player has not found it yet, and the cards page is then marked
    // unvisited and saved.
    chestCard.isNew = !SingletonMonoBehaviour<Player>.Instance.foundCards.ContainsKey(card.state.id);
    if (chestCard.isNew)
    {
      SingletonMonoBehaviour<Player>.Instance.cache.cardsPageVisited = false;
      SingletonMonoBehaviour<Player>.Instance.SaveCache();
    }
    chestCard.isMaxLevel = card.state.level == SingletonMonoBehaviour<Balance>.Instance.GetMaxCardLevel(card.state.rarity);
    chestCard.maxValue = card.maxValue;
    chestCard.oldValue = card.currentValue;
    // For example, holding 3 and receiving 5 gives newValue 8.
    chestCard.newValue = chestCard.oldValue + cardsPack.Value;
    chestCard.epicShiningBack.SetActive(card.state.rarity == CardRarity.Epic);
    chestCard.rareShiningBack.SetActive(card.state.rarity == CardRarity.Rare);
  }

  /// <summary>
  /// Sets up a gold card. A maxValue of 0 makes ChestCards show a plain running total instead of a
  /// "current/max" bar.
  /// </summary>
  private void InitResourceCard(KeyValuePair<int, int> cardsPack, ref ChestCards chestCard)
  {
    chestCard.cardIcon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Gold");
    chestCard.cardAmountRecieved.text = "+" + 1;
    chestCard.cardProgressValue.text = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold).value.ToString();
    chestCard.cardProgressArrow.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Gold_Icon");
    chestCard.resourceCard = true;
    chestCard.cardName.GetComponent<Localizator>().key = "gold";
    chestCard.cardName.GetComponent<Localizator>().Localize();
    chestCard.cardName.gameObject.SetActive(false);
    chestCard.cardRarity.GetComponent<Localizator>().key = "resource_card";
    chestCard.cardRarity.GetComponent<Localizator>().Localize();
    chestCard.cardRarity.gameObject.SetActive(false);
    chestCard.maxValue = 0;
    // Read before the gold is added below, so the animation counts from the old balance.
    chestCard.oldValue = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold).value;
    chestCard.newValue = chestCard.oldValue + cardsPack.Value;
    // Zero alpha hides the progress bar, which gold does not use.
    chestCard.cardProgress.color = new Color(1f, 1f, 1f, 0.0f);
    // The gold is credited to the player's state here, at setup, not when the card is opened.
    SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold).value += cardsPack.Value;
  }

  public void PlayFlyAnimation()
  {
    this.gameObject.SetActive(true);
    this.flingtAnimator = this.GetComponent<Animator>();
    this.flingtAnimator.SetTrigger("Fly");
  }

  /// <summary>
  /// Moves this object to the last sibling so it draws over its siblings, then enables every card's
  /// TouchButton.
  /// </summary>
  public void SetCardsClickable()
  {
    this.transform.SetAsLastSibling();
    if (this.onSetCardsClickable != null)
      this.onSetCardsClickable();
    this.flyAnimationPlaied = true;
    for (int index = 0; index < this.chestCardsPrefabs.Count; ++index)
      this.chestCardsPrefabs[index].GetComponent<TouchButton>().Interactable = true;
  }
}
