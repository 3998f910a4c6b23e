/*
 * Shown when binding a social id returns success false. Init fills the message with the nickname
 * and level from that reply and keeps the pending credentials. OnSync saves those credentials to
 * the cache and logs in again with them; OnCancel signs out of Play Games and records the refusal.
 */
using GooglePlayGames;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class SyncSocialWindow : Window
{
    public GameObject gameCenterTitle;
    public GameObject googlePlayTitle;

    public Localizator message;

    string accessId;
    string accessType;

    void Awake()
    {
		googlePlayTitle.SetActive(true);
		gameCenterTitle.SetActive(false);
    }

    public void Init(string nickName, int level, string accessId, string accessType)
    {
        // The nickname and level are passed as arguments to the localized message.
        message.Localize(nickName, level);
        this.accessId   = accessId;
		this.accessType = accessType;
    }

    public void OnSync()
    {
        SingletonMonoBehaviour<Cache>.Instance.state.acceptSync = true;
        SingletonMonoBehaviour<Cache>.Instance.state.accessId   = accessId;
        SingletonMonoBehaviour<Cache>.Instance.state.accessType = accessType;
        SingletonMonoBehaviour<Cache>.Instance.Save();

        // With the new credentials saved, social services are reset, found cards are cleared and
        // the player logs in again, with App.OnLogin handling the reply. PreviousScene is set to
        // MetaGame before the window closes.
        SocialServices.Reset();

        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("music_background_menu");

        SingletonMonoBehaviour<Player>.Instance.foundCards.Clear();
        LoginService.Instance.LoginPlayer(SingletonMonoBehaviour<Cache>.Instance.state.accessId, SingletonMonoBehaviour<Cache>.Instance.state.accessType, new System.Action<HttpRequest, JObject>(SingletonMonoBehaviour<App>.Instance.OnLogin), null, null);

        SceneBridge.PreviousScene = Scene.MetaGame;
        Close();
    }

    public void OnCancel()
    {
    	// The pending credentials are discarded here; only cancelSync is saved.
    	PlayGamesPlatform.Instance.SignOut();
        SingletonMonoBehaviour<Cache>.Instance.state.cancelSync = true;
        SingletonMonoBehaviour<Cache>.Instance.Save();
        Close();
    }

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }
}
