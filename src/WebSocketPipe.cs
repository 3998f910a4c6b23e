/*
 * Wraps one BestHTTP WebSocket connection. It builds the socket URL from a root, a suffix, the
 * player's session id and extra query pairs, opens it and sends JSON. Each incoming text message
 * is routed to success handling or to server-error handling. The field t is a no-reply watchdog:
 * CreateAndOpen, Send and WaitForSignsOfLifeAndThenNoInternet start it at zero, and every incoming
 * socket event stops it at -1. Process must be called regularly, since it adds Time.deltaTime;
 * once t reaches the BestHTTP request timeout it enters the no-internet path, which closes the
 * socket and registers a reconnect with the no-internet window. Callers get results through the
 * public delegate fields.
 */
using BestHTTP.WebSocket;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

public class WebSocketPipe
{
    public Action<WebSocketPipe> OnOpen;
    public Action<WebSocketPipe, JObject> OnMessageSuccess;
    public Func<WebSocketPipe, JObject, bool> OnMessageError; // Возращает true - Окно ошибки не будет открыто, и сообщение не будет показано в чате
    public Action<WebSocketPipe, Exception> OnError;
    public Action<WebSocketPipe, int, string> OnClose;
    /// <summary>
    /// Invoked from NoInternetCase after the socket has already been closed.
    /// </summary>
    public Action<WebSocketPipe> OnNoInternet;
    /// <summary>
    /// If set, this replaces the default retry, which just calls CreateAndOpen, that is registered
    /// with the no-internet window.
    /// </summary>
    public Action<WebSocketPipe> OnNoInternetTryAgain;

    private WebSocket webSocket;
    private object associatedData;

    private string urlRoot;
    private string urlSuffix;
    private IDictionary<string, string> keyValues;

	/// <summary>
	/// Only the four-argument constructor sets this, so pipes built with the three-argument
	/// constructor never show the haze while opening.
	/// </summary>
	private bool waitWithHazeForOpen = false;

    /// <summary>
    /// Seconds spent waiting for a sign of life from the server; any negative value means no wait
    /// is running. For example, with a 60 s request timeout, Process fires the no-internet path on
    /// the first frame where t reaches 60.
    /// </summary>
    private float t = -1;

    /// <summary>
    /// Opens the socket at once. keyValues must not be null, because CreateAndOpen enumerates it.
    /// </summary>
    public WebSocketPipe(string urlRoot, string urlSuffix, IDictionary<string, string> keyValues, bool waitWithHazeForOpen)
    {
        this.urlRoot = urlRoot;
        this.urlSuffix = urlSuffix;
        this.keyValues = keyValues;
		this.waitWithHazeForOpen = waitWithHazeForOpen;

        CreateAndOpen();
    }

    // открывает не сразу
    public WebSocketPipe(string urlRoot, string urlSuffix, IDictionary<string, string> keyValues)
    {
        this.urlRoot = urlRoot;
        this.urlSuffix = urlSuffix;
        this.keyValues = keyValues;
    }

    public void AssociateData(System.Object data)
    {
        this.associatedData = data;
    }

    public System.Object GetAssociatedData()
    {
        return this.associatedData;
    }

    public string UrlRoot
    {
        get
        {
            return urlRoot;
        }
    }

    public string UrlSuffix
    {
        get { return urlSuffix; }
    }

    /// <summary>
    /// If the pipe is garbage-collected while it still holds a socket, the finalizer detaches the
    /// socket's handlers and closes it the same way Close does.
    /// </summary>
    ~WebSocketPipe()
    {
        DestroySocket();
        UnityEngine.Debug.Log("~WebSocketPipe");
    }

    public bool IsOpen()
    {
        return (webSocket != null) && webSocket.IsOpen;
    }

    public void Close()
    {
        DestroySocket();
    }

    /// <summary>
    /// Stops the watchdog. The problem indicator is left as it is while the no-internet window is
    /// open. Handlers are removed before Close, so the close requested here raises none of this
    /// pipe's handlers and does not reach OnClose. With no socket held, only the timer and
    /// indicator are reset.
    /// </summary>
    public void DestroySocket()
    {
        t = -1f;

        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist() && !SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();
        if (this.webSocket != null)
        {
            this.webSocket.OnOpen = null;
            this.webSocket.OnMessage = null;
            this.webSocket.OnBinary = null;
            this.webSocket.OnError = null;
            this.webSocket.OnErrorDesc = null;
            this.webSocket.OnClosed = null;
            this.webSocket.Close(1000, "Closed by client");
            this.webSocket = null;
        }
    }

