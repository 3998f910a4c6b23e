/*
 * Drives the shop page: it builds the card, chest, gems and gold offer slots from prefabs, fills
 * them from Balance data and the player's shop cards, and applies gem prices from the Purchaser's
 * product collection. While the tutorial is active and unfinished, the locked view is shown
 * instead. A coroutine checks server time every second, showing a countdown until newCardsTime and
 * then reloading shop cards. After a reload, RefreshCards shows or hides each card slot and
 * re-stacks the feed through FeedBuilder.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System;

public class ShopPage : SingletonMonoBehaviour<ShopPage>, IPage
{
	/// <summary>
	/// One batch per offer type: offersCount slot objects are created under root, each wrapping
	/// offerPrefab, and offers tracks them. Every lookup finds the batch by offerType, so a type
	/// without a batch makes those methods throw on the null result.
	/// </summary>
	[System.Serializable]
	public class ShopOffersBatch
	{
		public string name;
		public ShopOfferType offerType;
		public RectTransform root;
		public GameObject offerPrefab;
		public int offersCount;
		public List<ShopOffer> offers = new List<ShopOffer>();
	}
	public List<ShopOffersBatch> shopOffers = new List<ShopOffersBatch>();
    public GameObject shopOfferPrefab;
	public PriceFormatter newCardsTimeLeft;    
	public Text newCardsTimeLeftMessage;
    /// <summary>
    /// The time after which the card offers are due to be reloaded. Start sets it to the next local
    /// midnight, and each card load sets it to one day after lastGeneratedTime.
    /// </summary>
    private DateTime newCardsTime;
	public FeedBuilder feedBuilder;
	public Text CardTitle;
	public Text BustersTitle;
	public Text GemsTitle;
	public Text GoldTitle;
	public Text RefreshInText;
	public Text BustersOpenText;
	public TooltipTrigger infoButton;
    public float checkTimeInterval = 1.0f;

	public RectTransform gemsRolloutAnchor;
	public GameObject unlockedShop;
	public GameObject lockedShop;

    public GameObject BuyGemsTitleObject;
    public GameObject BuyGemsGrid;

    public GameObject BuyChestTitle;
    public GameObject BuyChestGrid;

    public GameObject RefreshCardsButton;

	private Purchaser purchaser;
    public Purchaser Purchaser
    {
        get
        {
            return this.purchaser;
        }
    }

	public Transform stonesBack;

	public Transform GetScalableBack()
	{
		return stonesBack;
	}

    /// <summary>
    /// Set while a card load is due, so the once-a-second check in CheckCurrentTime does not start
    /// another; OnSuccessfulGetShopCards clears it.
    /// </summary>
    bool waitingForShopCardsResponse;

	public void Init()
	{
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive)
		{
			if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
			{
				UnlockShop();
			}
			else
			{
				LockShop();
			}
		}
		else
		{
			UnlockShop();
		}

		purchaser = GetComponent<Purchaser>();
		// UpdateGemsPricing is handed to the Purchaser as the callback that receives its product
		// collection.
		purchaser.Init(new System.Action<UnityEngine.Purchasing.ProductCollection>(UpdateGemsPricing));

		Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeLeaved += OnPageWillBeLeaved;
		Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeChanged += OnPageWillBeChanged;
	}

    public void UpdateGemsPricing(UnityEngine.Purchasing.ProductCollection productCollection)
    {
        List<ShopOffer> gemsOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Gems).offers;
        for (int i = 0; i < gemsOffers.Count; i++)
        {
            ShopOffer currentOffer = gemsOffers[i];
            // Store product ids are the offer indices as strings, and SetGemsOffers sets
            // offerIndex to the slot index, so the third gem slot looks up product "2". A missing
            // product keeps the dollar text from SetGemsOffers.
            var product = productCollection.WithID(currentOffer.offerInfo.offerIndex.ToString());
            if (product == null)
            {
                Debug.LogError("PRODUCT_NOT_FOUND");
                continue;
            }
            currentOffer.priceFormatter.priceText.text = GetProductPrice(product);
            currentOffer.priceFormatter.Format();
        }
    }

    private string GetProductPrice(UnityEngine.Purchasing.Product product)
    {
        string priceText = product.metadata.localizedPriceString;
        // The four listed currency codes get the symbol, a space and the plain localizedPrice,
        // such as "€ 4.99" for 4.99 under a dot-decimal culture; any other code keeps the store's
        // localizedPriceString.
        switch (product.metadata.isoCurrencyCode)
        {
            case "RUB":
                priceText = string.Format("₽ {0}", product.metadata.localizedPrice);
                break;
            case "EUR":
                priceText = string.Format("€ {0}", product.metadata.localizedPrice);
                break;
            case "GBP":
                priceText = string.Format("£ {0}", product.metadata.localizedPrice);
                break;
            case "USD":
                priceText = string.Format("$ {0}", product.metadata.localizedPrice);
                break;
        }
        return priceText;
    }

	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (Pages.DoesInstanceExist())
		{
			Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeLeaved -= OnPageWillBeLeaved;
		}
	}

	private void LockShop()
	{
		unlockedShop.SetActive(false);
		lockedShop.SetActive(true);
	}

	private void UnlockShop()
	{
		unlockedShop.SetActive(true);
		lockedShop.SetActive(false);

		BuyChestTitle.SetActive(true);
		BuyChestGrid.SetActive(true);
		RefreshCardsButton.SetActive(false);

		// Slots are recreated before the Set*Offers calls, which fill the offers lists that
		// CreateOffers rebuilds. GetShopCards runs only when battleServiceInfo is null, and it
		// handles the stored response within the same call, so the wait flag is set and cleared
		// before SetGoldOffers runs.
		CreateOffers();
        if (SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo == null)
        {
            waitingForShopCardsResponse = true;
            GetShopCards();
        }
        SetGoldOffers();
		SetGemsOffers();
		SetChestOffers();

		InitTexts();
	}

	private void InitTexts()
	{
		infoButton.SetTipMessageKey("shop_renewed_tooltip");
	}

	private void CreateOffers()
	{
		CreateOffer(ShopOfferType.Card);
		CreateOffer(ShopOfferType.Chest);
		CreateOffer(ShopOfferType.Gems);
		CreateOffer(ShopOfferType.Gold);
	}

	private void CreateOffer(ShopOfferType offerType)
	{
		ShopOffersBatch offersBatch = shopOffers.Find(b => b.offerType == offerType);

		// The old slot objects remain until Destroy takes effect at the end of the frame, but the
		// offers list is cleared first, so only the new slots are filled.
		offersBatch.offers.Clear();
		foreach(Transform t in offersBatch.root)
		{
			Destroy(t.gameObject);
		}
		for (int i = 0; i < offersBatch.offersCount; ++i)
		{
			GameObject ob = Instantiate<GameObject>(shopOfferPrefab);
			ob.transform.SetParent(offersBatch.root, false);
			ShopOffer offer = ob.GetComponent<ShopOffer>();
			offer.CreateOffer(offersBatch.offerPrefab);
			offersBatch.offers.Add(offer);
		}
	}

	public void SetChestOffers()
	{
		List<ShopOffer> chestOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Chest).offers;
		var offers = SingletonMonoBehaviour<Balance>.Instance.GetChestOffers();
		// Slots and Balance offers are paired by index up to the shorter list; any extra slots are
		// left as they are.
		for (int i = 0; i < chestOffers.Count && i < offers.Count; ++i)
		{
			ShopOffer offer = chestOffers[i];

			var chestNode = (XmlNode)Balance.Instance.Docs["ChestShopPacks"];
			// The chest type comes from the ChestShopPacks row whose id attribute matches, for
			// example row[@id="5"] for offer id 5.
			string path = string.Format(@"row[@id=""{0}""]", offers[i].id);
			XmlNode rowNode = chestNode.SelectSingleNode(path);
			int type = rowNode.GetInt("type");
	
			offer.offer.GetComponent<ChestOfferIcon>().Init(type);
			offer.offer.GetComponent<ChestOfferIcon>().SetLocked(SphereState.Opened);
			offer.offerInfo = new OfferInfo();
			offer.offerInfo.currency = (ShopCurrency)offers[i].currencyId;
			offer.offerInfo.offerIndex = offers[i].id;
			offer.offerInfo.offerType = (ShopOfferType.Chest);
			offer.offerInfo.price = offers[i].price;
			offer.UpdateAll();
		}
	}

	public void SetGoldOffers()
	{		
		List<ShopOffer> goldOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Gold).offers;
		var offers = SingletonMonoBehaviour<Balance>.Instance.GetGoldOffers();
		for (int i = 0; i < goldOffers.Count && i < offers.Count; ++i)
		{
			ShopOffer offer = goldOffers[i];

			offer.offer.GetComponent<ResourceOfferIcon>().Init(offers[i].id, "gold_offer_", offers[i].amount);
			offer.offerInfo = new OfferInfo();
			offer.offerInfo.currency = (ShopCurrency) offers [i].currencyId;
			offer.offerInfo.offerType = ShopOfferType.Gold;
            offer.offerInfo.price = offers[i].price;
            offer.offerInfo.offerIndex = offers[i].id;
			offer.UpdateAll();
		}
	}

	public void SetGemsOffers()
	{		
		List<ShopOffer> gemsOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Gems).offers;
        var offers = SingletonMonoBehaviour<Balance> .Instance.GetGemsOffers(global::Purchaser.GetPlatform());
		for (int i = 0; i < gemsOffers.Count && i < offers.Count; ++i)
		{
			ShopOffer offer = gemsOffers[i];

			// Unlike gold, the icon number is the slot index plus one, and offerIndex is the slot
			// index, which UpdateGemsPricing turns into the store product id.
			offer.offer.GetComponent<ResourceOfferIcon>().Init(i + 1, "gem_offer_", offers[i].amount);
            offer.offerInfo = new OfferInfo();
			offer.offerInfo.currency = (ShopCurrency) offers [i].currencyId;
            offer.offerInfo.offerIndex = i;
			offer.offerInfo.offerType = ShopOfferType.Gems;
            // offerInfo keeps a rounded price while the text shows two decimals: 4.99 becomes
            // price 5 and text "$ 4.99" under a dot-decimal culture.
            offer.offerInfo.price = Mathf.RoundToInt(offers[i].price);
            offer.priceFormatter.priceText.text = string.Format("$ {0:0.00}", offers[i].price);
            offer.UpdateCurrencyIcon();
            offer.priceFormatter.Format();
		}
	}

    /// <summary>
    /// Запрос на получение карточек наших
    /// </summary>
    public void GetShopCards()
    {
        // The response is taken from Loader by key and handled in this same call.
        Loader.JsonResponse response = SingletonMonoBehaviour<Loader>.Instance.GetJsonResponse("get_shop_cards");
        OnSuccessfulGetShopCards(null, response.jSuccess);
    }

    /// <summary>
    /// Перезапись карточек
    /// </summary>
    public void RefreshCards()
    {
        List<ShopOffer> cardOffers = this.shopOffers.Find(b => b.offerType == ShopOfferType.Card).offers;
        for (int i = 0; i < cardOffers.Count; ++i)
        {
            Player.ShopCard shopCard = null;
            // A slot beyond the loaded card list gets no card and is hidden with no sold-out text.
            if (i < SingletonMonoBehaviour<Player>.Instance.shopCards.cards.Count)
            {
                shopCard = SingletonMonoBehaviour<Player>.Instance.shopCards.cards[i];
            }

			ShopOffer offer = cardOffers[i];
			CardShopIcon cardIcon = offer.offer.GetComponent<CardShopIcon>();

            // Slot i uses the shop settings of rarity i + 1, and the card list was sorted by
            // ascending rarity in OnSuccessfulGetShopCards.
            CardRarity rarity = (CardRarity)(i + 1);
            var cardNode = SingletonMonoBehaviour<Balance>.Instance.GetCardShopSettingsNode(rarity);
            int totalAmount = cardNode.GetInt("total_available_amount");
            // Max level means the player owns the card and its level equals the maximum for this
            // rarity; a card the player does not own is never max level.
            bool isMaxLevel = shopCard == null ? false : (SingletonMonoBehaviour<Player>.Instance.state.cards.Find(c => c.id == shopCard.cardId) != null &&
                SingletonMonoBehaviour<Player>.Instance.state.cards.Find(c => c.id == shopCard.cardId).level == Balance.Instance.GetMaxCardLevel(rarity));
            // The offer shows when a card exists, is below max level and has been bought fewer
            // times than total_available_amount. Otherwise, the sold-out text shows only for a
            // card stopped by that purchase limit.
            if (!isMaxLevel && shopCard != null && totalAmount > shopCard.purchasedAmount)
			{
				int id = shopCard.cardId;
				cardIcon.gameObject.SetActive(true);
                offer.buyButton.SetActive(true);
				offer.priceFormatter.gameObject.SetActive(true);
				offer.caption.SetActive(true);
				offer.allCardsBoughtText.SetActive(false);
               
				cardIcon.Init(id);

				int currencyId = cardNode.GetInt("currency_id");
				int cardCost = cardNode.GetInt("price");
			    
				offer.offerInfo = new OfferInfo();
				offer.offerInfo.offerType = ShopOfferType.Card;
				offer.offerInfo.currency = (ShopCurrency)currencyId;
				offer.offerInfo.offerIndex = i;
				// Each purchase adds one base price: a base of 100 with 2 bought gives 100 * 3 =
				// 300.
				int priceCoeff = 1 + shopCard.purchasedAmount;
				int finalPrice = (int)Mathf.Round(cardCost * priceCoeff);
				offer.offerInfo.price = finalPrice;

				offer.UpdateAll();
			}
			else
			{
				cardIcon.gameObject.SetActive(false);
                offer.buyButton.SetActive(false);
				offer.priceFormatter.gameObject.SetActive(false);
				offer.caption.SetActive(false);
				offer.allCardsBoughtText.SetActive(!isMaxLevel && shopCard != null);
			}
		}

		feedBuilder.Build();
    }

    void OnSuccessfulGetShopCards(HttpRequest httpRequest, Newtonsoft.Json.Linq.JObject response)
    {
        var cards = response["shop_cards"];

        SingletonMonoBehaviour<Player>.Instance.shopCards = cards.ToObject<Player.ShopCards>();

        // Cards are ordered by ascending rarity from Balance, so RefreshCards can pair them with
        // slots by index.
        SingletonMonoBehaviour<Player>.Instance.shopCards.cards.Sort(
			delegate(Player.ShopCard x, Player.ShopCard y) 
		{
			int rarityX = (int)SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(x.cardId);
			int rarityY = (int)SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(y.cardId);
			return rarityX.CompareTo(rarityY); 
		});

        // The next reload is due one day after the server's lastGeneratedTime, replacing the
        // midnight value from Start.
        this.newCardsTime = SingletonMonoBehaviour<Player>.Instance.shopCards.lastGeneratedTime.AddDays(1);
        this.waitingForShopCardsResponse = false;
        RefreshCards();
    }

	void Start()
	{
        // Until the first card load sets it, the reload time is the next local midnight.
        this.newCardsTime = DateTime.Today;
        this.newCardsTime = this.newCardsTime.AddDays(1);
		StartCoroutine(CheckCurrentTime());
	}

	IEnumerator CheckCurrentTime()
	{
		while (true)
		{
			// Past the reload time, the cards are loaded once, guarded by the wait flag. Before
			// it, the remaining time is written through the Localizator on newCardsTimeLeft's
			// text: 23:59:30 against 00:00 leaves 30 seconds.
			if (SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime > this.newCardsTime)
			{
                if (!this.waitingForShopCardsResponse)
                {
                    this.waitingForShopCardsResponse = true;
                    GetShopCards();
                }
			}
			else
			{
				TimeSpan temp = this.newCardsTime.Subtract(SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime);

				Localizator loc = newCardsTimeLeft.priceText.GetComponent<Localizator>();

			    Utils.LocalizeTimeSpan(temp, ref loc);
				
				newCardsTimeLeft.Format();
			}
			yield return new WaitForSeconds(1.0f);
		}
	}

	private void OnPageWillBeLeaved(int page)
	{
		// When the reported page is 0, this page's own MyFuckingScroll goes back to its start.
		if (page == 0)
		{
			GetComponent<MyFuckingScroll>().GotoStart();
		}
	}

	private void OnPageWillBeChanged(int newPage)
	{
		if (newPage == 0)
		{

		}
	}

	public void UpdatePage()
	{
		// Same tutorial gating as Init; a finished tutorial unlocks a still-locked shop before
		// refreshing content.
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive)
		{
			if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
			{
				// Unlike Init, the unlock runs only while the locked view is showing, so the offer
				// slots are not recreated on every update.
				if (lockedShop.activeSelf)
				{
					UnlockShop();
				}
				DoUsualPageUpdate();
			}
			else
			{
				LockShop();
			}
		}
		else
		{
			DoUsualPageUpdate();
		}
	}

	private void DoUsualPageUpdate()
	{
		// Cards are re-evaluated and the feed re-stacked, while the gold and chest slots only call
		// UpdateAll on their existing offers without re-reading Balance.
		RefreshCards();
		UpdateGold();
		UpdateChests();
	}

	private void UpdateGold()
	{
		var goldOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Gold).offers;
		for (int i = 0; i < goldOffers.Count; ++i)
		{
			ShopOffer offer = goldOffers[i];
			offer.UpdateAll();
		}	
	}

	private void UpdateCards()
	{
		var cardOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Card).offers;
		for (int i = 0; i < cardOffers.Count; ++i)
		{
			ShopOffer offer = cardOffers[i];
			offer.UpdateAll();
		}	
	}

	private void UpdateChests()
	{
		var chestOffers = shopOffers.Find(b => b.offerType == ShopOfferType.Chest).offers;
		for (int i = 0; i < chestOffers.Count; ++i)
		{
			ShopOffer offer = chestOffers[i];
			offer.UpdateAll();
		}	
	}
}
