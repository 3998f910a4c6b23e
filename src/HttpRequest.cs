/*
 * Wraps a BestHTTP request to the game server. GET requests carry no body, while POST requests
 * send a JSON object to a root URL plus a suffix. Send serializes the body, logs it and shows the
 * connection indicator. BestHTTP then calls CommonCallback once per completion, which hides the
 * waiting UI, notifies listeners and sorts the outcome by request state, HTTP status and the
 * error_code field of a JSON body. Known server error codes open dedicated windows, other codes go
 * to OnResponseError or a generic message, and network failures register the request with the
 * no-internet window so it can be sent again.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class HttpRequest
{
	/// <summary>
	/// Связь с BestHTTP
	/// </summary>
	public BestHTTP.HTTPRequest bestRequest;
	/// <summary>
	/// Request, который отправляем на сервер
	/// </summary>
	private JObject jRequest;
	/// <summary>
	/// URL метана сервера
	/// </summary>
	private string url;
	/// <summary>
	/// Часть URL Suffix для определения запроса
	/// </summary>
	private string suffix;
	/// <summary>
	/// Когда загружается тело ответа сервера
	/// </summary>
	public Action<HttpRequest, HTTPResponse> OnResponseDataDownloaded;
	/// <summary>
	/// Когда загружается тело ответа сервера, успешна загрузка
	/// </summary>
	public Action<HttpRequest, JObject> OnResponseSuccess;
	/// <summary>
	/// Когда загружается тело ответа сервера, когда содержит ссылку на ошибку
	/// </summary>
	public Func<HttpRequest, JObject, bool> OnResponseError;
	/// <summary>
	/// Любой запрос
	/// </summary>
	public System.Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError;
	/// <summary>
	/// При завершении запроса/ошибки
	/// </summary>
	public Action<HttpRequest> OnCallback;
	/// <summary>
	/// Загружено байт
	/// </summary>
	private int bytesDownloaded = 0;
	/// <summary>
	/// Привязанные данные
	/// </summary>
	private object associatedData;

	/// <summary>
	/// Builds a GET without a body or progress handler; jRequest stays null, which is how Send and
	/// the session repeat tell a GET from a POST.
	/// </summary>
	public HttpRequest (string url)
	{
		this.bestRequest = new HTTPRequest(new Uri(url), HTTPMethods.Get, CommonCallback);
		this.url = url;
	}

	/// <summary>
	/// Builds a POST to url + suffix; root and suffix are kept apart so a session repeat can
	/// rebuild the address from a new root with the same suffix.
	/// </summary>
	public HttpRequest (string url, string suffix, JObject jRequest)
	{
		this.bestRequest = new HTTPRequest(new Uri(url + suffix), HTTPMethods.Post, CommonCallback);
		this.bestRequest.OnProgress = OnDownloadProgress;
		this.jRequest = jRequest;
		this.url = url;
		this.suffix = suffix;
	}

	/// <summary>
	/// URL без последней части
	/// </summary>
	/// <value>Url Root</value>
	public string UrlRoot {
		get {
			return url;
		}
	}
	/// <summary>
	/// URL последней части
	/// </summary>
	/// <value>The url suffix.</value>
	public string UrlSuffix {
		get {
			return suffix;
		}
	}
	/// <summary>
	/// Показывать ли завесу, когда отправляется запрос
	/// </summary>
	/// <value><c>true</c> если включена завеса; иначе, <c>false</c>.</value>
	public bool EnableWaitingHaze { get; set; }

	/// <summary>
	/// Привязать данные к запросу
	/// </summary>
	/// <param name="data">Data.</param>
	public void AssociateData(object data)
	{
		associatedData = data;
	}

	/// <summary>
	/// Получить данные, привязанные к запросу
	/// </summary>
	/// <returns>Associated data</returns>
	public object GetAssociatedData()
	{
		return associatedData;
	}

	/// <summary>
	/// Returns the BestHTTP request actually sent; after a session repeat this is a different
	/// object from the one the first send returned.
	/// </summary>
	public HTTPRequest Send ()
	{
		// Показываем иконку подключения
		if (ConnectionProblemIndicator.DoesInstanceExist() && !WindowManager.Instance.IsWindowOpened<NoInternetConnectionWindow>()) {
			ConnectionProblemIndicator.Instance.Show();
		}

		// готовим запрос
		if (jRequest != null) {
			// The body is serialized at send time rather than in the constructor, so a session_id
			// written into jRequest before a resend is included.
			byte[] raw = System.Text.Encoding.UTF8.GetBytes(jRequest.ToString());
			bestRequest.RawData = raw;
			NetOperationsLoggerTools.FormattedLog(bestRequest.Uri.OriginalString, jRequest, NetOperationsLoggerTools.DataDirection.Outcoming);
		} else {
			NetOperationsLoggerTools.FormattedLog(bestRequest.Uri.OriginalString, string.Empty, NetOperationsLoggerTools.DataDirection.Outcoming);
		}

		// Must be reset before sending so OnDownloadProgress can tell that the next event is the
		// first one for this send.
		bytesDownloaded = 0;
		if (DevMonitor.DoesInstanceExist()) {
			DevMonitor.Instance.Ping(this.bestRequest.Uri.OriginalString, this);
		}
		return bestRequest.Send();
	}

	/// <summary>
	/// Когда загружаются данные, меняются проценты
	/// </summary>
	/// <param name="request">Запрос</param>
	/// <param name="downloaded">Количество корректных полученных байт</param>
	/// <param name="length">Количество всех полученных байт</param>
	void OnDownloadProgress (HTTPRequest request, int downloaded, int length)
	{
		// Skips logging when the whole body arrives in the very first event: 1000 of 1000 with
		// nothing earlier is silent, while 400 then 1000 of 1000 logs 40% and then 100%.
		bool notNeedToLog = (downloaded == length && bytesDownloaded == 0);
		if (!notNeedToLog) {
			float progressPercent = downloaded / (float)length * 100F;
			string url = NetOperationsLoggerTools.CutUrl(request.Uri.OriginalString);
			Debug.Log(string.Format("⊐ {0} downloaded: {1,4:0}%", url, progressPercent));
			
			if (ConnectionProblemIndicator.DoesInstanceExist()) {
				ConnectionProblemIndicator.Instance.Hide();
				ConnectionProblemIndicator.Instance.Show();
			}
		}
		// Recorded even when logging was skipped, so later events of the same send are always
		// logged.
		bytesDownloaded = downloaded;
	}

	/// <summary>
	/// Common callback when server notifies about response
	/// </summary>
	/// <param name="request">Request.</param>
	/// <param name="response">Response.</param>
	void CommonCallback (HTTPRequest request, HTTPResponse response)
	{
		// Runs in a fixed order: clear the waiting haze and indicator, report to DevMonitor, call
		// OnCallback, then handle the outcome by request state.
		if (WaitingHaze.DoesInstanceExist()) {
			WaitingHaze.Instance.Hide(true);
		}

		if (ConnectionProblemIndicator.DoesInstanceExist()) {
			ConnectionProblemIndicator.Instance.Hide();
		}

		if (DevMonitor.DoesInstanceExist()) {
			DevMonitor.Instance.Pong(request.Uri.OriginalString, this, request.State == HTTPRequestStates.Finished);
		}

		if (OnCallback != null) {
			OnCallback(this);
		}

		if (request.State == HTTPRequestStates.Finished) {
			if (WindowManager.Instance.IsWindowOpened<NoInternetConnectionWindow>()) {
				NoInternetConnectionWindow noInternetWindow = WindowManager.Instance.GetWindow<NoInternetConnectionWindow>();
				noInternetWindow.CheckFinishedRequest(this);
			}

			// Parsing response
			int statusCodeType = response.StatusCode / 100;
			// Integer division classifies the status, e.g. 404 gives 4 and 503 gives 5 (errors),
			// while 302 gives 3 and is not treated as an error.
			bool isError = ((statusCodeType == 4) || (statusCodeType == 5));
			string contentType = response.GetFirstHeaderValue("CONTENT-TYPE");
			// The header must equal application/json exactly; any other value, including one with
			// extra parameters, takes the non-JSON path.
			bool isJsonMessage = contentType == "application/json";
			if (isJsonMessage) {
				if (OnResponseDataDownloaded != null) {
					OnResponseDataDownloaded(this, response);
				}

				// The body is parsed whenever it is JSON, whatever the HTTP status, so 4xx or 5xx
				// JSON bodies are handled by their error_code here.
				JObject jDataFromServer = JObject.Parse(response.DataAsText);

				NetOperationsLoggerTools.FormattedLog(response.baseRequest.Uri.OriginalString, jDataFromServer, NetOperationsLoggerTools.DataDirection.Incoming);

				// When the body carries server_time, the shared server clock is re-initialized
				// from it on every response.
				if (jDataFromServer["server_time"] != null) {
					DateTime date = jDataFromServer["server_time"].Value<DateTime>();
					if (ServerTimer.DoesInstanceExist()) {
						ServerTimer.Instance.Init(date);
					}
				}

				int errorCode = jDataFromServer["error_code"].Value<int>();
				string errorMessage = jDataFromServer["error_message"].Value<string>();
				// The body's error_code is separate from the HTTP status; 0 means success and is
				// the only case that reaches OnResponseSuccess.
				if (errorCode == 0) {
					if (OnResponseSuccess != null) {
						OnResponseSuccess(this, jDataFromServer);
					}
				} else {
					Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
					                            {
						{ "Source", ErrorSource.Server_Http},
						{ "Code", errorCode},
						{ "Message", errorMessage }
					});
					
					if (errorCode == 500 || errorCode == 501) { // Internal server error
						WindowManager.Instance.Open<InternalServerErrorWindow>();

					} else if(errorCode == 4){//invalid session

						// An error_code of 4 opens the session-expired window, whose repeat action
						// resends this same object rather than creating a new one.
						SessionHasExpiredWindow sessionHasExpiredWindow = WindowManager.Instance.Open<SessionHasExpiredWindow>();
						sessionHasExpiredWindow.Init();

						sessionHasExpiredWindow.OnRepeat = delegate {
							// A GET has no body to update, so it is resent to its original URL.
							if (jRequest == null) {
								// The replacement request gets CommonCallback again, so its
								// completion flows through this same handling.
								bestRequest = new HTTPRequest(new System.Uri(url), HTTPMethods.Get, CommonCallback);
								this.Send();
								return;
							}
							// Copies the current session id into the body and targets
							// Player.Instance.metaGameUrl plus the stored suffix; the url field
							// keeps its old value.
							jRequest["session_id"] = Player.Instance.sessionId;
							bestRequest = new HTTPRequest(new System.Uri(Player.Instance.metaGameUrl + suffix), 
							                              HTTPMethods.Post,
							                              CommonCallback);
							Debug.Log(string.Format("[Replaced url : {0}]", bestRequest.Uri.OriginalString));
							this.Send();
						};

					} else if (errorCode == 510) { // Server is down
						ServerIsDownWindow serverIsDownWindow = WindowManager.Instance.Open<ServerIsDownWindow>();
						serverIsDownWindow.Init();
					} else if (errorCode == 76) {
						PlayerOnMaintenanceWindow playerOnMaintenanceWindow = WindowManager.Instance.Open<PlayerOnMaintenanceWindow>();
						playerOnMaintenanceWindow.Init();
					} else { // Other error
						// Any other code is offered to OnResponseError first; without a handler,
						// or if it returns false, the code and message are shown as a system
						// message.
						bool hasHandler = false;
						if (OnResponseError != null) {
							hasHandler = OnResponseError(this, jDataFromServer);
						}
						if (!hasHandler) {
							string fullErrorMessage = string.Format("{0} : {1}", errorCode, errorMessage);
							MessagePool.Instance.GetMessage("System", fullErrorMessage, "Show", true, null);
						}
					}
				}
			} else { // Not json
				NetOperationsLoggerTools.FormattedLog(response.baseRequest.Uri.OriginalString, contentType, NetOperationsLoggerTools.DataDirection.Incoming);
				
				if (OnResponseDataDownloaded != null) {
					OnResponseDataDownloaded(this, response);
				}
			}
			// JSON error bodies were already handled above, so only non-JSON 4xx or 5xx responses
			// are logged and shown here, but OnResponseHttpError fires for both.
			if (isError) {
				if (!isJsonMessage) {

					Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
					                            {
						{ "Source", ErrorSource.Http},
						{ "Code", response.StatusCode},
						{ "Message", response.Message }
					});

					if (response.StatusCode == 502) {
						ServerIsDownWindow serverIsDownWindow = WindowManager.Instance.Open<ServerIsDownWindow>();
						serverIsDownWindow.Init();
					} else {
						string errorMessage = response.Message;
						// The message comes from a localization key such as
						// ServerMessages_error_404 when one exists for the current language,
						// otherwise from the HTTP status message.
						string languageKey = string.Format("ServerMessages_error_{0}", response.StatusCode);
						if (LocalizedStrings.Instance.HasLocalizedString(languageKey, Localizator.language)) {
							errorMessage = LocalizedStrings.Instance.GetLocalizedString(languageKey, Localizator.language);
						}
						MessagePool.Instance.GetMessage("System", errorMessage, "Show", true, null);
					}
				}
				if (OnResponseHttpError != null) {
					OnResponseHttpError(this, request, response, isJsonMessage);
				}
			}
		} else {
			if (request.State == HTTPRequestStates.Error) {
				bool found;
				string internetError;
				// ConnectExceptionHandler receives OnNoInternet as a callback and fills
				// internetError, which is then sent to analytics and the log.
				ConnectExceptionHandler.Handle(request.Exception, OnNoInternet, out found, out internetError);
				Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
				{
					{ "Source", ErrorSource.Client_Http},
					{ "Message", internetError }
				});
				NetOperationsLoggerTools.FormattedLog(request.Uri.OriginalString, internetError, NetOperationsLoggerTools.DataDirection.Internal);
			} else if (request.State == HTTPRequestStates.Aborted) {
				// An aborted request is only logged; no window opens and no analytics event is
				// sent.
				string errorState = request.State.ToString();
				NetOperationsLoggerTools.FormattedLog(request.Uri.OriginalString, errorState, NetOperationsLoggerTools.DataDirection.Internal);
			} else if (request.State == HTTPRequestStates.ConnectionTimedOut) {
				// Both timeout states log, report to analytics and open the no-internet window,
				// differing only in the analytics message.
				string errorState = request.State.ToString();
				NetOperationsLoggerTools.FormattedLog(request.Uri.OriginalString, errorState, NetOperationsLoggerTools.DataDirection.Internal);

				Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
				{
					{ "Source", ErrorSource.Client_Http},
					{ "Message", "No internet (ConnectionTimeOut)" }
				});
				OnNoInternet();
			} else if (request.State == HTTPRequestStates.TimedOut) {
				string errorState = request.State.ToString();
				NetOperationsLoggerTools.FormattedLog(request.Uri.OriginalString, errorState, NetOperationsLoggerTools.DataDirection.Internal);

				Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
				{
					{ "Source", ErrorSource.Client_Http},
					{ "Message", "No internet (TimedOut)" }
				});
				OnNoInternet();
			}
		}
	}

	/// <summary>
	/// Opens and initializes the no-internet window only if it is not already open, then registers
	/// this request for repeat, so several failing requests share one window.
	/// </summary>
	void OnNoInternet ()
	{
		NoInternetConnectionWindow noInternetWindow = WindowManager.Instance.GetWindow<NoInternetConnectionWindow>();
		bool isWindowOpened = WindowManager.Instance.IsWindowOpened<NoInternetConnectionWindow>();
		if (!isWindowOpened) {
			noInternetWindow = WindowManager.Instance.Open<NoInternetConnectionWindow>();
			noInternetWindow.Init();
			Debug.Log("NoInternetWindow open first time");
		} else {
			Debug.Log("NoInternetWindow already opened");
		}
		noInternetWindow.RegisterHttpRequestForRepeat(this);
	}

}
