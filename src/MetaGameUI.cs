/*
 * Drives the main menu's top bar and tutorial hints: it shows gold, gems and in-level experience
 * from Player state, handles the Escape key, and on every LateUpdate decides where the
 * HandClicking pointer and its haze go. The NeedUpgradeCard, NeedUnlockChest, NeedCompleteQuest
 * and CanUseCard checks read Player, Balance and WindowManager state. LateUpdate and
 * OnPageWillBeChanged combine those checks. SetCardToUpgrade and SetCardToUse store the card the
 * pointer targets in cardTutorial, and GoToAncoredPos scrolls the cards page to that card's rarity
 * section. Window and page events, subscribed in OnEnable, keep cardInfoWindow and inCardsPage
 * current for those checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MetaGameUI : SingletonMonoBehaviour<MetaGameUI>
{
	public GameObject Gems;
	public GameObject Gold;
	public GameObject GoldIcon;
	public GameObject GemsIcon;
	public PingPongScaler goldScaler;
	public PingPongScaler gemsScaler;
	public SmoothScoreAndProgress ExpScoreAndProgress;
	public GameObject handClickingHaze;
	public GameObject cardsTab;
	public TooltipTrigger diamondsTrigger;
	public TooltipTrigger coinsTrigger;
	public TooltipTrigger expTrigger;
	
	/// <summary>
	/// True while the main scroll is on page 1, the cards page; seeded in Start and updated in
	/// OnPageWillBeChanged.
	/// </summary>
	private bool inCardsPage;
    /// <summary>
    /// The open CardInfo window, or null; tracked by OnWindowOpened and OnWindowClosed so
    /// LateUpdate can point at its buttons.
    /// </summary>
    private CardInfoWindow cardInfoWindow;
    /// <summary>
    /// Card the tutorial pointer targets. Once set it stays until SetCardToUpgrade reassigns it, so
    /// the use hint can reuse a card picked for the upgrade hint.
    /// </summary>
    private Card cardTutorial;
	/// <summary>
	/// Set when ScrollCardPageUp finishes so the cards page auto-scroll runs once per component
	/// lifetime; it is not written to the player cache.
	/// </summary>
	private bool allCardsTutorShowed;
	
	/// <summary>
	/// Duration in seconds of ScrollCardPageUp; zero or less skips the loop and jumps straight to
	/// GotoStart.
	/// </summary>
	public float scrollTime = 1f;
	
	public CardPageTabSign cardPageTabSign;
	
	#region Singletone boilerplate
	protected override void Awake()
	{
		base.Awake();
	}
	#endregion
	
	private void Start()
	{
		// Seeds inCardsPage from the scroll's nearest page; later changes arrive through
		// OnPageWillBeChanged.
		inCardsPage = SingletonMonoBehaviour<Pages>.Instance.mfScroll.GetNearestPage() == 1;
		
		diamondsTrigger.SetTipMessageKey("gem_tooltip");
		coinsTrigger.SetTipMessageKey("gold_tooltip");
		expTrigger.SetTipMessageKey("exp_tooltip");
	}
	public void UpdateMenu()
	{
		// SetValue gets true here and false in SetValues; otherwise the two methods read the same
		// currency amounts.
		Gold.GetComponent<SmoothScore>().SetValue(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(x => x.currencyId == (int)CurrencyId.Gold).value, true);
		Gems.GetComponent<SmoothScore>().SetValue(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(x => x.currencyId == (int)CurrencyId.Gems).value, true);

        #region EXP
        // Exp is cumulative, so the maximum of each finished level is subtracted to get progress
        // inside the current level. Example: level 3, exp 250, GetMaxExpirience(1) = 100 and
        // GetMaxExpirience(2) = 120 leave 30 out of GetMaxExpirience(3).
        int playerExp = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.exp;
        for (int i = 1; i < SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level; i++)
        {
            playerExp -= SingletonMonoBehaviour<Balance>.Instance.GetMaxExpirience(i);
        }
        // Calls SmoothChangeValues where SetValues calls InitValues; the inputs are computed the
        // same way.
        ExpScoreAndProgress.SmoothChangeValues(playerExp, SingletonMonoBehaviour<Balance>.Instance.GetMaxExpirience(SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level),
        SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
        #endregion
    }
    public void OnLevelUp()
	{
		// Opened when the experience bar raises OnHitMaxValue, through the handler attached in
		// SetValues.
		LevelUpWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<LevelUpWindow>();
		window.Init();
	}
	public void SetValues()
	{
		Gold.GetComponent<SmoothScore>().SetValue(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(x => x.currencyId == (int)CurrencyId.Gold).value, false);
		Gems.GetComponent<SmoothScore>().SetValue(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(x => x.currencyId == (int)CurrencyId.Gems).value, false);

        #region EXP
        int playerExp = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.exp;
        for(int i = 1; i < SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level; i++)
        {
            playerExp -= SingletonMonoBehaviour<Balance>.Instance.GetMaxExpirience(i);
        }
        ExpScoreAndProgress.InitValues(playerExp, SingletonMonoBehaviour<Balance>.Instance.GetMaxExpirience(SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level),
        SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
        // The only place OnLevelUp is subscribed, so SetValues must run before a level-up can open
        // the window.
        ExpScoreAndProgress.OnHitMaxValue += OnLevelUp;
        #endregion
    }

	private void OnEnable()
	{
		// These handlers keep cardInfoWindow and inCardsPage in step with the window stack and the
		// main scroll.
		SingletonMonoBehaviour<WindowManager>.Instance.onWindowOpened += OnWindowOpened;
		SingletonMonoBehaviour<WindowManager>.Instance.onWindowClosed += OnWindowClosed;
		
		SingletonMonoBehaviour<Pages>.Instance.mfScroll.onPageWillBeChanged += OnPageWillBeChanged;
		SingletonMonoBehaviour<Pages>.Instance.mfScroll.onRolled += OnMainScrollRolled;
	}
	private void OnDisable()
	{
		// The existence checks skip unsubscribing from singletons that are already gone, without
		// touching Instance.
		if (SingletonMonoBehaviour<WindowManager>.DoesInstanceExist())
		{
			SingletonMonoBehaviour<WindowManager>.Instance.onWindowOpened -= OnWindowOpened;
			SingletonMonoBehaviour<WindowManager>.Instance.onWindowClosed -= OnWindowClosed;
		}
		if (SingletonMonoBehaviour<Pages>.DoesInstanceExist())
		{
			SingletonMonoBehaviour<Pages>.Instance.mfScroll.onPageWillBeChanged -= OnPageWillBeChanged;
			SingletonMonoBehaviour<Pages>.Instance.mfScroll.onRolled -= OnMainScrollRolled;
		}
	}
	
	public void AddGold()
	{
		// Switches the main scroll to page 0, then moves its inner scroll to normalized position
		// 1.
		SingletonMonoBehaviour<Pages>.Instance.mfScroll.GotoPage(0);
		SingletonMonoBehaviour<Pages>.Instance.allScrolls[0].GotoNp(1.0f);
	}
	
	public void AddGems()
	{
		SingletonMonoBehaviour<Pages>.Instance.mfScroll.GotoPage(0);
		// Same page, but scrolls to the gems anchor exposed by ShopPage.
		SingletonMonoBehaviour<Pages>.Instance.allScrolls[0].GotoAnchor(SingletonMonoBehaviour<ShopPage>.Instance.gemsRolloutAnchor);
	}
	
	public void OnGoToShopManually()
	{
		// Only reports analytics and never changes page; nothing is logged when already on page 0
		// or while the tutorial is unfinished.
		int currentPageIdx = SingletonMonoBehaviour<Pages>.Instance.GetComponent<MyFuckingScroll>().CurrentPage;
		if(currentPageIdx != 0 && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
		{
			// Pages 1 to 4 map to origins; any other index stays Undefined and no event is sent.
			ShopScreenOrigin shopScreenOrigin = ShopScreenOrigin.Undefined;
			if(currentPageIdx == 1)
			{
				shopScreenOrigin = ShopScreenOrigin.CardScreen;
			}
			else if(currentPageIdx == 2)
			{
				shopScreenOrigin = ShopScreenOrigin.MapScreen;
			}
			else if(currentPageIdx == 3)
			{
				shopScreenOrigin = ShopScreenOrigin.LeaderboardScreen;
			}
			else if(currentPageIdx == 4)
			{
				shopScreenOrigin = ShopScreenOrigin.ClanScreen;
			}
			
			if(shopScreenOrigin != ShopScreenOrigin.Undefined)
			{
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>()
				{
					{"ShopScreenOrigin", shopScreenOrigin}
				});
			}
		}
	}

	void Update()
	{
		// With no windows open, Escape asks to quit. Otherwise it closes the topmost window,
		// unless a waiting haze, the loading window or a blocking hand is active, or that window
		// is one of the types listed below.
		if(Input.GetKeyDown(KeyCode.Escape))
		{
			if(SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows().Count == 0)
			{
				// The StartBattleAnywayWindow serves as a quit confirmation: its OK calls
				// Application.Quit.
				StartBattleAnywayWindow buyGoldWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<StartBattleAnywayWindow>();
				string messageKey = "exit_confirm";
				string yesOrNoKey = "exit";
				buyGoldWindow.onOk = () => Application.Quit();
				buyGoldWindow.Init(yesOrNoKey, messageKey);
			}
			else if(!SingletonMonoBehaviour<WaitingHaze>.Instance.IsShown && !SingletonMonoBehaviour<LoadingWindow>.Instance.IsOpened && !HandClicking.Instance.IsBlocking)
			{
				// The last entry of GetOpenedWindows is treated as the topmost window.
				Window lastWindow = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows()[SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows().Count - 1];
				
				// Windows of these types are never closed by Escape.
				if(!(lastWindow is StartBattleAnywayWindow || 
					 lastWindow is SyncSocialWindow ||
					 lastWindow is QuickRegistrationGenderWindow || 
					 lastWindow is QuickRegistrationWindow ||
					 lastWindow is QuickRegistrationAvatarWindow ||
					 lastWindow is UpdateGameWindow ||
					 lastWindow is NoInternetConnectionWindow || 
					 lastWindow is ServerIsDownWindow ||
					 lastWindow is InternalServerErrorWindow ||
					 lastWindow is ConnectionProblemWindow ||
					 lastWindow is MatchMakingWindow ||
					 lastWindow is RateGameWindow ||
					 lastWindow is SendFeedbackWindow))
				{
					SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows()[SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows().Count - 1].Close();
				}
			}
		}
	}

	void SetCardToUse()
	{
        // Keeps any card already chosen; otherwise searches the collection by rarity, Common
        // first, then Rare, then Epic.
        if (SingletonMonoBehaviour<CardsPage>.DoesInstanceExist())
        {
		    if (cardTutorial == null)
		    {
		        // When nothing matches, FirstOrDefault yields a default key/value pair whose Value
		        // is null, so the next rarity is tried.
		        cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv => kv.Value.state.place == CardPlace.Collection &&
							kv.Value.state.rarity == CardRarity.Common).Value;
						
		    }
		    if (cardTutorial == null)
		    {
		        cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv => kv.Value.state.place == CardPlace.Collection &&
							kv.Value.state.rarity == CardRarity.Rare).Value;
		    }
		    if (cardTutorial == null)
		    {
		        cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv => kv.Value.state.place == CardPlace.Collection &&
							kv.Value.state.rarity == CardRarity.Epic).Value;
		    }
        }

        // The scroll moves only when CardsPage exists and a card matched.
        if (cardTutorial != null && SingletonMonoBehaviour<CardsPage>.DoesInstanceExist())
            GoToAncoredPos();
	}
	
	void GoToAncoredPos()
	{
		// Defaults to the deck grid; a rarity other than Common, Rare or Epic keeps that target.
		RectTransform targetPos = SingletonMonoBehaviour<CardsPage>.Instance.DeckCardsGrid.GetComponent<RectTransform>();

		// Requires cardTutorial to be non-null and CardsPage to exist; both callers check this
		// first.
		switch (cardTutorial.state.rarity)
        {
            case CardRarity.Common:
				targetPos = SingletonMonoBehaviour<CardsPage>.Instance.CommonCardsTitle.GetComponent<RectTransform>();
                break;
            case CardRarity.Rare:
				targetPos = SingletonMonoBehaviour<CardsPage>.Instance.RareCardsTitle.GetComponent<RectTransform>();
                break;
            case CardRarity.Epic:
				targetPos = SingletonMonoBehaviour<CardsPage>.Instance.EpicCardsTitle.GetComponent<RectTransform>();
                break;
        }
		
		// allScrolls[1] is the inner scroll this class uses for the cards page throughout.
		SingletonMonoBehaviour<Pages>.Instance.allScrolls[1].GotoAnchor(targetPos);
	}

	void LateUpdate()
	{
		if (Input.GetMouseButtonDown(0))
		{
			// Spawns a tap effect at the press point in world space on every primary press; the
			// returned effect is not used.
			RapidEffect effect = RapidEffectPool.Instance.GetEffect("Tap", Camera.main.ScreenToWorldPoint(Input.mousePosition));
		}

		// All four checks are recomputed every frame from current player and window state.
		bool mustUpgradeCard = NeedUpgradeCard();
		bool mustUnlockChest = NeedUnlockChest();
		bool mustCompliteQuest = NeedCompleteQuest();
		bool mustUseCard = CanUseCard();
		
		// Chest and quest prompts take priority; the hand is driven for upgrade or use hints only
		// when neither is pending.
		if((mustUpgradeCard || mustUseCard) && !mustUnlockChest && !mustCompliteQuest)
		{
			if(!HandClicking.Instance.gameObject.activeSelf)
				HandClicking.Instance.Show(Vector3.zero, false);
			
			if(inCardsPage)
			{
                if (cardInfoWindow != null)
                {
                    // The upgrade hint wins over the use hint when both are true.
                    if (mustUpgradeCard)
                    {
                        // With enough copies the hand points at the upgrade button; otherwise only
                        // its y is set to 100.
                        if (cardInfoWindow.enoughtCards)
                        {
                            HandClicking.Instance.transform.rotation = Quaternion.Euler(0, 0, 0);
                            HandClicking.Instance.transform.position = cardInfoWindow.upgradeButton.transform.position;
                        }
                        else
                        {
                            Vector3 pos = HandClicking.Instance.transform.position;
                            pos.y = 100;
                            HandClicking.Instance.transform.position = pos;
                        }
                    }
                    else if (mustUseCard)
                    {
                        if(cardInfoWindow.useButton.activeSelf)
                        {
                            // Runs once: setting changeCardTutorialShowed and saving the cache
                            // makes CanUseCard false from the next frame, which ends the use hint.
                            if(!cardInfoWindow.UseCardBaloon.gameObject.activeSelf)
                            {
                                cardInfoWindow.UseCardBaloon.gameObject.SetActive(true);
                                
                                cardInfoWindow.UseCardBaloon.SetMessageKeyAndLocalize("tutorial_bubble_change_card", false, false);
                                cardInfoWindow.UseCardBaloon.Show(-1);
                                SingletonMonoBehaviour<Player>.Instance.cache.changeCardTutorialShowed = true;
                                SingletonMonoBehaviour<Player>.Instance.SaveCache();
                            }
                            
                            Vector3 pos = HandClicking.Instance.transform.position;
                            pos.y = 100;
                            HandClicking.Instance.transform.position = pos;
                        }
                        else
                        {
                            Vector3 pos = HandClicking.Instance.transform.position;
                            pos.y = 100;
                            HandClicking.Instance.transform.position = pos;
                        }
                    }
                }
                else
                {
                    // With no info window open the hand points at the target card, choosing one
                    // first if none is held.
                    HandClicking.Instance.transform.rotation = Quaternion.Euler(0, 0, 0);
                    
                    if (mustUpgradeCard)
                    {
                        if(cardTutorial == null)
                        {
                            SetCardToUpgrade();
                        }
                    }
					else if(mustUseCard)
					{
						if(cardTutorial == null)
						{
							SetCardToUse();
						}
					}
					// If no card matched, the hand keeps its previous position.
					if (cardTutorial != null)
						HandClicking.Instance.transform.position = cardTutorial.transform.position;
                }
            }
            else
            {
                // Off the cards page the hand is rotated and placed on the cards tab.
                HandClicking.Instance.transform.rotation = Quaternion.Euler(0, 0, 120);
                HandClicking.Instance.transform.position = cardsTab.transform.position;
            }
        }
		else if(mustUnlockChest)
		{
		}
		else if(!mustCompliteQuest)
		{
			// With no hint and no quest prompt, the hand's y is set to 100; during a chest prompt
			// the hand is left untouched.
			Vector3 pos = HandClicking.Instance.transform.position;
			pos.y = 100;
			HandClicking.Instance.transform.position = pos;
		}
		
		// The haze is shown only away from the cards page while a card hint is active; SetActive
		// runs only when the state differs.
		bool needShowHaze = !inCardsPage && (mustUpgradeCard || mustUseCard) && !mustUnlockChest && !mustCompliteQuest;
		if(needShowHaze != handClickingHaze.activeSelf)
			handClickingHaze.SetActive(needShowHaze);
	}

	public bool CanUseCard()
	{
		// No hint while the tutorial is inactive, without state or cards, or once the change-card
		// bubble has been shown.
		if(!SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive ||
			SingletonMonoBehaviour<Player>.Instance.state == null ||
			SingletonMonoBehaviour<Player>.Instance.cache.changeCardTutorialShowed ||
			SingletonMonoBehaviour<Player>.Instance.state.cards == null)
		{
			return false;
		}
		
		// Only windows other than CardInfo suppress the hint, so it can continue inside the card
		// info window.
		bool hasOpenedWindows = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows().FindAll((Window w) => w.windowName != "CardInfo").Count > 0;
		int interactionCardsNumber = SingletonMonoBehaviour<Player>.Instance.state.cards.Count;

		// More than four cards are required: 5 cards give true, 4 give false.
		if(interactionCardsNumber > 4 && !hasOpenedWindows)
			return true;
		
		return false;
	}
	
	public bool NeedUpgradeCard()
	{
		if(!SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive || 
			!SingletonMonoBehaviour<Player>.DoesInstanceExist() || 
			SingletonMonoBehaviour<Player>.Instance.state == null || 
			SingletonMonoBehaviour<Player>.Instance.state.cards == null)
		{
			return false;
		}
		
		// The hint applies until any card reaches level 2, and only while at least one card has a
		// totalAmount above 1.
		int upgradedCardsCount = SingletonMonoBehaviour<Player>.Instance.state.cards.Count(c => c.level > 1);
		int deckCardsCount = SingletonMonoBehaviour<Player>.Instance.state.cards.Count(c => c.totalAmount > 1);
		bool hasOpenedWindows = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows().FindAll((Window w) => w.windowName != "CardInfo").Count > 0;
		
		// Example: all cards at level 1, one with totalAmount 3 and no other window open gives
		// true.
		bool result = upgradedCardsCount == 0 && deckCardsCount > 0 && !hasOpenedWindows;
		return result;
	}
	
	public bool NeedUnlockChest()
	{
		if(!SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive || 
			!SingletonMonoBehaviour<Player>.DoesInstanceExist() || 
			SingletonMonoBehaviour<Player>.Instance.state == null)
		{
			return false;
		}
		
		// True only with exactly one finished tutorial mission and at least one chest.
		bool hasFirstMission = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1;
		bool hasChests = SingletonMonoBehaviour<Player>.Instance.chests.Count > 0;
		bool result = hasFirstMission && hasChests;
		return result;
	}
	
	public bool NeedCompleteQuest()
	{
		bool mustCompleteQuest = false;
		if(SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive)
		{
			// Only the presence of a quest whose id is -1 is checked; its other fields are
			// ignored.
			Player.Quest quest = SingletonMonoBehaviour<Player>.Instance.quests.Find(q => q.id == -1);
			if(quest != null)
			{
				mustCompleteQuest = true;
			}
		}
		return mustCompleteQuest;
	}
	
	void OnWindowOpened(Window window)
	{
		if(window.windowName == "CardInfo")
		{
            // The as cast yields null if a window named CardInfo is not a CardInfoWindow.
            cardInfoWindow = window as CardInfoWindow;
		}
	}
    void OnWindowClosed(Window window)
    {
        if(window.windowName == "CardInfo")
		{
            // Once this is cleared, LateUpdate points at cards instead of window buttons.
            cardInfoWindow = null;
		}
    }

    public void SetCardToUpgrade()
    {
        // Always resets first, so a card picked for the use hint is replaced; it stays null if
        // CardsPage is absent or no card qualifies.
        cardTutorial = null;
        if (SingletonMonoBehaviour<CardsPage>.DoesInstanceExist())
        {
            // Deck cards with count at or above maxValue are preferred, then collection cards by
            // rarity: Common, Rare, Epic.
            cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.DeckCards.FirstOrDefault(kv =>
                                kv.state.place == CardPlace.InDeck && kv.state.count >= kv.maxValue);
            if (cardTutorial == null)
            {
                cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv =>
                    kv.Value.state.place == CardPlace.Collection && kv.Value.state.rarity == CardRarity.Common && kv.Value.state.count >= kv.Value.maxValue).Value;
            }
            if (cardTutorial == null)
            {
                cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv =>
                    kv.Value.state.place == CardPlace.Collection && kv.Value.state.rarity == CardRarity.Rare && kv.Value.state.count >= kv.Value.maxValue).Value;
            }
            if (cardTutorial == null)
            {
                cardTutorial = SingletonMonoBehaviour<CardsPage>.Instance.allCards.FirstOrDefault(kv =>
                    kv.Value.state.place == CardPlace.Collection && kv.Value.state.rarity == CardRarity.Epic && kv.Value.state.count >= kv.Value.maxValue).Value;
            }
        }
    }
	
	void OnPageWillBeChanged(int newPage)
	{
		// inCardsPage takes the target page here, so the following LateUpdate frames use it.
		inCardsPage = (newPage == 1);
        bool shopPage = newPage == 2;
		
		// Outside page 2, an unlocked tutorial chest (type -1, status not "locked") hides the hand
		// and returns early, skipping the hints below.
		if(!shopPage && SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1)
		{
			Player.Chest tutorChest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.type == -1 && c.status != "locked");
			if(tutorChest != null)
			{
				HandClicking.Instance.Hide();
				return;
			}
		}
		
		// Both the upgrade and the use check must hold here, whereas LateUpdate accepts either;
		// the hand is then shown on the cards tab.
		bool showHandClicking =  NeedUpgradeCard() && !NeedUnlockChest() && !NeedCompleteQuest() && CanUseCard();
		if(showHandClicking)
		{
			HandClicking.Instance.Show(cardsTab.transform.position, false);
			
			// showHandClicking is already true here, so this reduces to being off the cards page.
			bool needShowHaze = !inCardsPage && showHandClicking;
			if(needShowHaze != handClickingHaze.activeSelf)
				handClickingHaze.SetActive(needShowHaze);
		}
		
		// Until the one-time scroll has run, entering the cards page sets the scroll's normalized
		// y to 1.
		if(inCardsPage && NeedUpgradeCard() && !allCardsTutorShowed)
		{
			SingletonMonoBehaviour<Pages>.Instance.allScrolls[1].NormalizedPosition = new Vector2(SingletonMonoBehaviour<Pages>.Instance.allScrolls[1].NormalizedPosition.x, 1f);
		}
		
		// For the use hint, jumps to the held card's rarity section.
		if(inCardsPage && CanUseCard() && cardTutorial != null)
		{
			GoToAncoredPos();
		}
	}
	
	void OnMainScrollRolled()
	{
		// Reads the page directly from the scroll instead of inCardsPage.
		bool inCards = SingletonMonoBehaviour<Pages>.Instance.mfScroll.CurrentPage == 1;
		if(inCards && NeedUpgradeCard() && !allCardsTutorShowed)
		{
			// allCardsTutorShowed is set only at the end of the coroutine.
			StartCoroutine(ScrollCardPageUp());
		}
	}
	IEnumerator ScrollCardPageUp()
	{
		float timePassed = 0f;
		// The normalized position falls linearly from about 1 to 0 over scrollTime. Example:
		// scrollTime 1 with 0.25 s frames gives 0.75, 0.5, 0.25, 0; the last value can dip below 0
		// when the final frame overshoots.
		while(timePassed < scrollTime)
		{
			timePassed += Time.deltaTime;
			SingletonMonoBehaviour<Pages>.Instance.allScrolls[1].GotoNp((scrollTime - timePassed) / scrollTime);
			yield return null;
		}
		// Snaps to the start after the loop and marks the scroll done, so OnMainScrollRolled and
		// OnPageWillBeChanged stop repeating it.
		SingletonMonoBehaviour<Pages>.Instance.allScrolls[1].GotoStart();
		allCardsTutorShowed = true;
	}

	public void InitCardPageTabSign()
	{
		cardPageTabSign.Init();
	}
}
