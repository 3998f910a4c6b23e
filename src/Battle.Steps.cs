/*
 * Plays back one server battle step as a chain of coroutines and then either hands the next turn
 * back to the user or moves on to the end-of-battle screen. ProcessBattleStep walks the step's
 * sub-steps in order and routes each one by its step id to influence, death, collision, move,
 * field-shift and similar handlers, yielding so that each one finishes before the next begins.
 * OnEndBattleStep then clears the per-step state. If someone has died but no finish response has
 * come in, a timed wait asks the server for the last battle info, and HandleLastBattleInfo opens
 * the end window from that reply. JoinPerson builds every Person from server JSON and registers it
 * in persons and personDeck; it also sets playerToken and enemyToken, which most of the other
 * methods here read.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using DG.Tweening;
using UnityEngine.UI;
using Audio;
using Facebook.Unity;

public partial class Battle : SingletonMonoBehaviour<Battle>
{
	IEnumerator ProcessBattleStep(JObject jBattleStep)
	{
		// battleStepIsProcessing stays true until every sub-step has run and is cleared just
		// before OnEndBattleStep.
		battleStepIsProcessing = true;
		battleStepDurationTimer = 0.001f;

		JArray jSteps = (JArray)jBattleStep["battle_step_info"];
		for (int sIndex = 0; sIndex < jSteps.Count; sIndex++)
		{
			JObject jStep = (JObject)jSteps[sIndex];
			JObject jPrevStep = (sIndex > 0) ? ((JObject)jSteps[sIndex - 1]) : null;
			JObject jNextStep = (sIndex < jSteps.Count - 1) ? ((JObject)jSteps[sIndex + 1]) : null;

			step = (BattleStep)jStep["step_id"].Value<int>();
			// Neighbouring step ids fall back to NONE at either end of the list.
			BattleStep prevStep = (jPrevStep != null) ? (BattleStep)jPrevStep["step_id"].Value<int>() : BattleStep.NONE;
			BattleStep nextStep = (jNextStep != null) ? (BattleStep)jNextStep["step_id"].Value<int>() : BattleStep.NONE;
			JArray jPersons = (JArray)jStep["players"];
			// Reorders jPersons in place, so every handler below sees the local player's entry
			// first.
			SetPlayerFirst(ref jPersons);

			// influenceSteps maps a step id to its useCellItem flag. After the coroutine returns,
			// the two loops poll once per frame until influencesForAllInprogress and
			// InfluenceRoutineIsActive are both false, so the next sub-step starts only when the
			// influence work has ended.
			if (influenceSteps.ContainsKey(step))
			{
				bool useCellItem = influenceSteps[step];
				influencesForAllInprogress = true;
				yield return StartCoroutine(InfluencesForAll(jPersons, OnInfluenceStartsWithAnimation, OnInfluenceEpicenter, step, useCellItem));
				while (influencesForAllInprogress)
				{
					yield return null;
				}
				while (InfluenceRoutineIsActive)
				{
					yield return null;
				}
			}
			else if (deathSteps.Contains(step))
			{
				yield return StartCoroutine(KillPersons(jPersons));
			}
			else if (collisionSteps.Contains(step))
			{
				// The collision is read from the cell under the local player's body, and a card
				// attached to it is logged to analytics by its id.
				Cell cell = GetPlayer().GetCellUnderBody();
				if (cell.AttachedItem != null)
				{
					Analytics.Instance.LogEvent(AnalyticsEvent.BattleCollisionForCard,
												new Dictionary<string, object>
					{
						{ "CardId", cell.AttachedItem.Id }
					});
				}

				// The counter goes up and is saved on every collision step, and TutorialCollision
				// is played here whatever the battle type; collisionAppeared below is set only in
				// tutorial battles.
				SingletonMonoBehaviour<Player>.Instance.cache.collisionTutorialPlayed++;
				SingletonMonoBehaviour<Player>.Instance.SaveCache();

				yield return StartCoroutine(TutorialCollision());
				yield return StartCoroutine(JumpPersons(jPersons));

				HandleTargets(jPersons);

				if (battleType == BattleType.Tutorial)
				{
					collisionAppeared = true;
				}
			}
			else if (utilizeItemSteps.Contains(step))
			{
				yield return StartCoroutine(UtilizeItems(jPersons));
			}
			else if (step == BattleStep.SYNC_PLAYER_STATES)
			{
				Sync(jPersons);
			}
			else if (step == BattleStep.SHOW_HIDDEN_CELLS)
			{
				JArray jHiddenCells = (JArray)jStep["opened_cells"];
				field.ShowHiddenItems(jHiddenCells);
			}
			else if (step == BattleStep.MOVE_PLAYERS)
			{
				Cell cellBefore = GetPlayer().GetCellUnderBody();
				// JSONPath filter for the entry whose token equals PlayerToken. If the player is
				// not among the movers, onDidJump will not run for them, so the chosen-cell
				// highlight is cleared here instead.
				string jPath = string.Format("[?(@.token == '{0}')]", PlayerToken);
				JObject jPlayer = (JObject)jPersons.SelectToken(jPath);

				if (jPlayer == null)
				{
					if (cellChoosedForJump != null)
					{
						cellChoosedForJump.choosedForJump.SetActive(false);
						cellChoosedForJump = null;
					}
				}

				yield return StartCoroutine(JumpPersons(jPersons));
				Cell cellAfter = GetPlayer().GetCellUnderBody();

				// Compares the cells before and after the jump. If the player jumps to an empty
				// neighbouring cell, stayed is false and movedToEmpty is true. If the player does
				// not move, both are false, because movedToEmpty needs the cells to differ.
				playerStayedInTheSameCell = (cellAfter == cellBefore);
				playerMovedToEmptyCell = (cellAfter != cellBefore && cellAfter.AttachedItem == null);
			}
			else if (step == BattleStep.ACTIVATE_RAGE_POTION_CELL)
			{
				yield return StartCoroutine(CollectRagePotions(jPersons));
			}
			else if (step == BattleStep.GENERATE_CELLS)
			{
				JArray jCellsToShow = (JArray)jStep["generated_cells"];
				field.GenerateHiddenItems(jCellsToShow);
			}
			else if (step == BattleStep.SHIFT_FIELD)
			{
				// A field shift must not overlap influence animations, so it waits for both
				// influence flags before shifting, then waits one more frame.
				while (influencesForAllInprogress)
				{
					yield return null;
				}
				while (InfluenceRoutineIsActive)
				{
					yield return null;
				}

				yield return StartCoroutine(ShiftField(jStep));
				yield return null;
			}
			else if (step == BattleStep.DEACTIVATE_EFFECTS)
			{
				RemoveEffects(jPersons);
			}
		}

		step = BattleStep.NONE;
		battleStepIsProcessing = false;
		OnEndBattleStep();

		// The wait for the finish response is started without being yielded, so this coroutine
		// ends while the wait keeps running on its own.
		bool someOneKilled = false;
		foreach (KeyValuePair<string, Person> kv in persons)
		{
			Person person = kv.Value;
			if (person.Killed)
			{
				someOneKilled = true;
				break;
			}
		}

		if (someOneKilled && !finishBattleResponseHasCome)
		{
			StartCoroutine(WaitForFinishBattleResponse());
		}
	}

	/// <summary>
	/// Waits up to 3 seconds of frame time for the finish response. The log and the request to the
	/// server below run only when the response did not come.
	/// </summary>
	IEnumerator WaitForFinishBattleResponse()
	{
		// t grows by deltaTime only after each frame has passed, so at a steady 60 fps about 180
		// frames go by before the limit is reached.
		float t = 0.0f;
		float waitTimeThresholt = 3.0f;
		while (!finishBattleResponseHasCome)
		{
			yield return null;
			t += UnityEngine.Time.deltaTime;

			if (t >= waitTimeThresholt)
			{
				break;
			}
		}

		// The loop ends both when the response arrives and when time runs out, so the flag is
		// checked again to tell the two cases apart.
		if (finishBattleResponseHasCome)
		{
			yield break;
		}

		Debug.Log("No finish battle response has come! =(");
		GameService.Instance.GetLastBattleInfo(HandleLastBattleInfo);
	}

	/// <summary>
	/// Server callback with the last battle info. Rewards are shown only when that battle's id
	/// matches the stored battleId and it carries finish info. In every other case, a JSON null
	/// info included, a Draw window opens with the last localized nicknames.
	/// </summary>
	public void HandleLastBattleInfo(HttpRequest httpReq, JObject jResponse)
	{
		JToken jLastBattleInfo = jResponse["last_battle_info"];

		if (jLastBattleInfo.Type != JTokenType.Null)
		{
			JObject jLastBattleInfoObj = (JObject)jResponse["last_battle_info"];
			JObject jMe = (JObject)jLastBattleInfoObj["me"];
			string myToken = jMe["token"].Value<string>();
			string jLastBattleInfoBattleId = jLastBattleInfoObj["battle_id"].Value<string>();
			bool battleIdIsEqual = SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.battleId == jLastBattleInfoBattleId;
			// The indexer gives null for a missing key, so a missing key and an explicit JSON null
			// both count as no finish info.
			bool finishBattleInfoExists = jLastBattleInfoObj["finish_battle_info"] != null && jLastBattleInfoObj["finish_battle_info"].Type != JTokenType.Null;
			bool rewardReceived = battleIdIsEqual && finishBattleInfoExists;
			if (rewardReceived)
			{
				BattleType jLastBattleInfoBattleType = (BattleType)jLastBattleInfoObj["battle_type"].Value<int>();
				int jLastBattleTurnId = jLastBattleInfoObj["turn_id"].Value<int>();
				JObject jFinishBattleInfo = (JObject)jLastBattleInfoObj["finish_battle_info"];

				EndBattleWindow endBattleWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<EndBattleWindow>();
				endBattleWindow.HandleFinishBattle(jFinishBattleInfo,
												   myToken,
												   jLastBattleInfoBattleType,
												   jLastBattleTurnId);
			}
			else
			{
				if (battleIdIsEqual == false)
				{
					Debug.Log("last_battle_info, battleId != _battleId");
				}

				if (finishBattleInfoExists == false)
				{
					Debug.Log("finish_battle_info == null");
				}

				EndBattleWindow endBattleWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<EndBattleWindow>();
				endBattleWindow.Init(lastLocalizedPlayerNickname,
									 lastLocalizedEnemyNickname,
									 BattleResult.Draw,
									 0,
									 -1,
									 0);
			}
		}
		else
		{
			Debug.Log("No last battle info!");

			EndBattleWindow endBattleWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<EndBattleWindow>();
			endBattleWindow.Init(lastLocalizedPlayerNickname,
								 lastLocalizedEnemyNickname,
								 BattleResult.Draw,
								 0,
								 -1,
								 0);
		}
	}

	/// <summary>
	/// Places the cloud animation on the player's cell and deactivates both person objects for
	/// shortTutorialCloudTime, then ends the cloud and reactivates them.
	/// </summary>
	IEnumerator StandardCollision()
	{
		Cell cell = GetPlayer().GetCellUnderBody();

		rageTutorialCloud.gameObject.SetActive(true);
		rageTutorialCloud.transform.position = cell.transform.position;
		rageTutorialCloud.GetComponent<Animator>().SetTrigger("RageCloudTutorial");
		PlayCollisionAudio();

		persons[playerToken].gameObject.SetActive(false);
		persons[enemyToken].gameObject.SetActive(false);

		yield return new WaitForSeconds(shortTutorialCloudTime);

		rageTutorialCloud.GetComponent<Animator>().SetTrigger("RageCloudTutorialEnd");

		persons[playerToken].gameObject.SetActive(true);
		persons[enemyToken].gameObject.SetActive(true);
	}

	/// <summary>
	/// For each rage point, a marker flies from a person's HUD rage bar to the tutorial counter,
	/// which is then set to the new count. For example, rage 3 gives three flights that count 1, 2,
	/// 3; rage 0 skips the loop. The player goes first, then the enemy, then the fight animation
	/// using both rage values.
	/// </summary>
	IEnumerator TutorialCollision()
	{
		menu.rageTutorial.enemyRage.gameObject.SetActive(true);
		menu.rageTutorial.heroRage.gameObject.SetActive(true);
		menu.rageTutorial.rageFight.gameObject.SetActive(false);

		Cell cell = GetPlayer().GetCellUnderBody();

		rageTutorialCloud.SetActive(true);
		rageTutorialCloud.transform.position = cell.transform.position;
		rageTutorialCloud.GetComponent<Animator>().SetTrigger("RageCloudTutorial");
		PlayCollisionAudio();

		persons[playerToken].Hide();
		persons[enemyToken].Hide();

		menu.rageTutorial.gameObject.SetActive(true);
		menu.rageTutorial.transform.position = cell.transform.position;

		for (int i = 0; i < persons[playerToken].rage; ++i)
		{
			yield return StartCoroutine(RageTutorFlying(persons[playerToken].GlobalHUD.rageProgress.transform.position,
														menu.rageTutorial.heroRage.transform.position));
			menu.rageTutorial.SetHeroRage(i + 1);
			// Waits until the current state on animator layer 0 has played through once
			// (normalizedTime reaches 1) before the next point flies.
			while (menu.rageTutorial.heroRage.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
			{
				yield return null;
			}
		}
		for (int i = 0; i < persons[enemyToken].rage; ++i)
		{
			yield return StartCoroutine(RageTutorFlying(persons[enemyToken].GlobalHUD.rageProgress.transform.position,
														menu.rageTutorial.enemyRage.transform.position));
			menu.rageTutorial.SetEnemyRage(i + 1);
			while (menu.rageTutorial.enemyRage.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
			{
				yield return null;
			}
		}

		menu.rageTutorial.enemyRage.gameObject.SetActive(false);
		menu.rageTutorial.heroRage.gameObject.SetActive(false);

		menu.rageTutorial.rageFight.gameObject.SetActive(true);
		menu.rageTutorial.RagesFight(persons[playerToken].rage, persons[enemyToken].rage);

		while (menu.rageTutorial.rageFight.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
		{
			yield return null;
		}

		rageTutorialCloud.GetComponent<Animator>().SetTrigger("RageCloudTutorialEnd");
		menu.rageTutorial.gameObject.SetActive(false);

		persons[playerToken].Show();
		persons[enemyToken].Show();

		yield return null;
	}

	void PlayCollisionAudio()
	{
		// skinId 2 picks the female sounds, here and for the death sounds in KillPerson. Two such
		// skins give the women clip, one gives the mixed clip, and anything else, including a null
		// skinId, gives the default clip.
		if (persons[playerToken].skinId == 2 && persons[enemyToken].skinId == 2)
		{
			AudioService.Instance.Play("person_collision_women");
		}
		else if (persons[playerToken].skinId == 2 || persons[enemyToken].skinId == 2)
		{
			AudioService.Instance.Play("person_collision_mix");
		}
		else
		{
			AudioService.Instance.Play("person_collision");
		}
	}

	IEnumerator RageTutorFlying(Vector3 start, Vector3 finish)
	{
		float flyingTime = 0;
		menu.rageTutorialFlying.SetActive(true);
		while (flyingTime < totalFlyingTime)
		{
			flyingTime += Time.deltaTime;
			// The Lerp factor is the squared time fraction, which eases in: at half of
			// totalFlyingTime the marker has covered a quarter of the path. Vector3.Lerp clamps
			// the factor, so the last frame lands exactly on finish.
			menu.rageTutorialFlying.transform.position = Vector3.Lerp(start, finish, flyingTime / totalFlyingTime * (flyingTime / totalFlyingTime));
			yield return null;
		}
		menu.rageTutorialFlying.SetActive(false);
	}

	/// <summary>
	/// Moves the entry whose token matches PlayerToken to index 0. A null array or no matching
	/// entry leaves the array unchanged, and SelectToken raises an error if the filter matches more
	/// than one entry.
	/// </summary>
	void SetPlayerFirst(ref JArray jPersons)
	{
		if (jPersons != null)
		{
			string jPath = string.Format("[?(@.token == '{0}')]", PlayerToken);
			JObject jPlayer = (JObject)jPersons.SelectToken(jPath);
			if (jPlayer != null)
			{
				jPersons.Remove(jPlayer);
				jPersons.Insert(0, jPlayer);
			}
		}
	}

	/// <summary>
	/// Marks the person killed, strips their buffs and compact HUD, returns every person's
	/// permanent rage aura to the pool and resets all card icons to normal damage.
	/// </summary>
	void KillPerson(string token, bool bothKilled)
	{
		Person p = persons[token];
		p.Killed = true;
		p.ReturnPermanentBuffEffectsToPool();
		p.RemoveAllBuffs();
		p.CompactHUD.gameObject.SetActive(false);

		foreach (KeyValuePair<string, Person> kv in persons)
		{
			if (kv.Value.rageAuraPermanent != null)
			{
				RapidEffectPool.Instance.ReturnEffect(kv.Value.rageAuraPermanent);
				kv.Value.rageAuraPermanent = null;
			}
		}

		foreach (CardIcon c in menu.enemyCardIcons)
		{
			c.SetNormalDamage();
		}

		foreach (CardIcon c in menu.playerCardIcons)
		{
			c.SetNormalDamage();
		}

		Cell cell = p.GetCellUnderBody();
		PointXY xy = field.GetXY(cell);
		p.enabled = false;

		if (battleType != BattleType.Tutorial || p.IsPlayer)
		{
			// Near the edges a dead body is turned to face outward. With a width of 8, columns 0
			// and 1 face left, column 7 faces right, and columns 2 to 6 keep their facing. In
			// tutorials only the player is turned.
			if (xy.x < 2)
			{
				p.OrientateToLeft();
			}
			else if (xy.x > field.Width - 2)
			{
				p.OrientateToRight();
			}
		}

		if (battleType == BattleType.Tutorial)
		{
			if (p.IsPlayer)
			{
				ShowEnemyTutorialReplica(TutorialEnemyReplica.Loose, true, null);
				Spine.TrackEntry track = p.PlayAnimation("Death");
				AudioService.Instance.Play(p.skinId == 2 ? "female_person_dead" : "person_dead");
				// Each death animation raises importantSpineAnimationsCount, and its track End
				// handler lowers it again, so the count tracks death animations still playing.
				track.End += delegate(Spine.AnimationState state, int trackIndex)
				{
					importantSpineAnimationsCount--;
				};
				importantSpineAnimationsCount++;
			}
			else
			{
				// In tutorials the enemy's death plays no animation here. The replica is Loose if
				// both died, ArenaUnlocked when exactly 4 tutor missions are finished, and
				// otherwise ImprovisationExcellentHit.
				if (bothKilled)
				{
					ShowEnemyTutorialReplica(TutorialEnemyReplica.Loose, true, delegate(TutorialEnemyReplica r)
					{});
				}
				else
				{
					int tutorMissionsCount = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count;
					if (tutorMissionsCount == 4)
					{
						ShowEnemyTutorialReplica(TutorialEnemyReplica.ArenaUnlocked, true, delegate(TutorialEnemyReplica r)
						{});
					}
					else
					{
						ShowEnemyTutorialReplica(TutorialEnemyReplica.ImprovisationExcellentHit, true, delegate(TutorialEnemyReplica r)
						{});
					}
				}
			}
		}
		else
		{
			Spine.TrackEntry track = p.PlayAnimation("Death");
			AudioService.Instance.Play(p.skinId == 2 ? "female_person_dead" : "person_dead");
			track.End += delegate(Spine.AnimationState state, int trackIndex)
			{
				importantSpineAnimationsCount--;
			};
			importantSpineAnimationsCount++;
		}
	}

	/// <summary>
	/// Detaches every person from the first-column cells, while AttachDetachedPersons below
	/// re-attaches each person to the cell under its body when it is not already attached there.
	/// </summary>
	void DetachPersonsAtFirstColumn()
	{
		List<Cell> column = field.GetFirstColumnCells();
		for (int i = 0; i < column.Count; i++)
		{
			column[i].DetachAllPersons();
		}
	}

	void AttachDetachedPersons()
	{
		foreach (KeyValuePair<string, Person> kv in persons)
		{
			Person person = kv.Value;
			Cell cell = person.GetCellUnderBody();
			if (cell != null && !cell.IsPersonAttached(person))
			{
				cell.AttachPerson(person);
			}
		}
	}

	/// <summary>
	/// Unity's Destroy takes effect at the end of the frame, while the dictionaries and the
	/// jump-out map are cleared right away.
	/// </summary>
	void RemovePersons()
	{
		foreach (KeyValuePair<string, Person> kv in persons)
		{
			Person p = kv.Value;
			Destroy(p.gameObject);
		}
		persons.Clear();
		personDeck.Clear();

		personsJumpOutCells.Clear();
	}

	void PostPersons(JArray jPersons, bool jumpOut)
	{
		foreach (JObject jPerson in jPersons)
		{
			JoinPerson(jPerson, jumpOut);
		}
	}

	/// <summary>
	/// Builds one Person from server JSON. A missing skin_id gives skin 1, while a present JSON
	/// null gives a null skinId. persons.Add throws on a duplicate token. A token equal to the
	/// stored battle token makes this person the player; any other token becomes enemyToken, so
	/// with several others the last one wins. Menu decks are set up only while no battle state
	/// response has been handled yet.
	/// </summary>
	Person JoinPerson(JObject jPerson, bool jumpOut)
	{
		GameObject p = GameObject.Instantiate(personSpinedPrefab);
		p.transform.SetParent(Instance.transform);
		Person person = p.GetComponent<Person>();

		person.token = jPerson["token"].Value<string>();
		if (jPerson["skin_id"] != null)
		{
			person.skinId = jPerson["skin_id"].Value<int?>();
		}
		else
		{
			person.skinId = 1;
		}
		persons.Add(person.token, person);

		JArray jItemDeck = (JArray)jPerson["deck"];
		InitDeckForPerson(person.token, jItemDeck);

		if (person.token == SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.battleToken)
		{
			playerToken = person.token;

			if (battleStateResponseHandledCount == 0)
			{
				menu.InitPlayerDeck(jItemDeck);
			}
		}
		else
		{
			enemyToken = person.token;

			if (battleStateResponseHandledCount == 0)
			{
				menu.InitEnemyDeck(jItemDeck);
			}
		}

		person.CreateCompactHud();
		person.CreateGlobalHud();
		person.CreateBaloon();
		person.CreateMessages();
		person.UpdateSkin();

		// Lowers personsInJumpCount without going below zero, and clears the chosen-jump highlight
		// when the player lands.
		person.onDidJump = delegate(Person pers)
		{
			if (personsInJumpCount > 0)
			{
				personsInJumpCount--;
			}

			if (pers.token == PlayerToken)
			{
				if (cellChoosedForJump != null)
				{
					cellChoosedForJump.choosedForJump.SetActive(false);
					cellChoosedForJump = null;
				}
			}
		};

		person.MaxHealth = jPerson["health_max"].Value<int>();
		person.Health = jPerson["health"].Value<int>();

		// The player shows the localized "you" until the nickname has been changed. The enemy
		// shows "trainer" in Training and Tutorial, and otherwise the server nickname, or the
		// default one when that is null. Both names are kept for the Draw windows in
		// HandleLastBattleInfo.
		if (person.token == PlayerToken)
		{
			if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.IsNickNameChanged == false)
			{
				person.Nickname = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("you", Localizator.language);
			}
			else
			{
				person.Nickname = jPerson["nickname"].Value<string>();
			}
			lastLocalizedPlayerNickname = person.Nickname;
		}
		else
		{
			if (battleType == BattleType.Training || battleType == BattleType.Tutorial)
			{
				person.Nickname = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("trainer", Localizator.language);
			}
			else
			{
				person.Nickname = jPerson["nickname"].Value<string>() ?? Balance.Instance.GetDefaultNickname();
			}
			lastLocalizedEnemyNickname = person.Nickname;
		}
		person.Level = jPerson["level"].Value<int>();
		int x = jPerson["x"].Value<int>();
		int y = jPerson["y"].Value<int>();
		person.moveRange = jPerson["move_range"].Value<int>();
		Cell cell = field.GetCell(x, y);

		if (jumpOut)
		{
			Vector3 cp = cell.transform.position;
			// orthographicSize times aspect is half the visible width, so the person starts 1.2
			// half-widths left of world x 0. For example, size 5 and aspect 1.6 give -9.6. The
			// target cell is stored in personsJumpOutCells instead of being attached, and landing
			// is set true.
			float outSideX = -1.0f * SingletonMonoBehaviour<App>.Instance.mainCamera.orthographicSize * 1.2f * SingletonMonoBehaviour<App>.Instance.mainCamera.aspect;
			person.transform.position = new Vector3(outSideX, cp.y, 0);
			personsJumpOutCells.Add(person, cell);
		}
		else
		{
			cell.AttachPerson(person);
		}
		person.landing = jumpOut;

		AddEffects(jPerson, null, 0);

		int rageCoef = jPerson["rage_coeff"].Value<int>();
		int rageProgress = jPerson["rage_progress"].Value<int>();

		UpdateCardsInPanel(person.token, rageProgress, rageCoef);

		person.SetRage(rageProgress);
		person.SetRageCoeff(rageCoef);

		person.GlobalHUD.rageProgress.SetRageMultiplierText(rageCoef);

		// Cups are hidden while the tutorial is active and the environment id is at most 4;
		// otherwise the rating is shown.
		if (Balance.Instance.IsTutorialActive && Instance.battleEnvironmentId <= 4)
		{
			person.GlobalHUD.HideCups();
		}
		else
		{
			int cups = jPerson["rating"].Value<int>();
			person.GlobalHUD.SetCupsNumber(cups);
		}

		person.AvatarURL = jPerson["avatar_url"].Value<string>();

		// An avatar URL triggers an avatar request. Without one, only the player gets the built-in
		// face.
		if (!string.IsNullOrEmpty(person.AvatarURL))
		{
			FacebookAdapter.Instance.Request(FacebookRequestId.Avatar, new List<object>{person.AvatarURL});
		}
		else
		{
			if (person.IsPlayer)
			{
				person.GlobalHUD.SetImage(AvatarCollection.PlayerFace);
			}
		}

		return person;
	}

	/// <summary>
	/// Below rageMaxValue the icons show normal damage; at or above it they show rage damage scaled
	/// by rageCoef. For example, with a maximum of 10, progress 10 and coef 2, every icon gets
	/// SetRageDamage(2).
	/// </summary>
	void UpdateCardsInPanel(string token, int rageProgress, int rageCoef)
	{
		if (token == SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.battleToken)
		{
			for (int i = 0; i < menu.playerCardIcons.Count; i++)
			{
				if (rageProgress < Balance.Instance.rageMaxValue)
				{
					menu.playerCardIcons[i].SetNormalDamage();
				}
				else
				{
					menu.playerCardIcons[i].SetRageDamage(rageCoef);
				}
			}
		}
		else
		{
			for (int i = 0; i < menu.enemyCardIcons.Count; i++)
			{
				if (rageProgress < Balance.Instance.rageMaxValue)
				{
					menu.enemyCardIcons[i].SetNormalDamage();
				}
				else
				{
					menu.enemyCardIcons[i].SetRageDamage(rageCoef);
				}
			}
		}
	}

	/// <summary>
	/// Maps each card id to its level and replaces any deck already stored for the token. A
	/// repeated card_id makes Dictionary.Add throw.
	/// </summary>
	void InitDeckForPerson(string token, JArray jDeck)
	{
		Dictionary<BattleItem, int> deck = new Dictionary<BattleItem, int>();
		foreach (JObject obj in jDeck)
		{
			BattleItem card = (BattleItem)obj["card_id"].Value<int>();
			int lvl = obj["level"].Value<int>();
			int amount = obj["amount"].Value<int>();

			deck.Add(card, lvl);
		}
		personDeck[token] = deck;
	}

	public void Suicide()
	{
		SingletonMonoBehaviour<BattleService>.Instance.SuicidePlayer();
	}

	public void QuitBattle()
	{
		SingletonMonoBehaviour<BattleService>.Instance.QuitBattle();
	}

	/// <summary>
	/// Clears the jump target and ticks every buff's duration. Unless the battle has finished, it
	/// gives input back and resets the turn timer to full, hidden and in auto-show mode.
	/// </summary>
	void OnEndBattleStep()
	{
		cellChoosedForJump = null;

		foreach (KeyValuePair<string, Person> kv in persons)
		{
			kv.Value.DecreaseBuffsDurations();
		}

		if (finishBattleResponseHasCome == false)
		{
			GiveInputAndRound(true);

			turnTimeout.SetMaxSliderValueAsCurrentValue();
			turnTimeout.SetVisible(false);
			turnTimeout.SetAutoShowMode();
		}

		if (battleType == BattleType.Tutorial)
		{
			Tutorial_OnEndBattleStepScenarioAndCheckForImprovisationReplicas();
		}

		FlushHealthHistory();
	}

	/// <summary>
	/// An empty targetToken logs every person's history, while a token logs only that person's
	/// history. Each section is headed "your damages" or "enemy damages", and nothing is logged
	/// when healthHistory is empty.
	/// </summary>
	void FlushHealthHistory(string targetToken = "", int health = -1, int maxHealth = -1)
	{
		StringBuilder sb = new StringBuilder();

		foreach (KeyValuePair<string, List<HealthChangesShot>> kv in healthHistory)
		{
			string token = kv.Key;
			if (string.IsNullOrEmpty(targetToken) || (!string.IsNullOrEmpty(targetToken) && targetToken == token))
			{
				List<HealthChangesShot> history = kv.Value;

				sb.Append(token == PlayerToken ? "your damages" : "enemy damages");
				sb.Append("\n");

				foreach (var item in history)
				{
					sb.Append(item.ToString());
					sb.Append("\n");
				}
			}

			sb.Append("\n");
		}

		if (sb.Length > 0)
		{
			Debug.Log(sb.ToString());
		}
	}

	/// <summary>
	/// The end window opens from the stored jFinishBattle only if the finish response has already
	/// arrived; otherwise this call only sets the handled flag and hides the timer.
	/// </summary>
	public void HandleFinishBattleResponse()
	{
		finishBattleResponseWasHandled = true;
		turnTimeout.gameObject.SetActive(false);

		if (finishBattleResponseHasCome)
		{
			EndBattleWindow endBattleWindow = SingletonMonoBehaviour<WindowManager>.Instance.Open<EndBattleWindow>();
			endBattleWindow.HandleFinishBattle(jFinishBattle, playerToken, battleType, turnId);
		}
	}

	/// <summary>
	/// Opens the loading window and, if asked, waits up to 2 seconds of frame time for the
	/// save-stats response. It then returns every object in the five pools before the MetaGame
	/// scene loads, recording Battle as the previous scene.
	/// </summary>
	IEnumerator RefillPoolsPrepareAndLoadMetaGame(bool waitForSaveStats)
	{
		SingletonMonoBehaviour<LoadingWindow>.Instance.Open();

		float t = 0.0f;
		float waitStatsTimeThresholt = 2.0f;
		if (waitForSaveStats)
		{
			while (!saveStatsResponseHasCome)
			{
				yield return null;
				t += UnityEngine.Time.deltaTime;

				if (waitForSaveStats && t >= waitStatsTimeThresholt)
				{
					break;
				}
			}
		}

		yield return null;

		RapidEffectPool.Instance.ReturnAllObjects();
		BulletPool.Instance.ReturnAllObjects();
		CraterPool.Instance.ReturnAllObjects();
		MessagePool.Instance.ReturnAllObjects();
		FlyingRewardPool.Instance.ReturnAllObjects();

		SceneBridge.PreviousScene = Scene.Battle;
		SingletonMonoBehaviour<Loader>.Instance.LoadScene("MetaGame");
	}
}
