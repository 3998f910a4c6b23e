/*
 * Shows one shop card offer, buys it with the offer's currency and applies the server's reply to
 * local player state. SetOffer creates the card view on first use, copies the card's state from
 * CardsPage, and fills the question, remaining-count and price texts; Refresh repeats this for the
 * stored offer. BuyCard either sends the purchase request or opens ExchangeWindow for the missing
 * amount. OnSuccessBuyCard rewrites decks, cards, shop counters and money from the response,
 * refreshes the pages and calls Refresh so the new remaining count is shown.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class BuyCardWindow : Window {

	public Text price;
	public Image currencyIcon;
	public RectTransform cardCloneRoot;
    public Text question;
    public Text message;

    public PriceFormatter priceFormatter;
	public GameObject cardPrefab;
    public ShopOffer shopOffer;

	/// <summary>
	/// Created once by InitCardPrefab and reused by every later SetOffer; its state id is what
	/// BuyCard sends and what InfoButtonClicked looks up.
	/// </summary>
	private Card cardToBuy;

	public Animator requestInProgressIndicator;
	public Button buyButton;
	
	private void InitCardPrefab()
	{
		GameObject card = GameObject.Instantiate(cardPrefab);
		// Passing false keeps the prefab's local position, scale and anchors under the new parent
		// instead of preserving its world placement.
		card.transform.SetParent(cardCloneRoot, false);
		cardToBuy = card.GetComponent<Card>();
	}

	public void Refresh()
	{
        if (shopOffer != null) SetOffer(shopOffer);
	}

    public void SetOffer(ShopOffer cardShopOffer)
    {
        if(cardToBuy == null)
        {
            InitCardPrefab();
        }

        shopOffer = cardShopOffer;
        // The card id is read from the CardShopIcon on the offer object, and the card state is set
        // before the question text uses cardToBuy.cardName.text.
        InitCardToBuyState(shopOffer.offer.GetComponent<CardShopIcon>().cardId);

        question.GetComponent<Localizator>().key = "get_one_more";
        question.GetComponent<Localizator>().Localize(cardToBuy.cardName.text);

        message.GetComponent<Localizator>().key = "there_are_left";

        Player.ShopCard card = SingletonMonoBehaviour<Player>.Instance.shopCards.cards.Find(c => c.cardId == shopOffer.offer.GetComponent<CardShopIcon>().cardId);
        XmlNode node = SingletonMonoBehaviour<Balance>.Instance.GetCardShopSettingsNode(SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(card.cardId));
        int totalAvailableAmount = node.GetInt("total_available_amount");

        // Remaining copies are the rarity's total_available_amount minus what the player already
        // bought; for example, 5 - 2 gives 3 for the "there_are_left" message.
        int cardsLeft = (totalAvailableAmount - card.purchasedAmount);
        message.GetComponent<Localizator>().Localize(cardsLeft);

        // The price text and the enough-money styling are copied from the offer's own
        // PriceFormatter rather than recomputed.
        price.text = cardShopOffer.priceFormatter.priceText.text;
        priceFormatter.Format(cardShopOffer.priceFormatter.enough);

        // Resetting the button and spinner here leaves the window ready for another purchase after
        // a Refresh.
        buyButton.interactable = true;
        requestInProgressIndicator.gameObject.SetActive(false);
    }

	private void InitCardToBuyState(int cardId)
	{
		cardToBuy.state = SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardId].state;
		cardToBuy.state.place = CardPlace.Shop;
		cardToBuy.UpdateAll();

		cardToBuy.notFound.GetComponent<Outline>().enabled = true;
		cardToBuy.icon.material = cardToBuy.normalMaterial;
		cardToBuy.cardName.gameObject.SetActive(false);
	}

	/// <summary>
	/// The int parameter gives BuyCard the signature that exchangeWindow.onExchangeSuccessful
	/// accepts, so a successful exchange runs the balance check again.
	/// </summary>
	public void BuyCard(int dumbParam)
	{
		Player.Money playerMoney = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(x => x.currencyId == (int)shopOffer.offerInfo.currency);

		if(playerMoney.value >= shopOffer.offerInfo.price)
		{
			requestInProgressIndicator.gameObject.SetActive(true);
			requestInProgressIndicator.Play("PlayFrames", 0, 0);

			buyButton.interactable = false;

			// Only OnCallback, which runs when the request ends, restores the button and hides the spinner.
			GameService.Instance.Shop_BuyCard(cardToBuy.state.id, OnSuccessBuyCard,
				OnResponseError: null,
				OnResponseHttpError: null,
				OnCallback: (httpReq) =>
				{
					requestInProgressIndicator.gameObject.SetActive(false);
					buyButton.interactable = true;
				});  	
		}
		else
		{
			ExchangeWindow exchangeWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<ExchangeWindow>();
			// ExchangeWindow is asked for exactly the shortfall; for example, a price of 100 with
			// 60 held asks for 40.
			exchangeWindow.Init(shopOffer.offerInfo.price - playerMoney.value);
			exchangeWindow.onExchangeSuccessful = BuyCard;
		}
	}

	public void OnSuccessBuyCard(HttpRequest httpRequest, JObject jResponse)
	{
		// Entries are read by "id", "amount" and "purchased_amount"; player_decks is optional and
		// replaces the decks only when present.
		JToken boughtCardsInfo = jResponse["bought_cards"];

		JToken playerDecksInfo;

		if (jResponse.TryGetValue("player_decks", out playerDecksInfo))
		{
			SingletonMonoBehaviour<Player>.Instance.state.decks = playerDecksInfo.ToObject<List<Player.Deck>>();
		}

		List<JToken> boughtCardsJList = boughtCardsInfo.ToObject<List<JToken>>();
		
		for(int i = 0; i < boughtCardsJList.Count; i++)
		{
			int id = boughtCardsJList[i].Value<int>("id");
			int totalAmount = boughtCardsJList[i].Value<int>("amount");
			int purchasedAmount = boughtCardsJList[i].Value<int>("purchased_amount");

			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CardEarned, new Dictionary<string, object>
			{
				{ "CardSource", CardSource.Shop },
				{ "CardId", id },
				{ "CardsCount", purchasedAmount }
			});
			
			// Logs the full offer price once for each entry in bought_cards.
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CoinsSpended, new Dictionary<string, object>
			{
				{ "CoinsSpended", shopOffer.offerInfo.price },
				{ "CoinsSpendingTarget", CoinsSpendingTarget.BuyCard },
				{ "CardId", id }
			});

			Player.Card playerCard = SingletonMonoBehaviour<Player>.Instance.state.cards.Find(c => c.id == id);

			if (playerCard == null)
			{
				// New cards start at level 1, while existing cards keep their level and only take
				// the server's total amount.
				Player.Card newCard = new Player.Card();
				newCard.id = id;
				newCard.level = 1;
				newCard.totalAmount = totalAmount;
				SingletonMonoBehaviour<Player>.Instance.state.cards.Add(newCard);
			}
			else
			{
				playerCard.totalAmount = totalAmount;
			}
			
			Player.ShopCard shopCard = SingletonMonoBehaviour<Player>.Instance.shopCards.cards.Find(c => c.cardId == id);
			
			if (shopCard != null)
			{
				shopCard.purchasedAmount = purchasedAmount;
			}
			else
			{
				Debug.Log("No Such Card In Shop!");
			}
		}

		// The money list is replaced from the response instead of subtracting the price locally.
		SingletonMonoBehaviour<Player>.Instance.state.moneys = jResponse["player_money"].ToObject<List<Player.Money>>();

		string text = string.Format("{0} {1}", SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you_got", Localizator.language), cardToBuy.cardName.text);

		MessagePool.Instance.GetMessage("System", text);
		SingletonMonoBehaviour<CardsPage>.Instance.UpdateWindow();
		SingletonMonoBehaviour<ShopPage>.Instance.UpdatePage();
		SingletonMonoBehaviour<MetaGameUI>.Instance.UpdateMenu();

		// SetOffer runs again with the updated purchasedAmount, so the remaining count drops after
		// each purchase.
		Refresh();
	}

	public void InfoButtonClicked()
	{
		Close();

		CardInfoWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<CardInfoWindow>();
		window.fromCardShop = true;
		window.showBuyWindow = true;

		// Looks up the state in CardsPage by the id of the card currently shown, after this window
		// has closed.
		window.SetCard(SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardToBuy.state.id].state);
	}

	public override void OnOpen()
	{
		base.OnOpen ();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}
		

}