    public void CreateAndOpen()
    {
        // For example, session id "abc" and keyValues {room: "5"} give "?session_id=abc&room=5";
        // the values are inserted as they are.
        string queryString = string.Format("?session_id={0}", SingletonMonoBehaviour<Player>.Instance.sessionId);

        foreach (KeyValuePair<string, string> keyValuePair in keyValues)
        {
            queryString += "&";
            queryString += string.Format("{0}={1}", keyValuePair.Key, keyValuePair.Value);
        }

        string websocketUrl = urlRoot.Replace("http", "ws");
        websocketUrl += urlSuffix + queryString;

        // Any earlier socket is torn down first, so reconnects through this method replace the
        // socket instead of adding a second one. Reconnects come from the session-expired retry,
        // the duplicate-login window and the no-internet retry.
        DestroySocket();

        // ожидание открытия
        t = 0;
		// The haze is shown only when it was requested and the no-internet window is not already
		// covering the screen.
		if(waitWithHazeForOpen && SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist() && !SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
			SingletonMonoBehaviour<WaitingHaze>.Instance.Show(true);
        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist() && !SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Show();

        webSocket = new WebSocket(new Uri(websocketUrl));
        NetOperationsLoggerTools.FormattedLog(websocketUrl, (webSocket == null) ? "Not created (webSocket == null)" : "Created", NetOperationsLoggerTools.DataDirection.Outcoming);

        if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
        {
            SingletonMonoBehaviour<DevMonitor>.Instance.Ping(webSocket.InternalRequest.Uri.OriginalString, null);
        }

        webSocket.OnOpen += OnWebSocketOpen;
        webSocket.OnMessage += OnWebSocketMessage;
        webSocket.OnBinary += OnWebSocketBinary;
        webSocket.OnError += OnWebSocketError;
        webSocket.OnErrorDesc += OnWebSocketErrorDesc;
        webSocket.OnClosed += OnWebSocketClosed;

        // The library sends a ping every 30000 ms, that is every 30 s, while the socket is open.
        webSocket.StartPingThread = true;
        webSocket.PingFrequency = 30000;

        webSocket.Open();
    }

    /// <summary>
    /// Opening counts as a sign of life: it stops the watchdog and hides both indicators. A
    /// successful reconnect also closes the no-internet window if it is open, and only then is
    /// OnOpen notified.
    /// </summary>
    private void OnWebSocketOpen(WebSocket webSocket)
    {
        t = -1f;
        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();
        if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
            SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);

        string key = webSocket.InternalRequest.Uri.OriginalString;
        NetOperationsLoggerTools.FormattedLog(key, "Opened", NetOperationsLoggerTools.DataDirection.Incoming);
        if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
            SingletonMonoBehaviour<DevMonitor>.Instance.Pong(key, null, true);

        if (SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
        {
            var window = SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<NoInternetConnectionWindow>();
            window.Close();
        }

        if (OnOpen != null)
            OnOpen(this);
    }

    /// <summary>
    /// Requires a socket created by CreateAndOpen; after Close the field is null. The JSON is sent
    /// compact and logged indented, and the log key is action_id when present, otherwise the socket
    /// URL.
    /// </summary>
    public void Send( JObject jRequest )
    {
        string text = jRequest.ToString();
        string loggingText = jRequest.ToString(Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonConverter[0]);
        webSocket.Send(text);
        string key = (jRequest["action_id"] != null) ? jRequest["action_id"].Value<string>() : webSocket.InternalRequest.Uri.OriginalString;

        NetOperationsLoggerTools.FormattedLog(key, loggingText, NetOperationsLoggerTools.DataDirection.Outcoming);

        // A reply is now expected, so the watchdog restarts. With no answer within the request
        // timeout, Process takes the no-internet path.
        if (webSocket.IsOpen)
        {
            if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
                SingletonMonoBehaviour<DevMonitor>.Instance.Ping(key, null);

            t = 0f;
            if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist() && !SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
                SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Show();
        }
        else
        {
            UnityEngine.Debug.Log("WebSocket is not open, but Send() hase been called");
        }
    }

    public void Process()
    {
        if (t >= 0f)
        {
            t += Time.deltaTime;

            // NoInternetCase already resets t through Close. The assignment after it keeps the
            // watchdog stopped whatever the callbacks did.
            if (t >= BestHTTP.HTTPManager.RequestTimeout.TotalSeconds)
            {
                if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
                    SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
                if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
                    SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();
                NoInternetCase();
                t = -1f;
            }
        }
    }

    /// <summary>
    /// Starts the watchdog only when none is running, so an existing wait keeps its original
    /// deadline instead of being pushed back.
    /// </summary>
    public void WaitForSignsOfLifeAndThenNoInternet()
    {
        if (t < 0f)
        {
            t = 0f;
            if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist() && !SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>())
                SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Show();
        }
    }

