/*
 * Runs the main-menu scene. When the "MetaGame" scene loads, it reads a reload threshold and
 * rebuilds player state, pages, feeds and UI from the cached get_info response. It times pauses or
 * focus losses and reloads the scene if a gap exceeds the threshold, keeping the current page in a
 * static field. StartMatchMaking branches on battle type: experienced players use a websocket pipe
 * watched by a timeout coroutine, novices get a bot battle after a random delay, and bot or
 * tutorial battles are declared over HTTP. Most success and error paths end in
 * FinalizeMatchmaking, and LoadBattle switches to the Battle scene once the response carries
 * battle service info.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using Game.Math;
using Facebook.Unity;
using Newtonsoft.Json.Linq;
using System.Xml;
using UnityEngine.SceneManagement;
using BestHTTP;

[DisallowMultipleComponent]
public class MetaGame : SingletonMonoBehaviour<MetaGame>
{
	/// <summary>
	/// Kept so the delayed bot declarations (the novice wait and the not_found fallback) reuse the
	/// deck chosen at start.
	/// </summary>
	private int matchMakingDeckId;
	/// <summary>
	/// Both waiting coroutines measure elapsed time from here. It is reset when the pipe is
	/// reopened.
	/// </summary>
	private DateTime startMatchMakingTime;
	/// <summary>
	/// Invoked by FinalizeMatchmaking only while matchMakingInProggress is true, so at most once
	/// per session.
	/// </summary>
	private Action OnEndMatchMaking;
	private Coroutine matchMakingWaitCoroutine;
	private Coroutine waitForMMWebSocketResultCoroutine;

	private DateTime unfocusTime;
	private float unfocusTimeSinceStartup;
	/// <summary>
	/// Seconds of absence that force a scene reload. Read from GameSettings on each MetaGame scene
	/// load.
	/// </summary>
	private float reloadMetagameTimeThresholt;

	/// <summary>
	/// Static, so the saved page outlives the reload that recreates the scene. -1 means no page is
	/// saved.
	/// </summary>
	static private int pageNumberBeforeReload = -1;

	/// <summary>
	/// Guards the UI, sleep-timeout and callback part of FinalizeMatchmaking, so several error
	/// handlers firing still run it only once.
	/// </summary>
	bool matchMakingInProggress;

	/// <summary>
	/// Set once the websocket reports found or not_found, so the close handler does not treat the
	/// expected close as a failure.
	/// </summary>
	bool webSocketHasResultFoundOrNot;

	WebSocketPipe mmWsp;

	protected override void Awake()
	{
		base.Awake();

		Loader.Instance.OnSceneLoaded += OnSceneLoaded;
	}

	void OnSceneLoaded(string sceneName)
	{
		if (sceneName == "MetaGame")
		{
			// GetInt throws if the row is missing, since node would be null.
			XmlNode node = Balance.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='reload_metagame_time_threshold']");
			reloadMetagameTimeThresholt = node.GetInt("value");

			// Reuses the response the Loader already holds instead of sending a new request. The
			// HttpRequest argument is passed as null because OnGetInfo never reads it.
			var response = Loader.Instance.GetJsonResponse("get_info");
			OnGetInfo(null, response.jSuccess);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		// Only unsubscribe if the Loader singleton still exists.
		if (Loader.DoesInstanceExist())
			Loader.Instance.OnSceneLoaded -= OnSceneLoaded;
	}

	void OnApplicationFocus(bool focus)
	{
		Debug.Log(string.Format("MetaGame.Focus:{0}", focus));
		// On desktop, focus loss counts as a pause. Mobile relies on OnApplicationPause instead,
		// so each platform feeds OnPause from one source.
		if (!Application.isMobilePlatform)
		{
			Debug.Log("Force pause");
			OnPause(!focus);
		}
	}
	void OnApplicationPause(bool pause)
	{
		Debug.Log(string.Format("MetaGame.Pause:{0}", pause));
		if (Application.isMobilePlatform)
		{
			OnPause(pause);
		}
	}

	void OnPause(bool pause)
	{
		if (pause)
		{
			unfocusTime = DateTime.Now;
			unfocusTimeSinceStartup = UnityEngine.Time.realtimeSinceStartup;
		}
		else
		{
			// Two clocks are compared and the larger gap is used. Example: DateTime shows 10 s and
			// realtimeSinceStartup shows 600 s, so 600 is checked against a 300 s threshold and
			// the scene reloads.
			float diffTime = (float)(DateTime.Now - unfocusTime).TotalSeconds;
			float diffRealtimeSinceStartup = UnityEngine.Time.realtimeSinceStartup - unfocusTimeSinceStartup;

			float diffMaxValue = Mathf.Max(diffTime, diffRealtimeSinceStartup);

			if (diffMaxValue > reloadMetagameTimeThresholt)
			{
				// Saved so OnGetInfo rebuilds the scroller on the same page after the reload.
				pageNumberBeforeReload = Pages.Instance.mfScroll.CurrentPage;
				Loader.Instance.LoadScene("MetaGame");
				WindowManager.Instance.CloseAll();
			}
		}
	}

	public void OnGetInfo(HttpRequest httpRequest, JObject response)
	{
		Player.Instance.state = response.ToObject<Player.State>();
		Player.Instance.LoadCache();
		Player.Instance.UpdateCards();

		Pages.Instance.CreatePages();

		// Defaults to page index 2. The saved value is cleared afterwards so later normal loads
		// use the default.
		int currentPage = pageNumberBeforeReload >= 0 ? pageNumberBeforeReload : 2;
		Pages.Instance.mfScroll.BuildPages(currentPage);
		pageNumberBeforeReload = -1;

		// Only direct children are checked. Each may carry a FeedBuilder, a scroller, or both.
		foreach (Transform child in transform)
		{
			FeedBuilder feedBuilder = child.GetComponent<FeedBuilder>();
			if (feedBuilder != null)
				feedBuilder.Build();

			MyFuckingScroll scroll = child.GetComponent<MyFuckingScroll>();
			if (scroll != null)
				scroll.CollectTouchButtons();
		}

		Pages.Instance.mfScroll.CollectTouchButtons();

		MetaGameUI.Instance.InitCardPageTabSign();

		MetaGameUI.Instance.SetValues();
	}

	public void StartMatchMaking(int deckId, BattleType battleType, Action OnEndMatchMaking)
	{
		// Resets the result flag for the new session. The sleep timeout is restored in
		// FinalizeMatchmaking.
		webSocketHasResultFoundOrNot = false;

		matchMakingInProggress = true;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		Analytics.Instance.LogEvent(AnalyticsEvent.StartMatchmaking);

		matchMakingDeckId = deckId;
		this.OnEndMatchMaking = OnEndMatchMaking;
		startMatchMakingTime = DateTime.Now.Subtract(new TimeSpan(0, 0, 1));

		// A player battle counts as novice while battlesBeforeArena is above zero. Novices are
		// matched against a bot after a fake wait.
		bool isNovice = battleType == BattleType.Player && Player.Instance.state.selfInfo.battlesBeforeArena > 0;
		bool isRealPlayer = battleType == BattleType.Player;

		// Non-player battles show the haze instead of the window. FinalizeMatchmaking hides
		// whichever one is showing.
		if (!isRealPlayer)
		{
			WaitingHaze.Instance.Show(true, 0.0f);
		}

		// Fetched before the branch so the pipe handlers below can capture it even when it is not
		// opened.
		MatchMakingWindow matchMakingWindow = WindowManager.Instance.GetWindow<MatchMakingWindow>();
		if (isRealPlayer)
		{
			WindowManager.Instance.Open<MatchMakingWindow>();
			matchMakingWindow.Init(startMatchMakingTime);
			matchMakingWindow.OnCancel = () => { CancelMatchmaking(); };
			matchMakingWindow.OnClosing = (Window w) => { FinalizeMatchmaking(); };
		}

		XmlNode mmCheckerPeriod = Balance.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='matchmaking_checker_period']");
		XmlNode mmMaxCycleCounter = Balance.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='matchmaking_max_cycle_counter']");

		int checkerPeriod = mmCheckerPeriod.GetInt("value");
		int maxCycleCounter = mmMaxCycleCounter.GetInt("value");

		// Example: period 5 and counter 6 give a 30 s websocket timeout.
		float waitingTimeMMWebSocketResult = checkerPeriod * maxCycleCounter;

		if (battleType == BattleType.Player)
		{
			if (!isNovice)
			{
				Audio.AudioService.Instance.Play("show_popup");

				// The JSON-error and exception handlers finalize, and the close handler finalizes
				// only when no result has arrived yet.
				mmWsp = GameService.Instance.Player_DeclareMatchMaking(deckId
					, (WebSocketPipe wsp) => {
					
					}
					, OnMatchMakingMessage
					, (WebSocketPipe wsp, JObject JError) => {
						FinalizeMatchmaking();
						return false;
					}
					, (WebSocketPipe wsp, Exception exception) => {
						FinalizeMatchmaking();
					}
					, (WebSocketPipe wsp, int closeCode, string closeMessage) => {
						if(webSocketHasResultFoundOrNot == false)
						{
							FinalizeMatchmaking();
						}
					}
					, (WebSocketPipe wsp) => {
							
						if (matchMakingWindow.IsOpened())
						{
							matchMakingWindow.StopTipsTricksAndTimer();
						}
					}
					, (WebSocketPipe wsp) => {
						// Re-queries player info. If the server already holds battle info, it goes
						// straight to Battle; otherwise it reopens the same pipe and restarts the
						// window timer.
						GameService.Instance.Player_GetInfo((HttpRequest httpReq, JObject responce) => {
							Player.Instance.state = responce.ToObject<Player.State>();
							if(Player.Instance.state.battleServiceInfo != null)
							{
								if (matchMakingWindow.IsOpened())
								{
									matchMakingWindow.Close();
								}
								Loader.Instance.LoadScene("Battle");
							}
							else
							{
								mmWsp.CreateAndOpen();
								if (matchMakingWindow.IsOpened())
								{
									startMatchMakingTime = DateTime.Now.Subtract(new TimeSpan(0, 0, 1));
									matchMakingWindow.Init(startMatchMakingTime);
								}
							}
						});
					}
				);

				waitForMMWebSocketResultCoroutine = StartCoroutine(WaitForMMWebSocketResult(mmWsp, waitingTimeMMWebSocketResult));
			}
			else
			{
				GameService.Instance.Player_GetOnline(OnGetOnlineSuccess);

				Audio.AudioService.Instance.Play("show_popup");

				string xPath = "row [@key=\"matchmaking_checker_period\"]";
				XmlNode mmCheckerPeriodNode = Balance.Instance.Docs["GameSettings"].SelectSingleNode(xPath);

				int checkerPeriodValue = mmCheckerPeriodNode.GetInt("value");

				xPath = "row [@key=\"matchmaking_max_cycle_counter\"]";
				XmlNode mmMaxCycleCounterNode = Balance.Instance.Docs["GameSettings"].SelectSingleNode(xPath);

				int maxCycleCounterValue = mmMaxCycleCounterNode.GetInt("value");

				// Integer math gives half the websocket wait: 5 × 6 / 2 = 15. The integer
				// Random.Range excludes its maximum, so the delay is 1 to 14 s.
				int waitingTimeMMFakePlayer = checkerPeriodValue * maxCycleCounterValue / 2;

				int waitingTimeCalc = UnityEngine.Random.Range(1, waitingTimeMMFakePlayer);

				// Stops an earlier fake wait so only one can declare a battle.
				if (matchMakingWaitCoroutine != null)
				{
					StopCoroutine(matchMakingWaitCoroutine);
					matchMakingWaitCoroutine = null;
				}

				matchMakingWaitCoroutine = StartCoroutine(MatchmakingFakePlayerWaiting(waitingTimeCalc));


			}
		}
		else if (battleType == BattleType.Bot)
		{
			GameService.Instance.Player_DeclareBattleAgainstBot(deckId, false, (HttpRequest httpReq, JObject jResponse) =>
			{
				LoadBattle(httpReq, jResponse);
			}
			, null
			, (HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson) =>
			{
				OnHttpError(httpReq, request, response, handleAsJson);
			});
		}
		else if (battleType == BattleType.Tutorial)
		{
			// With the tutorial finished, a bot battle is declared with the flag true. Otherwise a
			// real tutorial battle is declared.
			if (Player.Instance.state.selfInfo.isTutorialFinished)
			{
				GameService.Instance.Player_DeclareBattleAgainstBot(deckId, true, (HttpRequest httpReq, JObject jResponse) =>
				{
					LoadBattle(httpReq, jResponse);
				}
				, null
				, (HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson) =>
				{
					OnHttpError(httpReq, request, response, handleAsJson);
				});
			}
			else
			{
				GameService.Instance.Player_DeclareTutorialBattle(deckId, (HttpRequest httpReq, JObject jResponse) =>
				{
					LoadBattle(httpReq, jResponse);
				}
				, null
				, (HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson) =>
				{
					OnHttpError(httpReq, request, response, handleAsJson);
				});
			}
		}
	}

	void OnGetOnlineSuccess(HttpRequest httpReq, JObject jResponse)
	{
		int onlinePlayers = jResponse["game_online"].Value<int>();
		if (WindowManager.Instance.IsWindowOpened<MatchMakingWindow>())
		{
			WindowManager.Instance.GetWindow<MatchMakingWindow>().SetOnlinePlayers(onlinePlayers);
		}
	}

	IEnumerator WaitForMMWebSocketResult(WebSocketPipe mmWsp, float timeToWait)
	{
		while (true)
		{
			// Elapsed time is sampled before yielding, so the timeout fires one frame after the
			// limit. The loop has no other exit; found, not_found and FinalizeMatchmaking stop it
			// from outside.
			TimeSpan ts = DateTime.Now - startMatchMakingTime;
			yield return null;
			if (ts.TotalSeconds >= timeToWait)
			{
				mmWsp.WaitForSignsOfLifeAndThenNoInternet();
				break;
			}
		}
	}

	IEnumerator MatchmakingFakePlayerWaiting(int timeToWait)
	{
		// Skips the first frame before checking.
		yield return null;

		bool declared = false;

		while (!declared)
		{
			TimeSpan ts = DateTime.Now.Subtract(startMatchMakingTime);
			// A timeToWait of 0 never declares, so the loop runs until stopped. Example: with
			// timeToWait 7, it declares once more than 7 s have elapsed, about 6 s of real waiting
			// because the start time is set one second back.
			if (timeToWait != 0 && ts.TotalSeconds > timeToWait)
			{
				GameService.Instance.Player_DeclareBattleAgainstBot(matchMakingDeckId, false, (HttpRequest httpReq, JObject jResponse) =>
				{
					LoadBattle(httpReq, jResponse);
				}
				, null
				, (HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson) =>
				{
					OnHttpError(httpReq, request, response, handleAsJson);
				});
				// Ends the loop after a single declaration.
				declared = true;
			}
			yield return null;
		}
	}

	void FinalizeMatchmaking()
	{
		// Pipe and coroutines are torn down on every call, even when no session is in progress.
		if (mmWsp != null)
		{
			mmWsp.Close();
			mmWsp = null;
		}

		if (waitForMMWebSocketResultCoroutine != null)
		{
			StopCoroutine(waitForMMWebSocketResultCoroutine);
			waitForMMWebSocketResultCoroutine = null;
		}
		if (matchMakingWaitCoroutine != null)
		{
			StopCoroutine(matchMakingWaitCoroutine);
			matchMakingWaitCoroutine = null;
		}

		if (matchMakingInProggress)
		{
			matchMakingInProggress = false;

			// The window and the haze are alternatives chosen in StartMatchMaking, so at most one
			// of them is closed.
			if (WindowManager.Instance.IsWindowOpened<MatchMakingWindow>())
			{
				var window = WindowManager.Instance.Open<MatchMakingWindow>();
				window.Close();
			}
			else if (WaitingHaze.Instance.IsShown)
			{
				WaitingHaze.Instance.Hide();
			}

			Screen.sleepTimeout = SleepTimeout.SystemSetting;

			if(OnEndMatchMaking != null)
				OnEndMatchMaking();
		}
	}

	public void CancelMatchmaking()
	{
		// Local cleanup runs first. Then the server is told to stop and the cancel is logged.
		FinalizeMatchmaking();
		GameService.Instance.Player_StopMatchMaking();
		Analytics.Instance.LogEvent(AnalyticsEvent.CancelMatchmaking);
	}

	void OnMatchMakingMessage(WebSocketPipe wsp, JObject jResponse)
	{
		string state = jResponse["state"].Value<string>();

		if (state == "start")
		{
			Analytics.Instance.LogEvent(AnalyticsEvent.StartMatchmaking);

			JObject statistics = jResponse["statistics"].ToObject<JObject>();
			int onlinePlayers = statistics["game_online"].Value<int>();
			if (WindowManager.Instance.IsWindowOpened<MatchMakingWindow>())
			{
				WindowManager.Instance.GetWindow<MatchMakingWindow>().SetOnlinePlayers(onlinePlayers);
			}
		}
		else if (state == "found")
		{
			// Set before LoadBattle closes the pipe, so the close handler skips finalizing.
			webSocketHasResultFoundOrNot = true;

			LoadBattle(null, jResponse);
			if (waitForMMWebSocketResultCoroutine != null)
			{
				StopCoroutine(waitForMMWebSocketResultCoroutine);
				waitForMMWebSocketResultCoroutine = null;
			}
		}
		else if (state == "not_found")
		{
			if (waitForMMWebSocketResultCoroutine != null)
			{
				StopCoroutine(waitForMMWebSocketResultCoroutine);
				waitForMMWebSocketResultCoroutine = null;
			}

			webSocketHasResultFoundOrNot = true;

			if (WindowManager.Instance.IsWindowOpened<MatchMakingWindow>())
			{
				var window = WindowManager.Instance.Open<MatchMakingWindow>();
				// Hides cancel while the bot fallback is being declared.
				window.cancelButton.gameObject.SetActive(false);
			}

			// The deck chosen for matchmaking is sent here.
			GameService.Instance.Player_DeclareBattleAgainstBot(matchMakingDeckId, false, (HttpRequest httpReq, JObject jResponse1) =>
			{
				LoadBattle(httpReq, jResponse1);
			}
			, null
			, (HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson) =>
			{
				OnHttpError(httpReq, request, response, handleAsJson);
			});
		}
	}

	/// <summary>
	/// Any HTTP failure just ends matchmaking. The request details are ignored.
	/// </summary>
	void OnHttpError(HttpRequest httpReq, HTTPRequest request, HTTPResponse response, bool handleAsJson)
	{
		FinalizeMatchmaking();
	}

    void LoadBattle(HttpRequest httpReq, JObject jResponse)
	{
		// Matchmaking is finalized before the scene switch. If no battle info comes back, the
		// player simply stays in the menu.
		FinalizeMatchmaking();

		Player.Instance.state.battleServiceInfo = jResponse.ToObject<Player.BattleServiceInfo>();
		if (Player.Instance.state.battleServiceInfo != null)
		{
			Audio.AudioService.Instance.Stop("music_background_menu");
			Loader.Instance.LoadScene("Battle");
			// Static SceneBridge fields carry the previous scene and a chest type of 0 across the
			// scene change.
			SceneBridge.RecievedChestType = 0;
            SceneBridge.PreviousScene = Scene.MetaGame;
        }
	}
}
