/*
 * Plays the chest opening. Init compares the server response with the player's stored cards and
 * money, records each gain in finalPacksConfiguration, logs one analytics event per gain and then
 * stores the new state. The number of gains picks which flying-cards prefab is spawned, and
 * animation callbacks drive the rest: OnChestAnimationFinished starts the card flight and
 * OnCardsSet shows the tap prompt. Taps speed up the animations, open cards one at a time and
 * finally close the window. The private helpers split card and gold counts into random packs and
 * pick cards by weighted draw.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using System;

public class OpenChestWindow : Window
{
    public Transform stonesBack;
    public OfferIcon chestIcon;

    private int chestType;

    private float commonCardsProbabilityFromXML, rareCardsProbabilityFromXml, epicCardsProbabilityFromXml;

    private string goldRange;
    private int commonCardsNumber;
    private int rareCardsNumber;
    private int epicCardsNumber;
    private int goldCount;
    private int numberOfPacks;
    private GameObject flyingCardsPrefab;
    public GameObject tapToContinue;
	private CardsFlyingPrefab cardsFlyingAnimator;
    public Transform flyingPrefabRoot;
    private Animator chestAnimator;

    private Dictionary<int, int> cardIdToCardNumber = new Dictionary<int, int>();

    private List<int> commonCardPacks = new List<int>();
    private List<int> rareCardPacks = new List<int>();
    private List<int> epicCardPacks = new List<int>();

    private Dictionary<int, int> commonCardsAmounts = new Dictionary<int, int>();
    private Dictionary<int, int> rareCardsAmounts = new Dictionary<int, int>();
    private Dictionary<int, int> epicCardsAmounts = new Dictionary<int, int>();
    /// <summary>
    /// The key is a card id and the value is the amount gained. Money gains are stored under key
    /// 1000.
    /// </summary>
    private Dictionary<int, int> finalPacksConfiguration = new Dictionary<int, int>();

    public List<GameObject> cardsAnimationsPrefabs = new List<GameObject>();


    public void Init(JObject jResponse, int chestType)
    {
        tapToContinue.SetActive(false);
        Utils.ScaleForActualAspectRatio(App.Instance.canvasScaler, stonesBack);
        chestIcon.Init(Player.Instance.GetChestIconType(chestType));

        var givenCards = jResponse["player_cards"].ToObject<List<Player.Card>>();
        JToken decksToken;
        // Decks are replaced only when the response contains them.
        if (jResponse.TryGetValue("player_decks", out decksToken))
            Player.Instance.state.decks = decksToken.ToObject<List<Player.Deck>>();

        var givenMoneyPacks = jResponse["player_money"].ToObject<List<Player.Money>>();

        finalPacksConfiguration.Clear();
        // Only increases are recorded. A currency that goes from 100 to 150 adds 50 under key
        // 1000.
        for (int i = 0; i < givenMoneyPacks.Count; i++)
        {
            // Find returns null for a currency the player did not have before, so it counts as 0.
            var previousMoney = Player.Instance.state.moneys.Find(m => m.currencyId == givenMoneyPacks[i].currencyId);
            int previousValue = previousMoney != null ? previousMoney.value : 0;
            if (previousValue < givenMoneyPacks[i].value)
            {
                finalPacksConfiguration.Add(1000, (givenMoneyPacks[i].value - previousValue));
            }
        }

        // For a card the player already owns, only the increase is recorded: going from 3 to 5
        // adds 2. A new card adds its full amount.
        for (int i = 0; i < givenCards.Count; i++)
        {
            if (Player.Instance.state.cards.Find(c => c.id == givenCards[i].id) != null)
            {
                if (Player.Instance.state.cards.Find(c => c.id == givenCards[i].id).totalAmount < givenCards[i].totalAmount)
				{
					int cardId = givenCards[i].id;
					int cardsAmount = givenCards[i].totalAmount - Player.Instance.state.cards.Find(c => c.id == givenCards[i].id).totalAmount;
					finalPacksConfiguration.Add(cardId, cardsAmount);
				}
            }
            else
            {
                finalPacksConfiguration.Add(givenCards[i].id, givenCards[i].totalAmount);
            }
        }

		foreach (var kp in finalPacksConfiguration)
		{
			Analytics.Instance.LogEvent(AnalyticsEvent.CardEarned, new Dictionary<string, object>
				{
					{ "CardSource", CardSource.Chest },
					{ "CardId", kp.Key },
					{ "CardsCount",  kp.Value },
					{ "ChestId", chestType }
				});
		}

        // The stored state is overwritten only after the gains are worked out, because those
        // comparisons need the old lists.
        Player.Instance.state.cards = givenCards;

        // The prefab is chosen by gain count: one gain uses element 0 and three gains use element
        // 2.
        flyingCardsPrefab = Instantiate(cardsAnimationsPrefabs[finalPacksConfiguration.Count - 1]);
        flyingCardsPrefab.transform.SetParent(flyingPrefabRoot, false);
        flyingCardsPrefab.transform.SetAsFirstSibling();
        cardsFlyingAnimator = flyingCardsPrefab.GetComponent<CardsFlyingPrefab>();
        // This callback shows the tap prompt. OnClose clears it before the prefab is destroyed.
        cardsFlyingAnimator.onSetCardsClickable = OnCardsSet;
        cardsFlyingAnimator.InitChilds(finalPacksConfiguration);
        Player.Instance.state.moneys = givenMoneyPacks;
        InitAnimation();
        Audio.AudioService.Instance.Play("sphere_opening_ambient");
    }

    public void OnCardsSet()
    {
        tapToContinue.SetActive(true);
    }

    public void SphereCrash()
    {
        Audio.AudioService.Instance.Play("sphere_crash");
    }

    public void InitAnimation()
    {
        // chestAnimator is set only here, so OnClick ignores taps until the animation has started.
        chestAnimator = GetComponent<Animator>();
        chestAnimator.SetTrigger("OpenChest");
    }
   
    public void OnChestAnimationFinished()
    {
        flyingCardsPrefab.GetComponent<CardsFlyingPrefab>().PlayFlyAnimation();
    }

    public void CardsFlying()
    {
        // The flying sound plays only when more than one pack is shown.
        if (finalPacksConfiguration.Count > 1)
        {
            Audio.AudioService.Instance.Play("cards_flying");
        }
    }

    private void CalculateOverallCardsNumber()
    {
        CalculateUncommonCardsNumber(epicCardsProbabilityFromXml, ref epicCardsNumber);
        CalculateUncommonCardsNumber(rareCardsProbabilityFromXml, ref rareCardsNumber);
    }

    /// <summary>
    /// The whole part of the value is a guaranteed count and the fraction is a chance of one more.
    /// For 2.3, the count is 2, and a random value of 0.3 or less makes it 3; otherwise the common
    /// card count goes up by 1 instead.
    /// </summary>
    private void CalculateUncommonCardsNumber(float uncommonCardProbability, ref int uncommonCardNumber)
    {
        uncommonCardNumber = 0;
        if (uncommonCardProbability > 0)
        {
            uncommonCardNumber = Mathf.FloorToInt(uncommonCardProbability);
            if (uncommonCardProbability > uncommonCardNumber)
            {
                float decimalProbabilityCheck = uncommonCardProbability - uncommonCardNumber;
                if (UnityEngine.Random.value <= decimalProbabilityCheck)
                {
                    uncommonCardNumber++;
                }
                else
                {
                    commonCardsNumber++;
                }
            }
        }
    }

    private void CalculateGoldNumber()
    {
        string[] goldBorders = goldRange.Split(',');
        int goldBottom = int.Parse(goldBorders[0]);
        int goldUpper = int.Parse(goldBorders[1]);
        // Integer Range excludes its upper bound, hence the +1. A goldRange of "10,20" gives 10 to
        // 20 inclusive.
        goldCount = UnityEngine.Random.Range(goldBottom, goldUpper + 1);
    }

    private void CalculatePacksCount()
    {
        commonCardPacks.Clear();
        rareCardPacks.Clear();
        epicCardPacks.Clear();
        // Uncommon packs are filled first, because the number of common packs is what remains of
        // numberOfPacks after them.
        fillUncommonCardsSets(epicCardsNumber, ref epicCardPacks);
        fillUncommonCardsSets(rareCardsNumber, ref rareCardPacks);
        fillCommonCardsSet();
    }

    /// <summary>
    /// Makes random number in range of 1..uncommonCardsNumber then adds generated number and rest 
    /// of uncommon cards to list to use as representation of chest packs. 
    /// </summary>
    private void fillUncommonCardsSets(int cardsNumber, ref List<int> cardsSet)
    {
        // With 5 cards, the first pack size is drawn from 1 to 5. A 3 adds packs of 3 and 2, while
        // a 5 adds a single pack.
        if (cardsNumber >= 1)
        {
            int packSize = UnityEngine.Random.Range(1, cardsNumber + 1);
            cardsSet.Add(packSize);
            if (packSize < cardsNumber)
            {
                cardsSet.Add(cardsNumber - packSize);
            }
        }
    }

    private void fillCommonCardsSet()
    {
        // Each pack except the last leaves at least one card per remaining pack. With 10 cards and
        // 3 packs, the first pack is drawn from 1 to 8, say 5. The second is drawn from 1 to 4,
        // say 4. The last pack gets the remaining 1.
        int numberOfCommonPacks = numberOfPacks - rareCardPacks.Count - epicCardPacks.Count;
        for (int i = 0; i < numberOfCommonPacks - 1; i++)
        {
            int packSize = UnityEngine.Random.Range(1, commonCardsNumber - (numberOfCommonPacks - (i + 1)) + 1);
            commonCardPacks.Add(packSize);
            commonCardsNumber -= packSize;
        }

        commonCardPacks.Add(commonCardsNumber);
    }

    private int SelectCardIdForPack(int cardsInPack, ref Dictionary<int, int> currentCardsNumber)
    {
        int selectedCardId = 500;
        float overallProbability = 0;
        Dictionary<int, float> packProbabilities = new Dictionary<int, float>();
        foreach (var card in currentCardsNumber)
        {
            // Cards with fewer copies get a larger weight. With 2 cards in the pack, a card with 2
            // copies weighs 200/4 = 50 and one with 8 copies weighs 200/10 = 20.
            float cardProbability = (100f * cardsInPack) / (card.Value + cardsInPack);
            packProbabilities.Add(card.Key, cardProbability);
            overallProbability += cardProbability;
        }
        // A point is drawn along the summed weights, and the first card whose running total
        // reaches it is chosen. Approximately catches rounding at the top end. The chosen card is
        // removed so later packs cannot repeat it. 500 is returned when nothing is selected, for
        // example from an empty dictionary.
        float randomValue = UnityEngine.Random.value * overallProbability;
        overallProbability = 0;
        foreach (var cp in packProbabilities)
        {
            overallProbability += cp.Value;
            if (randomValue < overallProbability || Mathf.Approximately(randomValue, overallProbability))
            {
                selectedCardId = cp.Key;
                currentCardsNumber.Remove(selectedCardId);
                break;
            }
        }
        return selectedCardId;
    }

    public override void OnClose()
    {
		// The callback is unhooked before the prefab is destroyed. The ambient sound stopped below
		// is the one started in Init.
		cardsFlyingAnimator.onSetCardsClickable = null;
        SingletonMonoBehaviour<CardsPage>.Instance.UpdateWindow();
        SingletonMonoBehaviour<ShopPage>.Instance.UpdatePage();
        SingletonMonoBehaviour<MetaGameUI>.Instance.UpdateMenu();
        SingletonMonoBehaviour<MapPage>.Instance.UpdateChests();
        Destroy(flyingCardsPrefab);
        Audio.AudioService.Instance.Stop("sphere_opening_ambient");
    }

    public void OnClick()
    {
        if (chestAnimator == null)
            return;
        
        // Until the cards appear, a tap runs the chest animation at ten times speed. Before the
        // flight has played, it speeds up the flight animator.
        if (!flyingCardsPrefab.activeSelf)
        {
            chestAnimator.speed = 10;
        }
        else
        {
            if (!flyingCardsPrefab.GetComponent<CardsFlyingPrefab>().flyAnimationPlaied)
            {
                flyingCardsPrefab.GetComponent<Animator>().speed = 10;
            }
            else
            {
                var card = flyingCardsPrefab.GetComponent<CardsFlyingPrefab>();
                for (int i = 0; i < card.chestCardsPrefabs.Count; i++)
                {
                    // Each tap opens the first card not yet opened. Once every card is open, the
                    // next tap closes the window.
                    if (card.chestCardsPrefabs[i].opened == false)
                    {
                        card.chestCardsPrefabs[i].OnClick();
                        return;
                    }
                }

                Close();
            }
        }
    }
}
