/*
 * Offers to unlock a chest slot for gems. Init finds the chest by slot id, sets its icon animation
 * and name, and for a chest that is not yet in progress prices the full unlock time. For an
 * in-progress chest, Update reprices it each frame from the remaining server time and closes the
 * window once that time has passed. OnClick either hands the slot id to OnUnlock or, when gems are
 * short, closes all windows and opens the gem purchase.
 */
using UnityEngine;
using System.Xml;
using System;

public class UnlockChestWindow : Window
{
    public OfferIcon icon;
    public Localizator chestName;
    public PriceFormatter unlockPrice;

    public Player.Chest chest;

    private int price;
    private int slotId;

    public Action<int> OnUnlock;

    public void Init(int slotId)
    {
        this.slotId = slotId;

        // A chest with this slot id must exist in the player's list, because its fields are read
        // right away.
        chest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == slotId);

        int chestType  = chest.type;
        string chestStatusName = string.Empty;

        // Every status other than "locked" uses the unlocking animation trigger.
        if (chest.status == "locked")
            chestStatusName = "SphereLocked_" + chestType;
        else
            chestStatusName = "SphereUnlocking_" + chestType;

        icon.GetComponent<Animator>().SetTrigger(chestStatusName);

        chestName.key = "chest_offer_" + chestType;
        chestName.Localize();

        // For an in-progress chest the price is not set here; Update sets it on the first frame.
        if (chest.status != "in_progress")
        {
            string query = string.Format("row[@type={0}]", chestType);
            XmlNode chestRow = SingletonMonoBehaviour<Balance>.Instance.Docs["Chests"].SelectSingleNode(query);
            int time = XmlNodeExtentions.GetInt(chestRow, "time"); ;
            
            // Seconds times the balance rate, rounded up. Example: 3600 seconds at 0.01 gems per
            // second gives 36, and 3601 seconds gives 37.
            price = (int) Mathf.Ceil(time * SingletonMonoBehaviour<Balance>.Instance.GetSecToGemsConst());

            unlockPrice.priceText.text = price.ToString();
            // The gem balance is read here and in Update and OnClick; the price shows as
            // affordable when it is not above it.
            unlockPrice.Format(price <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value);
        }
    }

    void Update()
    {
        if (chest != null && chest.status == "in_progress")
        {
            if (chest.unlockTime > SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime)
            {
                TimeSpan leftTime = chest.unlockTime.Subtract(SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime);
                float seconds = (float)leftTime.TotalSeconds;

                // The remaining seconds are rounded up in the same way, so the price falls as the
                // timer runs.
                price = (int)Mathf.Ceil(seconds * SingletonMonoBehaviour<Balance>.Instance.GetSecToGemsConst());

                unlockPrice.priceText.text = price.ToString();
                unlockPrice.Format(price <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value);
            }
            else
                Close();
        }
    }

    public void OnClick()
    {
        // No gems are taken here; OnUnlock only receives the slot id. The window closes after
        // either branch.
        if (price <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value)
        {
            if (OnUnlock != null)
                OnUnlock(slotId);
        }
        else
        {
            SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
            SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();
        }

        Close();
    }

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }

}