    /// <summary>
    /// Any text message counts as a sign of life. Each message is expected to carry server_time,
    /// error_code and error_message, which are read unconditionally.
    /// </summary>
    private void OnWebSocketMessage(WebSocket webSocket, string message)
    {
        t = -1f;

        if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
            SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);

        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();

        JObject jSource = JObject.Parse(message);

        string key = (jSource["action_id"] != null) ? jSource["action_id"].Value<string>() : webSocket.InternalRequest.Uri.OriginalString;
        NetOperationsLoggerTools.FormattedLog(key, jSource.ToString(Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonConverter[0]), NetOperationsLoggerTools.DataDirection.Incoming);

        if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
            SingletonMonoBehaviour<DevMonitor>.Instance.Pong(key, null, true);

        DateTime serverTime = jSource["server_time"].Value<DateTime>();

        // Every message resynchronises the shared server timer.
        if (SingletonMonoBehaviour<ServerTimer>.DoesInstanceExist())
            SingletonMonoBehaviour<ServerTimer>.Instance.Init(serverTime);

        int errorCode = jSource["error_code"].Value<int>();
        string errorMessage = jSource["error_message"].Value<string>();

        // Error code 0 means success. Every other code is logged to analytics before it is
        // handled.
        if (errorCode == 0)
        {
            if (OnMessageSuccess != null)
                OnMessageSuccess(this, jSource);
        }
        else
        {
            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>()
            {
                {"Source", ErrorSource.Server_WebSocket},
                {"Code", errorCode},
                {"Message", errorMessage}
            });

            // Fallback text is "code : message"; for example, code 42 with "bad" gives "42 : bad".
            // It is replaced by the "ServerMessages_error_42" string when one exists in the
            // current language, and it is used only in the generic branch.
            string errorText = string.Format("{0} : {1}", errorCode, errorMessage);
            string localizedErrorTextKey = string.Format("ServerMessages_error_{0}", errorCode);
            if (SingletonMonoBehaviour<LocalizedStrings>.Instance.HasLocalizedString(localizedErrorTextKey, Localizator.language))
                errorText = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString(localizedErrorTextKey, Localizator.language);

