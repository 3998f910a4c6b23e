/*
 * Shows one card's details in a popup and runs its upgrade. SetCard (for the player's own cards)
 * and SetCardEnemy (for a card known only by id and level) load the state into a display card
 * built once in Awake. They then set the texts, choose which of the upgrade and use buttons
 * appear, and fill the info blocks from the CardParams balance XML. UpgradeClick checks the card
 * count and gold, sends the upgrade request and passes the reply to OnSuccessfulUpgrade, which
 * writes it into Player state and opens CardUpgradeWindow. titleCard and enoughtCards hold the
 * card set by the last SetCard or SetCardEnemy call, and every click handler reads them, so one of
 * those methods must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Xml;
using Newtonsoft.Json.Linq;

public class CardInfoWindow : Window
{
	private MyFuckingScroll mfScroll;

	public RectTransform cardRoot;
	public Button upgradeButton;
	public GameObject useButton;

	public Image currencyIcon;
	public Text upgradePriceText;
	public Text UpgradeGives;
	public PriceFormatter upgradePriceFormatter;
	public GameObject cardPrefab;

	public Text cardName;
	public Text cardDescription;
	public Text cardRarity;
	public Text ExpValue;

	public GameObject giveCardButton;
	public GameObject give100CardsButton;
	/// <summary>
	/// Copied from the title card in SetCard and reused by SetTexts, the gold check in UpgradeClick
	/// and the CoinsSpended analytics; SetCardEnemy does not set it, so it keeps the value from the
	/// last SetCard.
	/// </summary>
	private int upgradeCost;
	/// <summary>
	/// The single card instance created in Awake and reused for every card the window shows; each
	/// handler takes the current card's id and state from it.
	/// </summary>
	private Card titleCard;

	/// <summary>
	/// When true, the use button stays hidden and OnClose reopens BuyCardWindow; OnClose resets
	/// this and fromCardShop to false, so callers must set them again before each opening.
	/// </summary>
	public bool showBuyWindow = false;
	public bool fromCardShop = false;

	public PriceFormatter expGivenFormatter;
	public Color notEnoughGoldColor;

	public InfoBlock LeftInfoBlock;
	public InfoBlock RightInfoBlock;
	public InfoBlock BigInfoBlock;
    public Baloon UseCardBaloon;
	/// <summary>
	/// Handed to CardUpgradeWindow after a successful upgrade; SetCard replaces it only when
	/// rewriteAction is true, which lets OnSuccessfulGiveCard refresh the window without losing the
	/// caller's action.
	/// </summary>
	private Action finishUpgradeAction;


	//indicator
	public Animator requestInProgressIndicator;

	[HideInInspector]
	public bool enoughtCards;
	/// <summary>
	/// Builds the display card under cardRoot once for the window's lifetime; the give-card buttons
	/// start hidden.
	/// </summary>
	private void Awake()
	{
		GameObject tCard = Instantiate(cardPrefab);
		tCard.transform.SetParent(cardRoot, false);
		titleCard = tCard.GetComponent<Card>();
		giveCardButton.SetActive(false);
		give100CardsButton.SetActive(false);
	}

	/// <summary>
	/// Loads a card from the player's state. onSuccessfulUpgrade is stored for the upgrade flow;
	/// rewriteAction false keeps the previously stored action.
	/// </summary>
	public void SetCard(CardState cardState, Action onSuccessfulUpgrade = null, bool rewriteAction = true)
	{
        UseCardBaloon.gameObject.SetActive(false);
        if (rewriteAction)
		{
			finishUpgradeAction = onSuccessfulUpgrade;
		}
		if (mfScroll == null) {
			mfScroll = CardsPage.Instance.GetComponent<MyFuckingScroll> ();
		}
		titleCard.state = cardState;
		titleCard.UpdateAll();
		// The card shown in the window is display-only: it takes no clicks, always shows its
		// outline and always uses the normal material.
		titleCard.button.Interactable = false;
		titleCard.notFound.GetComponent<Outline>().enabled = true;
		titleCard.icon.material = titleCard.normalMaterial;

		titleCard.cardName.gameObject.SetActive(false);

		// Read before SetTexts, which prints this cost and compares it with the player's gold.
		upgradeCost = titleCard.upgradeCost;

		SetTexts();

		bool showExpButton = false;
		bool cardOwned = titleCard.state.place != CardPlace.NotFound;
		// For example, 5 owned cards with a maxValue of 10 gives false: the upgrade button still
		// shows, but it is greyed.
		enoughtCards = (titleCard.state.count >= titleCard.maxValue);
		bool maxLevelAchieved;

		maxLevelAchieved = (titleCard.state.level == Balance.Instance.GetMaxCardLevel(titleCard.state.rarity));
		// Upgrade controls appear only for owned cards whose level differs from the rarity's max
		// level; enoughtCards decides only whether they look active or grey.
		showExpButton = !maxLevelAchieved && cardOwned;

		ShowUpgradeButton(showExpButton, enoughtCards);

		bool showUseButton = false;
		// Use is offered only for cards in the collection, and never when the window came from the
		// shop or will return to the buy window.
		showUseButton = titleCard.state.place == CardPlace.Collection && !showBuyWindow && !fromCardShop;
		ShowUseButton(showUseButton);

		// Level 1 is used when the player's card list has no entry with this id, as with a card
		// not yet found.
		int cardLevel = 1;
		if(Player.Instance.state.cards.Find(c => c.id == cardState.id) != null)
		{
			cardLevel = Player.Instance.state.cards.Find(c => c.id == cardState.id).level;
		}
		InitInfoBlocks(cardLevel);

		// Restores the button and indicator in case an earlier request left them disabled or
		// visible.
		upgradeButton.interactable = true;
		requestInProgressIndicator.gameObject.SetActive(false);

		Analytics.Instance.LogEvent(AnalyticsEvent.ShowCardInfoWindow, new System.Collections.Generic.Dictionary<string, object>{
			{"CardId", cardState.id}
		});
	}

	/// <summary>
	/// Shows a card that is not taken from the player's state: it builds a fresh CardState from the
	/// id and level, looks up the rarity in Balance, and never offers upgrade or use.
	/// </summary>
	public void SetCardEnemy(int cardId, int cardLevel)
	{
        UseCardBaloon.gameObject.SetActive(false);
        CardState state = new CardState();
        state.id = cardId;
		state.level = cardLevel;
		state.rarity = Balance.Instance.GetCardRarity(cardId);

        titleCard.state = state;
        titleCard.UpdateAll();

		titleCard.SetProgressVisible(false);
		titleCard.SetCardLevelVisible(true);

        // Rarity works as a 1-based index into these per-rarity arrays, so rarity values must
        // start at 1 and stay within the arrays' length.
        titleCard.cardLevelBack.GetComponent<Image>().sprite = titleCard.cardLevelBackSprites[(int)state.rarity - 1];
        titleCard.cardLevel.color = titleCard.cardLevelTextColors[(int)state.rarity - 1];

        titleCard.cardBackImageBig.gameObject.SetActive(false);
        titleCard.cardBackImageShop.gameObject.SetActive(false);
        titleCard.cardBackImageSmall.gameObject.SetActive(true);
        titleCard.cardBackImageSmall.color = titleCard.cardBackColors[(int)state.rarity - 1];

        titleCard.button.Interactable = false;
        titleCard.notFound.GetComponent<Outline>().enabled = false;
        titleCard.icon.material = titleCard.normalMaterial;

        titleCard.cardName.gameObject.SetActive(false);

        // Forced false so the info blocks get the not-enough-cards flag for this card.
        enoughtCards = false;

        SetTexts();

        ShowUpgradeButton(false, false);

        ShowUseButton(false);

        InitInfoBlocks(cardLevel);

        requestInProgressIndicator.gameObject.SetActive(false);

		Analytics.Instance.LogEvent(AnalyticsEvent.ShowCardInfoWindow, new System.Collections.Generic.Dictionary<string, object>{
			{"CardId", cardId}
		});
	}

	/// <summary>
	/// Builds localization keys from the card id. For example, id 12 gives "CellType_title_12" and
	/// "CellType_description_12", and the rarity key is the enum name in lower case.
	/// </summary>
	public void SetTexts()
	{
		int cardId = titleCard.state.id;
		cardName.GetComponent<Localizator>().key = "CellType_title_" + cardId;
		cardName.GetComponent<Localizator>().Localize();
		cardName.GetComponent<Localizator>().FitText ();

		cardDescription.GetComponent<Localizator>().key = "CellType_description_" + cardId;
		cardDescription.GetComponent<Localizator>().Localize();

		cardRarity.color = titleCard.cardBackColors[(int)titleCard.state.rarity - 1];

		cardRarity.GetComponent<Localizator>().key = titleCard.state.rarity.ToString().ToLower();
		cardRarity.GetComponent<Localizator>().Localize();

		upgradePriceText.text = upgradeCost.ToString();

		// Format gets true when the player's gold is at least upgradeCost; for example, a cost of
		// 200 with 150 gold gives false.
		upgradePriceFormatter.Format(upgradeCost <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold).value);

		ExpValue.text = titleCard.expForUpgrade.ToString();

		expGivenFormatter.Format();
	}

	/// <summary>
	/// Upgrades the title card. With too few cards, it shows a message and stops. With too little
	/// gold, it opens ExchangeWindow for the shortfall and re-enters itself after a successful
	/// exchange. Otherwise it sends the upgrade request. The crystalChanged argument is not read
	/// here.
	/// </summary>
	public void UpgradeClick(int crystalChanged)
	{
		if (titleCard.state.count < titleCard.maxValue)
		{
			// The localized text gets maxValue as its {0} argument.
			string message = String.Format(LocalizedStrings.Instance.GetLocalizedString("you_need_more_cards", Localizator.language), titleCard.maxValue);

			MessagePool.Instance.GetMessage("System", message, "Show", true);
            return;
        }

		Player.Money moneyPlayer = Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold); 

		if (moneyPlayer.value < upgradeCost)
		{
			ExchangeWindow window = WindowManager.Instance.Open<ExchangeWindow>();
			// For example, a cost of 500 with 320 gold asks the exchange window for 180. The retry
			// checks both the card count and the gold again.
			int difference = upgradeCost - moneyPlayer.value;
			window.Init(difference);
			window.onExchangeSuccessful = delegate(int crystalChangedGold) {
				UpgradeClick(crystalChangedGold);
			};
			return;
		}

		// The indicator and the disabled button stay until the request ends; the last callback
		// passed to Player_UpgradeCard hides the indicator and enables the button again.
		requestInProgressIndicator.gameObject.SetActive(true);
		requestInProgressIndicator.Play("PlayFrames", 0, 0f);
		upgradeButton.interactable = false;

		GameService.Instance.Player_UpgradeCard(titleCard.state.id, OnSuccessfulUpgrade, null, null, httpReq => {
			requestInProgressIndicator.gameObject.SetActive(false);
			upgradeButton.interactable = true;
		});
	}

	/// <summary>
	/// Applies the server reply to Player state, logs analytics for each upgraded card, opens the
	/// upgrade animation window and closes this one.
	/// </summary>
	private void OnSuccessfulUpgrade(HttpRequest httpRequest, JObject response)
	{
		int newPlayerLevel = (int)response["player_level"];
		int newPlayerExp = (int)response["player_exp"];

		// The level-up check must come before the stored level is overwritten on the next line.
		if (newPlayerLevel > Player.Instance.state.selfInfo.level) {
			Analytics.Instance.LogEvent(AnalyticsEvent.PlayerLevelUp, new System.Collections.Generic.Dictionary<string, object>{
				{"NewPlayerLevel", newPlayerLevel}
			});
		}

		Player.Instance.state.selfInfo.level = newPlayerLevel;
		// Worked out before the stored exp is replaced; for example, 40 to 90 gives 50, which is
		// logged once for each upgraded card.
		int expDiff = newPlayerExp - Player.Instance.state.selfInfo.exp;
		Player.Instance.state.selfInfo.exp = newPlayerExp;

		// Receives the action stored by SetCard, so the caller's follow-up runs when the animation
		// window is dismissed.
		CardUpgradeWindow cardUpgradeWindow = WindowManager.Instance.Open<CardUpgradeWindow>();
		cardUpgradeWindow.Init(titleCard.state.id, finishUpgradeAction);

		Player.Instance.state.moneys = response["player_money"].ToObject<List<Player.Money>>();
		List<Player.Card> cardsState = response["upgraded_cards"].ToObject<List<Player.Card>>();
		for (int i = 0; i < cardsState.Count; i++) {
			// Each upgraded card is expected to be in the player's card list already; only its
			// level and totalAmount are copied.
			Player.Card card = Player.Instance.state.cards.Find(c => c.id == cardsState[i].id);
			card.level = cardsState[i].level;
			card.totalAmount = cardsState[i].totalAmount;

			Analytics.Instance.LogEvent(AnalyticsEvent.CardUpgrade, new System.Collections.Generic.Dictionary<string, object>{
				{"CardId", card.id},
				{"NewCardLevel", card.level}
			});

			Analytics.Instance.LogEvent(AnalyticsEvent.EarningExp, new System.Collections.Generic.Dictionary<string, object>{
				{"CardId", card.id},
				{"ExpSource", ExpSource.CardUpgarde},
				{"ExpCount", expDiff}
			});

			// Each card in the reply logs the full upgradeCost.
			Analytics.Instance.LogEvent(AnalyticsEvent.CoinsSpended, new System.Collections.Generic.Dictionary<string, object>{
				{"CoinsSpended", upgradeCost},
				{"CoinsSpendingTarget", CoinsSpendingTarget.UpgradeCard},
				{"CardId", card.id},
				{"CardLevel", card.level}
			});
		}

		HandClicking.Instance.Hide();

		// Tutorial step completion tied to the blizzard card. The check uses the title card's level
		// as held in this window.
		if (titleCard.state.id == (int)BattleItem.BLIZZARD && titleCard.state.level == 1) {
			Analytics.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete, new System.Collections.Generic.Dictionary<string, object>{
				{"MainStepId", 5}
			});
		}
		// Closing runs OnClose, which may reopen BuyCardWindow and brings the just-opened
		// CardUpgradeWindow to the front.
		Close();
	}

	/// <summary>
	/// Requests one extra copy of the title card; the reply is handled by OnSuccessfulGiveCard.
	/// </summary>
	public void OnGiveCardClick()
	{
		Dictionary<int, int> cardsToGive = new Dictionary<int, int>();
		cardsToGive.Add(titleCard.state.id, 1);
		GameService.Instance.Cheats_GiveCards(cardsToGive, OnSuccessfulGiveCard);
	}

	/// <summary>
	/// Same as OnGiveCardClick, but asks for 100 copies.
	/// </summary>
	public void OnGive100CardsClick()
	{
		Dictionary<int, int> cardsToGive = new Dictionary<int, int>();
		cardsToGive.Add(titleCard.state.id, 100);
		GameService.Instance.Cheats_GiveCards(cardsToGive, OnSuccessfulGiveCard);
	}

	/// <summary>
	/// Merges the given cards into Player state. Unknown ids are added and marked as new in the
	/// cache, which is saved only when the id was not there yet. Known cards get their totalAmount
	/// replaced with the server's value instead of having it added.
	/// </summary>
	public void OnSuccessfulGiveCard(HttpRequest httpRequest, JObject response)
	{
		List<Player.Card> givenCardStates = response["given_cards"].ToObject<List<Player.Card>>();

		for (int i = 0; i < givenCardStates.Count; i++) {
			Player.Card card = Player.Instance.state.cards.Find(c => c.id == (givenCardStates[i].id));

			if (card == null) {
				Player.Instance.state.cards.Add(givenCardStates[i]);

				if (!Player.Instance.cache.newCards.Contains(givenCardStates[i].id)) {
					Player.Instance.cache.newCards.Add(givenCardStates[i].id);
					Player.Instance.SaveCache ();
				}
			} else {
				card.totalAmount = givenCardStates[i].totalAmount;
			}
		}
		CardsPage.Instance.UpdateWindow();
		ShopPage.Instance.UpdatePage();		
		// Refreshes this window from foundCards, which must already contain the title card's id;
		// false keeps the stored upgrade action.
		SetCard(Player.Instance.foundCards[titleCard.state.id], null, false);
	}

	/// <summary>
	/// Puts the title card into the deck. With 4 or more deck cards, the choice goes to the
	/// CardsPage use panel. With fewer, the card is used at once and marked as Deck in foundCards.
	/// For example, 3 deck cards takes the direct path.
	/// </summary>
	public void UseClick()
	{
		int cardCount = Player.Instance.foundCards.Values.Count(cs => cs.place == CardPlace.Deck);
        bool showAutoAdd = cardCount >= 4;

        if (showAutoAdd)
        {
            // show baloon with hint and buttons otherwise do as always
			CardsPage.Instance.ShowUsePanel(titleCard.state.id);
			useButton.gameObject.SetActive (false);
        }
        else
        {
			CardsPage.Instance.UseCard(titleCard.state.id);
			// The changed CardState is written back into the dictionary so that foundCards holds
			// the new place.
			CardState newCS = Player.Instance.foundCards[titleCard.state.id];
			newCS.place = CardPlace.Deck;
			Player.Instance.foundCards[titleCard.state.id] = newCS;
		}

		Close ();
	}

	/// <summary>
	/// There are three outcomes: hidden (not ownable or at max level); shown grey without the
	/// gives-exp text (too few cards); shown normal with the exp text (enough cards).
	/// </summary>
	private void ShowUpgradeButton(bool showExpButton, bool enoughtCards)
	{
		bool showGiveExp = showExpButton && enoughtCards;

		upgradeButton.gameObject.SetActive(showExpButton);
		upgradePriceFormatter.gameObject.SetActive(showExpButton);
		expGivenFormatter.gameObject.SetActive(showGiveExp);

		UpgradeGives.gameObject.SetActive(showGiveExp);

		if (showExpButton) {
			if (enoughtCards) {
				upgradeButton.GetComponent<Image>().material = titleCard.normalMaterial;
				upgradePriceFormatter.currencyIcon.material = titleCard.normalMaterial;
				upgradePriceFormatter.priceText.material = titleCard.normalMaterial;
			} else {
				upgradeButton.GetComponent<Image>().material = titleCard.grayScaledMaterial;
				upgradePriceFormatter.currencyIcon.material = titleCard.grayScaledMaterial;
				upgradePriceFormatter.priceText.material = titleCard.grayScaledMaterial;
			}
		}
	}

	private void ShowUseButton(bool show)
	{
		useButton.gameObject.SetActive(show);
	}

	public override void OnOpen()
	{
		base.OnOpen();

		Audio.AudioService.Instance.Play("show_popup");
	}

	/// <summary>
	/// Reopens BuyCardWindow with its own previous offer when requested, keeps an open
	/// CardUpgradeWindow above this one, and clears the opening flags.
	/// </summary>
	public override void OnClose()
	{
		if (showBuyWindow) {
			BuyCardWindow window =  WindowManager.Instance.Open<BuyCardWindow>();
			window.SetOffer(window.shopOffer);
		}

		if (WindowManager.Instance.IsWindowOpened<CardUpgradeWindow> ()) {
			CardUpgradeWindow window = WindowManager.Instance.GetOpenedWindow<CardUpgradeWindow> ();
			window.transform.SetAsLastSibling ();
		}

		fromCardShop = false;
		showBuyWindow = false;
	}

	//информационные блоки
	private void InitInfoBlocks(int level)
	{
		// An XPath query for the row whose id attribute matches the card. For example, id 7 gives
		// row[@id="7"]. When no row is found, the info blocks keep their previous content.
		string inPath = string.Format("row[@id=\"{0}\"]", titleCard.state.id);
		XmlNode xn = Balance.Instance.Docs["CardParams"].SelectSingleNode(inPath);
		if(xn != null)
		{
			int extraCardId = xn.GetInt("extra_ids");

			// An extra_ids of 0 means a single big block. Any other id shows this card on the left
			// and the linked card's row on the right.
			if(extraCardId == 0)
			{
				LeftInfoBlock.Show(false);
				RightInfoBlock.Show(false);
				BigInfoBlock.Show(true);
				BigInfoBlock.Init(xn, titleCard.state.id, enoughtCards, level);
			}
			else
			{
				inPath = string.Format("row[@id=\"{0}\"]", extraCardId);
				XmlNode extraXN = Balance.Instance.Docs["CardParams"].SelectSingleNode(inPath);

				LeftInfoBlock.Show(true);
				LeftInfoBlock.Init(xn, titleCard.state.id, enoughtCards, level);
				RightInfoBlock.Show(true);
				RightInfoBlock.Init(extraXN, extraCardId, enoughtCards, level);
				BigInfoBlock.Show(false);
			}

		}
	}
}
