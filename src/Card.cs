/*
 * Drives one card tile on the cards page: it draws icon, rarity, level and upgrade progress from
 * its CardState, shows only the parts that suit the card's place, and lets a collection card be
 * long-pressed and dragged onto another card. A press starts a coroutine that begins the drag
 * after a one-second hold, or at once if the card is already chosen for use. Update then moves the
 * card until the page scroll raises onRolled, and OnDrag does the same work on drag events. Both
 * highlight the card under the pointer by drawing it last and remembering its old sibling index.
 * OnPointerUp restores that index and hands the target to CardsPage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class Card : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerExitHandler
{
    public Image newBack;
    public Text newText;

    public Text inDeck;
    bool rayCastInfoCollected;

    public TouchButton button;
    public Image icon;
    public Text unlocksAt;
    public Text cardsRecieved;

    public Text cardName;
    public GameObject cardLevelBack;

    public Text cardLevel;
    public Text personLevel;

    public GameObject progressBack;
    public Text progress;
    /// <summary>
    /// Cards needed for the next level, set by UpdateProgress; InitProgressForMax sets it to
    /// int.MaxValue so a maxed card never compares as ready, and AddCardsToProgress shows a plain
    /// count when it is 0 or less.
    /// </summary>
    public int maxValue;
    public int currentValue;

    public Text notFound;

    public string cardLevelTextFormat;
    public string personLevelTextFormat;

    public GameObject cardLevelRoot;
    public Material grayScaledMaterial;
    public Material normalMaterial;

    /// <summary>
    /// Data the whole view is drawn from; MakeCardDragable replaces it with the Player's updated
    /// entry when a new card is first held.
    /// </summary>
    public CardState state;

    public int expForUpgrade;
    public int upgradeCost;

    public Action<Card> onClicked;
    public Image progressImage;
    public Image arrowImage;

    /// <summary>
    /// Index 0 is the in-progress look and index 1 the ready-to-upgrade look, as SetProgressValue
    /// and SetMaxProgressValue use them.
    /// </summary>
    public Sprite[] progressSprites = new Sprite[2];
    public Sprite[] arrowSprites = new Sprite[2];

    /// <summary>
    /// These rarity arrays are indexed by the rarity's numeric value minus one, so they assume
    /// rarities are numbered from 1 upward.
    /// </summary>
    public Color[] cardLevelTextColors = new Color[3];

    public Sprite cardLevelBackSprite;
    public Sprite[] cardLevelBackSprites = new Sprite[3];
    public Image cardBackImageBig;
    public Image cardBackImageSmall;
    public Image cardBackImageShop;

    public Color[] cardBackColors = new Color[3];

    public string description;

    public Text cardRarity;

    /// <summary>
    /// Records each Image's and Text's original raycastTarget before anything toggles it, so
    /// ToggleRaycasting(true) can restore those values.
    /// </summary>
    void Awake()
    {
        cardsRecieved.gameObject.SetActive(false);

        CollectRaycastInfo();
    }

    public void OnClicked()
    {
        // A tap is ignored while dragStarted is set, so dropping a card does not also open it.
        if (onClicked != null && !dragStarted)
        {
            SingletonMonoBehaviour<AudioService>.Instance.Play("common_tap");
            onClicked(this);
        }
    }

    private float cardPressedTime = 0f;
    /// <summary>
    /// Seconds the pointer must stay down before a collection card becomes draggable.
    /// </summary>
    private float timeToStartDrag = 1f;
    /// <summary>
    /// Id of the card highlighted as a drop target; 0 means none, so a card with id 0 cannot be
    /// highlighted.
    /// </summary>
    private int cardIdSelected = 0;
    /// <summary>
    /// Sibling index the highlighted card had before it was moved to last, used to put it back.
    /// </summary>
    private int cardSelectedSiblingIndex = 0;
    public void OnPointerDown(PointerEventData eventData)
    {
        // Only collection cards can be dragged; the coroutine is started by name so OnPointerExit
        // and OnPointerUp can stop it by the same name.
        if (state.place == CardPlace.Collection)
        {
            StartCoroutine("MakeCardDragable");
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving the card before the hold completes cancels the pending drag and resets the hold
        // timer.
        cardPressedTime = 0f;
        StopCoroutine("MakeCardDragable");
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (dragStarted)
        {
            // The page scroll was stopped and disabled when the drag began; it is enabled again
            // here.
            SingletonMonoBehaviour<Pages>.Instance.mfScroll.Stop();
            SingletonMonoBehaviour<Pages>.Instance.mfScroll.enabled = true;

            dragStarted = false;
            cardPressedTime = 0f;

            PointerEventData pointerData = new PointerEventData(EventSystem.current);
            pointerData.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(pointerData, results);

            // The first hit tagged Card whose id differs from this card is the drop target; its
            // sibling index is restored before CardsPage handles it, and the search stops there.
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].gameObject.tag == "Card")
                {
                    Card card = results[i].gameObject.GetComponent<Card>();
                    if (card.state.id != state.id)
                    {
                        results[i].gameObject.transform.SetSiblingIndex(cardSelectedSiblingIndex);
                        SingletonMonoBehaviour<CardsPage>.Instance.OnCardClicked(results[i].gameObject.GetComponent<Card>());
                        return;
                    }
                }
            }
            // Dropped on no other card, so the use panel is hidden.
            SingletonMonoBehaviour<CardsPage>.Instance.ShowUsePanel(false);
        }
        else
        {
            // Released before the hold finished, so the pending drag is cancelled.
            cardPressedTime = 0f;
            StopCoroutine("MakeCardDragable");
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (dragStarted)
        {
            // The card follows the pointer in world space at z 0, keeping the offset captured when
            // the drag began.
            Vector3 curPosition = new Vector3(Camera.main.ScreenToWorldPoint(Input.mousePosition).x, Camera.main.ScreenToWorldPoint(Input.mousePosition).y, 0);
            transform.position = curPosition + delta;

            PointerEventData pointerData = new PointerEventData(EventSystem.current);
            pointerData.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(pointerData, results);
            // Becomes true once any other card is found under the pointer during this event.
            bool isCardScammedOut = false;
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].gameObject.tag == "Card")
                {
                    Card card = results[i].gameObject.GetComponent<Card>();
                    if (card.state.id != state.id)
                    {
                        isCardScammedOut = true;
                        // Work is done only when the target changes: the previous target goes back
                        // to its saved index with the Tingle trigger, and the new one gets
                        // SelectedTingle and is drawn last. DeckCards is indexed here by sibling
                        // index.
                        if (cardIdSelected != card.state.id)
                        {
                            if (cardIdSelected != 0)
                            {
                                SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].transform.SetSiblingIndex(cardSelectedSiblingIndex);
                                SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].GetComponent<Animator>().SetTrigger("Tingle");
                            }

                            cardSelectedSiblingIndex = card.transform.GetSiblingIndex();
                            SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].GetComponent<Animator>().SetTrigger("SelectedTingle");
                            SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].transform.SetAsLastSibling();
                            cardIdSelected = card.state.id;
                            break;
                        }
                    }
                }
            }
            // The pointer has left every other card, so the previous target is restored and the
            // selection cleared.
            if (!isCardScammedOut && cardIdSelected != 0)
            {
                SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].transform.SetSiblingIndex(cardSelectedSiblingIndex);
                SingletonMonoBehaviour<CardsPage>.Instance.DeckCards[cardSelectedSiblingIndex].GetComponent<Animator>().SetTrigger("Tingle");
                cardIdSelected = 0;
            }
        }
    }

    /// <summary>
    /// Adds the frame time to the hold counter until it reaches timeToStartDrag. If this card is
    /// already CardsPage's card for use, the counter starts at the limit and there is no wait.
    /// </summary>
    IEnumerator MakeCardDragable()
    {
        if (SingletonMonoBehaviour<CardsPage>.Instance.cardIdForUse == state.id)
        {
            cardPressedTime = timeToStartDrag;
        }
        while (cardPressedTime < timeToStartDrag)
        {
            cardPressedTime += Time.deltaTime;
            yield return null;
        }
        // Holding a new card marks it as seen: isNew is cleared, its id goes into the cache's
        // newCards list, and the cache is saved. The updated value is written back to both this
        // card and the Player before the new badges are hidden.
        if (SingletonMonoBehaviour<Player>.Instance.foundCards.ContainsKey(state.id))
        {
            if (SingletonMonoBehaviour<Player>.Instance.foundCards[state.id].isNew)
            {
                CardState cs = SingletonMonoBehaviour<Player>.Instance.foundCards[state.id];
                cs.isNew = false;
                SingletonMonoBehaviour<Player>.Instance.cache.newCards.Add(cs.id);
                SingletonMonoBehaviour<Player>.Instance.SaveCache();
                state = cs;
                SingletonMonoBehaviour<Player>.Instance.foundCards[state.id] = cs;
                newBack.gameObject.SetActive(false);
                newText.gameObject.SetActive(false);
            }
        }
        SingletonMonoBehaviour<CardsPage>.Instance.cardIdForUse = state.id;
        SingletonMonoBehaviour<CardsPage>.Instance.TingleCards();
        SingletonMonoBehaviour<CardsPage>.Instance.HideMenus();

        // Offset from pointer to card, flattened to z 0, so the card does not jump onto the
        // pointer when it starts moving.
        delta = transform.position - Camera.main.ScreenToWorldPoint(Input.mousePosition);
        delta = new Vector3(delta.x, delta.y, 0);

        dragStarted = true;

        // Scrolling is stopped and disabled so the page stays still during the drag. Subscribing
        // OnRolled and setting updatePositionWithoutDrag lets Update move the card until the
        // scroll raises onRolled.
        SingletonMonoBehaviour<Pages>.Instance.mfScroll.Stop();
        SingletonMonoBehaviour<Pages>.Instance.mfScroll.enabled = false;
        SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>().onRolled += OnRolled;
        updatePositionWithoutDrag = true;
        SingletonMonoBehaviour<CardsPage>.Instance.StartDraging();
    }

    /// <summary>
    /// Ends the movement driven by Update and unsubscribes itself, so it runs at most once per
    /// subscription.
    /// </summary>
    public void OnRolled()
    {
        updatePositionWithoutDrag = false;
        SingletonMonoBehaviour<CardsPage>.Instance.GetComponent<MyFuckingScroll>().onRolled -= OnRolled;
    }

    public void UpdateIcon()
    {
        // Sprite and title are looked up by id; for example, id 12 gives sprite Card_12 and key
        // CellType_title_12. The name and rarity labels are filled but left hidden.
        icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + state.id);

        cardName.GetComponent<Localizator>().key = "CellType_title_" + state.id;
        cardName.GetComponent<Localizator>().Localize();
        cardName.gameObject.SetActive(false);

        // An Unknown rarity is shown as Common, and the state itself is changed so later
        // rarity-indexed lookups get a valid index.
        if (state.rarity == CardRarity.Unknown)
            state.rarity = CardRarity.Common;

        cardRarity.GetComponent<Localizator>().key = state.rarity.ToString().ToLower();
        cardRarity.GetComponent<Localizator>().Localize();
        cardRarity.color = this.cardBackColors[(int)state.rarity - 1];
        cardRarity.gameObject.SetActive(false);
    }

    public void UpdateLevel()
    {
        cardLevel.text = String.Format(cardLevelTextFormat, state.level);
    }

    public void UpdateProgress()
    {
        // A maxed card gets the full bar. Otherwise the next level's balance node supplies the
        // required count, the exp and the price.
        if (state.level == SingletonMonoBehaviour<Balance>.Instance.GetMaxCardLevel(state.rarity))
        {
            InitProgressForMax();
        }
        else
        {
            maxCardsText.SetActive(false);

            XmlNode curCardLevel = SingletonMonoBehaviour<Balance>.Instance.GetCardUpgradeNode(state.rarity, state.level + 1);
            // Without a balance entry for the next level, the error is logged and maxValue,
            // currentValue and the bar keep their previous values.
            if (curCardLevel == null)
            {
                Debug.LogError(string.Format("No state for card rarity {0} level {1}!", state.rarity, state.level + 1));
                return;
            }
            int max = curCardLevel.GetInt("need_amount");
            expForUpgrade = curCardLevel.GetInt("exp");
            upgradeCost = curCardLevel.GetInt("price");

            maxValue = max;
            currentValue = state.count;

            // Example: 7 cards needing 10 gives a fill of 0.7 and text 7/10; 12 needing 10 shows
            // the full ready bar with 12/10.
            if (state.count >= max)
            {
                SetMaxProgressValue();
            }
            else
            {
                SetProgressValue((float)currentValue / maxValue);
            }
            progress.text = string.Format("{0}/{1}", state.count, max);
            progress.GetComponent<Localizator>().FitText();
        }
    }
    
    /// <summary>
    /// Switches to the ready sprites and fills the bar; animator triggers are set only on objects
    /// that are active.
    /// </summary>
    private void SetMaxProgressValue()
    {
        arrowImage.sprite = arrowSprites[1];
        if (arrowImage.gameObject.activeSelf)
        {
            arrowImage.GetComponent<Animator>().SetTrigger("PlayAnimation");
        }
        progressImage.sprite = progressSprites[1];
        if (progressImage.gameObject.activeSelf)
        {
            progressImage.GetComponent<Animator>().SetTrigger("PlayAnimation");
        }
        progressImage.fillAmount = 1f;
    }

    /// <summary>
    /// Switches to the in-progress sprites, stops their animations and sets the fill fraction.
    /// </summary>
    private void SetProgressValue(float fillAmount)
    {
        arrowImage.sprite = arrowSprites[0];
        if (arrowImage.gameObject.activeSelf)
        {
            arrowImage.GetComponent<Animator>().SetTrigger("StopAnimation");
        }
        progressImage.sprite = progressSprites[0];
        if (progressImage.gameObject.activeSelf)
        {
            progressImage.GetComponent<Animator>().SetTrigger("StopAnimation");
        }
        progressImage.fillAmount = fillAmount;
    }

    public GameObject maxCardsText;

    /// <summary>
    /// At max level the arrow, the count text and the bar's animator are turned off and the bar
    /// shows full. maxValue becomes int.MaxValue, so nothing compares as ready to upgrade.
    /// </summary>
    private void InitProgressForMax()
    {
        maxCardsText.SetActive(true);
        arrowImage.gameObject.SetActive(false);
        progressImage.sprite = progressSprites[1];
        progressImage.GetComponent<Animator>().enabled = false;
        progressImage.fillAmount = 1f;
        progress.gameObject.SetActive(false);
        maxValue = int.MaxValue;
    }

    /// <summary>
    /// Reads state.rarity for array indexes, so UpdateAll runs it after UpdateIcon has replaced an
    /// Unknown rarity.
    /// </summary>
    public void UpdatePlaceAdaptation()
    {
        // Offer cards only display, so every raycast target on them is switched off.
        if (state.place == CardPlace.MenuOffer)
        {
            ToggleRaycasting(false);
        }
        // Awake normally collects this already; the check covers a call made before Awake ran.
        if (!rayCastInfoCollected)
            CollectRaycastInfo();

        icon.material = (state.place == CardPlace.NotFound) ? grayScaledMaterial : normalMaterial;
        inDeck.gameObject.SetActive(state.place == CardPlace.Deck);
        if (state.place == CardPlace.Deck)
        {
            icon.color = Color.gray;
        }
        else
        {
            icon.color = Color.white;
        }
        if (state.place == CardPlace.MenuOffer)
        {
            newBack.gameObject.SetActive(false);
            newText.gameObject.SetActive(false);
        }
        // The level shows in the Deck, Collection and InDeck places, and progress shows everywhere
        // except NotFound.
        SetCardLevelVisible((state.place == CardPlace.Deck) || (state.place == CardPlace.Collection) || (state.place == CardPlace.InDeck));
        SetProgressVisible(state.place != CardPlace.NotFound);

        // Example: a card needing person level 5 while the player is level 3 shows the unlock
        // level when not found; at player level 6 it shows the not-found label instead.
        int personLevel = SingletonMonoBehaviour<Balance>.Instance.GetPersonLevelForUnlock(state.id);
        bool hasRequirePersonLevel = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level >= personLevel;

        if (!hasRequirePersonLevel)
            this.personLevel.GetComponent<Localizator>().Localize(personLevel);

        SetPersonLevelVisible((state.place == CardPlace.NotFound) && !hasRequirePersonLevel);
        // Reads personLevel's active state, so it must come after SetPersonLevelVisible.
        unlocksAt.gameObject.SetActive(this.personLevel.gameObject.activeSelf);

        notFound.gameObject.SetActive((state.place == CardPlace.NotFound) && hasRequirePersonLevel);

        // The level back sprite and text color follow rarity only while the level root is shown.
        if (cardLevelRoot.activeSelf)
        {
            var image = cardLevelRoot.GetComponent<Image>();

            image.sprite = cardLevelBackSprites[(int) state.rarity - 1];
            this.cardLevel.color = this.cardLevelTextColors[(int) state.rarity - 1];
        }

        // One of the big, small and shop backs is shown for each of these places and tinted by
        // rarity. Places not handled here leave the backs as they were.
        if ((state.place == CardPlace.Deck) || (state.place == CardPlace.Collection) || (state.place == CardPlace.InDeck))
        {
            newBack.gameObject.SetActive(state.isNew);
            newText.gameObject.SetActive(state.isNew);

            cardBackImageSmall.gameObject.SetActive(false);
            cardBackImageShop.gameObject.SetActive(false);
            cardBackImageBig.gameObject.SetActive(true);

            cardBackImageBig.color = cardBackColors[(int)state.rarity - 1];
        }

        if (state.place == CardPlace.NotFound)
        {
            newBack.gameObject.SetActive(false);
            newText.gameObject.SetActive(false);

            cardBackImageBig.gameObject.SetActive(false);
            cardBackImageShop.gameObject.SetActive(false);
            cardBackImageSmall.gameObject.SetActive(true);

            cardBackImageSmall.color = cardBackColors[(int) state.rarity - 1];
        }

        if (state.place == CardPlace.MenuOffer)
        {
            cardBackImageBig.gameObject.SetActive(false);
            cardBackImageShop.gameObject.SetActive(true);
            cardBackImageSmall.gameObject.SetActive(false);

            cardBackImageShop.color = cardBackColors[(int) state.rarity - 1];
        }

    }

    /// <summary>
    /// Arrow and count text also stay hidden at max level, where InitProgressForMax has taken over
    /// the bar.
    /// </summary>
    public void SetProgressVisible(bool visible)
    {
        progressBack.gameObject.SetActive(visible);
        progressImage.gameObject.SetActive(visible);

        arrowImage.gameObject.SetActive(visible && state.level != SingletonMonoBehaviour<Balance>.Instance.GetMaxCardLevel(state.rarity));
        progress.gameObject.SetActive(visible && state.level != SingletonMonoBehaviour<Balance>.Instance.GetMaxCardLevel(state.rarity));
    }

    public void SetCardLevelVisible(bool visible)
    {
        cardLevelBack.gameObject.SetActive(visible);
        cardLevel.gameObject.SetActive(visible);
    }

    public void SetPersonLevelVisible(bool visible)
    {
        personLevel.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Order matters: UpdateIcon replaces an Unknown rarity before UpdateProgress and
    /// UpdatePlaceAdaptation use it for lookups and array indexes.
    /// </summary>
    public void UpdateAll()
    {
        UpdateIcon();
        UpdateLevel();
        UpdateProgress();
        UpdatePlaceAdaptation();
    }

    /// <summary>
    /// Clears first because Dictionary.Add throws on a key already present, so collecting a second
    /// time would otherwise fail.
    /// </summary>
    void CollectRaycastInfo()
    {
        imagesRaycasting.Clear();
        textsRaycasting.Clear();

        Utils.DoIterate(this.gameObject, (g) =>
        {
            var image = g.GetComponent<Image>();
            if (image != null)
            {
                imagesRaycasting.Add(image, image.raycastTarget);
            }

            var text = g.GetComponent<Text>();
            if (text != null)
            {
                textsRaycasting.Add(text, text.raycastTarget);
            }
        });

        rayCastInfoCollected = true;
    }

    /// <summary>
    /// Original raycastTarget for each component, keyed by the component. ToggleRaycasting reads
    /// these with the indexer, which throws for a component added after collection.
    /// </summary>
    private Dictionary<Image, bool> imagesRaycasting = new Dictionary<Image, bool>();
    private Dictionary<Text, bool> textsRaycasting = new Dictionary<Text, bool>();

    /// <summary>
    /// Turning raycasting on restores each recorded value rather than forcing true; turning it off
    /// forces false.
    /// </summary>
    public void ToggleRaycasting(bool on)
    {
        Utils.DoIterate(this.gameObject, (g) =>
        {
            var image = g.GetComponent<Image>();
            if (image != null)
            {
                image.raycastTarget = on ? imagesRaycasting[image] : false;
            }

            var text = g.GetComponent<Text>();
            if (text != null)
            {
                text.raycastTarget = on ? textsRaycasting[text] : false;
            }
        });
    }

    /// <summary>
    /// Places the card at the start and eases it toward endPosition, which must be set before the
    /// call.
    /// </summary>
    public void StartMovingCard(Vector3 _startPosition)
    {
        transform.position = _startPosition;
        StartCoroutine(MoveCard());
    }

    public Vector3 endPosition = Vector3.zero;
    public float movingCoef = 1f;

    /// <summary>
    /// Each frame covers the fraction Time.deltaTime * movingCoef of the remaining distance, about
    /// 1.7% at 60 fps with a coefficient of 1. It stops once the squared distance is 0.001 or less,
    /// which is about 0.03 units.
    /// </summary>
    IEnumerator MoveCard()
    {
        while ((transform.position - endPosition).sqrMagnitude > 0.001)
        {
            transform.position = Vector3.Lerp(transform.position, endPosition, Time.deltaTime * movingCoef);
            yield return null;
        }
    }

    int oldValue = 0;
    int newValue = 0;
    float currValue = 0f;
    float timePassed = 0;

    /// <summary>
    /// Starts animating the shown count from _oldValue to _newValue.
    /// </summary>
    public void AddCardsProgress(int _oldValue, int _newValue)
    {
        oldValue = _oldValue;
        newValue = _newValue;
        StartCoroutine(AddCardsToProgress());
    }

    /// <summary>
    /// Lerp's t is timePassed/2, so the value reaches newValue after two seconds; from 3 to 9 it
    /// shows 6 after one second. Lerp clamps t, so currValue lands exactly on newValue and the loop
    /// ends.
    /// </summary>
    IEnumerator AddCardsToProgress()
    {
        while (currValue < newValue)
        {
            timePassed += Time.deltaTime;

            currValue = Mathf.Lerp(oldValue, newValue, timePassed / 2);
            currentValue = Mathf.FloorToInt(currValue);
            // With a known requirement, the bar and the count over maxValue update and switch to
            // the ready look once the floored count reaches it; otherwise only the count is shown.
            if (maxValue > 0)
            {
                if (currentValue < maxValue)
                {
                    SetProgressValue(1f * currValue / maxValue);
                }
                else
                {
                    SetMaxProgressValue();
                }
                progress.text = currentValue + "/" + maxValue;
                progress.GetComponent<Localizator>().FitText();
            }
            else
            {
                progress.text = currentValue.ToString();
            }
            yield return null;
        }
    }

    private Vector3 delta;
    bool dragStarted = false;
    /// <summary>
    /// Set when a drag begins and cleared by OnRolled; while it is set, Update moves the card every
    /// frame even without drag events.
    /// </summary>
    bool updatePositionWithoutDrag = false;

    /// <summary>
    /// Repeats OnDrag's follow-and-highlight work each frame, but finds cards in allCards by id
    /// instead of in DeckCards by sibling index.
    /// </summary>
    void Update()
    {
        if (updatePositionWithoutDrag)
        {
            if (dragStarted)
            {
                Vector3 curPosition = new Vector3(Camera.main.ScreenToWorldPoint(Input.mousePosition).x, Camera.main.ScreenToWorldPoint(Input.mousePosition).y, 0);
                transform.position = curPosition + delta;

                PointerEventData pointerData = new PointerEventData(EventSystem.current);
                pointerData.position = Input.mousePosition;
                List<RaycastResult> results = new List<RaycastResult>();
                EventSystem.current.RaycastAll(pointerData, results);
                bool isCardScammedOut = false;

                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i].gameObject.tag == "Card")
                    {
                        Card card = results[i].gameObject.GetComponent<Card>();
                        if (card.state.id != state.id)
                        {
                            isCardScammedOut = true;
                            if (cardIdSelected != card.state.id)
                            {
                                if (cardIdSelected != 0)
                                {
                                    SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardIdSelected].transform.SetSiblingIndex(cardSelectedSiblingIndex);
                                    SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardIdSelected].GetComponent<Animator>().SetTrigger("Tingle");
                                }

                                SingletonMonoBehaviour<CardsPage>.Instance.allCards[card.state.id].GetComponent<Animator>().SetTrigger("SelectedTingle");
                                cardSelectedSiblingIndex = SingletonMonoBehaviour<CardsPage>.Instance.allCards[card.state.id].transform.GetSiblingIndex();
                                SingletonMonoBehaviour<CardsPage>.Instance.allCards[card.state.id].transform.SetAsLastSibling();
                                cardIdSelected = card.state.id;
                                break;
                            }
                        }
                    }
                }
                if (!isCardScammedOut && cardIdSelected != 0)
                {
                    SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardIdSelected].transform.SetSiblingIndex(cardSelectedSiblingIndex);
                    SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardIdSelected].GetComponent<Animator>().SetTrigger("Tingle");
                    cardIdSelected = 0;
                }
            }
        }
    }
}
