/*
 * Builds and drives the card collection page. Init makes one Card per playable row of the
 * CardParams document, places each card under a grid for its rarity, sorts each grid by unlock
 * level, then fills four deck slots and refreshes. UpdateWindow is the common refresh path: it
 * copies the player's found card states into every Card, redraws the deck slots, raises
 * onCardsPageStateChanged and rebuilds the feed. Change-deck mode is held in cardIdForUse:
 * ShowUsePanel enters it, a click on a deck card calls UseCard and leaves it, and a page change or
 * OnPress also leaves it. UseCard edits the current deck locally before the server replies, and
 * the error callback restores the saved list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CardsPage : SingletonMonoBehaviour<CardsPage>, IPage
{
    /// <summary>
    /// Links a CardPlace to the RectTransform that holds its cards; TingleCards and StopTingling
    /// look up the Deck and Collection entries, so both must be configured.
    /// </summary>
    [System.Serializable]
    public class PlaceRoot
    {
        public string name;
        public CardPlace place;
        public RectTransform root;
    }

    public GameObject useCardPanel;
    public GameObject cardPrefab;

    public GameObject CommonCardsTitle;
    public GameObject CommonCardsGrid;
    public GameObject RareCardsTitle;
    public GameObject RareCardsGrid;
    public GameObject EpicCardsTitle;
    public GameObject EpicCardsGrid;
    public GameObject DeckCardsGrid;
    
    public Text foundNum;

    /// <summary>
    /// 0 means change-deck mode is off; any other value is the id of the card waiting to be put
    /// into the deck.
    /// </summary>
    public int cardIdForUse = 0;
    
    public FeedBuilder feedBuilder;
    
    /// <summary>
    /// Captured in OnCardClicked and read later by OnUpgradeFinish.
    /// </summary>
    private Card selectedCard;

    private int expForUpdate;

    /// <summary>
    /// Slot i shows deck list entry i, so the current deck list must not be longer than this array.
    /// </summary>
    public Card[] DeckCards = new Card[4];

    public List<PlaceRoot> placeRoots = new List<PlaceRoot>();
    /// <summary>
    /// Keyed by card id; Dictionary.Add throws on a repeated id, so CreateCard may run only once
    /// per id.
    /// </summary>
    public Dictionary<int, Card> allCards = new Dictionary<int, Card>();

    /// <summary>
    /// deckCards is the list sent to the server; oldDeckCards is the copy taken before the edit and
    /// is restored if the request fails.
    /// </summary>
    private List<int> deckCards = new List<int>();

    private List<int> oldDeckCards = new List<int>();

    public delegate void CardsPageStateChenged();

    public event CardsPageStateChenged onCardsPageStateChanged;

    public Transform stonesBack;
    
    public Transform GetScalableBack()
    {
        return stonesBack;
    }

    /// <summary>
    /// Runs only while the acceptSync flag is set. It then marks every owned card id as already
    /// seen, without adding duplicates, saves both caches and clears the flag, so the work is done
    /// once per sync.
    /// </summary>
    void CheckIfSociallySynced()
    {
        Debug.Log("Socially synced " + Cache.Instance.state.acceptSync);
        if (Cache.Instance.state.acceptSync)
        {
            Debug.Log("Cards count " + Player.Instance.state.cards.Count);

            for (int i = 0; i < Player.Instance.state.cards.Count; i++)
            {
                if (!Player.Instance.cache.newCards.Contains(Player.Instance.state.cards[i].id))
                {
                    Player.Instance.cache.newCards.Add(Player.Instance.state.cards[i].id);
                }
            }
            // For example, 6 owned cards set the flag to true and 5 set it to false.
            Player.Instance.cache.changeCardTutorialShowed = Player.Instance.state.cards.Count > 5;

            Player.Instance.SaveCache();
            Cache.Instance.state.acceptSync = false;
            Cache.Instance.Save();
        }
    }

    public void Init()
    {
        CheckIfSociallySynced();

        var a = string.Format("row");

        var nodes = Balance.Instance.Docs["CardParams"].SelectNodes(a);
        for (int i = 0; i < nodes.Count; i++)
        {
            int id = nodes[i].GetInt("id");
            int playing = nodes[i].GetInt("playable");

            // Rows whose playable value is 0 or less get no Card.
            if (playing > 0)
            {
                // Each card starts as NotFound; UpdateWindow later replaces the state with the
                // player's found state when one exists.
                var cs = new CardState(id, 0, 0, CardPlace.NotFound, false);
                CreateCard(cs);
            }
        }
      // Sorting runs after every card is parented, because it reorders the children that are
      // already in each grid.
      SortByAvailableLevel();

        CreateDeckCards();
        UpdateWindow();

        // These handlers are removed in OnDestroy.
        Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeChanged += OnPageWillBeChanged;
        Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeLeaved += OnPageWillBeLeaved;
    }

    /// <summary>
    /// Cards are visited in ascending unlock level, and each one is moved to the end of its grid,
    /// so the grid ends up ordered by level. OrderBy is stable, so ties keep their earlier order.
    /// For example, levels 3,1,2 become 1,2,3.
    /// </summary>
    void SortByAvailableLevel()
    {
        var cards = CommonCardsGrid.GetComponentsInChildren<Card>();
        var sortedCards = cards.OrderBy( card => Balance.Instance.GetPersonLevelForUnlock(card.state.id));
        foreach (Card card in sortedCards)
        {
            card.gameObject.transform.SetAsLastSibling();
        }
        cards = RareCardsGrid.GetComponentsInChildren<Card>();
        sortedCards = cards.OrderBy( card => Balance.Instance.GetPersonLevelForUnlock(card.state.id));
        foreach (Card card in sortedCards)
        {
            card.gameObject.transform.SetAsLastSibling();
        }
        cards = EpicCardsGrid.GetComponentsInChildren<Card>();
        sortedCards = cards.OrderBy( card => Balance.Instance.GetPersonLevelForUnlock(card.state.id));
        foreach (Card card in sortedCards)
        {
            card.gameObject.transform.SetAsLastSibling();
        }

    }
    
    /// <summary>
    /// A rarity outside the three cases leaves the card without a grid parent, but the card is
    /// still registered in allCards.
    /// </summary>
    public void CreateCard(CardState cs)
    {
        var card = Instantiate(cardPrefab).GetComponent<Card>();
        card.onClicked = OnCardClicked;
        card.state = cs;
        card.UpdateAll();
        
        switch (card.state.rarity)
        {
            case CardRarity.Common:
                card.transform.SetParent(CommonCardsGrid.transform);
                break;
            
            case CardRarity.Rare:
                card.transform.SetParent(RareCardsGrid.transform);
                break;
            
            case CardRarity.Epic:
                card.transform.SetParent(EpicCardsGrid.transform);
                break;
        }

        allCards.Add(cs.id, card);
    }

    /// <summary>
    /// Fills each slot from the first deck. An id of 0, or a missing entry, hides the slot. A
    /// nonzero id must exist in foundCards, or the lookup throws.
    /// </summary>
    void CreateDeckCards()
    {
        for (int i = 0; i < DeckCards.Length; i++)
        {
            var go = Instantiate(cardPrefab);
            go.transform.SetParent(DeckCardsGrid.transform, false);
            var card = go.GetComponent<Card>();
            card.onClicked = OnCardClicked;
            DeckCards[i] = card;

            if (Player.DoesInstanceExist() && Player.Instance.state != null && Player.Instance.state.decks.Count > 0 && (Player.Instance.state.decks[0].cards.Count > i) && (Player.Instance.state.decks[0].cards[i]!=0))
            {
                var id = Player.Instance.state.decks[0].cards[i];
                var cs = Player.Instance.foundCards[id];
                cs.place = CardPlace.InDeck;
                card.state = cs;
                card.UpdateAll();
            }
            else
            {
                go.SetActive(false);
            }
        }
    }


    /// <summary>
    /// Pages may already be gone during teardown, so the handlers are removed only when it still
    /// exists.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (Pages.DoesInstanceExist())
        {
            Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeChanged -= OnPageWillBeChanged;
            Pages.Instance.GetComponent<MyFuckingScroll>().onPageWillBeLeaved -= OnPageWillBeLeaved;
        }
    }

    void OnPageWillBeChanged(int page)
    {
        // Page index 1 is the cards page. Arriving there records the visit and notifies listeners,
        // and any page change cancels a pending deck change.
        var cardPageIndex = 1;
        if (page == cardPageIndex)
        {
            Player.Instance.cache.cardsPageVisited = true;
            Player.Instance.SaveCache();
            if (onCardsPageStateChanged != null)
                onCardsPageStateChanged();
        }
        if (cardIdForUse != 0)
        {
            ExitChangeDeckCardMode();
        }
    }

    void OnPageWillBeLeaved(int page)
    {
        var cardPageIndex = 1;
        if (page == cardPageIndex)
        {
            // Leaving the cards page scrolls this page's own scroll component back to its start.
            GetComponent<MyFuckingScroll>().GotoStart();
        }
    }

    /// <summary>
    /// Order matters here: allCards[cardIdForUse] is read before cardIdForUse is reset to 0. The
    /// onRolled handler is removed only if a roll is still pending, so it is never removed twice.
    /// </summary>
    void ExitChangeDeckCardMode()
    {
        StopTingling();
        ExitUseMode();
        allCards[cardIdForUse].StopAllCoroutines();
        cardIdForUse = 0;
        feedBuilder.Build();
        if (rolling)
        {
            rolling = false;
            SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>().onRolled -= OnRolled;
        }
        Pages.Instance.EnableScroll(false);
    }

    void ShowAllCards()
    {
        CommonCardsTitle.SetActive(true);
        for (int i = 0; i < CommonCardsGrid.transform.childCount; i++)
        {
            CommonCardsGrid.transform.GetChild(i).gameObject.SetActive(true);
        }
        RareCardsTitle.SetActive(true);
        for (int i = 0; i < RareCardsGrid.transform.childCount; i++)
        {
            RareCardsGrid.transform.GetChild(i).gameObject.SetActive(true);
        }
        EpicCardsTitle.SetActive(true);
        for (int i = 0; i < EpicCardsGrid.transform.childCount; i++)
        {
            EpicCardsGrid.transform.GetChild(i).gameObject.SetActive(true);
        }
    }

    public void OnPress()
    {
        // Does nothing unless change-deck mode is on.
        if (cardIdForUse > 0)
            ExitChangeDeckCardMode();
    }

    public Card GetCard(int id)
    {
        return allCards[id];
    }

    /// <summary>
    /// A click on the card being placed is ignored. A click on a deck card during change-deck mode
    /// swaps the two cards. Any other click turns the mode off, marks a new card as seen and opens
    /// the info window.
    /// </summary>
    public void OnCardClicked(Card card)
    {
        if (card.state.id == cardIdForUse)
            return;
        selectedCard = card;
        expForUpdate = card.expForUpgrade;
        if ((card.state.place == CardPlace.InDeck) && (cardIdForUse > 0))
        {
            UseCard(cardIdForUse, card.state.id);
            ExitChangeDeckCardMode();
        }
        else
        {
            cardIdForUse = 0;

            if (Player.Instance.foundCards.ContainsKey(card.state.id))
            {
                if (Player.Instance.foundCards[card.state.id].isNew)
                {
                    // The edited state is written back to the Card and to foundCards, so both keep
                    // the cleared isNew flag.
                    var tmpCS = Player.Instance.foundCards[card.state.id];
                    tmpCS.isNew = false;
                    Player.Instance.cache.newCards.Add(card.state.id);
                    Player.Instance.SaveCache();
                    card.state = tmpCS;
                    Player.Instance.foundCards[card.state.id] = tmpCS;
                }
            }

            var wnd = WindowManager.Instance.Open<CardInfoWindow>();
            wnd.SetCard(card.state, OnUpgradeFinish, true);

            SingletonMonoBehaviour<CardsPage>.Instance.UpdateWindow();
        }
    }
    
    void OnUpgradeFinish()
    {
        // The message shows the raw experience value, while the flying reward uses the value
        // clamped to 1..21. For example, 50 shows "50" but flies 21, and 0 flies 1.
        var message = string.Format(SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you_got_exp", Localizator.language), expForUpdate);
        MessagePool.Instance.GetMessage("System", message, "Show", true, null);
        Audio.AudioService.Instance.Play("any_resource_earned");
        expForUpdate = Mathf.Clamp(expForUpdate, 1, 21);
        Vector3 exScoreFinalPosition = SingletonMonoBehaviour<MetaGameUI>.Instance.ExpScoreAndProgress.iconScaler.transform.position;
        FlyingReward.Create((int) RewardType.Exp, expForUpdate, selectedCard.transform.position, exScoreFinalPosition, transform, SingletonMonoBehaviour<MetaGameUI>.Instance.ExpScoreAndProgress.iconScaler.RunScaleEffect);
        // Needs selectedCard from OnCardClicked, and clears it once the reward is launched.
        selectedCard = null;
    }

    int cardIdReplacing;
    int cardIdToReplace;

    /// <summary>
    /// With a card to replace, the first matching id is overwritten; for example, [3,7] with
    /// UseCard(9,7) gives [3,9]. With no card to replace, the new id is appended: [3,7] becomes
    /// [3,7,9]. If the id to replace is not in the deck, the list is left unchanged but the request
    /// is still sent.
    /// </summary>
    public void UseCard(int cardIdReplacing, int cardIdToReplace = 0)
    {
        this.cardIdReplacing = cardIdReplacing;
        this.cardIdToReplace = cardIdToReplace;
        var currentDeck = Player.Instance.state.decks.Find(x => x.id == Player.Instance.cache.currentDeck);

        // Two separate copies are taken, so editing deckCards leaves oldDeckCards intact for
        // rollback.
        oldDeckCards = new List<int>(currentDeck.cards);
        deckCards = new List<int>(currentDeck.cards);

        if (cardIdToReplace != 0)
        {
            for (int i = 0; i < deckCards.Count; i++)
            {
                if (deckCards[i] == cardIdToReplace)
                {
                    deckCards[i] = cardIdReplacing;
                    break;
                }
            }
        }
        else
        {
            deckCards.Add(cardIdReplacing);
        }

        // The new list is applied and drawn before the server answers; OnErrorChangeDeck undoes
        // it.
        currentDeck.cards = deckCards;

        UpdateWindow();
        SendChangeDeckRequest();
    }

    bool rolling;

    public void SendChangeDeckRequest()
    {
        // Sends the pending list as deck 1, with the success and error callbacks below.
        GameService.Instance.Player_BuildDeck(1, deckCards, OnSuccessfullChangeDeck, OnErrorChangeDeck);
    }

    void OnSuccessfullChangeDeck(HttpRequest httpReq, JObject response)
    {
        var currentDeck = Player.Instance.state.decks.Find(d => d.id == Player.Instance.cache.currentDeck);
        currentDeck.cards = deckCards;
        // The counter grows on every successful change, so the analytics event is logged only on
        // the first one.
        Player.Instance.cache.deckChangingApproachesCount++;
        if (Player.Instance.cache.deckChangingApproachesCount == 1)
        {
            Analytics.Instance.LogEvent(AnalyticsEvent.FirstDeckChange, new Dictionary<string, object>
            {
                {
                    "CardId",
                    cardIdReplacing
                }
            });
        }
    }

    bool OnErrorChangeDeck(HttpRequest httpReq, JObject jResponse)
    {
        var currentDeck = Player.Instance.state.decks.Find(d => d.id == Player.Instance.cache.currentDeck);
        // Puts back the snapshot taken in UseCard, then redraws.
        currentDeck.cards = oldDeckCards;
        UpdateWindow();
        return false;       
    }

    public void TingleCards()
    {
        var placeRoot = placeRoots.Find(pr => pr.place == CardPlace.Deck);
        // Only children named "Card(Clone)" are animated; Unity gives that name to clones of an
        // object named Card, so other children are skipped.
        foreach (Transform card in placeRoot.root)
        {
            if (card.gameObject.name == "Card(Clone)")
                card.gameObject.GetComponent<Animator>().SetTrigger("Tingle");
        }
    }

    public void HideMenus()
    {
        // Hides every collection card except the one being placed, plus the three rarity titles.
        foreach (var card in allCards)
        {
            if (card.Key != cardIdForUse)
                card.Value.gameObject.SetActive(false);
        }
        CommonCardsTitle.SetActive(false);
        RareCardsTitle.SetActive(false);
        EpicCardsTitle.SetActive(false);
        if (onCardsPageStateChanged != null)
            onCardsPageStateChanged();
    }

    public void ExitUseMode()
    {
        ShowAllCards();
        HideUsePanel();
    }

    public void StartDraging()
    {
        // Only the first call while the panel is hidden subscribes to onRolled, which avoids a
        // second subscription.
        if (!useCardPanel.activeSelf)
        {
            useCardPanel.SetActive(true);
            var scrollComponent = SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>();                     
            scrollComponent.onRolled += OnRolled;
            rolling = true;
            scrollComponent.GotoStart();
        }
    }

    public void ShowUsePanel(int titleCardId)
    {
        // Must be set first, because HideMenus and ShowUsePanel() both read it.
        cardIdForUse = titleCardId;
        TingleCards();
        HideMenus();
        // Once the scroll reaches its start, OnRolled removes itself and disables page scrolling.
        rolling = true;
        var scrollComponent = SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>();
        scrollComponent.onRolled += SingletonMonoBehaviour<CardsPage>.Instance.OnRolled;
        scrollComponent.GotoStart();
        ShowUsePanel();
    }

    public void OnRolled()
    {
        // The rolling flag makes this a one-shot handler, even if it is raised again.
        if (rolling)
        {
            rolling = false;
            SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>().onRolled -= OnRolled;
            Pages.Instance.DisableScroll();
        }
    }

    public void ShowUsePanel(bool drag=false)
    {
        if (Balance.Instance.IsTutorialActive)
        {
            Player.Instance.cache.changeCardTutorialShowed = true;
            Player.Instance.SaveCache();
        }
        // The card moves towards its own current position.
        Vector3 targetPosition = Vector3.zero;
        targetPosition = allCards[cardIdForUse].transform.position;
        allCards[cardIdForUse].StartMovingCard(targetPosition);
        useCardPanel.SetActive(true);
    }

    public void HideUsePanel()
    {
        useCardPanel.SetActive(false);
    }

    public void StopTingling()
    {
        var placeRoot = placeRoots.Find(pr => pr.place == CardPlace.Deck);
        foreach (Transform card in placeRoot.root)
        {
            if (card.gameObject.name == "Card(Clone)")
                card.gameObject.GetComponent<Animator>().SetTrigger("Normal");
        }

        placeRoot = placeRoots.Find(pr => pr.place == CardPlace.Collection);
        foreach (Transform card in placeRoot.root)
        {
            if (card.gameObject.name == "Card(Clone)")
                card.gameObject.GetComponent<Animator>().SetTrigger("Normal");
        }
    }
    
    public void UpdateFoundNum()
    {
        // For example, 12 cards with 5 still NotFound show "7/12".
        var foundedCount = allCards.Values.Count(crd => (!(crd.state.place == CardPlace.NotFound)));

        foundNum.text = foundedCount + "/" + allCards.Count;
    }

    public void UpdateWindow()
    {
        // The player recomputes foundCards first, so the loop reads fresh states. Cards missing
        // from foundCards keep their current state.
        SingletonMonoBehaviour<Player>.Instance.UpdateCards();
        foreach (var item in allCards)
        {
            var card = item.Value;
            if (Player.Instance.foundCards.ContainsKey(item.Key))
            {
                var cs = Player.Instance.foundCards[item.Key];
                card.state = cs;
            }

            card.UpdateLevel();
            card.UpdateProgress();
            card.UpdatePlaceAdaptation();
        }
        UpdateFoundNum();
        SetDeck();
        if (onCardsPageStateChanged != null)
            onCardsPageStateChanged();
        feedBuilder.Build();
    }

    public void UpdateWindowSuccessful(HttpRequest httpRequest, JObject response)
    {
        // Replaces the whole player state with the server response before redrawing.
        Player.Instance.state = response.ToObject<Player.State>();
        UpdateWindow();
    }

    void SetDeck()
    {
        var currentDeck = Player.Instance.state.decks.Find(d => d.id == Player.Instance.cache.currentDeck);
        // Deck index i drives slot i and its sibling order; an id of 0 hides the slot.
        for (int i = 0; i < currentDeck.cards.Count; i++)
        {
            if (currentDeck.cards[i] != 0)
            {
                var cs = Player.Instance.foundCards[currentDeck.cards[i]];
                cs.place = CardPlace.InDeck;
                DeckCards[i].transform.SetSiblingIndex(i);
                DeckCards[i].state = cs;
                DeckCards[i].gameObject.SetActive(true);
                DeckCards[i].UpdateAll();
            }
            else
            {
                DeckCards[i].gameObject.SetActive(false);
            }
        }
    }

    void UpdateDeckCard(int cardPlaceId)
    {
        // Uses the id stored by the last UseCard call.
        var cs = Player.Instance.foundCards[cardIdReplacing];
        cs.place = CardPlace.InDeck;
        DeckCards[cardPlaceId].state = cs;
        DeckCards[cardPlaceId].gameObject.SetActive(true);
        DeckCards[cardPlaceId].UpdateAll();
    }

    void UpdateCollectionCards()
    {
        // The incoming card is set to Deck, and the card it replaced, if there is one, goes back
        // to Collection.
        var cs = allCards[cardIdReplacing].state;
        cs.place = CardPlace.Deck;
        allCards[cardIdReplacing].state = cs;
        allCards[cardIdReplacing].UpdateAll();

        if (cardIdToReplace != 0)
        {
            cs = allCards[cardIdToReplace].state;
            cs.place = CardPlace.Collection;

            allCards[cardIdToReplace].state = cs;
            allCards[cardIdToReplace].UpdateAll();
        }
    }
}
