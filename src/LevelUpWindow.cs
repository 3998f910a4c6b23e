/*
 * Plays the level-up screen: the new level, the health gained since the previous level, and any
 * cards that unlock at this level. Init reads PersonLevels and CardParams from Balance, picks a
 * card-layout prefab by the number of unlocked cards, places the level info, card text and OK
 * button, and restarts the animator. Public animation callbacks move animationPhase forward, and
 * OnClick speeds up whichever phase is playing until the last one, where it closes. OnClose
 * refreshes the shop and cards pages and destroys the card layout.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LevelUpWindow : Window
{
    /// <summary>
    /// In these arrays, index 0 is used when no cards unlock (and, for the OK button and card text,
    /// up to three cards); index 1 is used for the level info whenever cards unlock and for the
    /// other two with more than three cards.
    /// </summary>
    public Transform[] CardsUnlockedTextPos = new Transform[2];
    public Transform[] LevelInfoPositions = new Transform[2];
    public Transform[] OkButtonPositions = new Transform[2];
    public Text playerLevel;  
    public GameObject CardsUnlockedText;
    public Transform LevelInfo;
    public Transform OkButton;
    public Transform InfoBlockRoot;     
    public UpgradeInfoBlock HPInfoBlock;
    public GameObject UpgradeInfoBlockPrefab;
    /// <summary>
    /// Indexed by card count minus one, so it needs a prefab for every count that CardParams can
    /// produce.
    /// </summary>
    public GameObject[] UnlockedCardsPositioning;
    public Transform stonesBack;

    List<int> UnlockedCardIds = new List<int>();
    int playerHP;

    int newLevel;
    int animationPhase = 0;     //0 - level field animation, 1 - card upgrade field animation, 2 - OK button animation, 3 - closing animation
    /// <summary>
    /// Card layout for the current showing; set only when cards unlock, and destroyed in OnClose.
    /// </summary>
    UnlockedCardPositioning currentCardsPositioning;

    public override void OnOpen()
    {
        base.OnOpen();

        Audio.AudioService.Instance.Play("sphere_opening_ambient");
        Audio.AudioService.Instance.Play("main_card_levelup");
    }

    public void Init()
    {
        Utils.ScaleForActualAspectRatio(App.Instance.canvasScaler, stonesBack);

        newLevel = Player.Instance.state.selfInfo.level;

        // Speed goes back to 1 because OnClick may have left the animator at 10 during an earlier
        // showing.
        GetComponent<Animator>().speed = 1;
        animationPhase = 0;
        playerLevel.text = newLevel.ToString();
        InitHPField();
        InitUnlockedCards();
        InitUnlockedCardsPositioning();
        GetComponent<Animator>().enabled = true;
    }

    private void InitHPField()
    {
        // The health block is built once and reused on later level-ups.
        if (HPInfoBlock == null)
        {           
            GameObject obj = Instantiate(UpgradeInfoBlockPrefab);
            obj.transform.SetParent(InfoBlockRoot, false);
            HPInfoBlock = obj.GetComponent<UpgradeInfoBlock>();
        }
        string xpath = string.Format("row[@level=\"{0}\"]", newLevel);
        var currentLevelXml = Balance.Instance.Docs["PersonLevels"].SelectSingleNode(xpath);
        xpath = string.Format("row[@level=\"{0}\"]", newLevel - 1);
        var prevLevelXml = Balance.Instance.Docs["PersonLevels"].SelectSingleNode(xpath);
        
        // Health gain is this level's health minus the previous level's. For example, 1200 at the
        // new level and 1100 before shows 1100 with +100, so a row for newLevel - 1 must exist.
        int remainderHP = currentLevelXml.GetInt("health");
        int prevHP = prevLevelXml.GetInt("health");

        HPInfoBlock.Init("health_points", "health_points", prevHP, remainderHP - prevHP);    
    }

    public override void OnClose()
    {
        base.OnClose();
        ShopPage.Instance.SetGoldOffers();
        ShopPage.Instance.SetChestOffers();

        CardsPage.Instance.UpdateWindow();
        if (currentCardsPositioning != null)
        {
            // Unsubscribes before destroying so the destroyed layout holds no reference back to
            // this window.
            currentCardsPositioning.OnAllCardsAnimationPlayed -= ShowOkButton;
            Destroy(currentCardsPositioning.gameObject);
        }

        Audio.AudioService.Instance.Stop("sphere_opening_ambient");
    }

    private void InitUnlockedCards()
    {
        UnlockedCardIds.Clear();
        // Collects every CardParams row whose player_level equals the new level, in document
        // order.
        string xpath = string.Format("row[@player_level=\"{0}\"]", newLevel);
        var cardsIdsToUnlock = Balance.Instance.Docs["CardParams"].SelectNodes(xpath);
        for (int i = 0; i < cardsIdsToUnlock.Count; i++)
        {
            int cardId = cardsIdsToUnlock[i].GetInt("id");
            UnlockedCardIds.Add(cardId);
        }
    }

    /// <summary>
    /// Reached either straight from LevelInfoAnimationFinished when no cards unlock, or through the
    /// card layout's OnAllCardsAnimationPlayed event.
    /// </summary>
    void ShowOkButton()
    {
        GetComponent<Animator>().speed = 1;
        animationPhase = 2;
        GetComponent<Animator>().SetTrigger("ShowOkButton");
    }

    private void InitUnlockedCardsPositioning()
    {      
        if (UnlockedCardIds.Count > 0)
        {
            LevelInfo.localPosition = LevelInfoPositions[1].localPosition;
            GameObject obj = Instantiate(UnlockedCardsPositioning[UnlockedCardIds.Count - 1]);
            obj.transform.SetParent(transform, false);
            // The layout is created inactive and only turned on in LevelInfoAnimationFinished, so
            // the cards animate after the level info.
            obj.SetActive(false);
            currentCardsPositioning = obj.GetComponent<UnlockedCardPositioning>();
            currentCardsPositioning.OnAllCardsAnimationPlayed += ShowOkButton;
            currentCardsPositioning.Init(UnlockedCardIds);
            CardsUnlockedText.SetActive(true);

            // More than three cards use the alternate positions for the OK button and the card
            // text.
            if (UnlockedCardIds.Count > 3)
            {
                OkButton.localPosition = OkButtonPositions[1].localPosition;
                CardsUnlockedText.transform.localPosition = CardsUnlockedTextPos[1].localPosition;
            }
            else 
            {
                OkButton.localPosition = OkButtonPositions[0].localPosition;
                CardsUnlockedText.transform.localPosition = CardsUnlockedTextPos[0].localPosition;
            }
        }
        else
        {
            OkButton.localPosition = OkButtonPositions[0].localPosition;
            LevelInfo.localPosition = LevelInfoPositions[0].localPosition;
            CardsUnlockedText.SetActive(false);
        }
    }

    public void LevelInfoAnimationFinished()
    {
        if (UnlockedCardIds.Count > 0)
        {
            animationPhase = 1;
            currentCardsPositioning.gameObject.SetActive(true);
            return;
        }
        ShowOkButton();
    }

    public void OkButtonAnimFinished()
    {
        // From here on, the next click closes the window.
        animationPhase = 3;
    }  
    
    /// <summary>
    /// A click never skips a phase; it only plays it ten times faster, and in phase 2 it speeds the
    /// card layout too when one exists.
    /// </summary>
    public void OnClick()
    {       
        if(animationPhase == 0)
            GetComponent<Animator>().speed = 10;
        if (animationPhase == 1)
            currentCardsPositioning.SetAnimationSpeed(10);
        if (animationPhase == 2)
        {
            if(currentCardsPositioning != null)
                currentCardsPositioning.SetAnimationSpeed(10);
            GetComponent<Animator>().speed = 10;
        }
        if (animationPhase == 3)
            Close();
    }

    public void StatShowing()
    {
        Audio.AudioService.Instance.Play("stat_showing");
    }
}
