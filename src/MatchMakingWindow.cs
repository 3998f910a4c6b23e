/*
 * Shows a matchmaking wait screen with a live elapsed-time label and rotating tips. Init records
 * when the search began, rebuilds the playable card list from the CardParams balance table and
 * starts a coroutine. Every frame, that coroutine updates the elapsed-time label and switches to a
 * new random tip when the interval runs out. Each tip is a card, environment item or text entry,
 * chosen by ShowTip with fixed weights and shown in one of three tip views while the other two are
 * hidden. The coroutine and manual tip clicks share timePassed, so any tip change restarts the
 * switch countdown.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;

public class MatchMakingWindow : Window
{
    public Text messageText;
    public Button cancelButton;
    public CardIconNameDescription cardTipTrick;
    public CardIconNameDescription environmentTipTrick;
    public CardIconNameDescription textTipTrick;
    public Image hazeImage;
    public PriceFormatter waitingTimeFormatter;

    private DateTime startMatchMakingTime;
    private Coroutine showTipsTricksCoroutine;
    public Action OnCancel;

    public Localizator playersOnlineLocalizator;
    public GameObject windowContent;

    enum TipTrickType
    {
        UNKNOWN,
        CARD,
        ENVIRONMENT,
        TEXT
    }

    enum TextTips
    {
        TextTip1 = 1,
        TextTip2,
        TextTip3,
        TextTip4,
        TextTip5,
        TextTip6,
        TextTip7,
        TextTip8,
        TextTip9,
        TextTip10,
        TextTip11,
        TextTip12,
        TextTip13,
        TextTip14,
        TextTip15,
        TextTip16,
        TextTip17,
        TextTip18,
        TextTip19,
        TextTip20,
        TextTip21,
        TextTip22,
        TextTip23,
        TextTip24,
        TextTip25,
        TextTip26,
        TextTip27,
        TextTip28,
        TextTip29,
        TextTip30,
        TextTip31
    }

    /// <summary>
    /// currentTipType and tipItemId remember the tip on screen, so the next pick of the same kind
    /// can leave it out of the draw.
    /// </summary>
    private TipTrickType currentTipType;
    private int tipItemId;

    /// <summary>
    /// Filled by InitBattleItems on every Init, so it holds only the card rows marked playable at
    /// that time.
    /// </summary>
    List<BattleItem> cardItems = new List<BattleItem>();
    List<BattleItem> environmentItems = new List<BattleItem>{
        BattleItem.PITFALL_TRAP,
        BattleItem.TOTEM_RAGE_POTION
    };

    /// <summary>
    /// Each value is a TextTips id from 1 to 31, which ShowTextTip passes to the text tip view
    /// together with two key prefixes.
    /// </summary>
    List<TextTips> textTipsItems = new List<TextTips>
    {
        TextTips.TextTip1,
        TextTips.TextTip2,
        TextTips.TextTip3,
        TextTips.TextTip4,
        TextTips.TextTip5,
        TextTips.TextTip6,
        TextTips.TextTip7,
        TextTips.TextTip8,
        TextTips.TextTip9,
        TextTips.TextTip10,
        TextTips.TextTip11,
        TextTips.TextTip12,
        TextTips.TextTip13,
        TextTips.TextTip14,
        TextTips.TextTip15,
        TextTips.TextTip16,
        TextTips.TextTip17,
        TextTips.TextTip18,
        TextTips.TextTip19,
        TextTips.TextTip20,
        TextTips.TextTip21,
        TextTips.TextTip22,
        TextTips.TextTip23,
        TextTips.TextTip24,
        TextTips.TextTip25,
        TextTips.TextTip26,
        TextTips.TextTip27,
        TextTips.TextTip28,
        TextTips.TextTip29,
        TextTips.TextTip30,
        TextTips.TextTip31
    };

    void OnApplicationFocus(bool focus)
    {
        if (!focus)
        {
        }
    }

    /// <summary>
    /// ShowTip checks one random value against running totals: card up to 0.4, environment up to
    /// 0.6, text above that. probabilityText is not read.
    /// </summary>
    float probabilityEnv = 0.2f;
    float probabilityCard = 0.4f;
    float probabilityText = 0.4f;
    float timePassed = 0;

    /// <summary>
    /// Makes the counter visible. Init hides it again, so it shows only once a count has arrived
    /// for the current search.
    /// </summary>
    public void SetOnlinePlayers(int playersOnline)
    {
        playersOnlineLocalizator.gameObject.SetActive(true);
        playersOnlineLocalizator.Localize(playersOnline);
    }

    public void Init(DateTime startMatchMakingTime)
    {
        playersOnlineLocalizator.gameObject.SetActive(false);
        this.startMatchMakingTime = startMatchMakingTime;

        // Stops the previous loop, so a repeated Init does not leave two coroutines updating the
        // label and switching tips.
        if (showTipsTricksCoroutine != null)
            StopCoroutine(showTipsTricksCoroutine);

        // The card list must be ready before the coroutine starts, because the coroutine's first
        // step is ShowTip, which may pick a card.
        InitBattleItems();
        showTipsTricksCoroutine = StartCoroutine(ShowTipsAndTrics());


        cancelButton.gameObject.SetActive(true);
    }

    void InitBattleItems()
    {
        cardItems.Clear();
        string xpath = string.Format("row");
        // Every CardParams row is read, its id is cast to BattleItem, and only rows with playable
        // above 0 are kept. The Clear above keeps repeated Inits from adding duplicates.
        XmlNodeList rows = Balance.Instance.Docs["CardParams"].SelectNodes(xpath);
        for (int i = 0; i < rows.Count; i++)
        {
            int key = rows[i].GetInt("id");
            int playable = rows[i].GetInt("playable");
            if (playable > 0)
            {
                cardItems.Add((BattleItem)key);
            }
        }
    }

    public void StopTipsTricksAndTimer()
    {
        // Only the coroutine stops, so the elapsed-time label keeps its last value.
        if (showTipsTricksCoroutine != null)
            StopCoroutine(showTipsTricksCoroutine);
    }

    IEnumerator ShowTipsAndTrics()
    {
        ShowTip();

        // The switch interval, in seconds, is read from GameSettings each time the coroutine
        // starts.
        string xpath = "row[@key=\"matchmaking_client_tips_time\"]";
        XmlNode xnRow = Balance.Instance.Docs["GameSettings"].SelectSingleNode(xpath);
        int swithTipsTime = xnRow.GetInt("value");
        timePassed = 0f;

        while (true)
        {
            // Elapsed time is measured on the wall clock from startMatchMakingTime, so it stays
            // correct even after skipped frames. It is localized into the formatter's text and
            // then reformatted.
            var waitingTime = DateTime.Now.Subtract(startMatchMakingTime);
            var loc = waitingTimeFormatter.priceText.GetComponent<Localizator>();
            Utils.LocalizeTimeSpan(waitingTime, ref loc);
            waitingTimeFormatter.Format();

            // Frame times add up until they pass the interval. With an interval of 10, the tip
            // changes on the first frame after 10 seconds.
            timePassed += Time.deltaTime;
            if (timePassed > swithTipsTime)
            {
                timePassed = 0f;
                ShowTip();
            }

            yield return null;
        }
    }

    public void OnChangeTipClick()
    {
        ShowTip();
    }

    void ShowTip()
    {
        // Resetting here means a manual click also restarts the countdown for the automatic
        // switch.
        timePassed = 0;

        float randNumber = UnityEngine.Random.value;
        // For example, a value of 0.5 is above 0.4 but not above 0.6, so an environment tip is
        // shown.
        if (randNumber <= probabilityCard)
            ShowCardTip();
        else if (randNumber <= probabilityCard + probabilityEnv)
            ShowEnvTip();
        else
            ShowTextTip();
    }

    void ShowCardTip()
    {
        var rnd = new System.Random();
        int nextTipItemId = 1;
        if (currentTipType == TipTrickType.CARD)
        {
            // The current card is removed before the draw, so the same card is not shown twice in
            // a row. It is then added back at the end of the list.
            cardItems.Remove((BattleItem)tipItemId);
            nextTipItemId = (int)cardItems[rnd.Next(cardItems.Count)];
            cardItems.Add((BattleItem)tipItemId);
        }
        else
        {
            nextTipItemId = (int)cardItems[rnd.Next(cardItems.Count)];
        }

        currentTipType = TipTrickType.CARD;
        tipItemId = nextTipItemId;

        cardTipTrick.gameObject.SetActive(true);
        environmentTipTrick.gameObject.SetActive(false);
        textTipTrick.gameObject.SetActive(false);

        cardTipTrick.Init(nextTipItemId);
    }

    void ShowEnvTip()
    {
        var rnd = new System.Random();
        int nextTipItemId = (int)BattleItem.ENVIRONMENT_OVERCLOCKING;
        if (currentTipType == TipTrickType.ENVIRONMENT)
        {
            // The current item is removed before the draw and added back afterwards, so the same
            // item is not shown twice in a row.
            environmentItems.Remove((BattleItem)tipItemId);
            nextTipItemId = (int)environmentItems[rnd.Next(environmentItems.Count)];
            environmentItems.Add((BattleItem)tipItemId);
        }
        else
        {
            nextTipItemId = (int)environmentItems[rnd.Next(environmentItems.Count)];
        }

        currentTipType = TipTrickType.ENVIRONMENT;
        tipItemId = nextTipItemId;

        cardTipTrick.gameObject.SetActive(false);
        environmentTipTrick.gameObject.SetActive(true);
        textTipTrick.gameObject.SetActive(false);

        environmentTipTrick.Init(nextTipItemId);
    }

    void ShowTextTip()
    {
        var rnd = new System.Random();
        int nextTipItemId = 1;
        if (currentTipType == TipTrickType.TEXT)
        {
            // The current text tip is removed before the draw and added back afterwards, so the
            // same tip is not shown twice in a row.
            textTipsItems.Remove((TextTips)tipItemId);
            nextTipItemId = (int)textTipsItems[rnd.Next(textTipsItems.Count)];
            textTipsItems.Add((TextTips)tipItemId);
        }
        else
        {
            nextTipItemId = (int)textTipsItems[rnd.Next(textTipsItems.Count)];
        }

        currentTipType = TipTrickType.TEXT;
        tipItemId = nextTipItemId;

        cardTipTrick.gameObject.SetActive(false);
        environmentTipTrick.gameObject.SetActive(false);
        textTipTrick.gameObject.SetActive(true);

        textTipTrick.Init(nextTipItemId, "ServerMessages_tips_and_tricks_", "TipTrick_");
    }

    public void OnCancelMatchmaking()
    {
        // With no subscriber, pressing cancel does nothing.
        if (OnCancel != null)
            OnCancel();
    }
}
