/*
 * Shows a chest offer, checks the gem balance and buys the chest through GameService. SetOffer
 * resolves the chest type from the ChestShopPacks table by offer index and stores it with the
 * offer. OnBuy either sends the request or sends the player toward gems. OnSuccessfulBuychest
 * deducts the price locally, passes the response to OpenChestWindow, logs analytics and closes.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class BuyChestWindow : Window {

	public Text ChestName;
    public OfferIcon chestIcon;
	public PriceFormatter priceFormatter;

	private ShopOffer currentOffer;
	/// <summary>
	/// Set in SetOffer and reused by OnSuccessfulBuychest for OpenChestWindow and analytics, so
	/// SetOffer must run before a purchase.
	/// </summary>
	private int chestType;

	public Animator requestInProgressIndicator;
	public Button buyButton;

    public void SetOffer(ShopOffer shopOffer)
    {
		currentOffer = shopOffer;
        // For offerIndex 3 the query is row[@id=3], and SelectSingleNode takes the first matching
        // row.
        string path = string.Format("row[@id={0}]", shopOffer.offerInfo.offerIndex);
        XmlNode node = SingletonMonoBehaviour<Balance>.Instance.Docs["ChestShopPacks"].SelectSingleNode(path);
		chestType = node.GetInt("type");

		InitChestCommonInfo(chestType);

		priceFormatter.priceText.text = shopOffer.offerInfo.price.ToString();
		priceFormatter.Format(shopOffer.priceFormatter.enough);

		buyButton.interactable = true;
		requestInProgressIndicator.gameObject.SetActive(false);
    }
    
    private void InitChestCommonInfo(int chestType)
	{
		// The chest type selects both the icon's animator trigger and the name key; for example,
		// type 2 gives SphereUnlocked_2 and chest_offer_2.
		string ligts1 = "SphereUnlocked_" + chestType;
		
		chestIcon.GetComponent<Animator>().SetTrigger(ligts1);
		
		string group = "chest_offer_" + chestType;
		string chestName = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString(group, Localizator.language);
		ChestName.GetComponent<Localizator>().Localize(chestName);
	}
	
	public void OnBuy()
	{
		// The price is compared with the Gems balance whatever currency the offer lists.
		if(currentOffer.offerInfo.price <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
		{
			requestInProgressIndicator.gameObject.SetActive(true);
			requestInProgressIndicator.Play("PlayFrames", 0, 0);
			
			buyButton.interactable = false;
			
			GameService.Instance.Shop_BuyChest(currentOffer.offerInfo.offerIndex, OnSuccessfulBuychest,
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
            // When gems are short, every window closes before MetaGameUI.AddGems runs, and the
            // shop-screen event records this origin.
            SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
            SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();

			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>
			{
				{ "ShopScreenOrigin", ShopScreenOrigin.NotEnoughtGemsForBuyingChest }
			});
		}
	}

    public void OnSuccessfulBuychest(HttpRequest httpRequest, JObject jResponse)
    {
        Player.Money oldMoney = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems);
        // Gems are subtracted from the cached balance here; the response is not read for money.
        oldMoney.value -= currentOffer.offerInfo.price;

        OpenChestWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<OpenChestWindow>();
        window.Init(jResponse, chestType);

		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ChestOpened, new Dictionary<string, object>
		{
			{ "ChestId", chestType },
			{ "ChestSource", ChestSource.Bought }
		});
		
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalSpended, new Dictionary<string, object>
        {
            { "CrystalsSpended", currentOffer.offerInfo.price },
            { "CrystalsSpendingTarget", CrystalsSpendingTarget.BuyChest },
            { "ChestId", chestType }
        });

        // Closes only after OpenChestWindow has been opened and given the response.
        Close();
    }

	public override void OnOpen()
	{
		base.OnOpen ();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}
}
