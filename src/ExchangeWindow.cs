/*
 * Offers to buy a given amount of gold for gems. Init uses pack 1 in the player's level row of
 * GoldShopPacks as the exchange rate to work out the gem cost. OnExchangeClick sends the exchange
 * request, or, when gems are short, closes all windows and opens the gem shop. OnExchange applies
 * the server's money list, logs spend and earn analytics, reports the gem cost through
 * onExchangeSuccessful and closes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

public class ExchangeWindow : Window
{
    /// <summary>
    /// set in unity
    /// </summary>
    public PriceFormatter exchangeAmount;
    public Localizator buyGoldLocalizator;
    public Animator requestInProgressIndicator;
    public Button exhangeButton;

    /// <summary>
    /// Gem cost worked out by Init; used by the click check, the request, analytics and the success
    /// callback.
    /// </summary>
    int exchangeValue = 0;

    /// <summary>
    /// Amount of gold requested.
    /// </summary>
    int value = 0;
    public Action<int> onExchangeSuccessful;


    public void Init(int value)
    {
        this.value = value;
        buyGoldLocalizator.Localize(value);

        int level = Player.Instance.state.selfInfo.level;
        string xpath = string.Format("row[@level={0}]", level);
        // The player's level needs a row here with a subrow whose pack_id is 1, since both lookups
        // are used without null checks.
        XmlNode packConfigNode = Balance.Instance.Docs["GoldShopPacks"].SelectSingleNode(xpath);
        xpath = "subrow[@pack_id=1]";
        packConfigNode = packConfigNode.SelectSingleNode(xpath);
        int amount = packConfigNode.GetInt("amount");
        int price = packConfigNode.GetInt("price");
        // Gem cost is value multiplied by price and divided by amount, rounded up, computed in
        // float so it avoids integer division. For a pack of 1000 gold at 20 gems, 250 gold costs
        // 5 gems and 260 gold gives 5.2, which rounds up to 6.
        exchangeValue = Mathf.CeilToInt((float)value * price / amount);
        exchangeAmount.priceText.text = exchangeValue.ToString();
        exchangeAmount.Format(exchangeValue <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value);
        exhangeButton.interactable = true;
        requestInProgressIndicator.gameObject.SetActive(false);
    }

    public void OnExchangeClick()
    {
        // Affordability is checked again at click time, since the gem balance may have changed
        // after Init.
        if (exchangeValue <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
        {
            requestInProgressIndicator.gameObject.SetActive(true);
            requestInProgressIndicator.Play("PlayFrames", 0, 0);
            exhangeButton.interactable = false;
            GameService.Instance.Player_Exchange(2, exchangeValue, 1, value, OnExchange, null, null,
                httpReq =>
                {
                    requestInProgressIndicator.gameObject.SetActive(false);
                    exhangeButton.interactable = true;
                });
        }
        else
        {
            // Without enough gems, every window is closed, the gem purchase flow opens and the
            // shop visit is logged with its origin.
            WindowManager.Instance.CloseAll();
            MetaGameUI.Instance.AddGems();
            Analytics.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>() { { AnalyticsEventParameter.ShopScreenOrigin, ShopScreenOrigin.NotEnoughGemsToBuyCoins } });
        }
    }

    public void OnExchange(HttpRequest httpRequest, JObject jResponse)
    {
        WaitingHaze.Instance.Hide(true);
        // Replaces the whole money list with the server's copy rather than adjusting balances
        // locally.
        Player.Instance.state.moneys = jResponse["player_money"].ToObject<List<Player.Money>>();
        Analytics.Instance.LogEvent(AnalyticsEvent.CrystalSpended, new Dictionary<string, object>()
            {
                { AnalyticsEventParameter.CrystalsSpended, exchangeValue},
                { AnalyticsEventParameter.CrystalsSpendingTarget, CrystalsSpendingTarget.ExchangeIfNotEnoughCoins}
            });
        Analytics.Instance.LogEvent(AnalyticsEvent.CoinsEarned, new Dictionary<string, object>()
            {
                { AnalyticsEventParameter.CoinsCount, value},
                { AnalyticsEventParameter.CoinsSource, CoinsSource.CrystalsExchangedIfNotEnough},
                { AnalyticsEventParameter.CrystalsCount, exchangeValue}
            });
        if (onExchangeSuccessful != null)
        {
            // The callback receives the gem cost, not the gold amount.
            onExchangeSuccessful(exchangeValue);
        }
        Close();
    }

    public override void OnOpen()
    {
        base.OnOpen();
        Audio.AudioService.Instance.Play("show_popup");
    }
}
