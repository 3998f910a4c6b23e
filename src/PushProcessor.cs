/*
 * Schedules and cancels the game's local notifications through LocalNotification, keyed by its
 * fixed ids. Two chest-start reminders are scheduled only when a map chest slot holds a chest and
 * no slot is opening one. In that case a return reminder is also sent during the first day since
 * firstRunDate. A chest-ready reminder is scheduled from an unlock time, CancelAll drops every
 * reminder, and the application focus state is passed on to LocalNotification.
 */
using UnityEngine;
using System;
using System.Linq;

public class PushProcessor : SingletonMonoBehaviour<PushProcessor>
{

    public void CancelAll()
    {
        // StopAllCoroutines stops only coroutines started on this component.
        StopAllCoroutines();

        LocalNotification.CancelNotification(LocalNotification.CHEST_START_1_ID);
        LocalNotification.CancelNotification(LocalNotification.CHEST_START_2_ID);
        LocalNotification.CancelNotification(LocalNotification.FIRST_TIME_RETURN);
        LocalNotification.CancelNotification(LocalNotification.CHEST_READY_ID);
        LocalNotification.CancelAllNotifications();
    }

    public void SheduleNotifications()
    {
        var chestes = SingletonMonoBehaviour<MapPage>.Instance.chestSlots.Any(i => i.chest != null);
        var openingChest = SingletonMonoBehaviour<MapPage>.Instance.chestSlots.Any(i => i.chestInProgress);
        if(chestes && !openingChest)
        {
            var startTime1 = SingletonMonoBehaviour<Balance>.Instance.GetPushChestStart1();
            var startTime2 = SingletonMonoBehaviour<Balance>.Instance.GetPushChestStart2();
            var returnTime = SingletonMonoBehaviour<Balance>.Instance.GetPushReturn();

            var title = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_start_title", SystemLanguage.Unknown);
            var message = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_start_message", SystemLanguage.Unknown);
            // The first-run return reminder reuses these chest-start texts.
            var ticker = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_start_ticker", SystemLanguage.Unknown);

            LocalNotification.SendNotification(LocalNotification.CHEST_START_1_ID, startTime1, title, message, ticker);
            LocalNotification.SendNotification(LocalNotification.CHEST_START_2_ID, startTime2, title, message, ticker);
            if (SingletonMonoBehaviour<Cache>.Instance.state != null)
            {
                // TimeSpan.Days counts whole days, so 23 hours after the first run gives 0 and the
                // return reminder is still sent; without a Cache state it is skipped.
                var fistRun = SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime- SingletonMonoBehaviour<Cache>.Instance.state.firstRunDate;
                if (fistRun.Days < 1)
                {
                    LocalNotification.SendNotification(LocalNotification.FIRST_TIME_RETURN, returnTime, title, message, ticker);
                }
            }
        }
    }

    public void SheduleChestReadyNotification(DateTime unlockTime)
    {
        // Cancelling first makes each call replace any chest-ready reminder already scheduled.
        LocalNotification.CancelNotification(LocalNotification.CHEST_READY_ID);

        var id = LocalNotification.CHEST_READY_ID;
        // The cast truncates toward zero: an unlock at 12:10:00.7 with server time 12:00:00 gives
        // 600 seconds, and an unlock time already past gives a negative delay.
        var delayInSeconds = (long)(unlockTime - SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime).TotalSeconds;
        var title = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_ready_title", SystemLanguage.Unknown);
        var message = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_ready_message", SystemLanguage.Unknown);
        var ticker = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("push_chest_ready_ticker", SystemLanguage.Unknown);

        LocalNotification.SendNotification(id, delayInSeconds, title, message, ticker);
    }

    public void CancelNotification(int id)
    {
        LocalNotification.CancelNotification(id);
    }

    void OnApplicationFocus(bool focus)    
    {
        // Unity calls this when the app gains or loses focus, and the state is passed on as 1 or
        // 0.
        LocalNotification.SetFocus(focus ? 1 : 0);
    }
}