            // The codes handled here open their own windows and never reach OnMessageError or the
            // generic message.
            if (errorCode == 500 || errorCode == 501) // internal server error
                SingletonMonoBehaviour<WindowManager>.Instance.Open<InternalServerErrorWindow>();
            else if (errorCode == 4) // session expired
            {
                var window = SingletonMonoBehaviour<WindowManager>.Instance.Open<SessionHasExpiredWindow>();
                window.Init();
                // The retry switches urlRoot to the player's metaGameUrl before reconnecting, so
                // every later reconnect of this pipe also uses that URL.
                window.OnRepeat = () =>
                {
                    this.urlRoot = SingletonMonoBehaviour<Player>.Instance.metaGameUrl;
                    UnityEngine.Debug.Log(string.Format("[Replaced url : {0}]", this.urlRoot));
                    CreateAndOpen();
                };
            }
            else if (errorCode == 20 || errorCode == 510) // server is down
            {
                var window = SingletonMonoBehaviour<WindowManager>.Instance.Open<ServerIsDownWindow>();
				window.Init();
            }
            else if (errorCode == 56) // login is duplicated
            {
                var window = SingletonMonoBehaviour<WindowManager>.Instance.Open<LoginIsDuplicatedWindow>();
                // Reconnects with a new socket when the duplicate-login window closes.
                window.ToDoOnClose = CreateAndOpen;
            }
            else if (errorCode == 76) // session of inactive player expired
            {
                var window = SingletonMonoBehaviour<WindowManager>.Instance.Open<PlayerOnMaintenanceWindow>();
                window.Init();
            }
            else
            {
                // For every other code, OnMessageError returning true suppresses the generic
                // system message.
                bool errorWindowNotNeeded = false;
                if (OnMessageError != null)
                    errorWindowNotNeeded = OnMessageError(this, jSource);
                if (!errorWindowNotNeeded)
                    MessagePool.Instance.GetMessage("System", errorText, "Show", true);
            }
        }
    }

    /// <summary>
    /// Binary frames only count as a sign of life; their content is not read.
    /// </summary>
    private void OnWebSocketBinary(WebSocket webSocket, byte[] data)
    {
        t = -1f;
        if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
            SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();
    }

    private void OnWebSocketError(WebSocket webSocket, Exception ex)
    {
        t = -1f;
        if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
            SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();

        string text;
        bool isNoInternetDetected = false;
        // Receives NoInternetCase as a callback and reports through isNoInternetDetected whether
        // the exception was treated as a lost connection. It also produces the text used for
        // logging.
        ConnectExceptionHandler.Handle(ex, NoInternetCase, out isNoInternetDetected, out text);

        // With no exception, a timed-out internal request is also treated as no internet.
        if (ex == null && webSocket.InternalRequest != null)
        {
            switch (webSocket.InternalRequest.State)
            {
                case BestHTTP.HTTPRequestStates.ConnectionTimedOut:
                case BestHTTP.HTTPRequestStates.TimedOut:
                    isNoInternetDetected = true;
                    NoInternetCase();
                    break;
            }
        }

        text += string.Format("\nInternal request state : {0}", (webSocket.InternalRequest != null) ? webSocket.InternalRequest.State.ToString() : "None");
        text += string.Format("\nWebSocket open : {0}", webSocket.IsOpen);

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>()
        {
            {"Source", ErrorSource.Client_WebSocket},
            {"Message", text}
        });

        string key = (webSocket.InternalRequest != null) ? webSocket.InternalRequest.Uri.OriginalString : "[no internal request and no url]";
        NetOperationsLoggerTools.FormattedLog(key, text, NetOperationsLoggerTools.DataDirection.Internal);

        if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
            SingletonMonoBehaviour<DevMonitor>.Instance.Pong(key, null, false);

        // OnError is called only for errors not treated as no internet, since those already took
        // the no-internet path.
        if (!isNoInternetDetected)
            if (OnError != null)
                OnError(this, ex);
    }

    /// <summary>
    /// Only stops the watchdog and logs the reason. The indicators are not touched here.
    /// </summary>
    private void OnWebSocketErrorDesc(WebSocket webSocket, string reason)
    {
        t = -1f;
        string key = (webSocket.InternalRequest != null) ? webSocket.InternalRequest.Uri.OriginalString : "[no internal request and no url]";
        NetOperationsLoggerTools.FormattedLog(key, string.Format("Error desc, Reason: {0}", reason), NetOperationsLoggerTools.DataDirection.Internal);
    }

    /// <summary>
    /// Reached only for closes that DestroySocket did not start, because DestroySocket removes this
    /// handler before closing.
    /// </summary>
    private void OnWebSocketClosed(WebSocket webSocket, UInt16 code, String message)
    {
        t = -1f;
        if (SingletonMonoBehaviour<ConnectionProblemIndicator>.DoesInstanceExist())
            SingletonMonoBehaviour<ConnectionProblemIndicator>.Instance.Hide();
        if (SingletonMonoBehaviour<WaitingHaze>.DoesInstanceExist())
            SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);

        string key = (webSocket.InternalRequest != null) ? webSocket.InternalRequest.Uri.OriginalString : "[no internal request and no url]";
        NetOperationsLoggerTools.FormattedLog(key, string.Format("Closed, Code:{0} Message:{1}", code, message), NetOperationsLoggerTools.DataDirection.Incoming);

        if (SingletonMonoBehaviour<DevMonitor>.DoesInstanceExist())
            SingletonMonoBehaviour<DevMonitor>.Instance.Pong(key, null, false);

        if (OnClose != null)
            OnClose(this, code, message);
    }

    /// <summary>
    /// Closes the socket and notifies OnNoInternet. The window is opened only when it is not
    /// already open, so several failing pipes share one window, and each registers its own retry
    /// action with it.
    /// </summary>
    private void NoInternetCase()
    {
        Close();

        if (OnNoInternet != null)
            OnNoInternet(this);

        NoInternetConnectionWindow window = SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<NoInternetConnectionWindow>();
        bool windowAlreadyOpened = SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<NoInternetConnectionWindow>();
        if (!windowAlreadyOpened)
        {
            window = SingletonMonoBehaviour<WindowManager>.Instance.Open<NoInternetConnectionWindow>();
            window.Init();
        }

        if (OnNoInternetTryAgain != null)
            window.RegisterActionForWebSocket(this, OnNoInternetTryAgain);
        else
            window.RegisterActionForWebSocket(this, wsp => CreateAndOpen());
    }
}
