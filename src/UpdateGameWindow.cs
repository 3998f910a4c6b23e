/*
 * An update prompt: OnGo reads the store addresses from the GameSettings balance document and
 * opens the Google Play one, and opening the window plays the popup sound.
 */
using System.Xml;
using UnityEngine;

public class UpdateGameWindow : Window
{
    public void OnGo()
    {
        XmlNode googlePlayURL = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='google_play_url']");
        XmlNode appStoreURL = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='app_store_url']");

        string GP_URL = googlePlayURL.GetStr("value");
        string AS_URL = appStoreURL.GetStr("value");

        Application.OpenURL(GP_URL);
    }

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }
}
