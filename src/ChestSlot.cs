/*
 * Drives one chest slot in a chest panel, picking its look from the player's chest in that slot
 * and the server clock. Init finds the chest by slot id and sends it to one of five Init* methods.
 * Each of them first hides every object in allGameObjects, then turns on its own widgets and
 * background sprite. For a chest that is unlocking, InitInProgress starts a once-per-second
 * coroutine that refreshes the countdown and the gem price to skip it. When the timer runs out,
 * the coroutine calls onChestUnlocked so the owner can rebuild the slot.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Audio;

public class ChestSlot : MonoBehaviour
{

    /// <summary>
    /// Indexed by the ChestSlotsState values, so it needs at least six sprites, ordered to match
    /// that enum.
    /// </summary>
    public List<Sprite> backSprites = new List<Sprite>();
    public List<Sprite> sphereSprites = new List<Sprite>();
    public Image slotBack;
    public GameObject textEmptySlot, textLocked, textOpen, buttonTapToUnlock, buttonUnlockNow;
    /// <summary>
    /// Every object one of the Init* methods may turn on belongs here, so that ClearState can hide
    /// it before the next state is drawn.
    /// </summary>
    public List<GameObject> allGameObjects = new List<GameObject>();
    public Image sphere;
    public PriceFormatter timeToUnlock, unlockPrice;

    private int slotId;

    /// <summary>
    /// Null when the player has no chest in this slot, which also ends the UpdateSlot loop.
    /// </summary>
    public Player.Chest chest;
    /// <summary>
    /// True when some other chest is already unlocking, which turns a locked chest's tap-to-unlock
    /// state into a plain locked state.
    /// </summary>
    public bool chestInProgress;

    public Animator requestInProgressIndicator;

    public TouchButton button;

    public Action onChestUnlocked;
    public Action<int> onClick;

    public int SlotId
    {
        get { return slotId; }
    }


    /// <summary>
    /// The first condition groups as (in_progress and unlock time already passed) or ready. So an
    /// unlock timer that ran out while the panel was closed shows as opened right away, without
    /// waiting for the server to change the status. A chest with no status match draws nothing new.
    /// </summary>
    public void Init(int slotId, bool chestInProgress)
    {
        this.chestInProgress = chestInProgress;
        this.slotId = slotId;
        chest = Player.Instance.chests.Find(c=> c.slotId == slotId);
        if (chest != null)
        {
            if (chest.status=="in_progress" && chest.unlockTime < ServerTimer.Instance.CurrentTime || chest.status == "ready")
                InitOpened();
            else if (chest.status == "locked")
            {
                if(chestInProgress)
                    InitOtherChestInProgress();
                else
                    InitTapToUnlock();
            }
            else if (chest.status == "in_progress")
                InitInProgress();

        }
        else
        {
            InitEmpty();
        }

    }

    /// <summary>
    /// Plays the tap sound only when a handler is set, so a slot with no listener gives no feedback
    /// at all.
    /// </summary>
    public void OnClick()
    {
        if (onClick != null)
        {
            Audio.AudioService.Instance.Play("common_tap");
            onClick(slotId);
        }
            
    }

    /// <summary>
    /// Runs while a chest is assigned. Each tick, while the chest is unlocking and not yet due, it
    /// redraws the time left and the price. Once it is due and a listener is set, it fires
    /// onChestUnlocked once and stops. With no listener it keeps waiting.
    /// </summary>
    IEnumerator UpdateSlot()
    {
        while (chest != null)
        {
            if (chest.status == "in_progress" && chest.unlockTime > ServerTimer.Instance.CurrentTime)
            {
                var deltaTime = chest.unlockTime.Subtract(ServerTimer.Instance.CurrentTime);
                // Adding one second rounds the shown time up. With 59.4 s left the label shows
                // about 60 s, so it never reads zero while the chest is still locked.
                deltaTime = deltaTime.Add(TimeSpan.FromSeconds(1d));
                Localizator loc = timeToUnlock.priceText.GetComponent<Localizator>();
                Utils.LocalizeTimeSpan(deltaTime, ref loc);
                timeToUnlock.Format();

                // The price is the time left in seconds, rounded up after scaling by the balance
                // constant. For example, with 121 s left and a constant of 0.01, 1.21 becomes 2
                // gems.
                int price = Mathf.CeilToInt((float)deltaTime.TotalSeconds * (float) Balance.Instance.GetSecToGemsConst());
                unlockPrice.priceText.text = price.ToString();
                // If the player has no gem entry, Find returns null and the .value access throws.
                if (price <= Player.Instance.state.moneys.Find(m=>m.currencyId == (int)CurrencyId.Gems).value)
                    unlockPrice.Format();
                else
                    unlockPrice.Format(false);

            }
            else if (onChestUnlocked != null)
            {
                onChestUnlocked.Invoke();
                break;
            }
        
            yield return new WaitForSeconds(1f);
        }
    }

    /// <summary>
    /// Only hides the objects. Sprites and texts keep their old values until the next Init* method
    /// sets them.
    /// </summary>
    private void ClearState()
    {
        for (int i = 0; i < allGameObjects.Count; i++)
        {
            allGameObjects[i].SetActive(false);
        }
    }

    public void InitEmpty()
    {
        ClearState();
        textEmptySlot.SetActive(true);
        slotBack.sprite = backSprites[(int)ChestSlotsState.Empty];
    }

    /// <summary>
    /// Draws the first frame at once, without waiting one second for UpdateSlot. It uses the same
    /// one-second round-up and gem price, and the price is formatted one way when the player has
    /// enough gems and another way when not.
    /// </summary>
    public void InitInProgress()
    {
        ClearState();
        buttonUnlockNow.SetActive(true);
        timeToUnlock.gameObject.SetActive(true);
        var deltaTime = chest.unlockTime.Subtract(ServerTimer.Instance.CurrentTime);
        deltaTime = deltaTime.Add(TimeSpan.FromSeconds(1d));

        Localizator loc = timeToUnlock.priceText.GetComponent<Localizator>();
        Utils.LocalizeTimeSpan(deltaTime, ref loc);

        timeToUnlock.Format();

        buttonUnlockNow.SetActive(true);
        int price = Mathf.CeilToInt((float)deltaTime.TotalSeconds * (float)Balance.Instance.GetSecToGemsConst());
        unlockPrice.priceText.text = price.ToString();
        if (price <= Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
            unlockPrice.Format();
        else
            unlockPrice.Format(false);
        sphere.gameObject.SetActive(true);
        SetLocked(SphereState.Unlocking);
        slotBack.sprite = backSprites[(int)ChestSlotsState.InProgress];
        // Stops any earlier UpdateSlot on this component before starting a new one, so a repeated
        // Init doesn't leave two countdowns running.
        StopAllCoroutines();
        StartCoroutine(UpdateSlot());
        // Books a local push for the moment the chest becomes ready.
        PushProcessor.Instance.SheduleChestReadyNotification(chest.unlockTime);
    }

    public void InitOpened()
    {
        ClearState();
        sphere.gameObject.SetActive(true);
        SetLocked(SphereState.Opened);
        slotBack.sprite = backSprites[(int)ChestSlotsState.Opened];
        textOpen.SetActive(true);
    }

    /// <summary>
    /// Shows the full unlock time for the chest's type from the balance data, not a live countdown,
    /// because the timer hasn't started yet.
    /// </summary>
    public void InitTapToUnlock()
    {
        ClearState();
        sphere.gameObject.SetActive(true);
        SetLocked(SphereState.Locked);
        timeToUnlock.gameObject.SetActive(true);
        int time = Balance.Instance.GetTimeToUnlock(chest.type);
        TimeSpan deltaTime = TimeSpan.FromSeconds(time);
        Localizator loc = timeToUnlock.priceText.GetComponent<Localizator>();
        Utils.LocalizeTimeSpan(deltaTime, ref loc);

        timeToUnlock.Format();
        buttonTapToUnlock.SetActive(true);
        slotBack.sprite = backSprites[(int)ChestSlotsState.TapToUnlock];
    }

    /// <summary>
    /// Same sphere and full unlock time as the tap-to-unlock state, but with a locked label and no
    /// unlock button, since only one chest may unlock at a time.
    /// </summary>
    public void InitOtherChestInProgress()
    {
        ClearState();
        textLocked.SetActive(true);
        slotBack.sprite = backSprites[(int)ChestSlotsState.OtherChestInProgress];
        sphere.gameObject.SetActive(true);
        SetLocked(SphereState.Locked);
        timeToUnlock.gameObject.SetActive(true);
        int time = Balance.Instance.GetTimeToUnlock(chest.type);
        TimeSpan deltaTime = TimeSpan.FromSeconds(time);
        Localizator loc = timeToUnlock.priceText.GetComponent<Localizator>();
        Utils.LocalizeTimeSpan(deltaTime, ref loc);
        timeToUnlock.Format();
    }

    /// <summary>
    /// Builds the animation state name from the sphere state and the chest type. For example,
    /// Unlocking with type 2 plays "SphereUnlocking_2". A negative type falls back to 1. The clip
    /// restarts from its beginning on layer 0. A state with no matching case leaves the name empty.
    /// </summary>
    public void SetLocked(SphereState state)
    {
        string color = string.Empty;
        string animName = string.Empty;
        int chestType = chest.type;
        if (chestType < 0)
            chestType = 1;


        switch (state)
        {
            case SphereState.Locked:
                color = "SphereLocked_" + chestType;
                animName = "SphereLocked_" + chestType;
                break;
            case SphereState.Unlocking:
                color = "SphereUnlocking_" + chestType;
                animName = "SphereUnlocking_" + chestType;

                break;
            case SphereState.Opened:
                color = "SphereUnlocked_" + chestType;
                animName = "SphereUnlocked_" + chestType;
                break;
            default:
                break;
        }

        sphere.GetComponent<Animator>().Play(animName, 0, 0f);
    }

    /// <summary>
    /// Changes only the background, keeping the current widgets, to show that an open request has
    /// been sent.
    /// </summary>
    public void SetRequestInProgress()
    {
        slotBack.sprite = backSprites[(int)ChestSlotsState.OpenRequestInProgress];
    }

    enum ChestSlotsState
    {
        Empty = 0,
        OtherChestInProgress = 1,
        InProgress = 2,
        Opened = 3,
        TapToUnlock = 4,
        OpenRequestInProgress = 5,
    }

}
