/*
 * Shop offer tile that creates the offer content under contentRoot, shows the price and currency
 * icon, and on click opens the purchase flow for the offer type. The price is formatted according
 * to whether the player holds enough of the offer currency. Gem offers go through the in-app
 * purchaser; when it is not initialized, the user is asked to log in, then the purchaser is
 * initialized, prices are refreshed and the click is retried. Successful gold and gem purchases
 * show a message, fly reward icons toward the currency counter and play a sound.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Purchasing;

/// <summary>
/// Price, type, currency and index of one offer; for gems the index also selects the balance row
/// and the purchaser product.
/// </summary>
public class OfferInfo
{
    public int price;
    public ShopOfferType offerType;
    public ShopCurrency currency;
    public int offerIndex;
}

public class ShopOffer : MonoBehaviour 
{
    public GameObject buyButton;
    public GameObject caption;
    public GameObject allCardsBoughtText;
    public Image currencyIcon;
    public PriceFormatter priceFormatter;


    /// <summary>
    /// Set just before a gem purchase so the success callback can report the amount.
    /// </summary>
    int currencyId;
    int currencyAmount;
    
    public RectTransform contentRoot;

    /// <summary>
    /// Not serialized by Unity; CreateOffer sets it.
    /// </summary>
    [NonSerialized]
    public GameObject offer;
    public OfferInfo offerInfo;

    
    public GameObject CreateOffer(GameObject offerPrefab)
    {
        offer = Instantiate(offerPrefab);
        offer.transform.SetParent(contentRoot, false);
        return offer;
    }

    /// <summary>
    /// Only gold and gem prices are compared with the player's balance; any other currency leaves
    /// isEnoughMoney false.
    /// </summary>
    public void UpdatePrice()
    {
        priceFormatter.priceText.text = offerInfo.price.ToString();

        bool isEnoughMoney = false;
        switch (offerInfo.currency)
        {
            case ShopCurrency.Gold:
                isEnoughMoney = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)ShopCurrency.Gold).value >= offerInfo.price;
                break;
            case ShopCurrency.Gems:
                isEnoughMoney = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)ShopCurrency.Gems).value >= offerInfo.price;
                break;
        }

        priceFormatter.Format(isEnoughMoney);
    }

    public void UpdateCurrencyIcon()
    {
        // Currency None hides the icon; any other currency loads a sprite from Resources under
        // UI/Currency, named by the currency's integer value.
        if (offerInfo.currency == ShopCurrency.None)
        {
            currencyIcon.enabled = false;
        }
        else
        {
            currencyIcon.enabled = true;
            string path = string.Format("UI/Currency/{0}", (int)offerInfo.currency);
            currencyIcon.sprite = Resources.Load<Sprite>(path);
        }
    }


    public void UpdateAll()
    {
        UpdatePrice();
        UpdateCurrencyIcon();
    }

    public void OnClick()
    {
        // Nothing happens until offerInfo is assigned.
        if (offerInfo != null)
            switch (offerInfo.offerType)
            {
                case ShopOfferType.Card:
                    var buyCardWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<BuyCardWindow>();
                    buyCardWindow.SetOffer(this);
                    break;

                case ShopOfferType.Chest:
                    var openChestWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<BuyChestWindow>();
                    openChestWindow.SetOffer(this);
                    break;

                case ShopOfferType.Gems:

                    if (SingletonMonoBehaviour<ShopPage>.Instance.Purchaser.IsInitialized)
                    {
                        // The gem amount is read now from the GemsShopPacks row for this offer, so
                        // OnSuccessfulPurchaiseGems can show it.
                        var gemsPackPath = Purchaser.GetOfferXPath(offerInfo.offerIndex);
                        var node = SingletonMonoBehaviour<Balance>.Instance.Docs["GemsShopPacks"].SelectSingleNode(gemsPackPath);
                        currencyAmount = node.GetInt("amount");
                        currencyId = (int)ShopCurrency.Gems;
                        SingletonMonoBehaviour<ShopPage>.Instance.Purchaser.BuyConsumable(offerInfo.offerIndex.ToString(), OnSuccessfulPurchaiseGems); 
                    }
                    else
                    {
                        // Buying needs a login. After the user confirms, social authentication
                        // runs, then the purchaser is initialized and gem prices are updated from
                        // the returned products. OnClick is then called again to retry.
                        var startBattleAnywayWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<StartBattleAnywayWindow>();
                        startBattleAnywayWindow.onOk = () =>
                        {
                            SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<SettingsWindow>().AuthenticateSocial( (result) =>
                            {
                                SingletonMonoBehaviour<ShopPage>.Instance.Purchaser.Init((products) =>
                                {
                                    SingletonMonoBehaviour<ShopPage>.Instance.UpdateGemsPricing(products);
                                    OnClick();
                                });
                            });
                        };
                        startBattleAnywayWindow.Init("need_login", "need_login_for_purchase");
                    }
                    break; 

                case ShopOfferType.Gold:
                    var buyGoldWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<BuyGoldWindow>();
                    buyGoldWindow.SetOffer(this, OnBuyGoldFinish);
                    break;
            }
    }

    public void PlayClick()
    {
        Audio.AudioService.Instance.Play("common_tap");
    }

    void OnBuyGoldFinish(int count)
    {
        var text = string.Format(SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you_got_gold", Localizator.language), count);
        MessagePool.Instance.GetMessage("System", text, "Show", true);

        // Flying icons: one per 1300 gold, kept between 3 and 21. Example: 5000 gives 3, 13000
        // gives 10, 40000 gives 21.
        count = Mathf.Clamp(count / 1300, 3, 21);

        Vector3 goldPosition = SingletonMonoBehaviour<MetaGameUI>.Instance.GoldIcon.transform.position;
        FlyingReward.Create(0, count, contentRoot.position, goldPosition, transform,
            SingletonMonoBehaviour<MetaGameUI>.Instance.goldScaler.RunScaleEffect);
        Audio.AudioService.Instance.Play("any_resource_earned");
    }

    /// <summary>
    /// Refreshes the shop page and menu, then reports the currencyAmount stored in OnClick.
    /// </summary>
    public void OnSuccessfulPurchaiseGems()
    {
        SingletonMonoBehaviour<ShopPage>.Instance.UpdatePage();
        SingletonMonoBehaviour<MetaGameUI>.Instance.UpdateMenu();
        var text = string.Format(SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you_got_gems", Localizator.language), currencyAmount);
        MessagePool.Instance.GetMessage("System", text, "Show", true);

        // One icon per 80 gems, kept between 3 and 21. Example: 500 gives 6, and 100 gives 1,
        // raised to 3.
        int count = Mathf.Clamp(currencyAmount / 80, 3, 21);

        Vector3 gemsPosition = SingletonMonoBehaviour<MetaGameUI>.Instance.GemsIcon.transform.position;
        FlyingReward.Create((int)ShopCurrency.Gems, count, contentRoot.position, gemsPosition, transform,
            SingletonMonoBehaviour<MetaGameUI>.Instance.gemsScaler.RunScaleEffect);
        Audio.AudioService.Instance.Play("any_resource_earned");
    }
}
