/*
 * Drives the settings screen: language buttons, music and sound toggles, Facebook and Google Play
 * connection state, player id and build version, help, report and new-game actions. Awake sets up
 * Play Games and keeps the game-service button gray until OnOpen paints it from IsSocialConnected.
 * Social sign-in runs from OnSocialAuth or AuthenticateSocial through OnConnectSocial to a server
 * binding, and then to OnSuccessfulBindingPlayer. The pending credentials are held in accessType
 * and accessId and reach the cache only when the server reports success; otherwise they are passed
 * on to SyncSocialWindow. Toggles and the language are saved at once through the Player or Cache
 * singletons.
 */
using GooglePlayGames;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

public class SettingsWindow : Window
{
    public GameObject newGameButton;
    public GameObject rateGameButton;
    public GameObject facebookLeaderboardButton;

    public Localizator facebookConnectedText;
    public GameObject facebookConnectedTitleText;
    public TouchButton facebookButton;
    public TouchButton RussianLanguage;
    public TouchButton EnglichLanguage;
    public TouchButton gameServiceButton;
    public Localizator gameServiceConnectedText;
    public Image gameServiceFlag;
    public Image musicImage;
    public Image soundImage;
    public Sprite gameCanterSprite;
    public Sprite googlePlayFlag;
    public GameObject googlePlayTitle;
    public GameObject gameCenterTitle;
    public Sprite grayButtonSprite;
    public Sprite blueButtonSprite;
    public Sprite greenButtonSprite;
    public Sprite redButtonSprite;

    public Text playerIdText;
    public Text buildVersionText;

    public Localizator isSoundOnText;
    public Localizator isMusicOnText;

    public GameObject writeToSupportButton;

    /// <summary>
    /// Pending social credentials held between OnConnectSocial and the binding reply; the cache
    /// holds the confirmed ones.
    /// </summary>
    string accessType;
    string accessId;

    public override void OnOpen()
    {
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");

        // The current language's button is gray and disabled, and the other is blue and clickable;
        // every language other than Russian counts as English here.
        if (Localizator.language == SystemLanguage.Russian)
        {
            SetLangButtonEnabled(RussianLanguage, false);
            SetLangButtonEnabled(EnglichLanguage, true);
        }
        else
        {
            SetLangButtonEnabled(RussianLanguage, true);
            SetLangButtonEnabled(EnglichLanguage, false);
        }
        
        // The game-service button can be pressed only while not connected; green means connected
        // and red means not.
        bool connected = IsSocialConnected();

		gameServiceButton.Interactable = !connected;
		gameServiceButton.GetComponent<Image>().sprite = connected ? greenButtonSprite : redButtonSprite;

        // Facebook login state updates arrive in FacebookLogin. This subscription is made on each
        // OnOpen, including the repaint after a successful binding.
        SingletonMonoBehaviour<FacebookAdapter>.Instance.Subscribe(
        new FacebookEventSubscribe
        {
            action     = FacebookLogin,
            requester  = this,
            id         = FacebookEventId.PLAYER_LOGIN_STATE_UPDATED
        });

		gameServiceConnectedText.key = connected ? "connected" : "disconnected";
		gameServiceConnectedText.Localize();

		musicImage.sprite = SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn ? greenButtonSprite : redButtonSprite;
		isMusicOnText.key = SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn ? "on" : "off";
		isMusicOnText.Localize();

		soundImage.sprite = SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn ? greenButtonSprite : redButtonSprite;
		isSoundOnText.key = SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn ? "on" : "off";
		isSoundOnText.Localize();

        // Applies the stored music and sound flags to the audio service.
        SingletonMonoBehaviour<Audio.AudioService>.Instance.LoadSettings();

        // base.OnOpen runs after the toggles are painted; the id and version texts are filled
        // after it.
        base.OnOpen();

        playerIdText.text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("player_id", Localizator.language) + " " + SingletonMonoBehaviour<Cache>.Instance.state.playerId;
        buildVersionText.text = SingletonMonoBehaviour<App>.Instance.VersionFullString;

        // The new-game and rate buttons are hidden on every open.
        newGameButton.SetActive(false);
        rateGameButton.SetActive(false);

        SingletonMonoBehaviour<Audio.AudioService>.Instance.SwitchSnapshot("Options");
    }

