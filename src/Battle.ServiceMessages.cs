/*
 * Reacts to battle-service messages and to UI events for a running battle. OnServiceMessage
 * dispatches on action_id. A get_battle_state message rebuilds the field, persons, items and menu,
 * for a first entry as well as a reconnect. The other actions set flags, queue steps or update
 * speech balloons. Closing windows and finishing the opening jump sequence lead to
 * GiveInputAndRound, which opens each player round and, in bot battles, starts a coroutine that
 * fakes the bot's move after a think time taken from GameSettings rows. These methods share
 * turnId, personsPerformedMoves, cellChoosedForJump, turnTimeout and the response flags read by
 * the rest of Battle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Audio;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

public partial class Battle : SingletonMonoBehaviour<Battle> {
	/// <summary>
	/// Closing EndBattle heads back to the meta game. Closing StartBattle starts the opening jumps
	/// and then waits for the field to settle.
	/// </summary>
	private void OnWindowClosed(Window window) {
		if(window.windowName == "EndBattle") {
			SceneBridge.ReturnedFromBattle = true;
			SingletonMonoBehaviour<AudioService>.Instance.Play("music_background_menu");
			if(battleEnvironmentId > 4) {
				Destroy(menu.gameObject);
			}

			// The flag is read when the window closes and passed as a bool value, so later changes
			// to finishBattleResponseHasCome do not reach the coroutine.
			var finish = finishBattleResponseHasCome;
			StartCoroutine(RefillPoolsPrepareAndLoadMetaGame(finish));
		} else if(window.windowName == "StartBattle") {
			// Stored jump-out cells are replayed only on a first entry. Each jump raises
			// personsInJumpCount, and InitialWaitingForPersonsAndCards keeps waiting while that
			// count is above zero.
			if(battleEnteredFirstTime) {
				foreach(var jumpOut in personsJumpOutCells) {
					var person = jumpOut.Key;
					var cell = jumpOut.Value;
					person.Jump(cell);
					personsInJumpCount++;
				}
			}

			// The cards and the wait start only if the menu is not yet initialized. The
			// active-room branch of OnServiceMessage may already have started the cards.
			if(!menu.IsInitialized) {
				menu.StartShowingCards(false);
				StartCoroutine(InitialWaitingForPersonsAndCards());
			}
		}
	}

	/// <summary>
	/// Polls once per frame until no person is mid-jump, every menu item is on the field and the
	/// waiting-for-players overlay is hidden. Only then does the first round start, with the long
	/// bot think time, or the tutorial hook runs.
	/// </summary>
	private IEnumerator InitialWaitingForPersonsAndCards() {
		while(
			personsInJumpCount > 0 || 
			!menu.allItemsAlreadyOnTheField ||
			SingletonMonoBehaviour<BattleUI>.Instance.waitingForPlayers.gameObject.activeSelf
		) {
			yield return null;
		}

		if(battleType == BattleType.Tutorial) {
			Tutorial_AfterPersonsAndCardsSetOnField();
		} else {
			GiveInputAndRound(true);
		}
	}

	/// <summary>
	/// Averages the positions of every person except the player and divides by persons.Count - 1,
	/// so it expects the player to be one of the entries. Example: three persons with the others at
	/// x=3 and x=6 gives 9/2 = 4.5.
	/// </summary>
	public Vector3 GetAverageCenterOfEnemies() {
		Vector3 vector = Vector3.zero;
		foreach(var kv in persons) {
			var token = kv.Key;
			var person = kv.Value;
			if(token != playerToken) {
				vector += person.transform.position;
			}
		}

		vector /= persons.Count - 1;
		// Draws the result as a debug ray, visible only in the editor views.
		Debug.DrawRay(vector, Vector3.forward);
		return vector;
	}

	/// <summary>
	/// Highlights the cells reachable within moveRange from the player's current cell. Shows a
	/// round label numbered turnId + 1, so turn 0 reads as round 1.
	/// </summary>
	private void GiveInputAndRound(bool mustThinkingALot = false) {
		Cell cellUnderPlayer = persons[playerToken].GetCellUnderBody();
		PointXY xyUnderPlayer = field.GetXY(cellUnderPlayer);
		field.ShowMoveRange(xyUnderPlayer.x, xyUnderPlayer.y, GetPlayer().moveRange);

		string turnParam = string.Format("{0} {1}", 
			SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("round", Localizator.language), 
			turnId + 1
		);

        MessagePool.Instance.GetMessage("NextRound", turnParam, "Show", false, SingletonMonoBehaviour<BattleUI>.Instance.nextRoundMessageRoot);

		// In bot battles any running bot coroutine is stopped first, so only one simulated move is
		// pending per round. botPerformedMove is cleared until the new one finishes.
		if(battleType == BattleType.Bot) {
			botPerformedMove = false;
			if(botThinkingAndPerformMoveCoroutine != null) {
				StopCoroutine(botThinkingAndPerformMoveCoroutine);
			}
			botThinkingAndPerformMoveCoroutine = StartCoroutine(BotThinkingAndPerformMove(mustThinkingALot));
		}
	}

	/// <summary>
	/// Field callback run as items are added, shifted or revealed. It picks each item's sprite
	/// material from the decks that hold the item id. Environment items keep their material, and
	/// nothing here except the trap rule applies while enemy cards are active.
	/// </summary>
	private void OnItemAddedOnField(Item item, Field.AddItemStage stage, object data) {
		bool containsInSelfDeck = personDeck[PlayerToken].ContainsKey(item.Id);
		bool containsInEnemyDeck = personDeck[EnemyToken].ContainsKey(item.Id);

		if(!isEnemyCardsActive) {
			if(stage == Field.AddItemStage.OnAdd || stage == Field.AddItemStage.OnShift || stage == Field.AddItemStage.OnShowHidden) {
				if(!environmentItems.Contains(item.Id)) {
					if(containsInSelfDeck) {
						// An item in the player's deck gets the common material, and an item only
						// in the enemy deck is grayed. An item in both decks is handled again
						// further down.
						item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.commonSpriteMaterial;
					} else if(containsInEnemyDeck) {
						item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.grayScaledSpriteMaterial;
					}

					// On a first entry, newly added items start hidden with no red light, except
					// in the first tutorial mission.
					if(battleEnteredFirstTime && stage == Field.AddItemStage.OnAdd && !SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission()) {
						item.gameObject.SetActive(false);
						item.HideRedLightAnimation();
					}

					// For revealed hidden items, data carries the owner token: the player's items
					// turn blue and the enemy's turn red.
					if(battleEnteredFirstTime && stage == Field.AddItemStage.OnShowHidden) {
						string token = (string)data;
						if(token == PlayerToken) {
							item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.blueSpriteMaterial;
						} else if(token == EnemyToken) {
							item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.redSpriteMaterial;
						}
					}
				}

				// Items found in both decks play the red light and return to the common material.
				// This overrides the gray, blue or red chosen above.
				if(containsInSelfDeck && containsInEnemyDeck && !SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission()) {
					if(stage == Field.AddItemStage.OnShift || stage == Field.AddItemStage.OnShowHidden || 
						stage == Field.AddItemStage.OnAdd || SingletonMonoBehaviour<Player>.Instance.IsFirstTutorialMission()
					) {
						item.PlayRedLightAnimation();
						item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.commonSpriteMaterial;
					}
				}
			} else if(stage == Field.AddItemStage.OnAddHidden && !environmentItems.Contains(item.Id)) {
				string token = (string)data;
				if(token == SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.battleToken) {
					item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.blueSpriteMaterial;
				} else {
					item.spriteRenderer.material = SingletonMonoBehaviour<Factory>.Instance.redSpriteMaterial;
				}
			}
		}

		// для любых предметов на доске, если это ловушка
		if(item.Id == BattleItem.PITFALL_TRAP) {
			// Comes last, so the trap material wins over whatever the branches above chose.
			item.spriteRenderer.material = trapMaterial;
		}
	}

	/// <summary>
	/// Shows the player's emoji locally, sends it to the service and logs it.
	/// </summary>
	public void EmotePlayer(int emotionId) {
		ShowEmoji(PlayerToken, emotionId);
		SingletonMonoBehaviour<BattleService>.Instance.EmotePlayer(emotionId);
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleEmoji, new Dictionary<string, object>() {{ "EmojiId", emotionId }});

		if(battleType == BattleType.Bot) {
			var xnPropability = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='bot_emoji_answer_probability']");
			var xnMinDelay = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='bot_emoji_answer_min_delay']");
			var xnMaxDelay = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='bot_emoji_answer_max_delay']");
			// If a GameSettings row is missing, the defaults are a 0.5 answer probability and a
			// delay between 0.5 and 2 seconds.
			float probability = xnPropability != null ? xnPropability.GetFloat("value") : 0.5f;
			float minAnswerDelay = xnMinDelay != null ? xnMinDelay.GetFloat("value") : 0.5f; 
			float maxAnswerDelay = xnMaxDelay != null ? xnMaxDelay.GetFloat("value") : 2f; 
			// The float Random.Range includes both ends, so a probability of 1 always answers and
			// 0 answers only when the roll is exactly 0.
			bool botWillAnswerEmoji = UnityEngine.Random.Range(0f, 1f) <= probability;
			if(botWillAnswerEmoji) {
				float answerDelay = UnityEngine.Random.Range(minAnswerDelay, maxAnswerDelay);
				// случайный эмодзи
				int randomEmojiId = UnityEngine.Random.Range(1, 10);
				StartCoroutine(BotEmotionAnswer(answerDelay, randomEmojiId));
			}
		}
	}

	/// <summary>
	/// Shows the bot's reply only on the local enemy balloon after the delay. Nothing is sent to
	/// the service.
	/// </summary>
	private IEnumerator BotEmotionAnswer(float answerDelay, int emotionId) {
		yield return new WaitForSeconds(answerDelay);
		ShowEmoji(EnemyToken, emotionId);
	}

	/// <summary>
	/// While the end-battle window is open, emojis go to that window; otherwise they go to the
	/// sender's balloon.
	/// </summary>
	private void ShowEmoji(string token, int emojiId) {
		if(SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<EndBattleWindow>()) {
			SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<EndBattleWindow>().ShowEmoji(token, emojiId);
		} else {
			var baloon = persons[token].Baloon;
			// Ids below 7 are shown as localized text, for example id 3 uses key emoji_3. Ids of 7
			// and above are shown as icons.
			if(emojiId < 7) {
				// for now icons and text messages have ids in same xml table
				string key = string.Format("emoji_{0}", emojiId);
				baloon.SetMessageKeyAndLocalize(key, false, false);
			} else {
				baloon.SetEmojiIcon(emojiId);
			}

			// Shows the balloon with no limit, then schedules it to hide after emotion_lifetime.
			// That row is read with no fallback value, unlike the bot settings.
			baloon.Show(-1);
			var node = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='emotion_lifetime']");
            float emotionLifetime = node.GetFloat("value");
            baloon.Hide(emotionLifetime);
		}
	}

	/// <summary>
	/// A missing turn_start_time becomes null and a missing turn_period becomes 0, and both go to
	/// turnTimeout.Init as they are.
	/// </summary>
	private void UpdateTurnTimeout(JObject jResponse) {
		System.DateTime? turnStartTime = jResponse["turn_start_time"] != null ? jResponse["turn_start_time"].Value<System.DateTime?>() : null;
		int maxTurnTime = jResponse["turn_period"] != null ? jResponse["turn_period"].Value<int>() : 0;
		turnTimeout.Init(turnStartTime, maxTurnTime);
	}

	/// <summary>
	/// When the turn time runs out, input is hidden and control passes to the socket pipe's wait
	/// for signs of life.
	/// </summary>
	private void OnTurnTimeoutWasted() {
		turnTimeout.SetVisible(false);
		field.HideMoveRange();

		Debug.Log("TurnTimeout");
		webSocketPipe.WaitForSignsOfLifeAndThenNoInternet();
	}

	/// <summary>
	/// turn_id is applied before dispatching, so every branch below sees the current turn.
	/// </summary>
	private void OnServiceMessage(WebSocketPipe webSocketPipe, JObject jResponse) {

		string actionId = jResponse["action_id"].Value<string>();
		if(jResponse["turn_id"] != null) {
			turnId = jResponse["turn_id"].Value<int>();
		}

		// Full state snapshot, handled on the first entry and again on every reconnect.
		if(actionId == "get_battle_state") {
			turnTimeout.SetVisible(false);
			// при первом хождении мы не показывам таймаут, но при реконекте показываем
			if(turnId != 0) {
				turnTimeout.SetAutoShowMode();
			}
			// The handler is assigned rather than added, so repeated snapshots do not stack
			// callbacks.
			turnTimeout.onTimeWasted = new TurnTimeout.OnTimeWasted(OnTurnTimeoutWasted);
			UpdateTurnTimeout(jResponse);

			isEnemyCardsActive = jResponse["is_enemy_cards_active"].Value<bool>();
			string token = SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.battleToken;
			// JSONPath filters split players into self (same token) and enemy (any other token).
			// Newtonsoft's SelectToken raises an error when a filter matches more than one token,
			// so the enemy query depends on there being exactly two players.
			string pathXpath = string.Format("$.players[?(@.token == '{0}')]", token);

			JObject jPersonSelf = (JObject)jResponse.SelectToken(pathXpath);
			pathXpath = string.Format("$.players[?(@.token != '{0}')]", token);
			JObject jPersonEnemy = (JObject)jResponse.SelectToken(pathXpath);

			string roomStatus = jResponse["room_status"].Value<string>();
			// Only a "waiting" room counts as a first entry; any other status is treated as a
			// reconnect.
			battleEnteredFirstTime = roomStatus == "waiting";

			int initialX = jPersonSelf["initial_x"].Value<int>();
			int initialY = jPersonSelf["initial_y"].Value<int>();
			JArray jCells = (JArray)jResponse["cells"];

			// Builds the cells with the player's start position and sets OnCellChoosed as the
			// cell-selection callback.
			field.CreateField(jCells, OnCellChoosed, initialX, initialY);

			// entourage
			battleType = (BattleType)jResponse["battle_type"].Value<int>();
			battleEnvironmentId = jResponse["battle_env_id"].Value<int>();
			string path = string.Format("row[@id={0}]", battleEnvironmentId);
			var battleEnvironmentsNode = SingletonMonoBehaviour<Balance>.Instance.Docs["BattleEnvironments"].SelectSingleNode(path);
			entourage = battleEnvironmentsNode.GetInt("back_type");

			environmentItems.Clear();
			// cards_pool lists entries separated by ';', and the first comma field of each entry
			// is the item id. For example "3,1;7,2;" gives ids 3 and 7, and the empty tail entry
			// is skipped.
			string stringCards = battleEnvironmentsNode.GetStr("cards_pool");
			string[] organizedItems = stringCards.Split(';');
			for(int i = 0; i < organizedItems.Length; i++) {
				if(organizedItems[i] != string.Empty) {
					string temp = organizedItems[i];
					string[] itemParameters = temp.Split(',');
					environmentItems.Add((BattleItem)(int.Parse(itemParameters[0])));
				}
			}

			field.CreateEntourage(entourage);

			// персонажи
			JArray jPersons = (JArray)jResponse["players"];
			PostPersons(jPersons, battleEnteredFirstTime);

			// deepPickReplay is true when nobody or everybody has moved, and then opponent
			// balloons are not restored. With two players where one has moved, the count is 1, so
			// balloons do show the move status.
			int countPerformedMoves = jResponse.SelectTokens("$.players[?(@.is_moved == true)]").Count();
			bool deepPickReplay = countPerformedMoves == 0 || countPerformedMoves == jPersons.Count;
			foreach(JObject jPerson in jPersons) {
				string personToken = jPerson["token"].Value<string>();
				bool isMovePerformed = jPerson["is_moved"].Value<bool>();
				if(isMovePerformed) {
					personsPerformedMoves.Add(personToken);
					// Only the player's own chosen jump cell is restored and marked.
					if(jPerson["move_position"] != null && personToken == PlayerToken) {
						int jumpX = jPerson["move_position"]["x"].Value<int>();
						int jumpY = jPerson["move_position"]["y"].Value<int>();
						Cell cell = field.GetCell(jumpX, jumpY);
						cell.choosedForJump.SetActive(true);
						cellChoosedForJump = cell;
					}
				} 

				if(battleType == BattleType.Player && !deepPickReplay) {
					if(personToken != PlayerToken) {
						var baloon = persons[personToken].Baloon;
						if(baloon.ContentType != BaloonContentType.Text) {
							baloon.SetMovePerformedInfo(isMovePerformed);
							baloon.Show(-1);
						}
					}
				}

				// The enemy HUD image is filled only while it is empty or the placeholder. The
				// face id falls back to the balance default, and the skin falls back to 1 when
				// missing or null.
				if(personToken != PlayerToken) {
					var enemyHudImage = GetEnemy().GlobalHUD.playerImage;
					if(enemyHudImage.sprite == null || enemyHudImage.sprite.name == "UnknownPersonIcon") {
						int? faceIdOrNull = jPerson["face_id"].Value<int?>();
						int faceId = faceIdOrNull != null ? faceIdOrNull.Value : SingletonMonoBehaviour<Balance>.Instance.GetDefaultFaceId();

						int skinId = 1;
						JToken skinToken;
						if(jPerson.TryGetValue("skin_id", out skinToken)) {
							int? skinIdOrNull = jPerson["skin_id"].Value<int?>();
							skinId = skinIdOrNull != null ? skinIdOrNull.Value : 1;
						} 

						Sprite enemyFaceIcon = AvatarCollection.Get(faceId, skinId, true, false);
						GetEnemy().GlobalHUD.SetImage(enemyFaceIcon, true);
						GetEnemy().faceId = faceId;
						GetEnemy().UpdateSkin();
					}
				} else {
					var playerHudImage = GetPlayer().GlobalHUD.playerImage;
					if(playerHudImage.sprite == null || playerHudImage.sprite.name == "UnknownPersonIcon") {
						playerHudImage.sprite = AvatarCollection.PlayerFace;
					}
				}
			}

			// предметы
			field.onItemAddedOnField = OnItemAddedOnField;
			field.CreateItems(jCells);

			// generated_cells is optional; hidden items are generated only when it is present.
			JArray jIceCells = (JArray)jResponse["generated_cells"];
			if(jIceCells != null) {
				field.GenerateHiddenItems(jIceCells);
			}

			// Environment cards, emoji and exit buttons are set up only for the first snapshot
			// handled.
			if(battleStateResponseHandledCount == 0) {
				menu.InitEnvironmentCards();
				menu.SetEmojiVisible();
                menu.SetExitButtonVisible();
			}

			messagesToHideBeforeNextRound.Clear();

			// For a first entry: open the start window, show the waiting overlay, restart the
			// delayed waiting-window coroutine, then signal readiness.
			if(roomStatus == "waiting") {
				var kv = persons.First(kvp => kvp.Key != PlayerToken);
				var battle = SingletonMonoBehaviour<WindowManager>.Instance.Open<StartBattleWindow>();
				battle.Init(persons[PlayerToken].Nickname, kv.Value.Nickname);

				SingletonMonoBehaviour<BattleUI>.Instance.waitingForPlayers.gameObject.SetActive(true);
				if(delayedShowWaitingForPlayerWindowCoroutine != null) {
					StopCoroutine(delayedShowWaitingForPlayerWindowCoroutine);
				}

				delayedShowWaitingForPlayerWindowCoroutine = StartCoroutine(DelayedShowWaitingForPlayerWindow());

				// иначе игра никогда не начнется
				SingletonMonoBehaviour<BattleService>.Instance.ReadyToStart();
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleSearchGame, 
					new Dictionary<string, object>() {{ "BattleType", battleType }, {"BattleDeck", personDeck[PlayerToken]}});

				// The first arena entry outside training and tutorial is logged once. The cached
				// flag is saved so later battles skip it.
				if(battleType != BattleType.Training && battleType != BattleType.Tutorial && SingletonMonoBehaviour<Player>.Instance.cache.enteredBattleArena == false){
					SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.FirstPlayFlow, new Dictionary<string, object>() {{ "MainStepId", 16 }});
					SingletonMonoBehaviour<Player>.Instance.cache.enteredBattleArena = true;
					SingletonMonoBehaviour<Player>.Instance.SaveCache();
				}

				if(battleType == BattleType.Tutorial) {
					// The mission number is the finished count plus one. Missions 2 to 5 map to
					// the listed step ids; any other mission logs nothing.
					int tutorMissionId = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count + 1;
					int trackNodeId = 0;
						
					if(tutorMissionId == 2) {
						trackNodeId = 6;
					} else if(tutorMissionId == 3) {
						trackNodeId = 8;
					} else if(tutorMissionId == 4) {
						trackNodeId = 10;
					} else if(tutorMissionId == 5) {
						trackNodeId = 13;
					}

					if(trackNodeId != 0) {
						SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.FirstPlayFlow, new Dictionary<string, object>() {{ "MainStepId", trackNodeId }});
					}
					
				}
			} else if(roomStatus == "active") {
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TrackBattleOrMetaGameReady);
				// отключить окно "ждем поключения оппонента", активно только до второго входа
				SingletonMonoBehaviour<BattleUI>.Instance.waitingForPlayers.gameObject.SetActive(false);
				if(delayedShowWaitingForPlayerWindowCoroutine != null) {
					StopCoroutine(delayedShowWaitingForPlayerWindowCoroutine);
					delayedShowWaitingForPlayerWindowCoroutine = null;
				}
				if(SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<WaitingForPlayersWindow>()) {
					SingletonMonoBehaviour<WindowManager>.Instance.Close<WaitingForPlayersWindow>();
				}

				// On a reconnect, cards are shown with the animator hidden.
				bool hideAnimator = !battleEnteredFirstTime;
				if(battleStateResponseHandledCount == 0 || !menu.IsInitialized) {
					menu.StartShowingCards(hideAnimator);
				}

				// Tutorial turn 0 runs the tutorial hook; later turns open the round and then the
				// tutorial step hook. Other battle types open a round only if the restored
				// personsPerformedMoves lacks the player.
				if(battleType == BattleType.Tutorial) {
					if(turnId == 0) {
						Tutorial_AfterPersonsAndCardsSetOnField();
					} else {
						GiveInputAndRound();
						Tutorial_OnEndBattleStepScenarioAndCheckForImprovisationReplicas();
					}
				} else {
					if(!personsPerformedMoves.Contains(PlayerToken)) {
						GiveInputAndRound();
					}
				}

				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleReconnected);

				// зациклить музыку в бою
				if(!SingletonMonoBehaviour<AudioService>.Instance.IsPlaying("music_background_battle")) {
					SingletonMonoBehaviour<AudioService>.Instance.Play("music_background_battle");
				}
			} else if(roomStatus == "closed") {
			}

			// Counts handled snapshots; the first-snapshot checks above compare against zero.
			battleStateResponseHandledCount++;
		} else if(actionId == "ready_to_start") {
		} else if(actionId == "battle_started") {
			// Both players are in: hide the waiting UI and let the timer show itself.
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TrackBattleOrMetaGameReady);

			UpdateTurnTimeout(jResponse);

			// отключить окно "ждем поключения оппонента", активно только до второго входа
			SingletonMonoBehaviour<BattleUI>.Instance.waitingForPlayers.gameObject.SetActive(false);
			if(delayedShowWaitingForPlayerWindowCoroutine != null) {
				StopCoroutine(delayedShowWaitingForPlayerWindowCoroutine);
				delayedShowWaitingForPlayerWindowCoroutine = null;
			}
			if(SingletonMonoBehaviour<WindowManager>.Instance.IsWindowOpened<WaitingForPlayersWindow>()) {
				SingletonMonoBehaviour<WindowManager>.Instance.Close<WaitingForPlayersWindow>();
			}

			turnTimeout.SetAutoShowMode();

			// если был до этого реконнект со старта
			if(!battleEnteredFirstTime) {
				// On a first entry the round opens instead from the StartBattle close, through
				// InitialWaitingForPersonsAndCards.
				GiveInputAndRound(true);
			}

			// Resets the step timer to -1 and clears any jump choice left from the snapshot.
			battleStepDurationTimer = -1;
			cellChoosedForJump = null;
		} else if(actionId == "battle_step") {
			UpdateTurnTimeout(jResponse);

			// The step is only enqueued here; the timer is updated first from the same response.
			battleStepsQueue.Enqueue(jResponse);
		} else if(actionId == "move_player") {
			if(battleType == BattleType.Tutorial) {
				CompleteCurrentEnemyTutorialReplica();
			}

			// The opponent's balloon is reset to "not moved" and shown after showMoveStatusDelay.
			GetEnemy().Baloon.SetMovePerformedInfo(false);

			// imitating thinking of opponent
			GetEnemy().Baloon.Show(showMoveStatusDelay);
		} else if(actionId == "move_performed") {
			string token = jResponse["token"].Value<string>();
			OnMovePerformed (token);
		} else if(actionId == "emotion_appeared") {
			string token = jResponse["token"].Value<string>();
			int emojiId = jResponse["emotion_id"].Value<int>();
			ShowEmoji(token, emojiId);
		} else if(actionId == "suicide_player") { 
			field.HideMoveRange();
			// Suicide, quit and finish only set flags, and finish also stores the response, for
			// code that polls these fields.
			suicideResponseHasCome = true;
		} else if(actionId == "quit_battle") {
			field.HideMoveRange();
			quitBattleResponseHasCome = true;
		} else if(actionId == "finish_battle") {
			finishBattleResponseHasCome = true; 

			field.HideMoveRange();
			turnTimeout.SetVisible(false);
			jFinishBattle = jResponse;
		} else if(actionId == "save_stats") {
			if(jResponse["chest_slot_id"] != null) {
				// The chest slot is kept on SceneBridge so it survives the return to the meta
				// game.
				SceneBridge.RecievedChestSlot = jResponse["chest_slot_id"].Value<int>();
			}

			saveStatsResponseHasCome = true;
		}
	}

	private void StopBattleSound() {
		SingletonMonoBehaviour<AudioService>.Instance.Stop("turn_timer");
		SingletonMonoBehaviour<AudioService>.Instance.Stop("person_under_rage");
		SingletonMonoBehaviour<AudioService>.Instance.Stop("music_background_battle");
	}

	/// <summary>
	/// With mustThinkingALot the bot thinks for a random time between the min and max rows
	/// (defaults 2 and 8 seconds), capped at the remaining turn time minus 2 seconds and never
	/// below 0. Example: 5 seconds left and a roll of 6 gives min(6, 3) = 3. Otherwise the bot
	/// moves after one frame.
	/// </summary>
	private IEnumerator BotThinkingAndPerformMove(bool mustThinkingALot) {
		// Balance service
		XmlNode xnBotThinkingMinTime = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='bot_thinking_min_time']");
		XmlNode xnBotThinkingMaxTime = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='bot_thinking_max_time']");
		float thinkTime = 0;
		if(mustThinkingALot) {
			float minTime = xnBotThinkingMinTime != null ? xnBotThinkingMinTime.GetFloat("value") : 2f;
			float maxTime = xnBotThinkingMaxTime != null ? xnBotThinkingMaxTime.GetFloat("value") : 8f;
			thinkTime = UnityEngine.Random.Range(minTime, maxTime);
			// не думать дольше чем оставшееся от хода время, с запасом 2 сек
			if(turnTimeout.IsInitialized) {
				float turnRemainingTime = (float)turnTimeout.GetRemainingTime().TotalSeconds;
				float bias = 2f;
				float biasedTurnRemainingTime = turnRemainingTime - bias;
				if(biasedTurnRemainingTime < 0f) {
					biasedTurnRemainingTime = 0f;
				}

				thinkTime = Mathf.Min(thinkTime, biasedTurnRemainingTime);   
			}
		}

		yield return null;
		float t = 0;
		while(t < thinkTime) {
			t += Time.deltaTime;

			// If playerPerformedMoveAgainstBot gets set, the wait stops and the bot move is
			// skipped, but botPerformedMove is still set.
			if(playerPerformedMoveAgainstBot != null) {
				break;
			}

			yield return null;
		}

		if(playerPerformedMoveAgainstBot == null) {
			OnMovePerformed(EnemyToken);
		}

		botPerformedMove = true;
	}

	/// <summary>
	/// Records the move and shows the balloon. A hidden balloon stays up for showMoveStatusDelay; a
	/// visible one stays up with no limit.
	/// </summary>
	private void OnMovePerformed(string token) {
		var baloon = persons[token].Baloon;
		personsPerformedMoves.Add(token);

		if(baloon.ContentType != BaloonContentType.Text) {
			baloon.SetMovePerformedInfo(true);
			bool showInstantly = !baloon.gameObject.activeSelf;
			float maxLifeTime = showInstantly ? showMoveStatusDelay : -1f;
			baloon.Show(maxLifeTime);
		}

		// With two persons, one recorded move that is not the player's meets the count test. If a
		// jump cell has also been chosen, every balloon is hidden.
		bool jumpPersonWasSent = personsPerformedMoves.Count == persons.Count - 1 && !personsPerformedMoves.Contains(PlayerToken); 
		bool botHasChoosedJump = jumpPersonWasSent && cellChoosedForJump != null;
		if(botHasChoosedJump) {
			foreach(var kv in persons) {
				Person person = kv.Value;
				person.Baloon.Hide(-1f);
			}
		}
	}

	/// <summary>
	/// Avatar download callback: updates the HUD of every person whose AvatarURL matches. It
	/// ignores a null sprite or an empty url.
	/// </summary>
	private void OnPlayerAvatarUpdate(string url, Sprite sprite) {
		if(sprite != null && !string.IsNullOrEmpty(url))  {
			foreach(var kv in persons) {
				if(url.Equals(kv.Value.AvatarURL)) {
					kv.Value.GlobalHUD.SetImage(sprite, false);
				}
			}
		}
	}

	/// <summary>
	/// Runs Influences for each person in turn, pausing switchPersonTimeInterval between persons
	/// but not after the last. jPersons must not be empty, because Last() raises an error on an
	/// empty sequence.
	/// </summary>
	private IEnumerator InfluencesForAll(	JArray jPersons, 
	                                     Func<Influence, IList<string>> onInfluence, 
	                                     Action<InfluenceEpicenter> onInfluenceEpicenter,
	                                     BattleStep step,
	                                     bool useCellItem = false
	) 
	{
		JObject lastPerson = (JObject)jPersons.Last();
		foreach(JObject jPerson in jPersons) {
			yield return StartCoroutine(Influences(jPerson, onInfluence, onInfluenceEpicenter, step, useCellItem));

			// This is a reference comparison against the final element, not a comparison of
			// values.
			if(jPerson != lastPerson) {
				yield return new WaitForSeconds(switchPersonTimeInterval);
			}	
		}

		influencesForAllInprogress = false;
	}

	/// <summary>
	/// Sums the targets over all epicenters; for example, epicenters with 2 and 3 targets give 5.
	/// </summary>
	private int GetInfluencedTargetsCount(JObject jInfluence) {
		int count = 0;

		JArray jEpicenters = (JArray)jInfluence["epicenters"];
		foreach(JObject jEpicenter in jEpicenters) {
			JArray jTargets = (JArray)jEpicenter["targets"];
			count += jTargets.Count();
		}

		return count;
	}
}
