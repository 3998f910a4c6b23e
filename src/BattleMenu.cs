/*
 * Runs the battle screen's card panel and emoji panel. CardInfo entries and inactive CardIcon
 * objects are built for the player's saved deck and for the enemy's JSON deck. StartShowingCards
 * then reveals the icons one at a time: each icon's appearance callback calls ShowNextCard, so
 * player icons appear first and enemy icons after. When every icon is visible, the field cells
 * matching each card are gathered, and a coroutine flies an item from each icon to its cell before
 * setting allItemsAlreadyOnTheField. Start must run before the decks are built, because
 * CreateCardInfo reads the localized strings that Start caches.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Xml;
using Audio;
using UnityEngine.EventSystems;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class BattleMenu: MonoBehaviour
{
    /// <summary>
    /// Per-card data made by CreateCardInfo: the id, level and amount as passed in, plus texts for
    /// the menu, in-game and destroyed views, built from the localized title and tooltip.
    /// </summary>
    public class CardInfo
    {
        public BattleItem id;
        public int level;
        public int amount;
        public string description;
        public string tooltip;
        public string inGameDescription;
        public string inGameUtilizingDescription;
        public string inMenuDescription;
    }

    /// <summary>
    /// Environment id that the tutorial checks compare against. During the tutorial, emoji controls
    /// are hidden up to and including this id. The exit button stays only in this environment, and
    /// exiting here quits instead of calling Suicide.
    /// </summary>
    const int LastTutorialEnvironmentId = 4;

    public RageTutorial rageTutorial;
    public GameObject rageTutorialFlying;
    public GameObject cardIconPrefab;
    public Transform playerCardsRoot;
    public Transform enemyCardsRoot;
	public GameObject exitButtons;
	public GameObject pvpQuitPanel;
    public GameObject exitBattleButton;
    public CanvasGroup emojiButtonsCanvasGroup;
    public GameObject flyingItemPrefab;

    /// <summary>
    /// Filled in Start and read by CreateCardInfo. Cards built before Start runs get null here,
    /// which string.Format and string concatenation turn into empty text.
    /// </summary>
    string localizedLevelShortcut;
    string destroyedSuffix;

    /// <summary>
    /// Set once the item drop finishes, at once on a reentry, or straight away in the first
    /// tutorial mission.
    /// </summary>
    public bool allItemsAlreadyOnTheField = false;
    /// <summary>
    /// Set by StartShowingCards and exposed through IsInitialized.
    /// </summary>
    bool initialized = false;

    #region Панель внизу Врагов и Усилений

    #region Вкладки

    public Button emojiTabButton;
    public Button cardsTabButton;
    #endregion

    public Animator CardsPanelAnimator;
    public Animator EmojiPanelAnimator; // анимация панели для эмоций

    enum DownPanelState
    {
        Cards,
        Emoji,
        Hidden
    }

    /// <summary>
    /// Copied from StartShowingCards' argument. ShowNextCard runs later from icon callbacks and
    /// uses it to choose between dropping items and just marking the field as filled.
    /// </summary>
    bool reentered = false;

    DownPanelState currentTab;

    /// <summary>
    /// Tracks whether the card panel is shown, for toggling. Only CardsButtonPressed also writes it
    /// to the player cache.
    /// </summary>
    public bool cardsPanelActive = false;
    /// <summary>
    /// Lets HideChatMenu and ShowChatMenu skip a trigger when the panel is already in the requested
    /// state.
    /// </summary>
    public bool chatPanelActive = false;

    #endregion

    /// <summary>
    /// Keyed by card id. Dictionary.Add throws if the same id is added twice, so a deck must not
    /// repeat a card id.
    /// </summary>
    Dictionary<BattleItem, CardInfo> playerCards = new Dictionary<BattleItem, CardInfo>();
    Dictionary<BattleItem, CardInfo> enemyCards = new Dictionary<BattleItem, CardInfo>();
    Dictionary<BattleItem, CardInfo> environmentCards = new Dictionary<BattleItem, CardInfo>();

    public List<CardIcon> playerCardIcons = new List<CardIcon>();
    public List<CardIcon> enemyCardIcons = new List<CardIcon>();

    /// <summary>
    /// Maps a card icon's index to the field cells holding that card's item. DropItems uses the key
    /// to find the icon the items fly from.
    /// </summary>
    Dictionary<int, List<Cell>> playerItems = new Dictionary<int, List<Cell>>();
    Dictionary<int, List<Cell>> enemyItems = new Dictionary<int, List<Cell>>();

    public bool IsInitialized
    {
        get
        {
            return initialized;
        }
    }

    void Start()
    {
        localizedLevelShortcut = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("level_shortcut", Localizator.language);
        destroyedSuffix = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("destroyed", Localizator.language);

        // In the first tutorial mission the cards tab and panel are hidden entirely;
        // StartShowingCards skips the reveal in the same case.
        if (SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission())
        {
            cardsTabButton.gameObject.SetActive(false);
            CardsPanelAnimator.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Example: with the tutorial active, environment 3 or 4 hides the emoji tab and panel, while
    /// environment 5 leaves them as they are. Nothing here turns them back on.
    /// </summary>
    public void SetEmojiVisible()
    {
        if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Battle>.Instance.battleEnvironmentId <= LastTutorialEnvironmentId)
        {
            emojiTabButton.gameObject.SetActive(false);
            EmojiPanelAnimator.gameObject.SetActive(false);
        }
    }

    public void SetExitButtonVisible()
    {
        // Every environment except 4 hides the exit battle button.
        if (SingletonMonoBehaviour<Battle>.Instance.battleEnvironmentId != LastTutorialEnvironmentId)
        {
            exitBattleButton.SetActive(false);
        }
    }

    /// <summary>
    /// Sends the emote, locks the emoji buttons for the configured pause, and closes the emoji
    /// panel unless the end-of-battle window is open.
    /// </summary>
    public void OnEmojiPressed(int emojiId)
    {
        SingletonMonoBehaviour<Battle>.Instance.EmotePlayer(emojiId);

        TemporaryDisableEmojiButtons();
        if (! SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<EndBattleWindow>())
        {
            HideChatMenu();
        }
    }

    /// <summary>
    /// Unlike ShowDownPanel and HideDownPanel, this manual toggle saves the new state to
    /// cache.downPanelActive. DropItems reads that value to decide whether to close the panel after
    /// the items land.
    /// </summary>
    public void CardsButtonPressed()
    {
        SingletonMonoBehaviour<AudioService>.Instance.Play("common_tap");
        if (cardsPanelActive)
        {
            CardsPanelAnimator.SetTrigger("Hide");

            Dictionary<string, object> parameters = new Dictionary<string, object> { { "Action", BattleCardPanelActions.ManualClose } };
            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleCardPanel, parameters);

            cardsPanelActive = false;
            SingletonMonoBehaviour<Player>.Instance.cache.downPanelActive = cardsPanelActive;
            SingletonMonoBehaviour<Player>.Instance.SaveCache();
        }
        else
        {
            CardsPanelAnimator.SetTrigger("Show");

            Dictionary<string, object> parameters = new Dictionary<string, object> { { "Action", BattleCardPanelActions.ManualOpen } };
            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleCardPanel, parameters);

            cardsPanelActive = true;
            SingletonMonoBehaviour<Player>.Instance.cache.downPanelActive = cardsPanelActive;
            SingletonMonoBehaviour<Player>.Instance.SaveCache();
        }
    }

    /// <summary>
    /// Toggles the emoji panel; this state is not saved anywhere.
    /// </summary>
    public void EmojiButtonPressed()
    {
        SingletonMonoBehaviour<AudioService>.Instance.Play("common_tap");
        if (chatPanelActive)
        {
            EmojiPanelAnimator.SetTrigger("Hide");

            chatPanelActive = false;
        }
        else
        {
            EmojiPanelAnimator.SetTrigger("Show");

            chatPanelActive = true;
        }
    }

    /// <summary>
    /// Environment cards get level 0, so their in-game description has no level line, and their
    /// amount is 0.
    /// </summary>
    public void InitEnvironmentCards()
    {
        environmentCards.Clear();
        environmentCards.Add(BattleItem.TOTEM_RAGE_POTION, CreateCardInfo(BattleItem.TOTEM_RAGE_POTION, 0, 0));
        environmentCards.Add(BattleItem.PITFALL_TRAP, CreateCardInfo(BattleItem.PITFALL_TRAP, 0, 0));
    }

    public void InitPlayerDeck(JArray jDeck)
    {
        InitDeck(jDeck, true);
    }

    public void InitEnemyDeck(JArray jDeck)
    {
        InitDeck(jDeck, false);
    }

    void InitDeck(JArray jDeck, bool player)
    {
        if (player)
        {
            foreach (Transform t in playerCardsRoot)
            {
                // Destroy only takes effect at the end of the frame. DetachChildren removes the
                // old icons from the root at once, so the new icons become its only children.
                Destroy(t.gameObject);
            }
            playerCardsRoot.DetachChildren();

            playerCardIcons.Clear();
            playerCards.Clear();

            // The player deck comes from saved state: the current deck id selects a deck, and each
            // card id in it is looked up among the owned cards to get its level and total amount.
            int deckId = SingletonMonoBehaviour<Player>.Instance.cache.currentDeck;
            Player.Deck deck = SingletonMonoBehaviour<Player>.Instance.state.decks.Find(d => d.id == deckId);
            for (int i = 0; i < deck.cards.Count; i++)
            {
                Player.Card card = SingletonMonoBehaviour<Player>.Instance.state.cards.Find(c => c.id == deck.cards[i]);
                CardInfo cardInfo = CreateCardInfo((BattleItem)card.id, card.level, card.totalAmount);

                // A deck card not yet in cache.newCards is recorded there and saved, and its
                // foundCards entry has isNew cleared. Cards already listed are left alone.
                if (!(SingletonMonoBehaviour<Player>.Instance.cache.newCards.Contains(deck.cards[i])))
                {
                    SingletonMonoBehaviour<Player>.Instance.cache.newCards.Add(deck.cards[i]);
                    SingletonMonoBehaviour<Player>.Instance.SaveCache();

                    if (SingletonMonoBehaviour<Player>.Instance.foundCards.ContainsKey(deck.cards[i]))
                    {
                        CardState state = SingletonMonoBehaviour<Player>.Instance.foundCards[deck.cards[i]];
                        state.isNew = false;
                        // Writing the changed local back keeps the dictionary up to date even if
                        // CardState is a value type.
                        SingletonMonoBehaviour<Player>.Instance.foundCards[deck.cards[i]] = state;
                    }
                }

                CardIcon cardIcon = CreateCardIcon(cardInfo);
                cardIcon.transform.SetParent(player ? playerCardsRoot : enemyCardsRoot, false);
                // Icons start inactive because ShowNextCard picks the next icon to reveal by its
                // inactive state; an icon activated here would skip its show animation.
                cardIcon.gameObject.SetActive(false);
                playerCardIcons.Add(cardIcon);

                playerCards.Add(cardInfo.id, cardInfo);
            }
        }
        else
        {
            foreach (Transform t in enemyCardsRoot)
            {
                Destroy(t.gameObject);
            }
            enemyCardsRoot.DetachChildren();

            enemyCards.Clear();
            enemyCardIcons.Clear();

            foreach (JObject jo in jDeck)
            {
                // Each enemy entry needs integer card_id, level and amount fields; card_id is cast
                // straight to BattleItem.
                CardInfo cardInfo = CreateCardInfo((BattleItem)jo["card_id"].Value<int>(), jo["level"].Value<int>(), jo["amount"].Value<int>());

                CardIcon cardIcon = CreateCardIcon(cardInfo);
                cardIcon.transform.SetParent(player ? playerCardsRoot : enemyCardsRoot, false);
                cardIcon.gameObject.SetActive(false);
                enemyCardIcons.Add(cardIcon);

                enemyCards.Add(cardInfo.id, cardInfo);
            }
        }
    }

    /// <summary>
    /// Example for id 7 at level 3: the keys CellType_title_7 and CellType_tooltip_7 are read.
    /// inMenuDescription becomes the green title and a period, then the tooltip. inGameDescription
    /// is the title, a newline, then the level shortcut and 3. inGameUtilizingDescription is the
    /// title, a newline and the destroyed suffix. At level 0, inGameDescription is only the title.
    /// </summary>
    CardInfo CreateCardInfo(BattleItem id, int level, int amount)
    {
        CardInfo info = new CardInfo();
        info.id = id;
        info.level = level;
        info.amount = amount;
        info.description = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("CellType_title_" + (int)info.id, Localizator.language);
        info.tooltip = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("CellType_tooltip_" + (int)info.id, Localizator.language);
        info.inMenuDescription = string.Format("<color=green>{0}.</color> {1}", info.description, info.tooltip);
        info.inGameDescription = (level > 0) ? info.description + Environment.NewLine + string.Format("{0} {1}", localizedLevelShortcut, info.level) : info.description;
        info.inGameUtilizingDescription = info.description + Environment.NewLine + destroyedSuffix;

        return info;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for an id not in this side's deck. The three getters
    /// differ only in which map they read.
    /// </summary>
    public CardInfo GetPlayerCardInfo(BattleItem id)
    {
        return playerCards[id];
    }

    public CardInfo GetEnemyCardInfo(BattleItem id)
    {
        return enemyCards[id];
    }

    public CardInfo GetEnvironmentCardInfo(BattleItem id)
    {
        return environmentCards[id];
    }

    CardIcon CreateCardIcon(CardInfo cardInfo)
    {
        GameObject cardIconObject = Instantiate(cardIconPrefab);
        CardIcon cardIcon = cardIconObject.GetComponent<CardIcon>();
        cardIcon.Init(cardInfo.id, cardInfo.level, cardInfo.inMenuDescription);
        // Assigning with = replaces whatever handlers the trigger holds at that moment; CardIcon
        // adds its own handler again each time it is enabled.
        cardIcon.trigger.onTooltipTriggered = OnTooltipTriggered;
        // This links the reveal chain: each icon's finished appearance asks for the next icon.
        cardIcon.OnCardIconAppeared += ShowNextCard;
        return cardIcon;
    }

    /// <summary>
    /// A level of 0 or below returns the rounded base damage. Higher levels double the base and add
    /// 10 percent per level after the first. Example: damage 10 at level 3 gives 10 × 2 × 1.1² =
    /// 24.2, rounded to 24.
    /// </summary>
    int CalculateWearponDamage(float damage, int level)
    {
        int iDamage = 0;
        if (level > 0)
        {
            iDamage = Mathf.RoundToInt(damage * 2.0f * Mathf.Pow(1.1f, level - 1));
        }
        else
        {
            iDamage = Mathf.RoundToInt(damage);
        }

        return iDamage;
    }

	#region Обработка кнопок внизу экрана

	public void OnExitButtonClicked()
	{
		SingletonMonoBehaviour<AudioService>.Instance.Play("common_tap");
        var startBattleAnywayWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<StartBattleAnywayWindow>();
        // Only the window's OK path reaches ExitSubmenuExitClicked; the callback is set before
        // Init.
        startBattleAnywayWindow.onOk = ExitSubmenuExitClicked;
        string body = "you_want_to_exit_battle";
        string header = "exit_battle";
        startBattleAnywayWindow.Init(header, body);
    }

    public void ExitSubmenuCancelClicked()
    {
        exitButtons.SetActive(false);
    }

    public void ExitSubmenuExitClicked()
    {
        // In environment 4 the battle is quit; anywhere else, leaving goes through Battle.Suicide.
        if (SingletonMonoBehaviour<Battle>.Instance.battleEnvironmentId == LastTutorialEnvironmentId)
        {
            SingletonMonoBehaviour<Battle>.Instance.QuitBattle();
        }
        else
        {
            SingletonMonoBehaviour<Battle>.Instance.Suicide();
        }
    }
    #endregion

    void OnTooltipTriggered()
    {
    }

    /// <summary>
    /// Changes the panel and its flag without touching the saved preference in the player cache.
    /// </summary>
    public void HideDownPanel()
    {
        CardsPanelAnimator.SetTrigger("Hide");

        cardsPanelActive = false;
    }

    public void ShowDownPanel()
    {
        CardsPanelAnimator.SetTrigger("Show");

        cardsPanelActive = true;
    }

    void Update()
    {
        // Скрыть меню эмоций при нажатии не по нему
        if (Input.GetMouseButtonDown(0))
        {
            if (RapidEffectPool.Instance != null)
            {
                // The tap effect is requested at the press's world position on every press,
                // whatever the panel state.
                var rTap = RapidEffectPool.Instance.GetEffect("Tap", Camera.main.ScreenToWorldPoint(Input.mousePosition), null);
            }
            // A press counts as outside the emoji panel when nothing is selected or the selected
            // object lacks the EmojiPanel tag. The panel then closes unless the end-of-battle
            // window is open.
            if (EventSystem.current.currentSelectedGameObject == null || EventSystem.current.currentSelectedGameObject.tag != "EmojiPanel")
            {
                if (! SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<EndBattleWindow>())
                {
                    HideChatMenu();
                }
            }
        }
    }

    public void StartShowingCards(bool reentered = false)
    {
        initialized = true;

        // The first tutorial mission has no card reveal or item drop, so the field is marked as
        // filled straight away.
        if (SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission())
        {
            allItemsAlreadyOnTheField = true;
            return;
        }

        ShowDownPanel();

        // With the tutorial active, exactly one finished tutorial mission and a fresh start (not a
        // reentry), the cards tab is made non-interactive.
        if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1 && !reentered)
        {   
            cardsTabButton.interactable = false;
        }

        this.reentered = reentered;

        // анимация появления первого энфорсмента
        if (playerCardIcons.Count > 0)
        {
            playerCardIcons[0].gameObject.SetActive(true);
            playerCardIcons[0].GetComponent<Animator>().SetTrigger("Show");
        }
        else
        {
            // With no player icons, ShowNextCard starts directly with the enemy icons, or finishes
            // at once if there are none either.
            ShowNextCard();
        }
    }

    /// <summary>
    /// Each call reveals at most one icon and returns. That icon's appearance callback calls back
    /// here, so the chain continues until every icon is active.
    /// </summary>
    public void ShowNextCard()
    {
        // Показ своих карт снизу-вверх
        for (int i = 0; i < playerCardIcons.Count; i++)
        {
            if (!playerCardIcons[i].gameObject.activeSelf)
            {
                playerCardIcons[i].gameObject.SetActive(true);
                playerCardIcons[i].GetComponent<Animator>().SetTrigger("Show");
                return;
            }
        }

        // Показ карт врагов сверху-вниз
        for (int i = enemyCardIcons.Count - 1; i >= 0; i--)
        {
            // Enemy icons are revealed from the last index down to the first.
            if (!enemyCardIcons[i].gameObject.activeSelf)
            {
                enemyCardIcons[i].gameObject.SetActive(true);
                enemyCardIcons[i].GetComponent<Animator>().SetTrigger("Show");
                return;
            }
        }

        // With all icons visible, the handler is removed from every icon so that later appearance
        // callbacks cannot start item collection again.
        for (int i = 0; i < playerCardIcons.Count; i++)
        {
            playerCardIcons[i].OnCardIconAppeared -= ShowNextCard;
        }
        for (int i = 0; i < enemyCardIcons.Count; i++)
        {
            if (enemyCardIcons[i].OnCardIconAppeared != null)
            {
                enemyCardIcons[i].OnCardIconAppeared -= ShowNextCard;
            }
        }

        // A fresh battle gathers field cells and starts the drop coroutine; a reentry assumes the
        // items are already in place.
        if (!reentered)
        {
            CollectPlayerItems();
            CollectEnemyPlayerItems();

            StartCoroutine(DropItems());
        }
        else
        {
            allItemsAlreadyOnTheField = true;
        }
    }

    public void CollectPlayerItems()
    {
        for (int i = 0; i < playerCardIcons.Count; i++)
        {
            // Keyed by icon index. Dictionary.Add throws if an index is already present, so this
            // must not run twice without the map being emptied.
            playerItems.Add(i, SingletonMonoBehaviour<Field>.Instance.GetCellOfType(playerCardIcons[i].id));
        }
    }

    public void CollectEnemyPlayerItems()
    {
        for (int i = 0; i < enemyCardIcons.Count; i++)
        {
            // Enemy cards the player also holds are skipped, so cells of a shared type fly only
            // from the player's icon. Keys keep the enemy icon's index and can have gaps.
            if (! playerCards.ContainsKey(enemyCardIcons[i].id))
            {
                enemyItems.Add(i, SingletonMonoBehaviour<Field>.Instance.GetCellOfType(enemyCardIcons[i].id));
            }
        }
    }

    IEnumerator DropItems()
    {
        // Example: two cards with 3 and 2 cells take 5 × 0.08 + 2 × 0.08 = 0.56 seconds in total.
        float smallTime = 0.08f;
        float bigTime = 0.08f;

        foreach (KeyValuePair<int, List<Cell>> itemList in playerItems)
		{
            for (int i = 0; i < itemList.Value.Count; i++)
			{
				GameObject go = Instantiate(flyingItemPrefab);
                go.transform.SetParent(playerCardIcons[itemList.Key].transform, false);
                FlyingItem item = go.GetComponent<FlyingItem>();
                // The last argument is true when both decks contain the card of the item in this
                // cell.
                item.Init(itemList.Value[i].AttachedItem.Id, itemList.Value[i], playerCards.ContainsKey(itemList.Value[i].AttachedItem.Id) && enemyCards.ContainsKey(itemList.Value[i].AttachedItem.Id));
                item.Fly(playerCardIcons[itemList.Key].transform.position, itemList.Value[i].transform.position);
				SingletonMonoBehaviour<AudioService>.Instance.Play("cells_flying");
                yield return new WaitForSeconds(smallTime);
			}

            yield return new WaitForSeconds(bigTime);
        }

        foreach (KeyValuePair<int, List<Cell>> itemList in enemyItems)
        {
            for (int i = 0; i < itemList.Value.Count; i++)
            {
                GameObject go = Instantiate(flyingItemPrefab);
                go.transform.SetParent(enemyCardIcons[itemList.Key].transform, false);
                FlyingItem item = go.GetComponent<FlyingItem>();
                item.Init(itemList.Value[i].AttachedItem.Id, itemList.Value[i], playerCards.ContainsKey(itemList.Value[i].AttachedItem.Id) && enemyCards.ContainsKey(itemList.Value[i].AttachedItem.Id));
                item.Fly(enemyCardIcons[itemList.Key].transform.position, itemList.Value[i].transform.position);
                SingletonMonoBehaviour<AudioService>.Instance.Play("cells_flying");
                yield return new WaitForSeconds(smallTime);
            }

            yield return new WaitForSeconds(bigTime);
        }

        allItemsAlreadyOnTheField = true;

        // After five or more finished tutorial missions, the panel closes again if the player last
        // closed it by hand, as recorded in cache.downPanelActive.
        if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count >= 5)
        {
            if (! SingletonMonoBehaviour<Player>.Instance.cache.downPanelActive)
            {
                HideDownPanel();
            }
        }
    }

    #region Обработка эмоций

    public void TemporaryDisableEmojiButtons()
    {
        // The pause length in seconds comes from the GameSettings balance document's row keyed
        // emotion_pause, read from its value attribute as a float.
        XmlNode node = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='emotion_pause']");
        float emojiPauseTime = node.GetFloat("value");

        StartCoroutine(TemporaryDisableEmojiButtonsCoroutine(emojiPauseTime));
    }

    IEnumerator TemporaryDisableEmojiButtonsCoroutine(float pauseTime)
    {
        // The CanvasGroup blocks every emoji button at once for pauseTime seconds.
        emojiButtonsCanvasGroup.interactable = false;

        yield return new WaitForSeconds(pauseTime);

        emojiButtonsCanvasGroup.interactable = true;
    }
    #endregion

    #region Обработка тултипов

    void HideCardsTooltips()
    {
        // Hides the tooltip on every card icon of both sides.
        for (int i = 0; i < playerCardIcons.Count; i++)
        {
            playerCardIcons[i].trigger.HideTip();
        }
        for (int i = 0; i < enemyCardIcons.Count; i++)
        {
            enemyCardIcons[i].trigger.HideTip();
        }
    }
    #endregion

    #region Работа панели эмоций

    // для скрытия/отображения панели эмоций
    public void HideChatMenu()
    {
        // Fires a trigger only on a real state change, so calls made on every tap in Update do not
        // queue extra Hide triggers.
        if (chatPanelActive)
        {
            chatPanelActive = false;
            EmojiPanelAnimator.SetTrigger("Hide");
        }
    }

    public void ShowChatMenu()
    {
        if (! chatPanelActive)
        {
            chatPanelActive = true;
            EmojiPanelAnimator.SetTrigger("Show");
        }
    }
    #endregion
}
