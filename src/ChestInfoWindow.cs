/*
 * Shows a popup for one chest slot and picks one of three views from the chest's status and the
 * chestInProgress flag: start unlocking, pay gems to open, or a live countdown. Init finds the
 * chest in Player.Instance.chests by slot id and builds the chest icon on first use. It then hides
 * every registered component and turns on only the widgets the chosen view needs. The countdown
 * view starts a coroutine that refreshes the remaining time and gem price each second, and it
 * calls onChestUnlocked once the chest stops counting down. ReInit repeats Init with the stored
 * slot id, and OnClose drops both callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ChestInfoWindow : Window
{
    /// <summary>
    /// ResetComponents deactivates each entry, so a widget missing from this list can stay visible
    /// from the previous view.
    /// </summary>
    public List<GameObject> allComponents = new List<GameObject>();      //Always need to be filled with all children
    public GameObject textBackImage;
    public Button speedUpButton;
    public Button startOpenButton;
    public Animator speedUpRequestInProgressIndicator;
    public Animator startOpenRequestInProgressIndicator;
    public GameObject chestPrefab;
    public Transform container;

    /// <summary>
    /// Built once by PreInit and reused; null means it has not been built yet.
    /// </summary>
    ChestOfferIcon chestIcon;

    /// <summary>
    /// Kept so ReInit can rebuild the window without the caller passing the slot again.
    /// </summary>
    int slotId = 0;

    public Text openText;
    public Text startUnlockText;
    public Text anotherUnlockProgress;
    public Text openNow;
    public PriceFormatter openNowPrice;
    public Text unlockingTakes;
    public PriceFormatter unlockingTakesTime;

    public Player.Chest chest;
    public bool chestInProgress;
    public Action<int> onClick;
    public Action onChestUnlocked;

    /// <summary>
    /// Passing false to SetParent keeps the prefab's local transform values, so the icon sits in
    /// container's layout and not at its world position.
    /// </summary>
    void PreInit()
    {
        GameObject go = Instantiate(chestPrefab);
        go.transform.SetParent(container, false);
        chestIcon = go.GetComponent<ChestOfferIcon>();
    }

    /// <summary>
    /// Hides the icon and all listed components; each Init* view method then re-enables only its
    /// own subset.
    /// </summary>
    void ResetComponents()
    {
        chestIcon.gameObject.SetActive(false);
        for (int i = 0; i < allComponents.Count; ++i)
        {
            allComponents[i].SetActive(false);
        }
    }

    public void ReInit(bool chestInProgress)
    {
        Init(slotId, chestInProgress);
    }

    public void Init(int slotId, bool chestInProgress)
    {
        this.slotId = slotId;
        this.chestInProgress = chestInProgress;
        // A chest with this slot id must already be in the list, because chest is dereferenced
        // below without a null check.
        chest = Player.Instance.chests.Find(c => c.slotId == slotId);

        if (chestIcon == null)
            PreInit();
        ResetComponents();
        // Stops the countdown left running by an earlier Init.
        StopAllCoroutines();

        // A negative chest type selects the tutorial icon setup.
        if (chest.type < 0)
            chestIcon.InitTutorial(chest.type);
        else
            chestIcon.Init(chest.type);
        // With chestInProgress true: an in_progress chest whose unlock time is still ahead gets
        // the countdown, one whose time has passed closes the window, and a locked chest gets the
        // pay-to-open view. Any other status selects no view and does not close. With
        // chestInProgress false, only a locked chest is shown; anything else closes.
        if (chestInProgress)
        {
            if (chest.status == "in_progress")
            {
                if (chest.unlockTime > ServerTimer.Instance.CurrentTime)
                    InitOpeningInProgressChest(chest.type);
                else
                    Close();
            }
            else if( chest.status == "locked")
            {
                InitOpenForMoneyChest(chest.type);
            }
        }
        else if(chest.status == "locked")
            InitStartOpeningChest(chest.type);
        else
            Close();

        // Only during the tutorial, with exactly one finished tutor mission and the start-opening
        // view showing, the hand pointer is reset and pointed at the start-open button.
        if (Balance.Instance.IsTutorialActive && Player.Instance.state.selfInfo.finishedTutorMissions.Count == 1 && !chestInProgress && chest.status == "locked")
        {
            HandClicking.Instance.Hide();
            HandClicking.Instance.Unblock();
            HandClicking.Instance.Show(startOpenButton.transform.position, false, false);
            HandClicking.Instance.Block(new List<Image>() { startOpenButton.GetComponent<Image>() });
        }

        // Re-enables both buttons and hides both request spinners, clearing any pending-request
        // state left from an earlier display.
        speedUpButton.interactable = true;
        startOpenButton.interactable = true;
        speedUpRequestInProgressIndicator.gameObject.SetActive(false);
        startOpenRequestInProgressIndicator.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the icon in its opened state with the open button and text, and stops any countdown
    /// coroutine.
    /// </summary>
    public void InitOpenedChest(int chestType)
    {
        textBackImage.SetActive(false);
        chestIcon.gameObject.SetActive(true);
        chestIcon.SetLocked(SphereState.Opened);
        startOpenButton.gameObject.SetActive(true);
        openText.gameObject.SetActive(true);

        StopAllCoroutines();
    }

    public void InitStartOpeningChest(int chestType)
    {
        textBackImage.SetActive(true);
        chestIcon.gameObject.SetActive(true);
        chestIcon.SetLocked(SphereState.Locked);
        startOpenButton.gameObject.SetActive(true);
        startUnlockText.gameObject.SetActive(true);
        unlockingTakes.gameObject.SetActive(true);
        unlockingTakesTime.gameObject.SetActive(true);
        // The time icon's animator is off here because the time shown is a fixed duration, not a
        // running countdown.
        unlockingTakesTime.currencyIcon.GetComponent<Animator>().enabled = false;
        // Full unlock duration in seconds from Balance, shown as a localized time span.
        int time = Balance.Instance.GetTimeToUnlock(chestType);
        TimeSpan timeToUnlock = TimeSpan.FromSeconds(time);
        var loc = unlockingTakesTime.priceText.GetComponent<Localizator>();
        Utils.LocalizeTimeSpan(timeToUnlock, ref loc);
        unlockingTakesTime.Format();
    }

    public void InitOpenForMoneyChest(int chestType)
    {
        textBackImage.SetActive(true);
        chestIcon.gameObject.SetActive(true);
        chestIcon.SetLocked(SphereState.Locked);
        anotherUnlockProgress.gameObject.SetActive(true);
        speedUpButton.gameObject.SetActive(true);
        openNow.gameObject.SetActive(true);
        openNowPrice.gameObject.SetActive(true);
        int time = Balance.Instance.GetTimeToUnlock(chest.type);
        // Price is the full unlock time multiplied by the seconds-to-gems constant and rounded up;
        // for example 3601 s with a constant of 0.01 gives 36.01, so the price is 37.
        int gemsToOpenChest = Mathf.CeilToInt(time * Balance.Instance.GetSecToGemsConst());
        openNowPrice.priceText.text = gemsToOpenChest.ToString();
        // The price is greyed out when the player can't afford it.
        if (gemsToOpenChest <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
            openNowPrice.Format(true);
        else
            openNowPrice.Format(false);
    }

    /// <summary>
    /// Logs the chest's unlock time and the server time, guarding against a missing chest and a
    /// missing ServerTimer.
    /// </summary>
    public void OnDebug()
    {
        if (chest != null)
            Debug.Log("Chest unlock time " + chest.unlockTime);
        else
            Debug.Log("Chest = null");

        if (ServerTimer.DoesInstanceExist())
            Debug.Log("Server Time " + ServerTimer.Instance.CurrentTime);
        else
            Debug.Log("Server Timer does not exist");
    }

    public void InitOpeningInProgressChest(int chestType)
    {
        textBackImage.SetActive(true);
        chestIcon.gameObject.SetActive(true);
        chestIcon.SetLocked(SphereState.Unlocking);
        speedUpButton.gameObject.SetActive(true);
        openNow.gameObject.SetActive(true);
        openNowPrice.gameObject.SetActive(true);
        unlockingTakes.gameObject.SetActive(true);
        unlockingTakesTime.gameObject.SetActive(true);
        unlockingTakesTime.currencyIcon.GetComponent<Animator>().enabled = true;
        // Remaining time is unlockTime minus the server's current time, plus one second. As a
        // result, 0.4 s left is shown and priced as 1.4 s.
        TimeSpan deltaTime = chest.unlockTime.Subtract(ServerTimer.Instance.CurrentTime);
        deltaTime = deltaTime.Add(TimeSpan.FromSeconds(1));
        var loc = unlockingTakesTime.priceText.GetComponent<Localizator>();
        Utils.LocalizeTimeSpan(deltaTime, ref loc);
        unlockingTakesTime.Format();
        // Same rounding-up rule as the locked price, but based on the remaining time; 1.4 s with a
        // constant of 0.01 gives 0.014, which rounds up to 1 gem.
        int gemsToOpenChest = Mathf.CeilToInt((float)deltaTime.TotalSeconds * Balance.Instance.GetSecToGemsConst());
        openNowPrice.gameObject.SetActive(true);
        openNowPrice.priceText.text = gemsToOpenChest.ToString();
        if (gemsToOpenChest <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
            openNowPrice.Format(true);
        else
            openNowPrice.Format(false);
        // Init calls StopAllCoroutines before this, so only one countdown runs at a time.
        StartCoroutine(UpdateSlot());
    }

    /// <summary>
    /// Each second it recomputes the remaining time, localized text and gem price the same way
    /// InitOpeningInProgressChest does. Once the chest is no longer counting down, it calls
    /// onChestUnlocked and ends. If no handler is set, it keeps looping without updating until
    /// coroutines are stopped.
    /// </summary>
    IEnumerator UpdateSlot()
    {
        while (true)
        {
            if (chest.status == "in_progress" && chest.unlockTime > ServerTimer.Instance.CurrentTime)
            {
                TimeSpan deltaTime = chest.unlockTime.Subtract(ServerTimer.Instance.CurrentTime);
                deltaTime = deltaTime.Add(TimeSpan.FromSeconds(1));
                var loc = unlockingTakesTime.priceText.GetComponent<Localizator>();
                Utils.LocalizeTimeSpan(deltaTime, ref loc);

                int price = Mathf.CeilToInt((float)deltaTime.TotalSeconds * Balance.Instance.GetSecToGemsConst());
                openNowPrice.priceText.text = price.ToString();
                if (price <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
                    openNowPrice.Format(true);
                else
                    openNowPrice.Format(false);
            }
            else if (onChestUnlocked != null)
            {
                onChestUnlocked();
                break;
            }
            yield return new WaitForSeconds(1);
        }
    }

    /// <summary>
    /// Reports the chest's own slot id to the handler, not the stored slotId field.
    /// </summary>
    public void OnClick()
    {
        if (onClick != null)
            onClick(chest.slotId);
    }

    public override void OnOpen()
    {
        base.OnOpen();
        Audio.AudioService.Instance.Play("show_popup");
    }

    /// <summary>
    /// Clears both callbacks so a later opening of this window does not call handlers from an
    /// earlier one.
    /// </summary>
    public override void OnClose()
    {
        onClick = null;
        onChestUnlocked = null;
    }
}
