/*
 * Boots the game client, signs the player in and routes them into the first gameplay scene, and
 * also runs a hidden long-press debug menu. Awake sets crash reporting, input, frame rate and
 * quality. Start registers request parameters and response hooks on the loader, then loads the
 * Init scene, whose SceneLoaded event leads to AfterInitSceneLoaded and EnterGame. Login follows
 * one of two chains, a cached access id or platform social sign-in, and both end in OnLogin, which
 * loads Battle or MetaGame. Update watches for a long press on one of the canvas zones, or for the
 * backquote key, and opens debug windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Audio;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine.CrashLog;
using Ionic.Zip;

public class App : SingletonMonoBehaviour<App> {

    #region Serialized fields

    public string unityProjectId;
    public string clientVersion;
    public int build;
    [NonSerialized] public string clientProtocolVersion;

    public float httpConnectionTimeOut;
    public float httpRequestTimeOut;

    public string testLoginUrl;
    public string stageLoginUrl;
    public string prodLoginUrl;
    public string testClientProtocolVersion;
    public string stageClientProtocolVersion;
    public string prodClientProtocolVersion;

    public int desktopTargetFrameRate;
    public int mobileTargetFrameRate;

    public Camera mainCamera;
    public Canvas canvas;
    public CanvasScaler canvasScaler;

    public BuildConfig buildConfig;

    #endregion

    /// <summary>
    /// Hold time in seconds for the current press; -1 means no press is being timed.
    /// GetSecretActionForMousePosition resets it to 0 whenever the point lies in a zone.
    /// </summary>
    private float executeSecretActionTimer = -1.0f;
    private float executeSecretActionCustomDelay;
    private SecretAction secretActionOnMouseDown;

    /// <summary>
    /// Seconds a press must be held in each zone before its action fires. Every enum value has an
    /// entry, so the lookup in Update cannot miss.
    /// </summary>
    Dictionary<SecretAction, float> secretActionCustomDelays = new Dictionary<SecretAction, float>()
    {
        { SecretAction.Undefined, 1.0f },
        { SecretAction.Console, 15.0f },
        { SecretAction.SendReportNewFiles, 5.0f },
        { SecretAction.SendReportOldFiles, 5.0f },
        { SecretAction.TouchLogPixels, 15.0f },
        { SecretAction.TouchLogMM, 15.0f },
        { SecretAction.RemoveShadowsAndOutlines, 30.0f },
        { SecretAction.CloseLoadingWindow, 30.0f },
    };

    [Serializable]
    public class BuildTarget {
        public string name;
        public List<string> defines;
    }

    [Serializable]
    public class BuildConfig {
        public List<string> commonDefines;
        public List<BuildTarget> buildTargets;
    }

    #region Unity events

    protected override void Awake() {
        base.Awake();

        // The second argument describes the device as model, name and platform joined by commas.
        CrashReporting.Init(
            unityProjectId,
            string.Format("{0}, {1}, {2}", SystemInfo.deviceModel, SystemInfo.deviceName, Application.platform),
            string.Empty
        );

        // The long-press menu reads mouse button 0 and Input.mousePosition, and with multi-touch
        // off Unity drives these from a single touch.
        Input.multiTouchEnabled = false;

        // This is false in the editor even when the build target is mobile, so the editor uses the
        // desktop frame rate.
        bool isMobile = !Application.isEditor && Application.isMobilePlatform;

        Application.targetFrameRate = isMobile ? mobileTargetFrameRate : desktopTargetFrameRate;
        Application.runInBackground = false;

        if (Application.platform == RuntimePlatform.Android) {
            // systemMemorySize is in megabytes, so devices under about 1 GB get the first quality
            // level and all others get the second.
            if (SystemInfo.systemMemorySize < 1000) {
                QualitySettings.SetQualityLevel(0); // low
            } else {
                QualitySettings.SetQualityLevel(1); // medium
            }
        }
    }

    void Start() {
        // Let's save the app between scene changes
        DontDestroyOnLoad(gameObject);

        GoogleAnalyticsSettings.Instance.IsTestingModeEnabled = false;

        // Additional initialization for loader system
        Loader loader = Loader.Instance;

        // Each parameter is registered as a lambda, so its value is read when a request is built,
        // not now; session id and state are still empty at this point.
        loader.SetActionedParam("sid", () => Player.Instance.sessionId);
        loader.SetActionedParam("gameservice", () => GameService.Instance.RootUrl);
        loader.SetActionedParam("battleservice", () => Player.Instance.state.battleServiceInfo == null ? null : Player.Instance.state.battleServiceInfo.serviceInfo);
        loader.SetActionedParam("battle_id", () => Player.Instance.state.battleServiceInfo == null ? null : Player.Instance.state.battleServiceInfo.battleId);
        loader.SetActionedParam("not_in_tutorial", () => Player.Instance.state.selfInfo.isTutorialFinished || !Balance.Instance.IsTutorialActive);
        loader.SetActionedParam("locale_id", () => (int)Localizator.language);
        loader.SetActionedParam("player_not_in_battle", () => true);
        loader.SetActionedParam("player_not_in_battle_and_facebook_binded_and_logged", () => !Player.InBattle && FacebookAdapter.Instance.State.IsLoggedCurrent && SocialServices.Instance.IsBindFacebook);
        loader.SetActionedParam("true", () => true);

        // Copies the friend id strings into a JArray so the list can go into a JSON request.
        loader.SetActionedParam(
            "facebook_friends_ids",
            () => {
                List<string> friendIds = FacebookAdapter.Instance.State.FriendIds;

                JArray result = new JArray();
                foreach (var friendId in friendIds) {
                    result.Add(friendId);
                }

                return result;
            }
        );

        loader.SetActionForUrlResponse(
            "get_info",
            (jsonResponse) => {
                // Any "get_info" response replaces the whole player state with its success
                // payload.
                Player.Instance.state = jsonResponse.jSuccess.ToObject<Player.State>();
            }
        );

        loader.SetActionForUrlResponse(
            "get_social_info",
            (jsonResponse) => {
                SocialServices.Instance.UpdateState();
            }
        );

        // Init fills the loading bar from 0 to 0.6. Later login steps move it on by hand: 0.68
        // after social sign-in, 0.7 to 0.8 during login and balance, and 0.85 to 1 for the final
        // scene.
        loader.LoadScene(
            "Init", 0.0f, 0.6f, false,
            (LoadingEvent loadingEvent, object data) => {
                if (LoadingEvent.PrefabInstantiated == loadingEvent) {
                    GameObject prefabInstance = (GameObject)data;

                    if ("Analytics" == prefabInstance.name) {
                        Analytics.Instance.LogEvent(AnalyticsEvent.GameStart, null);
                    } else if ("DevMonitor" == prefabInstance.name) {
                        // The dev monitor starts hidden and ToggleConsoleWindow shows it again.
                        prefabInstance.SetActive(false);
                    }
                } else if (LoadingEvent.SceneLoaded == loadingEvent) {
                    AfterInitSceneLoaded();
                }
            }
        );
    }

    void AfterInitSceneLoaded() {
        string defaultLoginUrl = null;

        string loginUrl = null;

        // When no override URL is set, the prod URL and the prod protocol version are chosen
        // together, so VersionFullString reports the matching protocol.
        if (!string.IsNullOrEmpty(defaultLoginUrl)) {
            loginUrl = defaultLoginUrl;
        } else {
            loginUrl = prodLoginUrl;
            clientProtocolVersion = prodClientProtocolVersion;
        }

        LoginService.Instance.Init(loginUrl);
        Debug.Log(string.Format("Login url : {0}", LoginService.Instance.RootUrl));

        // Setting timeout for all requests
        BestHTTP.HTTPManager.ConnectTimeout = TimeSpan.FromSeconds(httpConnectionTimeOut);
        // The timeouts are set here, after the Init scene, so requests made earlier use the
        // library's defaults. The fields are in seconds.
        BestHTTP.HTTPManager.RequestTimeout = TimeSpan.FromSeconds(httpRequestTimeOut);

        Analytics.Instance.LogEvent(AnalyticsEvent.SDKInits, null);

        EnterGame();
    }
    #endregion

    public string VersionFullString {
        // For example, clientVersion "1.2", build 34 and protocol "7" give "1.2.(34), net:7".
        // Before the protocol is chosen the part after "net:" is empty.
        get { return string.Format("{0}.({1}), net:{2}", clientVersion, build, clientProtocolVersion); }
    }

    public bool SessionStart { get; set; }

    #region Network stuff

    public void EnterGame() {
        Debug.Log("Inside EnterGame");

        // A cached access id takes priority, and platform sign-in is only tried when there is
        // none.
        if (CacheHasCurrentPlayer()) {
            // Player cached
            // Log in
            Debug.Log("Cache has state and accessId");
            LoginService.Instance.LoginPlayer(Cache.Instance.state.accessId, Cache.Instance.state.accessType, OnLogin, OnErrorLoginInCaseOfCache);
        } else {
            Debug.Log("Cache HAS NO state and accessId");
            Social.localUser.Authenticate(OnConnectSocial);
        }
    }

    void OnConnectSocial(bool success) {
        Debug.Log("OnConnectSocial(bool success)");
        LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.68f);

        // This discards any previous cache state and starts a new one with the platform access
        // type.
        Cache.Instance.state = new Cache.State();
        Cache.Instance.state.firstRunDate = ServerTimer.Instance.CurrentTime;
        Cache.Instance.state.language = Localizator.language;

        if (Application.platform == RuntimePlatform.Android) {
            Cache.Instance.state.accessType = "android";
        } else if (Application.platform == RuntimePlatform.IPhonePlayer) {
            Cache.Instance.state.accessType = "ios";
        } else {
            Cache.Instance.state.accessType = "unknown";
            // Platforms other than Android and iOS are treated as failed sign-ins, so they always
            // register as an "unknown" guest.
            success = false;
        }

        // The first save stores the access type even if sign-in failed. The second save adds the
        // social id and sync flag.
        Cache.Instance.Save();

        if (success) {
            Analytics.Instance.LogEvent(
                AnalyticsEvent.SocialLoginAccept,
                new Dictionary<string, object>() { { "SocialNet", Cache.Instance.state.accessType } }
            );

            Debug.Log("success_" + Social.localUser.id);

            Cache.Instance.state.accessId = Social.localUser.id;
            Cache.Instance.state.acceptSync = true;
            Cache.Instance.Save();

            LoginService.Instance.LoginPlayer(Social.localUser.id, Cache.Instance.state.accessType, OnLogin, OnErrorLoginInCaseOfSocial);
        } else {
            PlayGamesPlatform playGames = PlayGamesPlatform.Instance;
            // Signing out of Play Games after a failed sign-in comes before guest registration.
            playGames.SignOut();

            Analytics.Instance.LogEvent(
                AnalyticsEvent.SocialLoginDiscard,
                new Dictionary<string, object>() { { "SocialNet", Cache.Instance.state.accessType } }
            );

            // A guest is registered with no access id, and OnRegister takes the id the server
            // assigns.
            LoginService.Instance.RegisterPlayer("unknown", null, OnRegister);
        }
    }

    /// <summary>
    /// Returning true tells the login call that the error was handled here. Returning false leaves
    /// any other error to the default handling.
    /// </summary>
    private bool OnErrorLoginInCaseOfCache(HttpRequest httpRequest, JObject jResponse) {
        int error_code = jResponse["error_code"].Value<int>();
        string error_message = jResponse["error_message"].Value<string>();

        if (error_code == 5) {
            // Error 5 : No such player
            // Suggest to create a new guest
            WindowManager.Instance.Open<NoSuchPlayerWindow>();

            // Prevent default action
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any failed login with a social id falls back to registering that id, and the error is always
    /// treated as handled.
    /// </summary>
    private bool OnErrorLoginInCaseOfSocial(HttpRequest httpRequest, JObject jResponse) {
        LoginService.Instance.RegisterPlayer(Cache.Instance.state.accessType, Cache.Instance.state.accessId, OnRegister);

        return true;
    }

    /// <summary>
    /// A state with no access id counts as no player, so EnterGame goes to social sign-in.
    /// </summary>
    private bool CacheHasCurrentPlayer() {
        return Cache.Instance.state != null
            && Cache.Instance.state.accessId != null;
    }

    /// <summary>
    /// Every path to this method sets Cache.Instance.state first, either through EnterGame's check,
    /// OnConnectSocial or OnRegister, so it can write playerId without a null check. The response
    /// must contain session_id, service_info and player_id.
    /// </summary>
    public void OnLogin(HttpRequest httpRequest, JObject jResponse) {
        string sessionId = jResponse["session_id"].Value<string>();
        string serviceInfo = jResponse["service_info"].Value<string>();
        int playerId = jResponse["player_id"].Value<int>();

        Cache.Instance.state.playerId = playerId;
        Cache.Instance.Save();

        Player.Instance.id = playerId;
        Player.Instance.sessionId = sessionId;
        Player.Instance.metaGameUrl = serviceInfo;
        Player.Instance.LoadCache();

        LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.7f);

        // The service_info string becomes the root URL of the game service and the metaGameUrl of
        // the player.
        GameService.Instance.Init(serviceInfo);

        // The first callback runs when the balance is ready. The three later ones only move the
        // loading bar to 0.72, 0.75 and 0.78 at intermediate steps.
        GameService.Instance.ActualizeBalance(() => {
            LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.8f);

            GameService.Instance.Player_GetInfo(
                (httpReq, responce) => {
                    LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.85f);

                    Player.Instance.state = responce.ToObject<Player.State>();

                    // An unfinished battle in the state takes priority, the first tutorial mission
                    // comes next, and the meta game is the default.
                    if (Player.Instance.state.battleServiceInfo != null) {
                        Loader.Instance.LoadScene("Battle", 0.85f, 1, true);
                    } else if (Player.Instance.IsFirstTutorialMission()) {
                        // The tutorial battle is declared on the server first, and its battle info
                        // is stored before Battle loads, so the loader's battle parameters have
                        // values.
                        GameService.Instance.Player_DeclareTutorialBattle(1, (_httpReq, _jResp) => {
                            Player.Instance.state.battleServiceInfo = _jResp.ToObject<Player.BattleServiceInfo>();
                            Loader.Instance.LoadScene("Battle", 0.85f, 1, true);
                        });
                    } else {
                        Loader.Instance.LoadScene("MetaGame", 0.85f, 1, true);
                    }

                    // These lines run as soon as a scene load or tutorial declaration has been
                    // started, without waiting for it to finish.
                    WindowManager.Instance.CloseAll();
                    SceneBridge.PreviousScene = Scene.Login;

                    // Settings must be loaded after everyone is done saving them
                    AudioService.Instance.LoadSettings();
                }
            );
        },
        () => LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.72f),
        () => LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.75f),
        () => LoadingWindow.Instance.ManuallyUpdateLoadingProgressInfo(0.78f)
        );
    }

    public void OnRegister(HttpRequest httpRequest, JObject jResponse) {
        // The cache is reloaded from storage first, so fields other than identity and language
        // keep their saved values, or start fresh when nothing was saved.
        Cache.Instance.Load();
        var cache = Cache.Instance;

        if (cache.state == null) {
            cache.state = new Cache.State();
            cache.state.language = Localizator.language;
        }

        cache.state.accessType = jResponse["access_type"].Value<string>();
        cache.state.accessId = jResponse["access_id"].Value<string>();
        cache.state.playerId = jResponse["player_id"].Value<int>();

        cache.state.language = Localizator.language;
        Cache.Instance.Save();

        Player.Instance.Clear();
        // The same register response is passed to OnLogin, so it must also carry session_id,
        // service_info and player_id.
        OnLogin(httpRequest, jResponse);

        // This runs right after OnLogin starts its requests, before their callbacks have filled in
        // the player state.
        Player.Instance.SaveCache();
    }
    #endregion

    void OnApplicationQuit() {
    }

    #region Debug methods

    private enum SecretAction {
        Undefined,
        Console,
        SendReportNewFiles,
        SendReportOldFiles,
        TouchLogPixels,
        TouchLogMM,
        RemoveShadowsAndOutlines,
        CloseLoadingWindow,
    }

    /// <summary>
    /// Opening the console also hides the waiting haze. The dev monitor is activated when the
    /// console opens or closes and is never hidden again here.
    /// </summary>
    void ToggleConsoleWindow() {
        if (!WindowManager.Instance.IsWindowOpened<Console>()) {
            WindowManager.Instance.Open<Console>();

            // Hide void window
            if (WaitingHaze.DoesInstanceExist()) {
                WaitingHaze.Instance.Hide(true);
            }
        } else {
            WindowManager.Instance.Close<Console>();
        }

        // Show dev monitor if need
        if (DevMonitor.DoesInstanceExist()) {
            DevMonitor devMonitor = DevMonitor.Instance;

            if (!devMonitor.gameObject.activeSelf) {
                devMonitor.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// The mode is applied only when the window opens. If it is already open the call just closes
    /// it, whatever mode is passed.
    /// </summary>
    void ToggleTouchLogWindow(TouchLogWindow.MeasurementMode mode = TouchLogWindow.MeasurementMode.Pixels) {
        if (!WindowManager.Instance.IsWindowOpened<TouchLogWindow>()) {
            TouchLogWindow window = WindowManager.Instance.Open<TouchLogWindow>();
            window.Mode = mode;
        } else {
            WindowManager.Instance.Close<TouchLogWindow>();
        }
    }

    void Update() {
        // -1 is assigned exactly and never accumulated, so the float equality check is reliable as
        // a "not timing" sentinel.
        if (-1 != executeSecretActionTimer) {
            executeSecretActionTimer += Time.deltaTime;

            if (executeSecretActionTimer > executeSecretActionCustomDelay) {
                // GetSecretActionForMousePosition restarts the timer at 0 while the point stays in
                // any zone. Holding on, for example, the top-left zone for 10 seconds therefore
                // fires the 5-second action twice.
                executeSecretActionTimer = -1;

                SecretAction action = GetSecretActionForMousePosition();

                // Moving to a different zone while holding restarts the timer, but the action here
                // no longer matches the zone pressed first, so nothing fires.
                if (action == secretActionOnMouseDown) {
                    if (SecretAction.Console == action) {
                        ToggleConsoleWindow();
                    } else if (SecretAction.SendReportNewFiles == action) {
                        WindowManager.Instance.Open<SendReportWindow>().Init(SendReportContent.CurrentLogs, SendReportSource.LongTouch, null);
                    } else if (SecretAction.SendReportOldFiles == action) {
                        WindowManager.Instance.Open<SendReportWindow>().Init(SendReportContent.AlreadySavedLogs, SendReportSource.LongTouch, null);
                    } else if (SecretAction.TouchLogPixels == action) {
                        ToggleTouchLogWindow(TouchLogWindow.MeasurementMode.Pixels);
                    } else if (SecretAction.TouchLogMM == action) {
                        ToggleTouchLogWindow(TouchLogWindow.MeasurementMode.Millimetres);
                    } else if (SecretAction.RemoveShadowsAndOutlines == action) {
                        StartCoroutine(DeleteShadowAndOutlines());
                    } else if (SecretAction.CloseLoadingWindow == action) {
                        LoadingWindow.Instance.Close();
                    }
                }
            }
        }

        // Mouse-down is handled after the timer check, so a press starts being counted on the next
        // frame. Releasing cancels the pending action.
        if (Input.GetMouseButtonDown(0)) {
            secretActionOnMouseDown = GetSecretActionForMousePosition();
            executeSecretActionCustomDelay = secretActionCustomDelays[secretActionOnMouseDown];
        } else if (Input.GetMouseButtonUp(0)) {
            executeSecretActionTimer = -1;
        }

        if (true == Input.GetKeyDown(KeyCode.BackQuote)) {
            ToggleConsoleWindow();
        }
    }

    IEnumerator DeleteShadowAndOutlines() {
        // Destroy takes effect only at the end of a frame, so the sweep runs once in each of two
        // frames.
        for (int i = 0; i < 2; ++i) {
            Utils.DoIterate(
                canvas.gameObject,
                (GameObject go) => {
                    Shadow shadow = go.GetComponent<Shadow>();

                    if (null != shadow) {
                        Destroy(shadow);
                    }

                    Outline outline = go.GetComponent<Outline>();

                    if (null != outline) {
                        Destroy(outline);
                    }
                });
            yield return null;
        }

        yield return null;
    }

    SecretAction GetSecretActionForMousePosition() {
        RectTransform rectTransform = (canvas.transform as RectTransform);

        Vector2 localTouchPoint;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, Input.mousePosition, mainCamera, out localTouchPoint);

        // This maps the point to 0..1 across the canvas, which assumes a centred pivot. For a
        // 1000x800 canvas, the local point (-400, 350) gives x 0.1 and y 0.9375, which is the
        // SendReportNewFiles zone.
        float activeZoneX = (localTouchPoint.x + rectTransform.sizeDelta.x * 0.5f) / rectTransform.sizeDelta.x;
        float activeZoneY = (localTouchPoint.y + rectTransform.sizeDelta.y * 0.5f) / rectTransform.sizeDelta.y;

        SecretAction action = SecretAction.Undefined;
        // Zones: in the top band (y > 0.75), left sends new logs and right sends old ones. In the
        // upper-middle band, left removes shadows, centre closes loading and right opens the
        // console. In the bottom band, left and right open the touch log. The comparisons are
        // strict, so points exactly on a boundary are Undefined.
        if (activeZoneX < 0.33f && activeZoneY > 0.75f) {
            action = SecretAction.SendReportNewFiles;
        } else if (activeZoneX > 0.66f && activeZoneY > 0.75f) {
            action = SecretAction.SendReportOldFiles;
        } else if (activeZoneX > 0.66f && activeZoneY > 0.5f && activeZoneY < 0.75f) {
            action = SecretAction.Console;

        } else if (activeZoneX < 0.33f && activeZoneY < 0.25f) {
            action = SecretAction.TouchLogPixels;
        } else if (activeZoneX > 0.66f && activeZoneY < 0.25f) {
            action = SecretAction.TouchLogMM;

        } else if (activeZoneX < 0.33f && activeZoneY > 0.5f && activeZoneY < 0.75f) {
            action = SecretAction.RemoveShadowsAndOutlines;

        } else if (activeZoneX > 0.33f && activeZoneX < 0.66f && activeZoneY > 0.5f && activeZoneY < 0.75f) {
            action = SecretAction.CloseLoadingWindow;
        }

        // Besides returning the action, this call has a side effect: any defined zone starts or
        // restarts the hold timer, in Update as well as on mouse-down.
        if (SecretAction.Undefined != action) {
            executeSecretActionTimer = 0;
        }

        return action;
    }

    #endregion
}
