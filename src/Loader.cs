/*
 * Loads scenes described by inspector SceneConfig entries, one coroutine at a time. LoadScene
 * stores the progress range and a callback and starts LoadSceneCoroutine. That coroutine clears
 * old observers and responses, destroys the previous scene's non-service objects and closes open
 * requests and pipes. It then loads and instantiates each configured prefab and starts every Http
 * or WebSocket url without waiting between them. Each response is stored in jsonResponses,
 * advances the loading bar by that url's share of the summed deposit weights, and runs any
 * callback registered through SetActionForUrlResponse. Loading ends once every url has answered
 * and every service object reports IsLoaded. Placeholders written as {key} are filled from
 * functions registered with SetActionedParam.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using System.Linq;

public class Loader : SingletonMonoBehaviour<Loader> {

	/// <summary>
	/// Service objects are not destroyed on the next load, and the current load waits until their
	/// IService reports IsLoaded.
	/// </summary>
	public enum PrefabType {Service, UI, SimpleObject}
	[Serializable]
	public class PrefabConfig {
		public string name; //Name of prefab in Resources folder
		/// <summary>
		/// Share of the loading bar, divided by the sum of all prefab and url weights of the scene.
		/// </summary>
		public float depositWeight;
		public PrefabType type;
	}

	public enum UrlType {Http, WebSocket};
	[Serializable]
	public class UrlParam {
		/// <summary>
		/// Sent as string fields of the request body; a value written wholly as {key} is replaced
		/// by the result of the function registered under that key.
		/// </summary>
		public string urlParamKey, urlParamValue;
	}

	[Serializable]
	public class JsonParam {
		public string key;
		public string value;
	}


	[Serializable]
	public class UrlConfig {
		public string name;
		public string urlSuffix;
		public string urlRoot;
		public List<UrlParam> urlParams;
		public List<JsonParam> jsonParams;
		public UrlType type;
		/// <summary>
		/// For WebSocket urls this weight is counted twice in the total, once when the pipe opens
		/// and once on its first message.
		/// </summary>
		public float depositWeight;
		public float executedDepositWeightRatio; //Give the opportunity to adjust the weigh of urls that send confirmation messages
		public string condition; //if the condition do not execute in this current scene
	}

	public enum JobType {Url, Prefab, Coroutine}
	[Serializable]
	public class JobConfig {
		public string name;
		public JobType type;
	}

	[Serializable]
	public class SceneConfig {
		public string name;
		public string pathRoot;
		public float unloadOldSceneDepositWeight; //Prograss ammount assigned to unload old scene
		public float executeUrlTimeDelta;
		public List<UrlConfig> urls;
		public List<PrefabConfig> prefabConfigs;
		public List<JobConfig> jobs;
	}

	public List<SceneConfig> sceneConfigs;

	//Instantiated prefabs and models list of current scene
	public List<GameObject> currentLiveObjects = new List<GameObject>();
	/// <summary>
	/// Config of each instantiated object, used at teardown and in the final wait to tell services
	/// apart from other objects.
	/// </summary>
	private Dictionary<GameObject, PrefabConfig> currentLiveObjectsConfigs = new Dictionary<GameObject, PrefabConfig>();
	/// <summary>
	/// Requests still waiting for an answer; each entry is removed when it is answered, and any
	/// left over are aborted at the next load.
	/// </summary>
	private Dictionary<HttpRequest, ExecutedUrlConfig> executedHttpRequests = new Dictionary<HttpRequest, ExecutedUrlConfig>();
	private Dictionary<WebSocketPipe, ExecutedUrlConfig> executedWebSocketsPipes = new Dictionary<WebSocketPipe, ExecutedUrlConfig>();

	//Use this to insert value into string containing string "{key}". Key must be in the dictionary of URL param keys.
	private Dictionary<string, Func<object>> actionedParams = new Dictionary<string, Func<object>>();
	//These are calback actions which are executed after server gives back url response
	private Dictionary<string, Action<JsonResponse>> actionsForUrlResponses = new Dictionary<string, Action<JsonResponse>>();

	//$url responses
	private Dictionary<string, JsonResponse> jsonResponses = new Dictionary<string, JsonResponse>();
	/// <summary>
	/// Pipes that have answered, keyed by url suffix and kept open for GetWebSocketPipe until the
	/// next load closes them.
	/// </summary>
	private Dictionary<string, WebSocketPipe> webSocketPipes = new Dictionary<string, WebSocketPipe>();
	/// <summary>
	/// Non-empty while a load is running. It is cleared after SceneAndObjectsAreLoaded and before
	/// the wait for services, so IsSceneLoading is already false during that wait.
	/// </summary>
	private string currentLoadingScene;
	private float showProgressFrom;
	private float showProgressTo;
	private bool closeLoadingWindowOnEnd;
	private Action<LoadingEvent, object> OnLoadingEvent;
	private List<string> sceneHistory = new List<string>();

	/// <summary>
	/// Handle used to stop an unfinished load when LoadScene is called again.
	/// </summary>
	private Coroutine loadSceneCoroutine;
	
	/// <summary>
	/// Scene name.
	/// </summary>
	public event Action<string> OnSceneLoaded;

	/// <summary>
	/// Returns null for a name with no answer yet; all responses are cleared at the start of each
	/// load.
	/// </summary>
	public JsonResponse GetJsonResponse (string name) {
		return jsonResponses.ContainsKey(name) ? jsonResponses[name] : null;
	}
	public WebSocketPipe GetWebSocketPipe (string name) {
		return webSocketPipes.ContainsKey(name) ? webSocketPipes[name] : null;
	}
	public bool IsSceneLoading{
		get{
			return !String.IsNullOrEmpty(currentLoadingScene);
		}
	}


	/// <summary>
	/// The from and to values map this scene's progress onto part of the bar, for example 0.5 to 1
	/// to follow an earlier step. A load already running is logged and its coroutine stopped before
	/// the new one starts.
	/// </summary>
	public void LoadScene(string sceneName, float showProgressFrom = 0f, float showProgressTo = 1f, bool closeLoadingWindowOnEnd = true, Action<LoadingEvent, object> OnLoadingEvent = null) {
		this.showProgressFrom = showProgressFrom;
		this.showProgressTo = showProgressTo;
		this.closeLoadingWindowOnEnd = closeLoadingWindowOnEnd;
		this.OnLoadingEvent = OnLoadingEvent;

		if (IsSceneLoading) {
			Debug.LogError(string.Format ("Start loading scene: \"{0}\" when another scene is still loading: \"{1}\"", sceneName, currentLoadingScene));
			if (loadSceneCoroutine != null) {
				StopCoroutine(loadSceneCoroutine);
			}
		}

		loadSceneCoroutine = StartCoroutine(LoadSceneCoroutine(sceneName));
	}

	private void FireEvent (LoadingEvent loadingEvent, object data = null) {
		if (OnLoadingEvent != null) {
			OnLoadingEvent(loadingEvent, data);
		}
	}

	private IEnumerator LoadSceneCoroutine (string sceneName) {

		currentLoadingScene = sceneName;
		// isConstScene is true when the requested name differs from the active scene's name. In
		// that case the unload wait, the unload share of progress and Resources.UnloadUnusedAssets
		// are all skipped.
		bool isConstScene = SceneManager.GetActiveScene().name != sceneName;

		//Clear all urls
		jsonResponses.Clear();

		// Single throws if no config, or more than one config, has this name.
		SceneConfig sceneConfig = sceneConfigs.Single(sn => sn.name == sceneName);

		//Initialization progress
		float summaryDepositWeight = 0;
		// Urls named "-" are removed from the config itself, so they stay removed on later loads.
		sceneConfig.urls = sceneConfig.urls.Where(u => u.name != "-").ToList(); //Clean null urls
		// Example: prefab weights 1 and 1, an Http url of 2 and a WebSocket url of 1 give 1 + 1 +
		// 2 + 2 = 6.
		sceneConfig.urls.ForEach(uc => summaryDepositWeight += uc.name == "-" ? 0 : uc.type == UrlType.WebSocket ? uc.depositWeight * 2 : uc.depositWeight);
		// An empty or space-only urlRoot is replaced in the config by the scene's pathRoot.
		sceneConfig.urls.ForEach(uc=>{var rob = uc.urlRoot; uc.urlRoot = rob == null || rob.TrimEnd(' ') == string.Empty ? sceneConfig.pathRoot : rob;});
		sceneConfig.prefabConfigs.ForEach(p => summaryDepositWeight += p.depositWeight);
		float realProgress = 0;
		float intendedProgress = showProgressFrom;

		LoadingWindow loadWindow = SingletonMonoBehaviour<LoadingWindow>.Instance;
		loadWindow.Message = string.Format ("Unloading old scene...");
		loadWindow.IndeterminateProgress = true;

		//Clear all actions of observers
		if (OnSceneLoaded != null) {
			// Removes every subscriber, so listeners from the previous scene are not called for
			// this one. Listeners must subscribe again during loading, before OnSceneLoaded fires.
			foreach (Action<string> oscl in OnSceneLoaded.GetInvocationList()) {
				OnSceneLoaded -= oscl;
			}
		}

		FireEvent(LoadingEvent.UnloadOldScene);
		
		currentLoadingScene = sceneName;

		// Waits until the loading window clears its indeterminate flag, on a frame with no async
		// operation running.
		while (!isConstScene && loadWindow.IndeterminateProgress) {
			yield return null;
		}
		if (!isConstScene) {
			// Example: an unload weight of 1 with a total of 6 and a range of 0 to 1 gives a real
			// progress of 1/6 and an intended progress of about 0.167.
			realProgress += sceneConfig.unloadOldSceneDepositWeight / summaryDepositWeight;
			intendedProgress += realProgress * (showProgressTo - showProgressFrom);
		}

		//Destroy all of objects from current scene
		currentLiveObjects.ForEach(go=>	{
			// Services leave the list without being destroyed, and their configs are cleared
			// below, so this load does not wait for them.
			if (currentLiveObjectsConfigs[go].type != PrefabType.Service) {
				Destroy(go);
			}
		});
		currentLiveObjects.Clear ();

		//Release old Url resources
		if (executedHttpRequests.Count > 0) {
			foreach (var h in executedHttpRequests.Keys) {
				// Aborts the request that jsonUrlJobCoroutine copied onto the handle.
				h.bestRequest.Abort();
			}
			executedHttpRequests.Clear();
		}
		if (executedWebSocketsPipes.Count > 0) {
			foreach (var h in executedWebSocketsPipes.Keys) {
				h.Close();
			}
			executedWebSocketsPipes.Clear();
		}
		if (webSocketPipes.Count > 0) {
			foreach (var h in webSocketPipes.Values) {
				h.Close();
			}
			webSocketPipes.Clear();
		}
		currentLiveObjectsConfigs.Clear();
		sceneHistory.Add(sceneName);


		loadWindow.Message = "Loading assets...";
		FireEvent(LoadingEvent.LoadAssets);
		//Load all prefabs and models assigned to new scene
		foreach (var prefConfig in sceneConfig.prefabConfigs) {
			GameObject prefabObj;
			var pathToPrefab = sceneConfig.pathRoot + "/" + prefConfig.name;
			ResourceRequest prefabObjReq = Resources.LoadAsync<GameObject>(pathToPrefab);
			// Each prefab is loaded in turn, polling once per frame until it is done.
			while (!prefabObjReq.isDone) {
				loadWindow.IndeterminateProgress = true;
				yield return null;
			}
			loadWindow.IndeterminateProgress = false;
			prefabObj = prefabObjReq.asset as GameObject;
			// Prefabs that ResourcesLoader marks as ignoring pooling are instantiated directly;
			// the others go through PoolingManager under their prefab name.
			GameObject newPref = (ResourcesLoader.IgnorePooling(prefConfig.name)) ? Instantiate(prefabObj) : PoolingManager.Instantiate (prefabObj, false, prefConfig.name);
			currentLiveObjects.Add(newPref);
			currentLiveObjectsConfigs.Add(newPref, prefConfig);
			FireEvent(LoadingEvent.PrefabInstantiated, newPref);
		}

		//Execute $URL commands
		int urlsCount = sceneConfig.urls.Count;
		
		//Execute $URLs - do ordered jobs
		for (int urlConfigIndex = 0; urlConfigIndex < urlsCount; urlConfigIndex++) {
			var urlConfig = sceneConfig.urls[urlConfigIndex];
			if (urlConfig.type == UrlType.Http) {
				loadWindow.Message = "Sending url request... ";
				string path1 = urlConfig.urlRoot + "/" + urlConfig.urlSuffix;
				Dictionary<string, string> paramsDict = new Dictionary<string, string>();
				foreach (UrlParam urlParam in urlConfig.urlParams) {
					string getParamValue = urlParam.urlParamValue;
					// A value written wholly as {key} is swapped for the registered function's
					// result; an unregistered key throws KeyNotFoundException.
					if (IsActionedParameterValue(getParamValue)) {
						string paramKey = GetActionedParameterValueKey(getParamValue);
						object value = actionedParams[paramKey].Invoke();
						getParamValue = value.ToString();
					}
					paramsDict.Add(urlParam.urlParamKey, getParamValue);
				}


				// The handle carries only the url. jsonUrlJobCoroutine builds the request actually
				// sent and copies its bestRequest back onto this handle so it can be aborted.
				HttpRequest webRequest = new HttpRequest(InsertActionedParamsValuesIntoString(path1));
				executedHttpRequests.Add(webRequest, new ExecutedUrlConfig {name = urlConfig.name, depositWeight = urlConfig.depositWeight});
				// Success and error both store a JsonResponse, so a failed url still counts toward
				// completion and progress. Two urls with the same name make the Add throw.
				Action<HttpRequest, JsonResponse> onHttpResponse = (httpReq, jsonResponse) => {
					ExecutedUrlConfig executedUrlConfig = executedHttpRequests[httpReq];
					jsonResponses.Add(executedUrlConfig.name, jsonResponse);
					ComputeRealAndIntendedProgressByUrl(executedUrlConfig.depositWeight, summaryDepositWeight, ref realProgress, ref intendedProgress);

					if (actionsForUrlResponses.ContainsKey(executedUrlConfig.name)) {
						actionsForUrlResponses[executedUrlConfig.name](jsonResponse);
					}
					executedHttpRequests.Remove(httpReq);
				};
				jsonUrlJobCoroutine(webRequest, path1, paramsDict, urlConfig.jsonParams, RequestType.Post, (httpReq, jsonRsp) => {
					onHttpResponse(httpReq, new JsonResponse {jSuccess = jsonRsp});
				}, (httpReq, jsonRsp) => {
					onHttpResponse(httpReq, new JsonResponse {jError = jsonRsp});
					return false;
				});
			} else {
				string path1 = urlConfig.urlRoot + "/" + urlConfig.urlSuffix; 
				// For a WebSocket only jsonParams are sent, with placeholders filled; urlParams
				// are not used on this path. A duplicate key makes ToDictionary throw.
				WebSocketPipe webSocketPipe = new WebSocketPipe(InsertActionedParamsValuesIntoString(urlConfig.urlRoot) + "/", urlConfig.urlSuffix, urlConfig.jsonParams.ToDictionary(p => p.key, p => InsertActionedParamsValuesIntoString(p.value)));
				executedWebSocketsPipes.Add(webSocketPipe, new ExecutedUrlConfig {name = urlConfig.name, depositWeight = urlConfig.depositWeight});
				Action<WebSocketPipe, JsonResponse> onWebSocketResponse = (wsp, jsonResponse) => {
					ExecutedUrlConfig executedUrlConfig = executedWebSocketsPipes[wsp];
					jsonResponses.Add(wsp.UrlSuffix, jsonResponse); //wsp.UrlSuffix is equal to urlConfig.urlSuffix
					// Keyed by suffix rather than config name; this is the key GetWebSocketPipe
					// expects.
					webSocketPipes.Add(urlConfig.urlSuffix, wsp);
					ComputeRealAndIntendedProgressByUrl(executedUrlConfig.depositWeight, summaryDepositWeight, ref realProgress, ref intendedProgress);
					
					if (actionsForUrlResponses.ContainsKey(executedUrlConfig.name)) {
						actionsForUrlResponses[executedUrlConfig.name](jsonResponse);
					}
					executedWebSocketsPipes.Remove(wsp);
				};
				webSocketUrlJobCoroutine(webSocketPipe, path1, urlConfig.jsonParams, (wsp, jsonRsp) => {
					onWebSocketResponse(wsp, new JsonResponse {jSuccess = jsonRsp});
				}, (wsp, jsonRsp) => {
					onWebSocketResponse(wsp, new JsonResponse {jError = jsonRsp});
					return true;
				}, (wsp) => {
					ExecutedUrlConfig executedUrlConfig = executedWebSocketsPipes[wsp];
					ComputeRealAndIntendedProgressByUrl(executedUrlConfig.depositWeight, summaryDepositWeight, ref realProgress, ref intendedProgress);
				});
			}
			continue;
		}

		//Unload canvases
		if (!isConstScene)
			Resources.UnloadUnusedAssets();

		// Waits until every url has stored a response; a scene with no urls skips the wait.
		while (jsonResponses.Count != sceneConfig.urls.Count && urlsCount > 0 ) {
			yield return null; //wait for all responses
		}

		// Waits ten more frames before notifying OnSceneLoaded subscribers.
		yield return StartCoroutine(WaitFor(10));
		if (OnSceneLoaded != null) {
			OnSceneLoaded(sceneName);
		}

		FireEvent(LoadingEvent.SceneAndObjectsAreLoaded);

		currentLoadingScene = null;

		// Each pass yields one frame and starts again at the first service that is not loaded; the
		// loop ends after a full pass finds none.
		bool loopNotEnded = true;
		while (loopNotEnded) {
			loopNotEnded = false;
			//If some services are not loaded yet, wait...
			foreach (GameObject liveObject in currentLiveObjects) {
				if (currentLiveObjectsConfigs[liveObject].type == PrefabType.Service) {
					if (!loopNotEnded) {
						loopNotEnded = !liveObject.GetComponent<IService>().IsLoaded;
						if (loopNotEnded) {
							yield return null;
							break;
						}
					}
				}
			}
		}

		// The bar is set to full whatever the summed progress reached.
		loadWindow.Progress = 1f;

		Debug.Log("Scene " + sceneName + " loaded. " + Memory.RamMB() + "\nStarting Time.timeScale = " + Time.timeScale);
		if (closeLoadingWindowOnEnd) {
			SingletonMonoBehaviour<LoadingWindow>.Instance.Close();
		}
		FireEvent(LoadingEvent.AfterLoadScene);

		yield break;
	}

	/// <summary>
	/// Sends the url's params (urlParams as strings, jsonParams as JSON values) and hands the answer to
	/// the callbacks with httpRequest, the job's handle, whose bestRequest is the one sent.
	/// </summary>
	private void jsonUrlJobCoroutine (HttpRequest httpRequest, string path, Dictionary<string, string> urlParams, List<JsonParam> jsonParams, RequestType requestType, Action<HttpRequest, JObject> onSuccess, Func<HttpRequest, JObject, bool> onError) {
		JObject jRequest = new JObject();
		foreach (var kv in urlParams) {
			jRequest[kv.Key] = kv.Value;
		}
		foreach (JsonParam jsonParam in jsonParams) {
			jRequest[jsonParam.key] = IsActionedParameterValue(jsonParam.value) ? JToken.FromObject(actionedParams[GetActionedParameterValueKey(jsonParam.value)]()) : InsertActionedParamsValuesIntoString(jsonParam.value);
		}
		string url = InsertActionedParamsValuesIntoString(path);
		HttpRequest request = new HttpRequest(url, string.Empty, jRequest);
		request.OnResponseSuccess = (r, j) => onSuccess(httpRequest, j);
		request.OnResponseError = (r, j) => onError(httpRequest, j);
		httpRequest.bestRequest = request.bestRequest;
		request.Send();
	}

	/// <summary>
	/// Opens the pipe and drives its timeout until its first message, which goes to onSuccess or onError;
	/// onOpen is told of the first opening. Later messages are left to whoever takes the pipe.
	/// </summary>
	private Coroutine webSocketUrlJobCoroutine (WebSocketPipe webSocketPipe, string path, List<JsonParam> jsonParams, Action<WebSocketPipe, JObject> onSuccess, Func<WebSocketPipe, JObject, bool> onError, Action<WebSocketPipe> onOpen) {
		return StartCoroutine(WebSocketUrlJob(webSocketPipe, onSuccess, onError, onOpen));
	}

	/// <summary>
	/// Each handler clears itself, so onOpen runs at most once and only the first success or error
	/// is reported. Once answered is set, the loop ends and Process is no longer called from here.
	/// </summary>
	private IEnumerator WebSocketUrlJob (WebSocketPipe webSocketPipe, Action<WebSocketPipe, JObject> onSuccess, Func<WebSocketPipe, JObject, bool> onError, Action<WebSocketPipe> onOpen) {
		bool answered = false;
		webSocketPipe.OnOpen = wsp => {
			wsp.OnOpen = null;
			onOpen(wsp);
		};
		webSocketPipe.OnMessageSuccess = (wsp, j) => {
			answered = true;
			wsp.OnMessageSuccess = null;
			wsp.OnMessageError = null;
			onSuccess(wsp, j);
		};
		webSocketPipe.OnMessageError = (wsp, j) => {
			answered = true;
			wsp.OnMessageSuccess = null;
			wsp.OnMessageError = null;
			return onError(wsp, j);
		};
		webSocketPipe.CreateAndOpen();
		while (!answered) {
			webSocketPipe.Process();
			yield return null;
		}
	}

	/// <summary>
	/// Yields the given number of frames; zero finishes at once.
	/// </summary>
	private IEnumerator WaitFor (int frames) {
		for (int i = 0; i < frames; i++) {
			yield return null;
		}
	}

	private class ExecutedUrlConfig {
		public string name;
		public float depositWeight;
	}
	/// <summary>
	/// The callbacks in this class set exactly one of the two fields.
	/// </summary>
	public class JsonResponse {
		public JObject jSuccess;
		public JObject jError;
	}
	
	/// <summary>
	/// Use this to insert value into string containing string "{key}". Key must be in the dictionary of URL param keys. 
	/// </summary>
	/// <param name="paramName">Parameter name.</param>
	/// <param name="OnParamValue">On param value.</param>
	public void SetActionedParam (string paramName, Func<object> OnParamValue) {
		// Registrations are never cleared here, so they apply to every later load; registering the
		// same name twice throws.
		actionedParams.Add(paramName, OnParamValue);
	}

	/// <summary>
	/// These are calback actions which are executed after server gives back url response
	/// </summary>
	/// <param name="urlConfigName">URL config name.</param>
	/// <param name="OnUrlResponse">On URL response.</param>
	public void SetActionForUrlResponse (string urlConfigName, Action<JsonResponse> OnUrlResponse) {
		// The callback runs for the response under this url name on every load; registering the
		// same name twice throws.
		actionsForUrlResponses.Add(urlConfigName, OnUrlResponse);
	}

	/// <summary>
	/// Each registered key whose {key} appears in the input is evaluated once and every occurrence
	/// replaced. For example, "game/{_seed}/start" with _seed returning 42 gives "game/42/start".
	/// Placeholders with no registered key are left as they are.
	/// </summary>
	private string InsertActionedParamsValuesIntoString (string dataStr) {
		string resultStr = dataStr;
		foreach (var parKV in actionedParams) {
			string parName = parKV.Key;
			string searchPattern = "{" + parName + "}";
			if (dataStr.Contains(searchPattern)) {
				object vObj = actionedParams[parName]();
				string v = vObj.ToString();
				resultStr = resultStr.Replace(searchPattern, v);
			}
		}
		return resultStr;
	}

	private bool IsActionedParameterValue (string paramValue) {
		// Tests the whole value: "{a}" qualifies, but "x{a}" does not.
		bool res = paramValue.StartsWith("{") && paramValue.EndsWith("}"); //Get param name {_seed} => "_seed" or {_quest.1.dialogue} => "_quest.1.dialogue"
		return res;
	}
	private string GetActionedParameterValueKey (string paramValue) {
		string res = null;
		if (IsActionedParameterValue(paramValue)) {
			// Trim strips every leading and trailing brace, so "{{a}}" also gives "a".
			res = paramValue.Trim(new[]{'{', '}'});
		}
		return res;
	}

	/// <summary>
	/// Example: a weight of 2, a total of 6, a range of 0.5 to 1 and a prior real progress of 1/6
	/// give real 0.5 and intended 0.5 + 0.5 × 0.5 = 0.75, shown as "75%".
	/// </summary>
	private void ComputeRealAndIntendedProgressByUrl (float depositWeight, float summaryDepositWeight, ref float realProgress, ref float intendedProgress) {
		float hBit = (float)depositWeight / (float)summaryDepositWeight;
		realProgress += hBit;
		intendedProgress = showProgressFrom + (showProgressTo - showProgressFrom) * realProgress;
		int realProgres100 = Mathf.RoundToInt(realProgress * 100);
		int intendedProgress100 = Mathf.RoundToInt(intendedProgress * 100);
		LoadingWindow loadWindow = SingletonMonoBehaviour<LoadingWindow>.Instance;
		loadWindow.Progress = intendedProgress;
		loadWindow.Percents = string.Format("{0}%", intendedProgress100);
		Debug.Log("Progress, real : " + realProgres100 + "%, intended : " + intendedProgress100 + "%");
	}
}