    /// <summary>
    /// Returns true only when the running platform matches the cached access type and a non-empty
    /// access id is cached. Example: on Android with accessType "android" and accessId "x" it
    /// returns true; with accessType "ios" or an empty accessId it returns false; on any platform
    /// other than Android or iPhone it returns false.
    /// </summary>
    public static bool IsSocialConnected()
    {
    	bool connected = true;
    	if (Application.platform == RuntimePlatform.Android)
    		connected &= SingletonMonoBehaviour<Cache>.Instance.state.accessType == "android";
    	else if (Application.platform == RuntimePlatform.IPhonePlayer)
    		connected &= SingletonMonoBehaviour<Cache>.Instance.state.accessType == "ios";
    	else
    		connected = false;

    	connected &= !string.IsNullOrEmpty(SingletonMonoBehaviour<Cache>.Instance.state.accessId);

    	return connected;
    }

    /// <summary>
    /// Handler for PLAYER_LOGIN_STATE_UPDATED: it re-enables the Facebook button and shows the
    /// reported login state in green or red.
    /// </summary>
    private void FacebookLogin(bool success)
    {
        facebookButton.Interactable = true;
        facebookButton.GetComponent<Image>().sprite = success ? greenButtonSprite : redButtonSprite;
        facebookConnectedText.key = success ? "connected" : "disconnected";
        facebookConnectedText.Localize();
    }

    /// <summary>
    /// Logs out when Facebook is currently logged in and logs in otherwise; the result comes back
    /// through FacebookLogin.
    /// </summary>
    public void PlayerClickFacebookButton()
    {
        FacebookAdapter fb  = SingletonMonoBehaviour<FacebookAdapter>.Instance;
        FacebookRequestId id   = fb.State.IsLoggedCurrent ? FacebookRequestId.PLAYER_LOGOUT : FacebookRequestId.PLAYER_LOGIN;
        fb.Request(id);
    }

    /// <summary>
    /// Keeps the game-service button gray and disabled until OnOpen sets its real state. Play Games
    /// is built with the default configuration and activated here, and the Google Play flag and
    /// title are shown.
    /// </summary>
    void Awake()
    {
        gameServiceButton.Interactable = false;
        gameServiceButton.GetComponent<Image>().sprite = grayButtonSprite;
        GooglePlayGames.BasicApi.PlayGamesClientConfiguration config = new GooglePlayGames.BasicApi.PlayGamesClientConfiguration.Builder().Build();
        PlayGamesPlatform.InitializeInstance(config);
        PlayGamesPlatform.DebugLogEnabled = true;
        PlayGamesPlatform.Activate();

		gameServiceFlag.sprite = googlePlayFlag;
		googlePlayTitle.SetActive(true);
		gameCenterTitle.SetActive(false);

		writeToSupportButton.SetActive(true);
    }

    /// <summary>
    /// Shows the blocking WaitingHaze before authenticating, and OnConnectSocial hides it in both
    /// outcomes. When the user is already authenticated, the binding still runs with success set to
    /// true.
    /// </summary>
    public void OnSocialAuth()
    {
    	Debug.Log("OnSocialAuth()");
        if (!Social.localUser.authenticated)
        {
            Debug.Log("not authenticated");
            SingletonMonoBehaviour<WaitingHaze>.Instance.Show(true, 0.0f);
            Social.localUser.Authenticate(delegate(bool result)
            {
                OnConnectSocial(result);
            });
        }
        else
        {
            Debug.Log("authenticated");
            OnConnectSocial(true);
        }
    }

    /// <summary>
    /// When already authenticated, the callback fires at once with true.
    /// </summary>
    public void AuthenticateSocial(Action<bool> authenticateSocialFinish)
    {
        // Unlike OnSocialAuth, this shows no WaitingHaze and starts no binding when the user is
        // already authenticated.
        if (!Social.localUser.authenticated)
        {
            Social.localUser.Authenticate(delegate(bool result)
            {
                OnConnectSocial(result);
                authenticateSocialFinish(result);
            });
        }
        else
        {
            authenticateSocialFinish(true);
        }
    }

