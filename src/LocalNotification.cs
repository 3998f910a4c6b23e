/*
 * Static wrapper around an Android Java notification plugin, reached through AndroidJavaClass
 * static calls. The integer ID constants identify notifications so a later call can cancel a
 * specific one. The plugin class handle is created when this class is first used, so it works only
 * on the Android player.
 */
using UnityEngine;

class LocalNotification
{
    public enum ExecuteMode { Set, SetExact, SetExactAndAllowWhileIdle }
    /// <summary>
    /// These IDs are public static fields rather than constants, so other code can reassign them.
    /// </summary>
    public static int CHEST_START_1_ID = 201;
    public static int CHEST_START_2_ID = 202;
    public static int FIRST_TIME_RETURN = 203;
    public static int CHEST_READY_ID = 204;
    static string fullClassName = "com.ElviviaGames.LocalNotifications.NotificationManager";
    static string mainActivityClassName = "com.unity3d.player.UnityPlayerNativeActivity";
    public static AndroidJavaClass pluginClass = new AndroidJavaClass(fullClassName);
    /// <summary>
    /// Sends the notification.
    /// </summary>
    /// <param name="id">Identifier.</param>
    /// <param name="delay">Delay in seconds.</param>
    /// <param name="title">Title.</param>
    /// <param name="message">Message.</param>
    /// <param name="ticker">Ticker.</param>
    public static void SendNotification(int id, long delay, string title, string message, string ticker)
    {
        Color32 color = new Color32();
        // The delay is converted from seconds to milliseconds. The colour is packed as r*65536 +
        // g*256 + b: r=255, g=128, b=0 gives 16744448.
        pluginClass.CallStatic("SetNotification", id, delay*1000, title, message, ticker, 1,1,1, "app_icon", "notify_icon_small", color.r*256*256+color.g*256+color.b, 0, mainActivityClassName);
    }

    public static void SendRepeatingNotification(int id, long delay,string title, string message, string ticker)
    {
        Color32 color = new Color32();
        pluginClass.CallStatic ("SetNotification", id, delay*1000, title, message, ticker, 1,1,1, "app_icon", "notify_icon_small", color.r*256*256+color.g*256+color.b, 0, mainActivityClassName);
    }

    /// <summary>
    /// Cancels the notification.
    /// </summary>
    /// <param name="id">Identifier.</param>
    public static void CancelNotification(int id)
    {
        // The ID must match one given to SendNotification for the matching entry to be cancelled.
        pluginClass.CallStatic ("CancelNotification",id);
    }

    /// <summary>
    /// Cancels all notifications.
    /// </summary>
    public static void CancelAllNotifications()
    {
        pluginClass.CallStatic ("ClearAllNotifications");
    }

    /// <summary>
    /// Sets the focus.
    /// </summary>
    /// <param name="focus">Focus.</param>
    public static void SetFocus(int focus)
    {
        pluginClass.CallStatic ("SetFocus",focus);
    }
}
