/*
 * Shows a gold pack offer, works out how much gold it gives at the player's level, buys it and
 * reports the amount to an optional callback. SetOffer must run first: it stores the offer and
 * callback, then fills price, amount, texts and icon in that order, and resets the button and
 * spinner. BuyGold sends the request, or closes all windows and calls MetaGameUI.AddGems when the
 * balance is short. OnSuccessfulBoughtGold replaces the money list, refreshes the shop and menu,
 * logs analytics, passes the amount to the callback and closes.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using Newtonsoft.Json.Linq;

public class BuyGoldWindow : Window
{
	public Text price;
	public Image currencyIcon;
	public PriceFormatter priceFormatter;
	public RectTransform cardCloneRoot;
    public Text question;
    public Text message;

    public ShopOffer shopOffer;

    public OfferIcon goldOfferIcon;

	/// <summary>
	/// Gold given by the pack, set by InitAmount and read by InitTexts, the analytics and
	/// finishAction.
	/// </summary>
	private int amount;

	/// <summary>
	/// May be null; OnSuccessfulBoughtGold then skips the call.
	/// </summary>
	private System.Action<int> finishAction;

	public Animator requestInProgressIndicator;
	public Button buyButton;

    private void SetPrice()
    {
        price.text = shopOffer.offerInfo.price.ToString();
		priceFormatter.Format(shopOffer.priceFormatter.enough);
    }

    private void InitTexts()
    {
		// Uses two-step localization: the pack's own name key is first localized into
		// question.text, and that text becomes the argument of get_gold_offer, so these calls must
		// stay in this order.
		question.GetComponent<Localizator>().key = "gold_offer_" + shopOffer.offerInfo.offerIndex;
		question.GetComponent<Localizator>().Localize();
		question.GetComponent<Localizator>().key = "get_gold_offer";
        question.GetComponent<Localizator>().Localize(question.text);

        message.GetComponent<Localizator>().key = "get_amount_of_gold";
        message.GetComponent<Localizator>().Localize(amount);
    }

    public void SetOffer(ShopOffer goldShopOffer, System.Action<int> finishAction)
    {
        this.finishAction = finishAction;
        shopOffer = goldShopOffer;
        SetPrice();
        // InitAmount has to precede InitTexts because the message displays amount.
        InitAmount();
        InitTexts();
		InitGoldIcon();

		buyButton.interactable = true;
		requestInProgressIndicator.gameObject.SetActive(false);
    }

	private void InitAmount()
	{
		// Finds the row for the player's current level, then the pack's subrow; for example, level
		// 7 and pack 2 give row[@level=7] and then subrow[@pack_id="2"].
		string path = string.Format("row[@level={0}]", SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
		XmlNode node = SingletonMonoBehaviour<Balance>.Instance.Docs["GoldShopPacks"].SelectSingleNode(path);
		
		path = string.Format("subrow[@pack_id=\"{0}\"]", shopOffer.offerInfo.offerIndex);
		node = node.SelectSingleNode(path);
		amount = node.GetInt("amount");
	}

	private void InitGoldIcon()
	{
		goldOfferIcon.Init(shopOffer.offerInfo.offerIndex);
	}

	public void BuyGold()
	{
		Player.Money playerMoney = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)shopOffer.offerInfo.currency);

		if(playerMoney.value >= shopOffer.offerInfo.price)
        {
			requestInProgressIndicator.gameObject.SetActive(true);
			requestInProgressIndicator.Play("PlayFrames", 0, 0);
			
			buyButton.interactable = false;
			
			GameService.Instance.Shop_BuyGold(shopOffer.offerInfo.offerIndex, OnSuccessfulBoughtGold, 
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
			// A shortfall always leads to AddGems, whatever the offer's currency.
			SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
			SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();
			
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>
			{
				{ "ShopScreenOrigin", ShopScreenOrigin.NotEnoughGemsToBuyCoins }
			});
		}
	}

    public void OnSuccessfulBoughtGold(HttpRequest httpRequest, JObject response)
    {
        JToken moneyInfo = response["player_money"];

        // The balance is taken from the server's player_money, not computed locally.
        SingletonMonoBehaviour<Player>.Instance.state.moneys = moneyInfo.ToObject<List<Player.Money>>();
        SingletonMonoBehaviour<ShopPage>.Instance.UpdatePage();
        SingletonMonoBehaviour<MetaGameUI>.Instance.UpdateMenu();
		
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalSpended, new Dictionary<string, object>
        {
            { "CrystalsSpended", shopOffer.offerInfo.price},
            { "CrystalsSpendingTarget", CrystalsSpendingTarget.BuyCoinsPack },
            { "CoinsPackId", shopOffer.offerInfo.offerIndex }
        });
		
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CoinsEarned, new Dictionary<string, object>
        {
			{ "CoinsCount", amount },
            { "CoinsSource", CoinsSource.BoughtInShop },
            { "CoinsPackId", shopOffer.offerInfo.offerIndex}
        });

        if (finishAction != null)
        {
            // The callback receives the pack's gold amount before the window closes.
            finishAction(amount);
        }

        Close();
    }

	public override void OnOpen()
	{
		base.OnOpen ();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}
}
