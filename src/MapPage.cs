/*
 * Drives the main menu map screen: a chain of loading steps fills in the player header, quests,
 * news and chest slots, and button handlers start battles or open, unlock or speed up chests.
 * StartStep runs the chain, and each step's handler calls StartStep for the next one.
 * Loader.GetJsonResponse hands each step a JSON response, which goes straight to the matching
 * handler with a null HttpRequest, so the chain runs synchronously. Chest requests record the slot
 * in tempSlotId before calling GameService, and the success handlers find the chest through that
 * field. SceneBridge carries rewards and the received chest type across the battle scene, and the
 * handlers reset those values once they have been used.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using Audio;
using Facebook.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Tapticater;
using Random = UnityEngine.Random;

public class MapPage : SingletonMonoBehaviour<MapPage>, IPage
{	
	/// <summary>
	/// Steps run in the order GoToBattle, SyncSlots, LoadNews, SyncChests, which is not the order
	/// declared here. Each step's handler starts the next one.
	/// </summary>
	public enum LoadingStep
	{
		GoToBattle,
		SyncSlots,
		SyncChests,
		LoadNews
	}

	public Text nicknameText;
	public Text ratingText;
	public Image nickImage;
	public Toggle pvpModeToggle;
	public GameObject pvpModeTogglePanel;

	/// <summary>
	/// Set only by OnSuccessGetSlots. Quests are fetched only after the tutorial is finished or
	/// when the tutorial is off, and this flag decides whether finished quests are checked on
	/// return from battle.
	/// </summary>
	private bool questsUpdated = false;

	public Text finishedTutorMissionsCount;
	public GameObject QuestButtonNormal;
	public GameObject QuestInfoSing;
	public Text QuestInfoSignText;

	public GameObject TrainingPage;
	public GameObject ArenaPage;
	
	[Header("Buttons")] 
	public TouchButton arenaButton;
	public TouchButton arenaIconButton;
	public TouchButton tutorialButton;
	public TouchButton tutorialIconButton;
	public TouchButton trainingButton;
	public Animator battleRequestInProgressIndicator;
	public TouchButton newsButton;
	
	public Transform stonesBack;

	public float waitToOpenChestWindowTime = 0.5f;

	public GameObject flyingSphere;

	[Header("Chests")] 
	public GridBuilder chestsPanel;
	public GameObject chestSlotPrefab;
	public Image tutorialProgressFill;
	/// <summary>
	/// Index i holds the slot that UpdateChests initialises with id i+1, so code that starts from a
	/// slot id reads chestSlots[slotId-1].
	/// </summary>
	public List<ChestSlot> chestSlots = new List<ChestSlot>();

	/// <summary>
	/// Slot of the chest request in flight. Every request path sets it before calling GameService,
	/// and the success handlers look the chest up by it, so only one chest request can be tracked
	/// at a time.
	/// </summary>
	private int tempSlotId;
	
	public Transform GetScalableBack()
	{
		return this.stonesBack;
	}

	/// <summary>
	/// Forces real-player mode on and saves it before the loading chain starts, so GoToBattle shows
	/// the PvP toggle as on whatever value was cached before.
	/// </summary>
	public void Init()
	{
		SingletonMonoBehaviour<Player>.Instance.cache.disableBots = true;
		SingletonMonoBehaviour<Player>.Instance.SaveCache();
		pvpModeTogglePanel.SetActive(false);
		Debug.Log(string.Format("Run in background = {0}", Application.runInBackground));
		
		this.StartStep(LoadingStep.GoToBattle);
	}

    /// <summary>
    /// Keeps the avatar image in step with Facebook avatar updates for as long as the page is
    /// subscribed.
    /// </summary>
    public void OnEnable()
    {
		Action<Sprite> action = sprite =>
		{
            // A null sprite, for example when no avatar is available, falls back to the built-in
            // player face.
            nickImage.sprite = sprite ?? AvatarCollection.PlayerFace;
		};
		SingletonMonoBehaviour<FacebookAdapter>.Instance.Subscribe(new FacebookEventSubscribe
		{
			action = action,
			requester = this,
			id = FacebookEventId.PLAYER_AVATAR_UPDATED
		});
	}

	/// <summary>
	/// Runs when the flying sphere lands. It reveals the hidden sphere in the slot that received
	/// the chest and shows it as locked.
	/// </summary>
	private void OnFlyingSphereArrived()
	{
		var chestSlot = chestSlots.Find(cs => cs.chest != null && cs.chest.slotId == SceneBridge.RecievedChestSlot);
		chestSlot.sphere.gameObject.SetActive(true);
		chestSlot.SetLocked(SphereState.Locked);
		// Unsubscribes itself, so each subscription made in OnSuccessfulGetChests handles exactly
		// one arrival.
		flyingSphere.GetComponent<FlyingSphereIcon>().onDestinationReached -= this.OnFlyingSphereArrived;
	}
	
	/// <summary>
	/// Advances the loading chain by one step. A value outside the enum returns without doing
	/// anything.
	/// </summary>
	public void StartStep(LoadingStep step)
	{
		switch (step)
		{
			case LoadingStep.GoToBattle:
				// A pending battle sends the player straight to the Battle scene, and the rest of
				// the chain is not run on this visit.
				if (SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo != null)
				{
					Audio.AudioService.Instance.Stop("music_background_menu");

					SingletonMonoBehaviour<Loader>.Instance.LoadScene("Battle", 0f, 1f, true);
					// While the chest type is Custom, OnSuccessfulGetChests plays no chest-arrival
					// animation. The animation plays only if something sets a real type before the
					// player returns.
					SceneBridge.RecievedChestType = ChestType.Custom;
					SceneBridge.PreviousScene = Scene.MetaGame;
				}
				else
				{
					ratingText.text = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.rating.ToString();

					// A changed nickname is shown as plain text, so the localization key is
					// cleared first. Otherwise Localize would overwrite the name. A null nickname
					// falls back to the balance default.
					if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.IsNickNameChanged)
					{
						nicknameText.GetComponent<Localizator>().key = string.Empty;
						var name = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname ??
						           SingletonMonoBehaviour<Balance>.Instance.GetDefaultNickname();
						nicknameText.text = name;
					}
					else
					{
						nicknameText.GetComponent<Localizator>().key = "you";
						this.nicknameText.GetComponent<Localizator>().Localize();
					}

					// The toggle mirrors disableBots: on means real players only.
					pvpModeToggle.isOn = SingletonMonoBehaviour<Player>.Instance.cache.disableBots;
					
					this.StartStep(LoadingStep.SyncSlots);
				}
				break;
			case LoadingStep.SyncSlots:
				this.SyncQuestSlots();
				break;
			case LoadingStep.LoadNews:
				this.LoadNews();
				break;
			case LoadingStep.SyncChests:
				this.SyncChestSlots();
				break;
			default:
				return;
		}
	}

	/// <summary>
	/// Passes the "get_news" response to OnResponseSuccess, which then moves on to the chests step.
	/// </summary>
	private void LoadNews()
	{
		Loader.JsonResponse jsonResponse = SingletonMonoBehaviour<Loader>.Instance.GetJsonResponse("get_news");
		this.OnResponseSuccess(null, jsonResponse.jSuccess);
	}

	/// <summary>
	/// Stores the news list, or disables the news button when the list is empty. In either case it
	/// continues with chest syncing.
	/// </summary>
	public void OnResponseSuccess(HttpRequest httpRequest, JObject jResponse)
	{
		List<Player.News> n = jResponse["news"].ToObject<List<Player.News>>();
		if (n.Count > 0)
		{
			// Compares y to x, which sorts the list newest first.
			n.Sort((Player.News x, Player.News y) => y.date.CompareTo(x.date));
			SingletonMonoBehaviour<Player>.Instance.news = n;
		}
		else
		{
			// An empty list leaves Player.news as it was.
			newsButton.Interactable = false;
		}
		this.StartStep(LoadingStep.SyncChests);	
	}
	
	/// <summary>
	/// Fetches quests only when the tutorial is finished or turned off. During an active tutorial
	/// it skips straight to news, and questsUpdated stays false.
	/// </summary>
	public void SyncQuestSlots()
	{
		if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished || !SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive)
		{
			Loader.JsonResponse response = SingletonMonoBehaviour<Loader>.Instance.GetJsonResponse("get_quests");
			this.OnSuccessGetSlots(null, response.jSuccess);
		}
		else
		{
			this.StartStep(LoadingStep.LoadNews);
		}
	}
	
	/// <summary>
	/// Last step of the chain. OnSuccessfulGetChests builds the slots and decides which popups to
	/// show.
	/// </summary>
	public void SyncChestSlots()
	{
		Loader.JsonResponse jsonResponse = SingletonMonoBehaviour<Loader>.Instance.GetJsonResponse("get_chests");
		this.OnSuccessfulGetChests(null, jsonResponse.jSuccess);
	}

	public void OnSettings()
	{
		AudioService.Instance.Play("common_tap");
        SingletonMonoBehaviour<WindowManager>.Instance.Open<SettingsWindow>();
	}

	/// <summary>
	/// Reads the toggle's current isOn rather than the value argument, then saves the cache so the
	/// choice lasts.
	/// </summary>
	public void OnPvpModeToggle(bool value)
	{
		SingletonMonoBehaviour<Player>.Instance.cache.disableBots = pvpModeToggle.isOn;
		SingletonMonoBehaviour<Player>.Instance.SaveCache();
	}
	
	/// <summary>
	/// Battles need the finished tutorial. When every chest slot is full, the player is warned
	/// first, because a won chest would have no slot, and may still confirm.
	/// </summary>
	public void OnBattle()
	{
		AudioService.Instance.Play("common_tap");

		if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
		{
			if (SingletonMonoBehaviour<Player>.Instance.chests.Count < SingletonMonoBehaviour<Balance>.Instance.GetMaxChestSlots())
			{
				StartBattle();
			}
			else
			{
				StartBattleAnywayWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<StartBattleAnywayWindow>();
				var headerText = "chest_slots_full";
				var mainText = "start_battle_anyway";
				window.Init(headerText, mainText);
				window.onOk = StartBattle;
			}
		}
		else
		{
			var text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("complete_tutor", Localizator.language);
			MessagePool.Instance.GetMessage("System", text, "Show", true);
		}
	}

	/// <summary>
	/// Toggle on starts pure PvP and toggle off allows bots. The completion callback is empty
	/// because this path locks no buttons.
	/// </summary>
	private void StartBattle()
	{
		var battleType = pvpModeToggle.isOn ? BattleType.Pvp : BattleType.PvpWithBots;
        SingletonMonoBehaviour<MetaGame>.Instance.StartMatchMaking(1, battleType, ()=>{});
	}
	
	public void OnPlayerInfo()
	{
		AudioService.Instance.Play("common_tap");
		
		PlayerInfoWindow playerInfoWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<PlayerInfoWindow>();
		playerInfoWindow.Init();
	}

	/// <summary>
	/// Tutorial battle entry. Right after the first tutorial mission, when a slot holds a chest,
	/// the hand points at that slot and no battle starts until the chest is dealt with.
	/// </summary>
	public void OnTutorialBattle()
	{
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive &&
		    SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1)
		{
			ChestSlot cs = chestSlots.Find(_cs => _cs.chest != null);
			if (cs != null)
			{
				HandClicking.Instance.Follow(cs.slotBack.gameObject);
				HandClicking.Instance.Show(cs.slotBack.transform.position);
				var text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("open_sphere", Localizator.language);
				MessagePool.Instance.GetMessage("System", text, "Show", true);
				
				StopCoroutine(this.HideArrow());
				// Hides the hand again two seconds after the hint.
				StartCoroutine(this.HideArrow());
				return;
			}
		}
		
		AudioService.Instance.Play("common_tap");
		

		SingletonMonoBehaviour<Player>.Instance.showedEnemyReplicas.Clear();

		// Locks all five battle buttons and shows the spinner so matchmaking cannot be started
		// twice. The completion callback undoes both.
		battleRequestInProgressIndicator.gameObject.SetActive(true);
		battleRequestInProgressIndicator.Play("PlayFrames", 0, 0);
		arenaButton.Interactable = false;
		trainingButton.Interactable = false;
		arenaIconButton.Interactable = false;
		tutorialIconButton.Interactable = false;
		tutorialButton.Interactable = false;
		
		SingletonMonoBehaviour<MetaGame>.Instance.StartMatchMaking(1, BattleType.Tutorial, () =>
		{
			battleRequestInProgressIndicator.gameObject.SetActive(false);
			arenaButton.Interactable = true;
			trainingButton.Interactable = true;
			arenaIconButton.Interactable = true;
			tutorialIconButton.Interactable = true;
			tutorialButton.Interactable = true;
		});
	}

	/// <summary>
	/// Waits two seconds, then hides the tutorial hand.
	/// </summary>
	private IEnumerator HideArrow()
	{
		yield return new WaitForSeconds(2);
		
		HandClicking.Instance.Hide();
	}
	
	/// <summary>
	/// The quests window opens only after the tutorial. Before that, the player gets a
	/// "complete_tutor" message.
	/// </summary>
	public void OnQuests()
	{
		AudioService.Instance.Play("common_tap");
		
		if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
		{
			QuestsWindow questsWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuestsWindow>();
			questsWindow.Init();
		}
		else
		{
			var text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("complete_tutor", Localizator.language);
			MessagePool.Instance.GetMessage("System", text, "Show", true);
		}
	}

	/// <summary>
	/// Stores the quests and fits the cached per-slot progress to them, then refreshes the quest
	/// badge and continues with news.
	/// </summary>
	private void OnSuccessGetSlots(HttpRequest httpRequest, JObject jResponse)
	{
		questsUpdated = true;
		
		SingletonMonoBehaviour<Player>.Instance.quests = jResponse["player_quests"].ToObject<List<Player.Quest>>();
		
		// The progress list only grows. For example, with 2 cached entries and 3 quests, one 0 is
		// added and the cache is saved. When the list is long enough, the cache is not saved here.
		if (SingletonMonoBehaviour<Player>.Instance.cache.questSlotsProgress.Count < SingletonMonoBehaviour<Player>.Instance.quests.Count)
		{
			for (var i = SingletonMonoBehaviour<Player>.Instance.cache.questSlotsProgress.Count;
				i < SingletonMonoBehaviour<Player>.Instance.quests.Count;
				i++)
			{
				SingletonMonoBehaviour<Player>.Instance.cache.questSlotsProgress.Add(0);
			}

			SingletonMonoBehaviour<Player>.Instance.SaveCache();
		}

		// The next quest is due one day after the last one appeared.
		for (int i = 0; i < SingletonMonoBehaviour<Player>.Instance.quests.Count; i++)
		{
			SingletonMonoBehaviour<Player>.Instance.quests[i].newQuestAppearance = SingletonMonoBehaviour<Player>.Instance.quests[i].lastQuestAppearance.
				AddDays(1);
		}
		
		SetQuestAltairIcon();
		
		this.StartStep(LoadingStep.LoadNews);
	}

	/// <summary>
	/// Creates slot objects up to the balance maximum and wires each one to the click and unlock
	/// handlers. Slots already in chestSlots are kept, so repeat calls add nothing. For example,
	/// with 2 existing slots and a maximum of 4, two are created.
	/// </summary>
	private void InitChestSlots()
	{
		int maxChestSlots = SingletonMonoBehaviour<Balance>.Instance.GetMaxChestSlots();
		if (chestSlots.Count < maxChestSlots)
		{
			for (int i = chestSlots.Count; i < maxChestSlots; i++)
			{
				GameObject newChestSlot = Instantiate(chestSlotPrefab);
				newChestSlot.transform.SetParent(chestsPanel.transform, false);
				var newChestSlotComp = newChestSlot.GetComponent<ChestSlot>();
				newChestSlotComp.onClick += OnChestClick;
				newChestSlotComp.onChestUnlocked += UpdateChests;
				chestSlots.Add(newChestSlotComp);
				
				SingletonMonoBehaviour<Pages>.Instance.mfScroll.RegisterTouchButton(newChestSlot.GetComponent<TouchButton>());
			}
			
			// Rebuilds the grid layout only when slots were added.
			chestsPanel.Build();
		}
		
		// Runs every time, so existing slots show the freshly loaded chests too.
		UpdateChests();
	}
	
	/// <summary>
	/// A tap on a slot with no chest does nothing. A chest that is ready, or whose unlock time has
	/// passed, is opened at once behind a waiting haze. Any other chest opens the info window,
	/// where OnChestWindowClick decides the next action.
	/// </summary>
	private void OnChestClick(int slotId)
	{
		Player.Chest targetChest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == slotId);
		if (targetChest != null)
		{
			if (targetChest.status == "ready" ||
			    (targetChest.status == "in_progress" && targetChest.unlockTime < SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime))
			{
				tempSlotId = slotId;
				ChestSlot slot = chestSlots.Find(c => c.SlotId == slotId);
				SingletonMonoBehaviour<WaitingHaze>.Instance.Show(true, 0f);
				GameService.Instance.Chest_Open(slotId, OnSuccessfulOpenChestSimple, null, null, (httpReq) =>
				{
					// The last callback passed to Chest_Open hides the haze again.
					SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
				});
			}
			else
			{
				bool inProgress = SingletonMonoBehaviour<Player>.Instance.ChestsInProgress();
				ChestInfoWindow chestInfoWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<ChestInfoWindow>();
				chestInfoWindow.Init(slotId, inProgress);
				chestInfoWindow.onChestUnlocked = UpdateChests;
				chestInfoWindow.onClick = OnChestWindowClick;
			}
		}
	}

	/// <summary>
	/// Redraws every slot from Player.chests and reschedules local notifications to match.
	/// </summary>
	public void UpdateChests()
	{
		// All pending notifications are cancelled before the slots are redrawn, and
		// SheduleNotifications runs at the end, so the new schedule matches the current chests.
		SingletonMonoBehaviour<PushProcessor>.Instance.CancelAll();
		
		bool chestsInProgress = SingletonMonoBehaviour<Player>.Instance.ChestsInProgress();

		if (SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<ChestInfoWindow>())
		{
			SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindow<ChestInfoWindow>().ReInit(chestsInProgress);
		}

		for (int i = 0; i < chestSlots.Count; i++)
		{
			// Slot ids are 1-based: slot i gets id i+1.
			chestSlots[i].Init(i+1, chestsInProgress);
		}

		// After the first tutorial mission, a locked chest means the player must start unlocking
		// it. The hand is placed on the first slot holding a chest, and Block is given that slot's
		// image.
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive &&
		    SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1)
		{
			if (SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.status == "locked") != null)
			{
				ChestSlot cs = chestSlots.Find(_cs => _cs.chest != null);
				HandClicking.Instance.Follow(cs.slotBack.gameObject);
				HandClicking.Instance.Show(cs.slotBack.transform.position, false);
				HandClicking.Instance.Block(new List<Image>(){cs.GetComponent<Image>()});
			}
		}
		SingletonMonoBehaviour<PushProcessor>.Instance.SheduleNotifications();
	}

	/// <summary>
	/// Final loading step. It stores the chests, plays the reward and chest-arrival effects from
	/// the last battle, builds the slots, then chooses at most one follow-up popup and which page
	/// to show.
	/// </summary>
	public void OnSuccessfulGetChests(HttpRequest httpRequest, JObject jResponse)
	{
		// SessionStart is set inside, so the menu music, the start sound, the analytics event and
		// the social login attempt happen once per session. They are also held back during the
		// first tutorial mission.
		if (!SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission() && !SingletonMonoBehaviour<App>.Instance.SessionStart)
		{
			if(!Audio.AudioService.Instance.IsPlaying("music_background_menu"))
				Audio.AudioService.Instance.Play("music_background_menu");
			AudioService.Instance.Play("metagame_first_start");

			SingletonMonoBehaviour<App>.Instance.SessionStart = true;
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TrackBattleOrMetaGameReady);

			if (SettingsWindow.IsSocialConnected() == false)
			{
				var settingsWindow = SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<SettingsWindow>();
				if (settingsWindow != null)
				{
					settingsWindow.AuthenticateSocial((res) => { Debug.Log("AUTH_" + res); });
				}
			}
		}
		
		// Must be set before InitChestSlots, because UpdateChests and the slots read
		// Player.chests.
		SingletonMonoBehaviour<Player>.Instance.chests = jResponse["player_chests"].ToObject<List<Player.Chest>>();

		if (SceneBridge.ReturnedFromBattle && SceneBridge.ArenaCoinsReward > 0)
		{
			int amount = SceneBridge.ArenaCoinsReward;
			var message = string.Format(SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you_got_gold", Localizator.language), amount);
			MessagePool.Instance.GetMessage("System", message, "Show", true);
			AudioService.Instance.Play("any_resource_earned");
			// The message shows the full amount, but the number of flying coin icons is kept
			// between 3 and 21. For example, 50 coins shows "50" and flies 21 icons. The reward is
			// then reset so it plays once.
			amount = Mathf.Clamp(amount, 3, 21);
			Vector3 endPos = SingletonMonoBehaviour<MetaGameUI>.Instance.goldScaler.transform.position;
			FlyingReward.Create((int) RewardType.Gold, amount, arenaIconButton.transform.position, endPos,transform,SingletonMonoBehaviour<MetaGameUI>.Instance.goldScaler.RunScaleEffect);
			SceneBridge.ArenaCoinsReward = 0;
		}
		
		InitChestSlots();
		
		// A real chest type means the last battle awarded a chest. Its sphere flies to the slot,
		// and the slot's own sphere stays hidden until OnFlyingSphereArrived reveals it.
		if (SceneBridge.PreviousScene == Scene.Battle && SceneBridge.RecievedChestType != ChestType.Custom)
		{
			// Slot 0 means no slot was given, so the first slot whose locked chest has the
			// received type is used.
			if (SceneBridge.RecievedChestSlot == 0)
			{
				SceneBridge.RecievedChestSlot = chestSlots.Find(cs => cs.chest != null &&
						cs.chest.type == SceneBridge.RecievedChestType && cs.chest.status == "locked")
					.chest.slotId;
			}

			flyingSphere.gameObject.SetActive(true);
			flyingSphere.GetComponent<FlyingSphereIcon>().onDestinationReached += this.OnFlyingSphereArrived;
			flyingSphere.GetComponent<FlyingSphereIcon>().Init(SceneBridge.RecievedChestType, SceneBridge.RecievedChestSlot);
			
			var chestSlot = chestSlots.Find(cs => cs.chest != null && cs.chest.slotId == SceneBridge.RecievedChestSlot);
			chestSlot.sphere.sprite = SpriteCollection.Instance.GetSprite("ChestType_" + chestSlot.chest.type);
			
			chestSlot.sphere.gameObject.SetActive(false);
			// Resetting to Custom keeps the animation from playing again on the next load.
			SceneBridge.RecievedChestType = ChestType.Custom;
		}

		// Completing 5 tutorial missions counts as all of them here. A quest with id -1 counts as
		// unfinished, and any news id not yet in the shown-news cache counts as unshown.
		bool allTutorMissionsCompleted = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 5;
		bool allQuestsFinished = SingletonMonoBehaviour<Player>.Instance.quests.Find(quest => quest.id == -1) == null;
		bool hasUnshownNews = false;
		for (int i = 0; i < SingletonMonoBehaviour<Player>.Instance.news.Count; i++)
		{
			if (!SingletonMonoBehaviour<Player>.Instance.cache.shownNews.Contains(SingletonMonoBehaviour<Player>.Instance.news[i].id))
			{
				hasUnshownNews = true;
				break;
			}
		}

		if (allTutorMissionsCompleted)
		{
			// A zero-tick date is the default DateTime, meaning no rate date was ever stored. It
			// is set to now, so the first interval is counted from this moment.
			if (SingletonMonoBehaviour<Cache>.Instance.state.lastRateDate.Ticks == 0)
			{
				SingletonMonoBehaviour<Cache>.Instance.state.lastRateDate = SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime;
				SingletonMonoBehaviour<Cache>.Instance.Save();
			}

			if (SceneBridge.ReturnedFromBattle)
			{
				int daysFromLastRateWindow = (SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime - SingletonMonoBehaviour<Cache>.Instance.state.lastRateDate).Days;
				int winsCount = SceneBridge.BattleWinCount;
				RateState rateState = SingletonMonoBehaviour<Cache>.Instance.state.rateState;
				
				Action discard = () => { };
				int firstRateInterval = SingletonMonoBehaviour<Balance>.Instance.GetFirstRateInterval();
				int secondRateInterval = SingletonMonoBehaviour<Balance>.Instance.GetSecondRateInterval();
				int thirdRateInterval = SingletonMonoBehaviour<Balance>.Instance.GetThirdRateInterval();
				// Each dismissal raises the bar. The first prompt needs 1 win, later ones need 2,
				// and the interval depends on how many times it was dismissed. For example, after
				// one dismissal, with a second interval of 3 days, 2 wins and 4 days passed, the
				// prompt is shown.
				if (winsCount >= 1 && rateState == RateState.NotDiscarded && daysFromLastRateWindow >= firstRateInterval ||
				    winsCount >= 2 && rateState == RateState.DiscardFirstTime && daysFromLastRateWindow >= secondRateInterval ||
				    winsCount >= 2 && rateState == RateState.DiscardSecondTime && daysFromLastRateWindow >= thirdRateInterval)
				{
					// Clearing ReturnedFromBattle stops the quest check below. When quests were
					// updated, the check instead runs as the rate window's callback.
					SceneBridge.ReturnedFromBattle = false;
					RateGameWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<RateGameWindow>();
					window.Init(questsUpdated ? (Action)CheckForFinishedQuests : discard);
				}
			}
		}
		
		// The newsletter takes priority over the finished-quest check. It is only shown once the
		// tutorial and every quest are done.
		if (allTutorMissionsCompleted && allQuestsFinished && hasUnshownNews)
		{
			NewsLetterWindow newsLetterWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<NewsLetterWindow>();
			newsLetterWindow.Init();
		}
		else if (questsUpdated && SceneBridge.ReturnedFromBattle)
		{
			CheckForFinishedQuests();
		}
		
		// With the tutorial on, a player who has finished 4 missions without setting a nickname is
		// sent to quick registration with fresh personal data. The arena page stays hidden until
		// the tutorial is finished.
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive)
		{
			if (!SingletonMonoBehaviour<Player>.Instance.state.selfInfo.IsNickNameChanged &&
			    SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 4)
			{
				SingletonMonoBehaviour<Cache>.Instance.state.personData = new Cache.PersonalizedData();
				SingletonMonoBehaviour<Cache>.Instance.Save();
				QuickRegistrationGenderWindow genderWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationGenderWindow>();
				genderWindow.Init(Gender.Unknown);
			}

			if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished)
			{
				InitPvpAvailable();
			}
			else
			{
				InitPvpNotAvailable();
			}
		}
		else
		{
			InitPvpAvailable();
		}
	}

	/// <summary>
	/// Opens the quests window at most once, as soon as any quest with an id has reached its needed
	/// value.
	/// </summary>
	public void CheckForFinishedQuests()
	{
		for (int i = 0; i < SingletonMonoBehaviour<Player>.Instance.quests.Count; i++)
		{
			if (SingletonMonoBehaviour<Player>.Instance.quests[i].id !=null && SingletonMonoBehaviour<Player>.Instance.quests[i].currentValue >=
			    SingletonMonoBehaviour<Player>.Instance.quests[i].neededValue)
			{
				QuestsWindow questsWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuestsWindow>();
				questsWindow.Init();
				break;
			}
		}
	}

	/// <summary>
	/// Shows the arena page in place of the tutorial training page.
	/// </summary>
	void InitPvpAvailable()
	{
		ArenaPage.SetActive(true);
		TrainingPage.SetActive(false);
	}

	/// <summary>
	/// Shows the training page with tutorial progress. The total is the number of "row" nodes in
	/// the TutorialBattleArenas balance document.
	/// </summary>
	void InitPvpNotAvailable()
	{
		ArenaPage.SetActive(false);
		TrainingPage.SetActive(true);
		
		string xPath = "row";
	    XmlNodeList nodeList = SingletonMonoBehaviour<Balance>.Instance.Docs["TutorialBattleArenas"].SelectNodes(xPath);
		int finishedTutorialMissions = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count;
		finishedTutorMissionsCount.text = finishedTutorialMissions + "/" + nodeList.Count;
		// For example, 2 finished missions out of 5 rows shows "2/5" and a fill of 0.4.
		float fillStatus = (float)finishedTutorialMissions / nodeList.Count;
		tutorialProgressFill.fillAmount = fillStatus;
	}
	
	/// <summary>
	/// The badge counts quests that have an id and are still below their needed value, and it is
	/// hidden when there are none.
	/// </summary>
	public void SetQuestAltairIcon()
	{
		var activeQuest = SingletonMonoBehaviour<Player>.Instance.quests.FindAll(q => q.id != null && q.neededValue>q.currentValue);
		QuestInfoSing.SetActive(activeQuest.Count > 0);
		QuestInfoSignText.text = activeQuest.Count.ToString();
	}
	
	/// <summary>
	/// Button handler of the chest info window. The slotId is 1-based. The cases are checked in
	/// order: unlock time passed, so open; unlocking, so speed up for gems; the slot reports
	/// chestInProgress, so pay for the full unlock time; otherwise start unlocking. An unlock time
	/// exactly equal to now matches neither of the first two cases.
	/// </summary>
	public void OnChestWindowClick(int slotId)
	{
		ChestInfoWindow chestInfoWindow = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindow<ChestInfoWindow>();
		if (chestSlots[slotId-1].chest.status == "in_progress" && chestSlots[slotId-1].chest.unlockTime < SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime)
		{
			tempSlotId = slotId;

			chestInfoWindow.startOpenRequestInProgressIndicator.gameObject.SetActive(true);
			chestInfoWindow.startOpenButton.interactable = false;
			
			GameService.Instance.Chest_Open(slotId, OnSuccessfulOpenChestSimple, null, null, (httpReq) =>
			{
				chestInfoWindow.startOpenRequestInProgressIndicator.gameObject.SetActive(false);
				chestInfoWindow.startOpenButton.interactable = true;
			});
		}
		else if(chestSlots[slotId-1].chest.status == "in_progress" && chestSlots[slotId-1].chest.unlockTime > SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime)
		{
			TimeSpan tsLeftToOpen = chestSlots[slotId-1].chest.unlockTime.Subtract(SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime);
			
			// The gem price is the remaining seconds times the balance rate, rounded up. For
			// example, 120 s at a rate of 0.05 costs 6 gems.
			int leftToOpenValue = Mathf.CeilToInt((float)tsLeftToOpen.TotalSeconds * SingletonMonoBehaviour<Balance>.Instance.GetSecToGemsConst());

			// The price is compared with the player's hard-currency balance. If there is not
			// enough, all windows close, the gem purchase UI opens and the shop visit is logged.
			if (leftToOpenValue <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find((Player.Money m) => {return m.currencyId == (int) CurrencyType.HardCurrency;}).value)
			{
				tempSlotId = slotId;
				
				chestInfoWindow.speedUpRequestInProgressIndicator.gameObject.SetActive(true);
				chestInfoWindow.speedUpButton.interactable = false;
				
				GameService.Instance.Chest_Open_Speedup(slotId, OnSuccessfulOpenChestSpeedUp, null, null, (httpReq) =>
				{
					chestInfoWindow.speedUpRequestInProgressIndicator.gameObject.SetActive(false);
					chestInfoWindow.speedUpButton.interactable = true;
				});
			}
			else
			{
				SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
				SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>()
				{
					{ "ShopScreenOrigin", ShopScreenOrigin.NotEnoughGemsForUnlockChest }
				});
			}	
		}
		else if(chestSlots[slotId-1].chestInProgress)
		{
			// Here the price comes from the chest type's whole unlock time, not from time
			// remaining, because this chest has not started its own countdown.
			int costToOpenChest = SingletonMonoBehaviour<Balance>.Instance.GetTimeToUnlock(chestSlots[slotId-1].chest.type);
			int leftToOpenValue = Mathf.CeilToInt(costToOpenChest * SingletonMonoBehaviour<Balance>.Instance.GetSecToGemsConst());
			if (leftToOpenValue <= SingletonMonoBehaviour<Player>.Instance.state.moneys.Find((Player.Money m) => {return m.currencyId == (int) CurrencyType.HardCurrency;}).value)
			{
				tempSlotId = slotId;
				
				chestInfoWindow.speedUpRequestInProgressIndicator.gameObject.SetActive(true);
				chestInfoWindow.speedUpButton.interactable = false;
				
				GameService.Instance.Chest_Open_Speedup(slotId, OnSuccessfulOpenChestSpeedUp, null, null, (httpReq) =>
				{
					chestInfoWindow.speedUpRequestInProgressIndicator.gameObject.SetActive(false);
					chestInfoWindow.speedUpButton.interactable = true;
				});
			}
			else
			{
				SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
				SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowShopScreen, new Dictionary<string, object>()
				{
					{ "ShopScreenOrigin", ShopScreenOrigin.NotEnoughGemsForUnlockChest }
				});
			}
		}
		else if(!chestSlots[slotId - 1].chestInProgress) 
		{
			// Starts the countdown. OnSuccessfulStartUnlock then stores the unlock time the server
			// returns.
			tempSlotId = slotId;
			
			chestInfoWindow.startOpenRequestInProgressIndicator.gameObject.SetActive(true);
			chestInfoWindow.startOpenButton.interactable = false;
			
			GameService.Instance.Chest_StartUnlock(slotId, OnSuccessfulStartUnlock, null, null, (httpReq) =>
			{
				chestInfoWindow.startOpenRequestInProgressIndicator.gameObject.SetActive(false);
				chestInfoWindow.startOpenButton.interactable = true;
			});
		}
	}

	/// <summary>
	/// Speeds up without any indicator callbacks. It sets tempSlotId first like every other chest
	/// request.
	/// </summary>
	public void UnlockChestForGems(int slotId)
	{
		tempSlotId = slotId;
		GameService.Instance.Chest_Open_Speedup(slotId, OnSuccessfulOpenChestSpeedUp, null, null, null);
	}

	/// <summary>
	/// Updates the local chest from the server response: its status becomes in_progress and its
	/// unlock time is stored. It then closes the info window, drops the tutorial hand and block
	/// after the first tutorial mission, and redraws the slots.
	/// </summary>
	private void OnSuccessfulStartUnlock(HttpRequest httpRequest, JObject jResponse)
	{
		Player.Chest chest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == tempSlotId);
		chest.status = "in_progress";
		chest.unlockTime = jResponse["unlock_time"].ToObject<DateTime>();

		if (SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<ChestInfoWindow>())
		{
			SingletonMonoBehaviour<WindowManager>.Instance.Close<ChestInfoWindow>();
			if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive &&
			    SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 1)
			{
				HandClicking.Instance.Hide();
				HandClicking.Instance.Unblock();
			}
		}
		
		UpdateChests();
	}

	/// <summary>
	/// Shared end of both open paths. It removes the chest from Player.chests, closes the info
	/// window and opens the reward window with the response and the chest type.
	/// </summary>
	private void OnSuccessfulOpenChestDesigned(HttpRequest httpRequest, JObject jResponse)
	{
		// Checks that the Balance component is active and enabled and that exactly one tutorial
		// mission is done. If so, it hides the hand and logs the OpenChest tutorial step.
		if (Balance.Instance.isActiveAndEnabled && Player.Instance.state.selfInfo.finishedTutorMissions.Count == 1)
		{
			StopCoroutine(this.HideArrow());
			HandClicking.Instance.Hide();
			
			var parameters = new Dictionary<string,object>(){ {"MainStepId", (int)TutorialMainStep.OpenChest} };
			Analytics.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete, parameters);
		}
		
		// The chest is read before it is removed so its type can still be passed to the reward
		// window.
		Player.Chest chest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == this.tempSlotId);
		SingletonMonoBehaviour<Player>.Instance.chests.Remove(chest);

		if (SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<ChestInfoWindow>())
		{
			SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindow<ChestInfoWindow>().Close();
		}

		OpenChestWindow openChestWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<OpenChestWindow>();
		openChestWindow.Init(jResponse, chest.type);

		SingletonMonoBehaviour<PushProcessor>.Instance.CancelNotification(LocalNotification.CHEST_READY_ID);
	}

	/// <summary>
	/// The chest and the gem balance are read before OnSuccessfulOpenChestDesigned removes the
	/// chest from the list.
	/// </summary>
	private void OnSuccessfulOpenChestSpeedUp(HttpRequest httpRequest, JObject jResponse)
	{
		Player.Chest chest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == this.tempSlotId);
		var newMoneys = jResponse["player_money"].ToObject<List<Player.Money>>();
		int newGems = newMoneys.Find(mn => mn.currencyId == (int) CurrencyType.HardCurrency).value;
		int oldGems = SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(mn => mn.currencyId == (int) CurrencyType.HardCurrency).value;
		// Taken as new minus old, so a spend gives a negative value. For example, 50 gems before
		// and 44 after gives -6.
		int crystalsSpended = newGems - oldGems;
		
		OnSuccessfulOpenChestDesigned(httpRequest, jResponse);
		
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ChestOpened, new Dictionary<string, object>
		{
			{"ChestId", chest.type}, {"ChestSource", ChestSource.Battle}
		});
		
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalSpended, new Dictionary<string, object>
		{
			{"CrystalsSpended", crystalsSpended}, {"CrystalsSpendingTarget", CrystalsSpendingTarget.UnlockChest}, {"ChestId", chest.type}
		});
		
		SingletonMonoBehaviour<PushProcessor>.Instance.CancelNotification(LocalNotification.CHEST_READY_ID);
	}

	private void OnSuccessfulOpenChestSimple(HttpRequest httpReq, JObject jResponse)
	{
		// Looked up before OnSuccessfulOpenChestDesigned removes it, so the analytics event still
		// has the chest type.
		Player.Chest chest = SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.slotId == tempSlotId);
		OnSuccessfulOpenChestDesigned(httpReq, jResponse);
		
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ChestOpened, new Dictionary<string, object>
		{
			{"ChestId", chest.type}, {"ChestSource", ChestSource.Battle}
		});
		
		SingletonMonoBehaviour<PushProcessor>.Instance.CancelNotification(LocalNotification.CHEST_READY_ID);
	}

	public void OnNewsletterClick()
	{
		NewsLetterWindow newsLetterWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<NewsLetterWindow>();
		newsLetterWindow.Init();
	}

	/// <summary>
	/// JSON shape of a quest slot, with fields mapped to snake_case keys.
	/// </summary>
	public class QuestSlotJSon
	{
		[JsonProperty("content_type")]
		public string contentType;

		[JsonProperty("slot_id")]
		public int slotId;

		/// <summary>
		/// Kept as a raw JToken so the caller decides how to parse the content.
		/// </summary>
		[JsonProperty("slot_content")]
		public JToken slotContent;
	}
}