    /// <summary>
    /// Sets the access type from the running platform and starts the server binding on success. Any
    /// platform other than Android or iPhone is treated as a failure with type "unknown".
    /// </summary>
    private void OnConnectSocial(bool success)
    {
		Debug.Log("OnConnectSocial(bool success)");
        SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);

        // Starts from the cached credentials, so the fields hold the confirmed values unless a
        // binding replaces them.
        accessId   = SingletonMonoBehaviour<Cache>.Instance.state.accessId;
        accessType = SingletonMonoBehaviour<Cache>.Instance.state.accessType;

        if (Application.platform == RuntimePlatform.Android)
            accessType = "android";
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
            accessType = "ios";
        else
        {
            accessType = "unknown";
            success    = false;
        }

        if (success)
        {
        	SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.SocialLoginAccept, new System.Collections.Generic.Dictionary<string, object>
		    {
		    	{ "SocialNet", accessType }
		    });
			Debug.Log("success_" + Social.localUser.id);
			accessId   = Social.localUser.id;
			// The server reply goes to OnSuccessfulBindingPlayer; no failure callbacks are passed.
			GameService.Instance.Player_BindCredentials(accessType, accessId,
	                                             OnSuccessfulBindingPlayer, null, null);
        }
        else
        {
        	SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.SocialLoginDiscard, new System.Collections.Generic.Dictionary<string, object>
		    {
		    	{ "SocialNet", accessType }
		    });
			Debug.Log("fail");
        	// On failure the Play Games session is signed out and the button is re-enabled in red
        	// so the user can retry; accessType goes back to the cached value.
        	PlayGamesPlatform.Instance.SignOut();
			gameServiceButton.Interactable = true;
			gameServiceButton.GetComponent<Image>().sprite = redButtonSprite;
	        accessType = SingletonMonoBehaviour<Cache>.Instance.state.accessType;
		}
    }

    /// <summary>
    /// When "success" is true, the pending credentials are stored in the cache and OnOpen repaints
    /// the window. When it is false, SyncSocialWindow opens with the nickname and level from
    /// player_info and the pending credentials, and the choice is made there. The casts expect
    /// these keys to be present in the reply.
    /// </summary>
    void OnSuccessfulBindingPlayer(HttpRequest httpRequest, JObject jResponse)
	{
    	bool success = (bool) jResponse["success"];

    	if (success)
    	{
    		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.SocialLoginAccept, new System.Collections.Generic.Dictionary<string, object>
		    {
		    	{ "SocialNet", accessType }
		    });
    		SingletonMonoBehaviour<Cache>.Instance.state.accessId   = accessId;
            SingletonMonoBehaviour<Cache>.Instance.state.accessType = accessType;

            SingletonMonoBehaviour<Cache>.Instance.Save();

			// This reruns the whole open routine, so the popup sound plays again and the Facebook
			// subscription is made again.
			OnOpen();
        }
        else
        {
            SyncSocialWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<SyncSocialWindow>();
            string nickname = (string) jResponse["player_info"]["nickname"];
            int    level    = (int)    jResponse["player_info"]["level"];
            window.Init(nickname, level, accessId, accessType);

            gameServiceButton.Interactable = true;
			gameServiceButton.GetComponent<Image>().sprite = redButtonSprite;
        }
	}

    /// <summary>
    /// Enabled means clickable with the blue sprite; disabled means not clickable with the gray
    /// sprite.
    /// </summary>
    void SetLangButtonEnabled(TouchButton langButton, bool enabled)
    {
        langButton.Interactable = enabled;
        if (enabled)
        {
            langButton.GetComponent<Image>().sprite = blueButtonSprite;
        }
        else
        {
            langButton.GetComponent<Image>().sprite = grayButtonSprite;
        }
    }

    public override void OnClose()
    {
        base.OnClose();
        // Calls MapPage's OnEnable directly after the base close, then switches audio back to the
        // start snapshot.
        SingletonMonoBehaviour<MapPage>.Instance.OnEnable();
        
        SingletonMonoBehaviour<Audio.AudioService>.Instance.SwitchSnapshot("StartSnapshot");
    }

    public void AdditionalMenuSchemeChanged()
    {

    }

    public void KillAll()
    {
        Close();
    }

    public void OnKillAllResponse(XmlNode xnResponse)
    {
        
    }

    /// <summary>
    /// Opens the report window with the current logs attached, marked as coming from the settings
    /// window.
    /// </summary>
    public void SendReport()
    {
        SendReportWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<SendReportWindow>();
        window.Init(SendReportContent.CurrentLogs, SendReportSource.SettingsWindow);
    }

    public void SetEnglishLocalization()
    {
        SetLanguage(SystemLanguage.English);
        SetLangButtonEnabled(RussianLanguage, true);
        SetLangButtonEnabled(EnglichLanguage, false);
    }

    public void SetRussianLocalization()
    {
        SetLanguage(SystemLanguage.Russian);
        SetLangButtonEnabled(RussianLanguage, false);
        SetLangButtonEnabled(EnglichLanguage, true);
    }

    /// <summary>
    /// Saves the language, then re-localizes every Localizator under each Canvas in the scene,
    /// inactive ones included, so hidden windows also show the new language. playerIdText is built
    /// from a localized prefix plus the id rather than from a key, so it is rebuilt here by hand.
    /// </summary>
    public void SetLanguage(SystemLanguage language)
    {
        Localizator.language = language;
        SingletonMonoBehaviour<Cache>.Instance.state.language = language;
        SingletonMonoBehaviour<Cache>.Instance.Save();
        
        Canvas[] canvases = FindObjectsOfType<Canvas>();
        foreach (var canvas in canvases)
        {
            Localizator[] localizators = canvas.gameObject.GetComponentsInChildren<Localizator>(true);
            foreach (var localizator in localizators)
            {
                localizator.Localize();
            }
        }

        Utils.localized = false;
        playerIdText.text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("player_id", Localizator.language) + " " + SingletonMonoBehaviour<Cache>.Instance.state.playerId;
    }

    public void OnNewGame()
    {
        // Logs out of social services, then registers a new player with access type "unknown" and
        // no id, and App.OnRegister handles the reply.
        SocialServices.LogOut();

        LoginService.Instance.RegisterPlayer("unknown", null, new Action<HttpRequest, JObject>(SingletonMonoBehaviour<App>.Instance.OnRegister), null, null);
        Close();
    }

    public void OnRateGame()
    {
        SingletonMonoBehaviour<WindowManager>.Instance.Open<RateGameWindow>();
        Close();
    }

    /// <summary>
    /// Flips the flag, saves the player cache, repaints the toggle and reloads the audio settings
    /// so the change takes effect at once.
    /// </summary>
    public void OnSwitchMusic()
    {
        SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn = !SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn;
        SingletonMonoBehaviour<Player>.Instance.SaveCache();
        musicImage.sprite = SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn ? greenButtonSprite : redButtonSprite;
        isMusicOnText.key = SingletonMonoBehaviour<Player>.Instance.cache.isMusicOn ? "on" : "off";
        isMusicOnText.Localize();

        SingletonMonoBehaviour<Audio.AudioService>.Instance.LoadSettings();
    }

    /// <summary>
    /// Does the same as OnSwitchMusic, but for the sound flag.
    /// </summary>
    public void OnSwitchSound()
    {
        SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn = !SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn;
        SingletonMonoBehaviour<Player>.Instance.SaveCache();
        soundImage.sprite = SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn ? greenButtonSprite : redButtonSprite;
        isSoundOnText.key = SingletonMonoBehaviour<Player>.Instance.cache.isSoundOn ? "on" : "off";
        isSoundOnText.Localize();

        SingletonMonoBehaviour<Audio.AudioService>.Instance.LoadSettings();
    }

    public void OnHelpPressed()
    {
        // The Russian help address opens only for Russian; every other language gets the English
        // one.
        if (Localizator.language == SystemLanguage.Russian)
        {
            Application.OpenURL(SingletonMonoBehaviour<Balance>.Instance.GetHelpRussian());
        }
        else
        {
            Application.OpenURL(SingletonMonoBehaviour<Balance>.Instance.GetHelpEnglish());
        }
    }
    
}
