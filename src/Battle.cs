/*
 * Runs the client side of a battle scene. When the Battle scene loads, it takes the "join_battle"
 * WebSocket pipe and stored response from Loader, wires the pipe's callbacks, and passes the
 * stored success or error response to the same handlers that live socket messages use. Battle
 * steps placed in battleStepsQueue are taken out one per frame in Update, and only while no step
 * is being processed. HandleBattleStep resets per-step flags before starting the ProcessBattleStep
 * coroutine. Update also polls response flags for quit, finish and bot moves, and acts on them
 * only once spine animations and pending move responses have settled. Losing focus or pausing
 * closes the socket; resuming reloads the whole scene.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using UI = UnityEngine.UI;
using Audio;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;
using JProperty = Newtonsoft.Json.Linq.JProperty;
using JArray = Newtonsoft.Json.Linq.JArray;

public partial class Battle : SingletonMonoBehaviour<Battle> {
	/// <summary>
	/// Public scene reference. The error handler null-checks it because an error can arrive before
	/// the field exists.
	/// </summary>
	public Field field;
	BattleMenu menu;
	TurnTimeout turnTimeout;
	/// <summary>
	/// Sent with every MovePlayer call, whether the move goes out immediately or later from Update.
	/// </summary>
	int turnId;

	const string SHADER_COLOR = "_Color";

	bool isEnemyCardsActive;
	bool battleEnteredFirstTime;
	string playerToken, enemyToken;
	BattleType battleType;
	public int battleEnvironmentId;
	int entourage;

	static string lastLocalizedPlayerNickname;
	static string lastLocalizedEnemyNickname;

	/// <summary>
	/// Keyed by token. GetPlayer and GetEnemy look up playerToken and enemyToken here, and
	/// HandleQuitBattle indexes it by both tokens.
	/// </summary>
	Dictionary<string, Person> persons = new Dictionary<string, Person>();
	Dictionary<string, Dictionary<BattleItem, int>> personDeck = new Dictionary<string, Dictionary<BattleItem, int>>();
	Dictionary<Person, Cell> personsJumpOutCells = new Dictionary<Person, Cell>();
	/// <summary>
	/// Cleared at the start of every battle step in HandleBattleStep.
	/// </summary>
	List<string> personsPerformedMoves = new List<string>();

	bool playerStayedInTheSameCell;
	bool playerMovedToEmptyCell;
	bool enemyDamagedPlayer;
	bool playerDamagedEnemy;
	bool playerKilledEnemy;
	bool playerFilledRageBar;

	int personsInJumpCount;
	/// <summary>
	/// Update does not handle a quit or finish response until this count is zero.
	/// </summary>
	int importantSpineAnimationsCount;

	/// <summary>
	/// Set when the finish response arrives. Update handles it once, guarded by
	/// finishBattleResponseWasHandled, and OnPause skips reloading once it is set.
	/// </summary>
	bool finishBattleResponseHasCome;
	bool finishBattleResponseWasHandled;
	bool suicideResponseHasCome;
	bool saveStatsResponseHasCome;

	/// <summary>
	/// Quit handling follows the same pattern as finish: a has-come flag plus a handled flag, so
	/// HandleQuitBattle runs only once even though Update checks every frame.
	/// </summary>
	bool quitBattleResponseHasCome;
	bool quitBattleResponseHandled;

	/// <summary>
	/// While true, Update leaves battleStepsQueue alone, so steps never overlap.
	/// </summary>
	bool battleStepIsProcessing;

	JObject jFinishBattle;
	/// <summary>
	/// FIFO, so steps are handled in the order they were enqueued.
	/// </summary>
	Queue<JObject> battleStepsQueue = new Queue<JObject>();
	/// <summary>
	/// A negative value means the timer is stopped. Once set to zero or more, Update adds
	/// Time.deltaTime each frame; for example, 0 becomes 0.048 after three 0.016-second frames.
	/// </summary>
	float battleStepDurationTimer = -1;

	#region Timings, durations and delays
	public GameObject personSpinedPrefab;

	public List<InfluenceTiming> handleTargetTimings = new List<global::Battle.InfluenceTiming>();
	public List<InfluenceTiming> missedInfluenceTimings = new List<global::Battle.InfluenceTiming>();
	public float utilizeItemsTiming = 0.3f;
	public float collectRagePotionsTiming = 0.3f;
    public float showMoveStatusDelay = 1.5f;

    public Animator trapHighlightingController;
    public Material trapMaterial;
	#endregion

	#region Battle state
	/// <summary>
	/// Reset to zero when a successful join_battle response is replayed on scene load.
	/// </summary>
	int battleStateResponseHandledCount = 0;
	/// <summary>
	/// Every message here is returned to MessagePool, and the list is cleared, at the start of the
	/// next battle step.
	/// </summary>
	List<Message> messagesToHideBeforeNextRound = new List<Message>();
	Dictionary<string, List<HealthChangesShot>> healthHistory = new Dictionary<string, List<HealthChangesShot>>();

	// WebSockets
	WebSocketPipe webSocketPipe;
	Coroutine delayedShowWaitingForPlayerWindowCoroutine;
	#endregion

	#region temp stuff
	Cell cellChoosedForJump;
	bool waitingForHandleBattleStepResponse;

    PointXY playerPerformedMoveAgainstBot;

    int unhandledTargetsCount;
    int missedInfluenciesCount;

    int rageCoefForInitiallyAppliedWDots;
    #endregion

    public List<BattleItem> environmentItems = new List<BattleItem> { BattleItem.PITFALL_TRAP, BattleItem.TOTEM_RAGE_POTION };
    readonly List<BattleItem> buffItems = new List<BattleItem> { BattleItem.SHIELD, BattleItem.REFLECTION, BattleItem.MACE, BattleItem.MIGHT };
    /// <summary>
    /// Every key starting with ACTIVATE maps to true, and every key starting with APPLY maps to
    /// false.
    /// </summary>
    readonly Dictionary<BattleStep, bool> influenceSteps = new Dictionary<BattleStep, bool> {
		{BattleStep.ACTIVATE_PITFALL_CELL_AFTER_MOVE, true},
		{BattleStep.ACTIVATE_AND_APPLY_HEAL_CELL, true},
		{BattleStep.ACTIVATE_BUFF_CELL, true},
		{BattleStep.ACTIVATE_DEBUFF_CELL, true},
		{BattleStep.ACTIVATE_TOTEM_CELL, true},
		{BattleStep.APPLY_BUFF_EFFECTS_FOR_PLAYER, false},
        {BattleStep.APPLY_BUFF_EFFECTS_AGAINST_ENEMIES, false},
        {BattleStep.ACTIVATE_AND_APPLY_WEAPON_CELL, true},
        {BattleStep.APPLY_DEBUFF_EFFECTS, false},
        {BattleStep.ACTIVATE_PITFALL_CELL_AFTER_SHIFT, true},
		{BattleStep.APPLY_REMAINED_WDOTS, false},
		{BattleStep.ACTIVATE_AND_INITIALLY_APPLY_WDOTS, true},
    };
    /// <summary>
    /// Battle steps grouped by kind so that a step can be classified with a Contains check.
    /// </summary>
    readonly List<BattleStep> deathSteps = new List<BattleStep>() { BattleStep.DEATH_AFTER_MOVE, BattleStep.DEATH_AFTER_CELL_ACTIONS, BattleStep.DEATH_AFTER_SHIFT,BattleStep.DEATH_AFTER_DEACTIVATE_EFFECTS };
	readonly List<BattleStep> collisionSteps = new List<BattleStep>() { BattleStep.COLLISIONS_AFTER_MOVE, BattleStep.COLLISIONS_AFTER_SHIFT };
	readonly List<BattleStep> utilizeItemSteps = new List<BattleStep>() {BattleStep.UTILIZE_ENEMY_CELL_AFTER_MOVE, BattleStep.UTILIZE_ENEMY_CELL_AFTER_SHIFT };

	BattleStep step;

    public float shortTutorialCloudTime = 1f;
    public GameObject RageTutorialFlyingPrefab;
    public GameObject rageTutorialCloud;
    public float totalFlyingTime = 1f;

    Coroutine botThinkingAndPerformMoveCoroutine;
	bool botPerformedMove;

	public float switchInfluenceTimeInterval = 0.15f;
	public float switchEpicenterTimeInterval = 0.1f;
	public float switchPersonTimeInterval = 0.1f;
    /// <summary>
    /// True while either counter is positive; for example, 0 unhandled targets and 2 missed
    /// influences gives true.
    /// </summary>
    bool InfluenceRoutineIsActive {
        get {
            return (unhandledTargetsCount > 0 || missedInfluenciesCount > 0);
        }
    }

	bool influencesForAllInprogress;

	public float timeBetweenFirewallLines = 0f;
	public float timeBetweenExplosions = 0.03f;
	public float timeBetweenWavesExplosions = 0.1f;
	public float timeBetweenIceExplosions = 0.03f;
	public float timeBetweenIceWaves = 0.1f;

    TutorialEnemyReplica currentTutorialEnemyReplica;
    Coroutine tutorialEnemyReplicaCoroutine;
    Action<TutorialEnemyReplica> onTutorialReplicaComplete;

    public Cell tutorialCell;

    public string PlayerToken {
        get {
            return playerToken;
        }
    }

    public string EnemyToken {
        get {
            return enemyToken;
        }
    }

    public BattleType BattleType {
        get {
            return battleType;
        }
    }

    /// <summary>
    /// Returns null until a person with the player's token has been added to persons.
    /// </summary>
    public Person GetPlayer() {
        return persons.ContainsKey(playerToken) ? persons[playerToken] : null;
    }

	public Person GetEnemy() {
		return persons.ContainsKey(enemyToken) ? persons[enemyToken] : null;
    }

    /// <summary>
    /// Maps each tutorial replica to a text key, a display type and two numbers. Every Manual entry
    /// uses 4 as its last argument, while OutTimeOrSkipped entries use 1000 or 4.
    /// </summary>
    Dictionary<TutorialEnemyReplica, TutorialReplica> tutorialEnemyReplicaKeys = new Dictionary<TutorialEnemyReplica, TutorialReplica> {
        {
			TutorialEnemyReplica.Welcome,
			new TutorialReplica("tutorial_welcome", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
		},
        {
			TutorialEnemyReplica.CardsOnField,
			new TutorialReplica("tutorial_battle2_msg_decks1", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
		},
        {
			TutorialEnemyReplica.PlayerDeck,
			new TutorialReplica("tutorial_battle2_msg_decks2", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.EnemyDeck,
			new TutorialReplica("tutorial_battle2_msg_decks3", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.TakeDetonator,
			new TutorialReplica("tutorial_battle2_msg_try_detonator", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.TakeSlingShoot,
			new TutorialReplica("tutorial_take_slingshot", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.UtilizeItems,
			new TutorialReplica("tutorial_battle2_msg_grey_mace", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.Rage,
			new TutorialReplica("tutorial_battle3_msg_collect_rage", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
            TutorialEnemyReplica.RageBarFilled,
            new TutorialReplica("tutorial_rage_bar_filled", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.Traps,
			new TutorialReplica("tutorial_battle2_msg_beware_traps", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.ImprovisationNoMove,
			new TutorialReplica("tutorial_improvisation_no_move_{0}", TutorialReplica.Type.OutTimeOrSkipped, 4, 4f)
        },
        {
			TutorialEnemyReplica.ImprovisationDanceOrFight,
			new TutorialReplica("tutorial_improvisation_dance_or_fight_{0}", TutorialReplica.Type.OutTimeOrSkipped, 3, 4f)
        },
        {
			TutorialEnemyReplica.ImprovisationGoodHit,
			new TutorialReplica("tutorial_improvisation_good_hit_{0}", TutorialReplica.Type.OutTimeOrSkipped, 3, 4f)
        },
        {
			TutorialEnemyReplica.ImprovisationRememberShield,
			new TutorialReplica("tutorial_improvisation_remember_shield_{0}", TutorialReplica.Type.OutTimeOrSkipped, 3, 4f)
        },
        {
			TutorialEnemyReplica.ImprovisationExcellentHit,
			new TutorialReplica("tutorial_improvisation_excellent_hit_{0}", TutorialReplica.Type.OutTimeOrSkipped, 3, 4f)
        },
        {
			TutorialEnemyReplica.Collision,
			new TutorialReplica("tutorial_battle3_msg_cell_conflict", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.ArenaUnlocked,
			new TutorialReplica("tutorial_arena_unlocked", TutorialReplica.Type.OutTimeOrSkipped, 3, 4f)
        },
        {
			TutorialEnemyReplica.Loose,
			new TutorialReplica("tutorial_loose", TutorialReplica.Type.OutTimeOrSkipped, -1, 4f)
        },
        {
			TutorialEnemyReplica.Explosion,
			new TutorialReplica("tutorial_battle1_msg_dynamite", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.WeMoveSimultaneously,
			new TutorialReplica("tutorial_battle1_msg2", TutorialReplica.Type.Manual, -1, 4f)
        },
        {
			TutorialEnemyReplica.RedCards,
			new TutorialReplica("tutorial_battle2_msg_red_cards", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.CardDestroyed,
			new TutorialReplica("tutorial_battle2_msg_card_destroyed", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.RageUsed,
			new TutorialReplica("tutorial_rage_used", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
			TutorialEnemyReplica.DragonCard,
			new TutorialReplica("tutorial_battle4_dragon1", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
            TutorialEnemyReplica.DontLetMeUseCard,
            new TutorialReplica("tutorial_battle4_dragon2", TutorialReplica.Type.Manual, -1, 4)
        },
        {
            TutorialEnemyReplica.MaceBuff,
            new TutorialReplica("tutorial_battle4_player_took_mace", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
            TutorialEnemyReplica.EnemyUseMace,
			new TutorialReplica("tutorial_trainer_took_mace", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
            TutorialEnemyReplica.WinToUnlockArena,
			new TutorialReplica("tutorial_battle5_msg1", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
        {
            TutorialEnemyReplica.RageWillHelp,
			new TutorialReplica("tutorial_battle4_rage1", TutorialReplica.Type.Manual, -1, 4)
        },
        {
            TutorialEnemyReplica.DragonDestroyed,
            new TutorialReplica("tutorial_battle4_dragon_destroyed", TutorialReplica.Type.OutTimeOrSkipped, -1, 1000)
        },
    };
    List<string> allreadyShowedImprovisationReplicas = new List<string>();

    float replicaTime;
    
    bool enemyItemDestroyed;
    int enemyItemDestroyedId;
    bool playerUsedRage;
    bool playerUsedMace;
    bool enemyUsedMace;
    bool collisionAppeared;

	/// <summary>
	/// Subscribes to scene loads and keeps the screen awake for as long as the battle object lives;
	/// OnDestroy undoes both.
	/// </summary>
	override protected void Awake() {
		base.Awake();
		Loader.Instance.OnSceneLoaded += OnSceneLoaded;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}

	override protected void OnDestroy() {
		base.OnDestroy();
		Screen.sleepTimeout = SleepTimeout.SystemSetting;

		// Unsubscribes only if a Loader instance still exists when this object is destroyed.
		if (Loader.DoesInstanceExist()) {
			Loader.Instance.OnSceneLoaded -= OnSceneLoaded;
		}
	}

	void OnSceneLoaded(string sceneName) {
		// Scene loads other than "Battle" are ignored.
		if (sceneName == "Battle") {
			// Create Websocket
			webSocketPipe = Loader.Instance.GetWebSocketPipe("join_battle");
			// The callbacks are assigned before the stored response is replayed, so live socket
			// traffic and the initial state share one handler pair.
			webSocketPipe.OnMessageSuccess      = OnServiceMessage;
			webSocketPipe.OnMessageError        = OnServiceMessageError;
            webSocketPipe.OnNoInternetTryAgain = CleanAndReloadBattle;

            // Handle battle state
            Loader.JsonResponse jResponse = Loader.Instance.GetJsonResponse("join_battle");
			// The UI references and BattleService are set up first, then the stored success
			// response goes through OnServiceMessage just like a socket message.
			if (jResponse.jSuccess != null) {
                battleStateResponseHandledCount = 0;
                turnTimeout = BattleUI.Instance.turnTimeout;
                turnTimeout.SetVisible(false);
                menu = BattleUI.Instance.menu;
                BattleService.Instance.Init(webSocketPipe);
                OnServiceMessage(webSocketPipe, jResponse.jSuccess);
            } else {
				// A failed join is routed through the same error handler as socket errors.
				OnServiceMessageError(webSocketPipe, jResponse.jError);
			}
		}
	}

	/// <summary>
	/// On desktop, focus changes drive OnPause. On mobile, OnApplicationPause does, so each
	/// platform reacts to exactly one of the two events.
	/// </summary>
	void OnApplicationFocus(bool focus) {
		Debug.Log(string.Format("BattleFocus:{0}", focus));

        if (!Application.isMobilePlatform) {
		    OnPause(!focus);
		}

	}

    void OnApplicationPause(bool pause) {
        Debug.Log(string.Format("BattlePause:{0}", pause));

        if (Application.isMobilePlatform) {
            OnPause(pause);
        }
    }

    /// <summary>
    /// Pausing closes the socket. Resuming reloads the whole battle, unless the finish response has
    /// already come or a window other than StartBattleWindow is open; with only StartBattleWindow
    /// open, the filtered count is 0 and the scene reloads.
    /// </summary>
    void OnPause(bool pause) {
        if (pause) {
			webSocketPipe.Close();
		} else {
            List<Window> remainedWindows = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows();
            remainedWindows.RemoveAll(w => w is StartBattleWindow);
            if (!this.finishBattleResponseHasCome && remainedWindows.Count == 0) {
                CleanAndReloadBattle(null);
            }
        }
    }

    /// <summary>
    /// Returns all pooled effects, bullets, craters, messages and rewards before reloading the
    /// Battle scene. The parameter lets this method serve as OnNoInternetTryAgain; other callers
    /// pass null.
    /// </summary>
    void CleanAndReloadBattle(WebSocketPipe webSocketPipe) {
		// Перезагрузка боя
		RapidEffectPool.Instance.ReturnAllObjects();
        BulletPool.Instance.ReturnAllObjects();
        CraterPool.Instance.ReturnAllObjects();
        MessagePool.Instance.ReturnAllObjects();
		FlyingRewardPool.Instance.ReturnAllObjects();

		Loader.Instance.LoadScene("Battle");
	}

    public void RecreateWebSocket() {
        this.webSocketPipe.CreateAndOpen();
    }

    public void OpenBadConnectIndicator() {
        ConnectionProblemIndicator.Instance.Show();
    }

    public void CloseBadConnectIndicator() {
        ConnectionProblemIndicator.Instance.Hide();
    }

    /// <summary>
    /// Opens LoadingWindow for every error code, including codes not listed here. Returns true only
    /// for codes that open a dialog whose OK button exits or fetches last-battle info; codes that
    /// lead to a delayed exit, and unknown codes, return false.
    /// </summary>
    bool OnServiceMessageError(WebSocketPipe webSocketPipe, JObject jResponse) {
        int errorCode = jResponse["error_code"].Value<int>();
        bool handled = false;
        LoadingWindow.Instance.Open();

        // The waiting window is closed first so it does not stay over the field during the
        // 2-second delay before Exit.
        if (errorCode == (int)ErrorCodes.NON_BATTLE_PERSON_IS_KILLED) {
            if (SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<WaitingForPlayersWindow>()) {
                SingletonMonoBehaviour<WindowManager>.Instance.Close<WaitingForPlayersWindow>();
            }

            if (field != null) {
                field.HideMoveRange();
            }

            StartCoroutine(DelayedExitAfterImportantSysMessage());
            handled = false;

        } else if (errorCode == (int)ErrorCodes.BATTLE_SELF_DESTROYED) {
            if (field != null) {
                field.HideMoveRange();
            }

            BattleSelfDestroyedWindow battleSelfDestroyedWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<BattleSelfDestroyedWindow>();
            battleSelfDestroyedWindow.doOnOk = () => {
                battleSelfDestroyedWindow.Close();
                Exit();
            };
            handled = true;

        } else if (errorCode == (int)ErrorCodes.BATTLE_ADMIN_DESTROYED) {
            if (field != null) {
                field.HideMoveRange();
            }

            BattleAdminDestroyedWindow battleAdminDestroyedWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<BattleAdminDestroyedWindow>();
            battleAdminDestroyedWindow.doOnOk = () => {
                battleAdminDestroyedWindow.Close();
                Exit();
            };
            handled = true;

        } else if (errorCode == (int)ErrorCodes.PVP_WITHOUT_MASTER || errorCode == (int)ErrorCodes.PVP_WITHOUT_ENEMY) {
            if (field != null) {
                field.HideMoveRange();
            }

            NoBattleMasterWindow noBattleMasterWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<NoBattleMasterWindow>();
            noBattleMasterWindow.doOnOk = () => {
                // Блокируем кнопку ОК, чтобы не было кучи посылов подряд по клику
                noBattleMasterWindow.okButton.interactable = false;
                // Re-enables OK if the request fails, so the player can try again.
                Action<HttpRequest> onFailureLastBattleInfo = httpReq => noBattleMasterWindow.okButton.interactable = true;
                // On success, the window closes before HandleLastBattleInfo runs.
                GameService.Instance.GetLastBattleInfo((httpReq, jResp) => {
                    noBattleMasterWindow.Close();
                    HandleLastBattleInfo(httpReq, jResp);
                }, null, null, onFailureLastBattleInfo);
            };
            handled = true;

        } else if (errorCode == (int)ErrorCodes.NO_PERSON_IN_BATTLE || errorCode == (int)ErrorCodes.NO_FREE_CELLS_ON_START) {
            if (field != null) {
                field.HideMoveRange();
            }

            StartCoroutine(DelayedExitAfterImportantSysMessage());
            handled = false;
        }

        return handled;
    }

	/// <summary>
	/// Total wait equals the join_battle_call_timeout balance setting: with a value of 20, the
	/// window opens after 7 seconds and closes 13 seconds later.
	/// </summary>
	IEnumerator DelayedShowWaitingForPlayerWindow() {
		float waitingForPlayersWindowDelay = 7f;
		yield return new WaitForSeconds(waitingForPlayersWindowDelay);

		WaitingForPlayersWindow waitingForPlayersWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<WaitingForPlayersWindow>();

		XmlNode xnJoinBattleCallTimeout = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='join_battle_call_timeout']");
		int joinBattleCallTimeout = xnJoinBattleCallTimeout.GetInt("value");
		float additionalWaitTime = joinBattleCallTimeout - waitingForPlayersWindowDelay;
		yield return new WaitForSeconds(additionalWaitTime);

		waitingForPlayersWindow.Close();
        List<Window> openedWindows = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows();
        openedWindows.RemoveAll(w => w is StartBattleWindow);
        // Reloads only if, after filtering out StartBattleWindow, no other window is open, which
        // matches the check in OnPause.
        if (openedWindows.Count == 0) {
            CleanAndReloadBattle(null);
        }
    }

    /// <summary>
    /// Gives a system message 2 seconds on screen before leaving the battle.
    /// </summary>
    IEnumerator DelayedExitAfterImportantSysMessage() {
        yield return new WaitForSeconds(2f);

        Exit();
    }

    /// <summary>
    /// Marks the return for the meta scene, switches from battle sound to menu music, then refills
    /// pools and loads the meta game with false.
    /// </summary>
    void Exit() {
        SceneBridge.ReturnedFromBattle = true;
        StopBattleSound();
        SingletonMonoBehaviour<AudioService>.Instance.Play("music_background_menu");
        StartCoroutine(RefillPoolsPrepareAndLoadMetaGame(false));
    }

    /// <summary>
    /// Window events are unsubscribed in OnDisable; the Facebook avatar subscription identifies
    /// this object as the requester.
    /// </summary>
    void OnEnable() {
		WindowManager.Instance.onWindowClosed += OnWindowClosed;
		WindowManager.Instance.onWindowOpened += OnWindowOpened;
        FacebookAdapter.Instance.Subscribe(new FacebookEventSubscribe { action = OnPlayerAvatarUpdate, requester = this, id = FacebookEventId.AVATAR_UPDATED });
    }

	/// <summary>
	/// When the end-battle window opens, battle sound stops. For environment ids above 4, the menu
	/// is moved under BattleUI's parent and switched to chat.
	/// </summary>
	void OnWindowOpened (Window window) {
		if(window.windowName == "EndBattle") {
			StopBattleSound();
			if(battleEnvironmentId > 4) {
				menu.transform.SetParent(BattleUI.Instance.transform.parent, false);
				menu.ShowChatMenu();
			}
		}
	}

    void OnDisable() {
        if (WindowManager.DoesInstanceExist()) {
            WindowManager.Instance.onWindowClosed -= OnWindowClosed;
            WindowManager.Instance.onWindowOpened -= OnWindowOpened;
        }

        // Any "System" messages still active are returned to the pool when the battle is disabled.
        if (MessagePool.Instance != null) {
            List<GameObject> activeMessages = MessagePool.Instance.GetActiveObjects("System");
			foreach (GameObject messageGO in activeMessages) {
				MessagePool.Instance.ReturnMessage(messageGO.GetComponent<Message>());
			}
		}
	}

	/// <summary>
	/// Hides only balloons currently showing an icon; balloons showing other content stay visible.
	/// </summary>
	void HideBaloonsWithMoveIcons() {
		foreach (KeyValuePair<string, Person> itemIndexPair in persons) {
			Person person = itemIndexPair.Value;
			if (person.Baloon.IsVisible && person.Baloon.ContentType == global::BaloonContentType.Icon) {
				person.Baloon.Hide();
			}
		}
	}

	/// <summary>
	/// Clears per-step state, including the damage and rage flags, the tutorial cell, the hand
	/// pointer and the deferred messages, before the step coroutine starts. Clearing
	/// waitingForHandleBattleStepResponse here lets Update handle quit or finish again.
	/// </summary>
	void HandleBattleStep(JObject jBattleStep) {
		personsPerformedMoves.Clear();
		HideBaloonsWithMoveIcons();
		field.HideMoveRange();

        // Craters count down once for each battle step handled.
        DecreaseCratersRoundsRest();

        waitingForHandleBattleStepResponse = false;
		playerDamagedEnemy = false;
		enemyDamagedPlayer = false;
		playerFilledRageBar = false;
		CompleteCurrentEnemyTutorialReplica();

        tutorialCell = null;

		if (HandClicking.Instance.gameObject.activeSelf) {
			HandClicking.Instance.Hide();
		}

		foreach (Message message in messagesToHideBeforeNextRound) {
			MessagePool.Instance.ReturnMessage(message);
		}
		messagesToHideBeforeNextRound.Clear();

		StartCoroutine(ProcessBattleStep(jBattleStep));
	}

	/// <summary>
	/// While tutorialCell is set, any other cell is ignored. In bot battles the move is stored and
	/// sent later by Update once botPerformedMove is true; otherwise it is sent right away with the
	/// current turnId.
	/// </summary>
	void OnCellChoosed(Cell cell) {
		if (tutorialCell != null && cell != tutorialCell) {
			return;
		}
		PointXY xy = field.GetXY(cell);

		if (battleType == global::BattleType.Bot) {
			playerPerformedMoveAgainstBot = xy;
			GetEnemy().Baloon.SetMovePerformedInfo();
			GetEnemy().Baloon.Show(showMoveStatusDelay);
		} else {
			BattleService.Instance.MovePlayer(xy.x, xy.y, turnId);
		}

		// Only one cell carries the jump marker at a time: the previous one is cleared before the
		// new one is marked.
		if (cellChoosedForJump != null) {
			cellChoosedForJump.choosedForJump.SetActive(false);
		}
		cellChoosedForJump = cell;
		cellChoosedForJump.choosedForJump.SetActive(true);

		RapidEffect effect = RapidEffectPool.Instance.GetEffect("ChooseCell", cell.transform.position, field.otherObjectsTransform);
		// Blocks quit and finish handling in Update until the next battle step arrives.
		waitingForHandleBattleStepResponse = true;

		field.HideMoveRange();
	}

	#region RICH TARGETS
	/// <summary>
	/// Replaces the bullet's onRichTarget. The data it receives must be an InfluenceEpicenter,
	/// whose targets go to HandleTargets before the optional callback runs.
	/// </summary>
	public void RegisterBullet(Bullet bullet, Action richTargetAction = null) {
		bullet.onRichTarget = delegate (object bulletData) {
			InfluenceEpicenter infEpicenter = (InfluenceEpicenter)bulletData;
			HandleTargets(infEpicenter.jTargets, infEpicenter);
			if (richTargetAction != null) {
				richTargetAction();
			}
		};
	}

	public void DecreaseCratersRoundsRest() {
		List<Crater> activeCraters = CraterPool.Instance.GetActiveCraters();
		foreach (Crater crater in activeCraters) {
			crater.DecreaseRoundsRest();
		}
	}

	#endregion

	/// <summary>
	/// The animator's TrapColor value t sets the trap colour to (1, 1-t, 1-t): 0 gives white, and 1
	/// gives pure red.
	/// </summary>
	void Update() {
		if (trapHighlightingController.enabled) {
			float trapColor = trapHighlightingController.GetFloat("TrapColor");
			Color color = new Color(1f, 1f - trapColor , 1f - trapColor);
			trapMaterial.SetColor(SHADER_COLOR, color);
		}

		if (battleStepDurationTimer >= 0) {
			battleStepDurationTimer += Time.deltaTime;
		}

		// At most one step starts per frame, and only after the previous one has finished
		// processing.
		if (!battleStepIsProcessing && battleStepsQueue.Count > 0) {
			JObject jBattleStep = battleStepsQueue.Dequeue();
			HandleBattleStep(jBattleStep);
		}

		// Waits for spine animations to end and for no move to be waiting on its step before
		// showing the quit result.
		if (quitBattleResponseHasCome && importantSpineAnimationsCount == 0 && !waitingForHandleBattleStepResponse && !quitBattleResponseHandled) {
			HandleQuitBattle();
		}

		// The stored move against the bot is sent only after the bot has moved, then cleared so it
		// is sent once.
		if (battleType == global::BattleType.Bot && playerPerformedMoveAgainstBot != null && botPerformedMove) {
			BattleService.Instance.MovePlayer(playerPerformedMoveAgainstBot.x, playerPerformedMoveAgainstBot.y, turnId);
			playerPerformedMoveAgainstBot = null;
		}

		// The inner condition reduces to suicideResponseHasCome or no step processing. A suicide
		// response therefore lets finish handling go ahead mid-step, and any active tutorial
		// replica delays it.
		if (finishBattleResponseHasCome && importantSpineAnimationsCount == 0 && !finishBattleResponseWasHandled && !waitingForHandleBattleStepResponse && (
			(suicideResponseHasCome || (!suicideResponseHasCome && !battleStepIsProcessing))
			 )
		    ) {
			if (currentTutorialEnemyReplica == TutorialEnemyReplica.NONE) {
                HandleFinishBattleResponse();
            }
		}
	}

	/// <summary>
	/// The handled flag is set before the window opens, so Update cannot open it again. A quit
	/// always shows a draw with the fixed values 0, -1, 0.
	/// </summary>
	void HandleQuitBattle() {
		quitBattleResponseHandled = true;

		BattleResult playerResult = BattleResult.Draw;

		EndBattleWindow endBattleWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<EndBattleWindow>();
		endBattleWindow.Init(persons[PlayerToken].Nickname, persons[EnemyToken].Nickname, playerResult, 0, -1, 0);
	}
}
