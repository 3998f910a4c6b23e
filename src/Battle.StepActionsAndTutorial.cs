/*
 * Runs the battle-step actions that arrive from the server as JSON and drives the scripted
 * tutorial speech bubbles of the enemy. The step actions are: a dragon-breath influence effect,
 * using the item under a person, syncing health, jumping persons to new cells, collecting rage
 * potions, killing persons and shifting the field. The coroutines among them finish only once a
 * counter or flag shows their animations have ended. Tutorial bubbles run one at a time through a
 * single coroutine slot, and they share currentTutorialEnemyReplica, onTutorialReplicaComplete and
 * replicaTime with CompleteCurrentEnemyTutorialReplica. The two tutorial entry points pick a
 * bubble from the number of finished tutorial missions and the turn. Later bubbles, input and hand
 * hints are chained through onComplete callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Text;
using Audio;

public partial class Battle : SingletonMonoBehaviour<Battle> {
    /// <summary>
    /// Pairs a name and a BattleItem with a timing value. It is marked Serializable so Unity can
    /// show and store instances of it inside serialized fields.
    /// </summary>
    [Serializable]
    public class InfluenceTiming {
        public string name;
        public BattleItem influence;
        public float timing;
    }

    #region Influences
    /// <summary>
    /// Picks the epicenter cell in column 0 from the "rows" array. Three rows give the middle one,
    /// so [2,3,4] gives cell (0,3). Two rows give the top row if the first entry is 0, so [0,1]
    /// gives (0,0). Otherwise they give the last row, so [4,5] with Height 6 gives (0,5). Damage to
    /// the targets is applied only when the effect raises its "DamageMoment" event.
    /// </summary>
    void DragonBreath(Battle.InfluenceEpicenter influenceEpicenter) {
        JArray jRows = (JArray)influenceEpicenter.jEpicenter["rows"];
        List<int> rows = jRows.ToObject<List<int>>();
        Cell epicenter = null;
        if (rows.Count == 3) {
            epicenter = field.GetCell(0, rows[1]);
        } else if (rows.Count == 2) {
            if (rows[0] == 0) {
                epicenter = field.GetCell(0, 0);
            } else {
                epicenter = field.GetCell(0, field.Height - 1);
            }
        }
        Vector3 epicenterPos = epicenter.transform.position;
        // Only the row's height is kept from the cell position. The effect is placed at world x
        // zero.
        epicenterPos.x = 0;
        PointXY influencerPos = field.GetXY(influenceEpicenter.influence.personCell);
        RapidEffect effect = RapidEffectPool.Instance.GetEffect("DragonBreath", epicenterPos, field.otherObjectsTransform);

        // The effect is mirrored on x when the caster is not the local player, so the breath runs
        // toward the other side.
        if (influenceEpicenter.influence.token != playerToken) {
            effect.transform.localScale = new Vector3(-1, 1, 1);
        } else {
            effect.transform.localScale = new Vector3(1, 1, 1);
        }
        DragonBreath dragonBreath = effect.GetComponent<DragonBreath>();
        // The effect's shield object is moved onto the casting person.
        dragonBreath.personShield.transform.position = influenceEpicenter.influence.person.transform.position;
        // The epicenter passed here comes back as effectData. HandleTargets therefore runs with
        // the same targets once the animation reaches its damage moment, not when the step is
        // read.
        effect.FollowSpecEvent("DamageMoment", influenceEpicenter, (re, effectData) => {
            InfluenceEpicenter epicenterOp = (InfluenceEpicenter)effectData;
            HandleTargets(epicenterOp.jTargets, epicenterOp);
        });
    }
    #endregion

    /// <summary>
    /// Consumes whatever item lies on the cell under the given person. The item reference is read
    /// into a local and the cell is cleared before anything else runs. A usage balloon is shown for
    /// cards that have card info and are not buff items. A "UseItem" effect always plays on the
    /// cell, even when the cell held nothing. The item's GameObject is destroyed last.
    /// </summary>
    void UseCellItem(string token) {
        Cell playerCell = persons[token].GetCellUnderBody();
        Item itemUnderPlayer = playerCell.AttachedItem;
        playerCell.AttachedItem = null;
        if (itemUnderPlayer != null) {
            // Card info comes from the environment list if the id is an environment item.
            // Otherwise it comes from the player's or the enemy's cards, depending on whose token
            // is using the item.
            bool isEnvironmentItem = environmentItems.Contains(itemUnderPlayer.Id);
            var cardInfo = isEnvironmentItem ? menu.GetEnvironmentCardInfo(itemUnderPlayer.Id) :
                token == playerToken ? menu.GetPlayerCardInfo(itemUnderPlayer.Id) : menu.GetEnemyCardInfo(itemUnderPlayer.Id);
            if (cardInfo != null && !buffItems.Contains(itemUnderPlayer.Id)) {
                string firstLine = string.Empty;
                string secondLine = string.Empty;
                SetStringsForUsedItem(token, cardInfo, out firstLine, out secondLine);

                Message useItemMessage = MessagePool.Instance.GetMessage("UseItem", firstLine, "Show", false,
                    persons[token].Messages.transform);
                // The balloon is registered so it can be hidden before the next round starts.
                messagesToHideBeforeNextRound.Add(useItemMessage);
                UseItemMessage usedItemBaloon = useItemMessage.GetComponent<UseItemMessage>();
                usedItemBaloon.additionalText.text = secondLine;
                // The buff part of the balloon is hidden. The vertical formatter is rerun only
                // after the second line's text has been set, so the layout fits the new text.
                usedItemBaloon.buffFormatter.gameObject.SetActive(false);
                usedItemBaloon.verticalFormatter.Format();
            }
        }
        RapidEffect effect = RapidEffectPool.Instance.GetEffect("UseItem", playerCell.transform.position, field.otherObjectsTransform);
        if (itemUnderPlayer != null) {
            Destroy(itemUnderPlayer.gameObject);
        }
    }

    /// <summary>
    /// Builds the two balloon lines for a used card. A rage potion compares the person's current
    /// rage plus one with Balance.rageMaxValue. With a maximum of 3, a rage of 1 gives the
    /// description and "+1", and a rage of 2 gives the localized "power_x2" text followed by
    /// rageCoeff. A rage of 3 or more gives the localized "destroyed" text. Only the rage potion
    /// plays the "rage" sound. A pitfall trap gets no second line, and every other card gets the
    /// localized level shortcut followed by its level.
    /// </summary>
    private void SetStringsForUsedItem(string token, BattleMenu.CardInfo cardInfo, out string firstLine, out string secondLine) {
        if (cardInfo.id == BattleItem.TOTEM_RAGE_POTION) {
            Person person = persons[token];
            if (person.rage + 1 < Balance.Instance.rageMaxValue) {
                firstLine = cardInfo.description;
                secondLine = "+1";
            } else if (person.rage + 1 == Balance.Instance.rageMaxValue) {
                firstLine = LocalizedStrings.Instance.GetLocalizedString("power_x2", Localizator.language).ToUpper();
                firstLine += person.rageCoeff.ToString();
                secondLine = cardInfo.description;
            } else {
                firstLine = LocalizedStrings.Instance.GetLocalizedString("destroyed", Localizator.language).ToUpper();
                secondLine = cardInfo.description;
            }
            AudioService.Instance.Play("rage");
            return;

        }
        if (cardInfo.id == BattleItem.PITFALL_TRAP) {
            firstLine = cardInfo.description;
            secondLine = string.Empty;
            return;
        }
        // For a card at level 2 the second line becomes the shortcut text, a space, then 2.
        string lvl = LocalizedStrings.Instance.GetLocalizedString("level_shortcut", Localizator.language);
        firstLine = cardInfo.description;
        secondLine = string.Format("{0} {1}", lvl, cardInfo.level);
    }

    /// <summary>
    /// Compares each person's client health and max health with the server values, logs both, and
    /// shows a system message when they differ. The server values are then written over the client
    /// values whether or not they matched. The accumulated log is printed once after the loop.
    /// healthHistory is cleared afterwards.
    /// </summary>
    void Sync(JArray jPersons) {
        StringBuilder log = new StringBuilder();
        foreach (JObject jPerson in jPersons) {
            string token = jPerson["token"].Value<string>();
            int serverMaxHealth = jPerson["health_max"].Value<int>();
            int serverCurHealth = jPerson["health"].Value<int>();

            // The comparison uses the PlayerToken property, while other methods here compare
            // against the playerToken field.
            string tokenDescription = token == PlayerToken ? "you  " : "enemy";
            log.Append(string.Format("{0} [{1}] client health [{2}, {3}], server health [{4}, {5}]",
                tokenDescription, token, persons[token].Health, persons[token].MaxHealth, serverCurHealth, serverMaxHealth));
            log.Append("\n");

            if (persons[token].MaxHealth != serverMaxHealth || persons[token].Health != serverCurHealth) {
                string info = string.Format("{0} Health out of sync!!!", string.Format("{0}", tokenDescription));
                MessagePool.Instance.GetMessage("System", info, "Show", true);
                Debug.Log(info);
            }

            persons[token].MaxHealth = serverMaxHealth;
            persons[token].Health = serverCurHealth;
        }
        Debug.Log(log.ToString());
        healthHistory.Clear();
    }

    /// <summary>
    /// Jumps only the persons whose server cell differs from the cell under their body, and counts
    /// each started jump in personsInJumpCount. The coroutine then waits one frame at a time until
    /// that counter is back to zero, which depends on the counter being lowered as each jump ends.
    /// After that every person, including those that did not move, is turned to face the opponent.
    /// </summary>
    IEnumerator JumpPersons(JArray jPersons) {
        foreach (JObject jPerson in jPersons) {
            string token = jPerson["token"].Value<string>();
            int x = jPerson["x"].Value<int>();
            int y = jPerson["y"].Value<int>();
            Cell cell = field.GetCell(x, y);

            // update only different value pairs
            if (persons[token].GetCellUnderBody() != cell) {
                persons[token].Jump(cell);
                personsInJumpCount ++;
            }
        }
        while (personsInJumpCount > 0) {
            yield return null;
        }
        foreach (var kv in persons) {
            kv.Value.OrientateToOpponent();
        }
    }

    /// <summary>
    /// Handles each person who picked up a rage potion this step. It shows the rage aura, consumes
    /// the cell item, updates the card panel and sets the rage progress and coefficient from the
    /// server. There is one wait of collectRagePotionsTiming for all persons together, not one per
    /// person.
    /// </summary>
    IEnumerator CollectRagePotions(JArray jPersons) {
        foreach (JObject jPerson in jPersons) {
            string token = jPerson["token"].Value<string>();
            Person person = persons[token];
            RapidEffect rageAuraEffect = RapidEffectPool.Instance.GetEffect("RageAura", person.GetCenterPosition(), field.otherObjectsTransform);
            person.PutEffectOver(rageAuraEffect);
            // UseCellItem runs before SetRage. The balloon text from SetStringsForUsedItem is
            // therefore worked out from the rage value held before this step's update.
            UseCellItem(token);
            int rageCoef = jPerson["rage_coeff"].Value<int>();
            int rageProgress = jPerson["rage_progress"].Value<int>();

            UpdateCardsInPanel(token, rageProgress, rageCoef);

            // The callback marks playerFilledRageBar only for the local player. Tutorial part 3
            // reads that flag to show the rage-bar bubble.
            person.SetRage(rageProgress, () => {
                if (person.IsPlayer) {
                    playerFilledRageBar = true;
                }
            });
            person.SetRageCoeff(rageCoef);
            if (person.IsPlayer) {
                Analytics.Instance.LogEvent(AnalyticsEvent.ActivateRageCell);
            }
        }
        yield return new WaitForSeconds(collectRagePotionsTiming);
    }

    IEnumerator KillPersons(JArray jPersons) {
        // bothKilled is true whenever the array holds two or more entries, whatever their
        // statuses. KillPerson receives it for every person whose status is "killed".
        bool bothKilled = jPersons.Count >= 2;
        foreach (JObject jPerson in jPersons) {
            string status = jPerson["status"].Value<string>();
            if (status == "killed") {
                string token = jPerson["token"].Value<string>();
                KillPerson(token, bothKilled);
            }
        }

        // This waits until any tutorial bubble, such as one started by KillPerson, has been closed
        // or has run out before the kill step is counted as finished. A Manual replica keeps
        // this step waiting until another replica replaces it.
        while (currentTutorialEnemyReplica != TutorialEnemyReplica.None) {
            yield return null;
        }
    }

    /// <summary>
    /// Shifts the field by one column. Items in the first column are removed and persons standing
    /// there are detached before the shift starts. The persons are reattached only after the
    /// shift's completion callback has set fieldShifted. The new column's item ids come from
    /// "new_battle_column".
    /// </summary>
    IEnumerator ShiftField(JObject jStep) {
        JArray jColumn = (JArray)jStep["new_battle_column"];
        List<int> columnItems = jColumn.ToObject<List<int>>();

        field.RemoveItemsFromFirstColumn();
        DetachPersonsAtFirstColumn();

        bool fieldShifted = false;
        // The shift sound starts right after the shift begins. The loop below then polls the flag
        // once per frame.
        field.Shift(columnItems, ()=> {
            fieldShifted = true;
        });
        AudioService.Instance.Play("field_shift");
        while (!fieldShifted) {
            yield return null;
        }
        AttachDetachedPersons();
    }

    /// <summary>
    /// Keeps at most one bubble coroutine alive. If one is running, it is stopped and
    /// CompleteCurrentEnemyTutorialReplica ends it. That logs it, runs its pending callback and
    /// hides the balloon before the new bubble starts.
    /// </summary>
    void ShowEnemyTutorialReplica(TutorialEnemyReplica enemyReplica, bool canBeSkipped = true, Action<TutorialEnemyReplica> onComplete = null) {
        if (tutorialEnemyReplicaCoroutine != null) {
            StopCoroutine(tutorialEnemyReplicaCoroutine);
            CompleteCurrentEnemyTutorialReplica();
        }
        tutorialEnemyReplicaCoroutine = StartCoroutine(ShowEnemyTutorialReplicaCoroutine(enemyReplica, canBeSkipped, onComplete));
    }

    /// <summary>
    /// Shows one enemy bubble and waits for it to end. OutTimeOrSkipped bubbles end by time or
    /// click, and Manual bubbles end only when replaced. The four improvisation bubbles are
    /// recorded by message key and are not shown again after that. A bubble already in that record
    /// skips straight to the reset and onComplete at the end, so its callback still fires.
    /// </summary>
    IEnumerator ShowEnemyTutorialReplicaCoroutine(TutorialEnemyReplica enemyReplica, bool canBeSkipped = true, Action<TutorialEnemyReplica> onComplete = null) {
        var tutorialReplica = tutorialEnemyReplicaKeys[enemyReplica];
        string messageKey = tutorialReplica.GetKey();
        if (!allreadyShowedImprovisationReplicas.Contains(messageKey)) {
            if (enemyReplica == TutorialEnemyReplica.ImprovisationNoMove ||
                enemyReplica == TutorialEnemyReplica.ImprovisationDanceOrFight ||
                enemyReplica == TutorialEnemyReplica.ImprovisationGoodHit ||
                enemyReplica == TutorialEnemyReplica.ImprovisationRememberShield) {
                allreadyShowedImprovisationReplicas.Add(messageKey);
            }
            var enemyPerson = GetEnemy();
            // The CardDestroyed text is a format string. Its placeholder is filled with the
            // localized title of the destroyed enemy card, looked up as "CellType_title_" followed
            // by enemyItemDestroyedId. For an id of 5 the key is "CellType_title_5".
            if (enemyReplica == TutorialEnemyReplica.CardDestroyed) {
                string message = LocalizedStrings.Instance.GetLocalizedString(messageKey, Localizator.language);
                string cardName = LocalizedStrings.Instance.GetLocalizedString("CellType_title_" + enemyItemDestroyedId, Localizator.language);
                message = string.Format(message, cardName);
                enemyPerson.Baloon.SetMessage(message, false);
            } else {
                enemyPerson.Baloon.SetMessageKeyAndLocalize(messageKey, false);
            }
            enemyPerson.Baloon.Show();
            // These three fields are the state that CompleteCurrentEnemyTutorialReplica reads when
            // another bubble replaces this one. They are set right after the balloon is shown.
            currentTutorialEnemyReplica = enemyReplica;
            onTutorialReplicaComplete = onComplete;
            replicaTime = 0;
            float timeToWait = tutorialReplica.timeToWait;

            if (tutorialReplica.type == TutorialReplica.Type.OutTimeOrSkipped) {
                // OutTimeOrSkipped replicas end when timeToWait runs out, or earlier on a left click if
                // canBeSkipped is set and no window is open. Setting replicaTime below zero from
                // outside ends the loop at once.
                while (replicaTime >= 0 && replicaTime < timeToWait) {
                    if (canBeSkipped && Input.GetMouseButtonDown(0) &&
                        !WindowManager.Instance.IsAnyWindowOpened()) {
                        break;
                    }
                    replicaTime += Time.deltaTime;
                    yield return null;
                }
            } else {
                // A Manual replica never leaves this loop by itself. Only
                // ShowEnemyTutorialReplica can end it, by stopping the coroutine and calling
                // CompleteCurrentEnemyTutorialReplica, so the code below is not reached for this
                // type.
                while (true) {
                    replicaTime += Time.deltaTime;
                    yield return null;
                }
            }

            yield return null;
            enemyPerson.Baloon.Hide();
        }

        // The shared state is reset before onComplete runs. A callback that chains another bubble
        // calls ShowEnemyTutorialReplica, and its CompleteCurrentEnemyTutorialReplica call then
        // finds None. It therefore neither logs this bubble again nor fires this callback a second
        // time.
        Analytics.Instance.LogEvent(AnalyticsEvent.TutorialBubbleSkiped, new Dictionary<string, object>() {
            { "Replica", currentTutorialEnemyReplica },
            { "Time", replicaTime }
        });
        currentTutorialEnemyReplica = TutorialEnemyReplica.None;
        onTutorialReplicaComplete = null;
        if (onComplete != null) {
            onComplete(enemyReplica);
        }
    }

    /// <summary>
    /// Ends the current bubble from outside its coroutine. It logs the same analytics event as a
    /// normal end and runs the stored callback with the bubble that was current. The current bubble
    /// is captured before being reset to None. The enemy balloon is hidden if visible even when no
    /// bubble was recorded as current.
    /// </summary>
    void CompleteCurrentEnemyTutorialReplica() {
        if (currentTutorialEnemyReplica != TutorialEnemyReplica.None) {
            Analytics.Instance.LogEvent(AnalyticsEvent.TutorialBubbleSkiped, new Dictionary<string, object>() {
                { "Replica", currentTutorialEnemyReplica },
                { "Time", replicaTime }
            });
            TutorialEnemyReplica completedReplica = currentTutorialEnemyReplica;
            currentTutorialEnemyReplica = TutorialEnemyReplica.None;
            if (onTutorialReplicaComplete != null) {
                onTutorialReplicaComplete(completedReplica);
                onTutorialReplicaComplete = null;
            }
        }
        if (GetEnemy().Baloon.IsVisible) {
            GetEnemy().Baloon.Hide();
        }
    }

    /// <summary>
    /// Chooses at most one enemy bubble at the end of a battle step. In tutorial battles, the
    /// number of finished tutorial missions is compared with TutorialMissions values cast to int,
    /// so each count selects one tutorial part. Each part tests its conditions in order and returns
    /// after the first bubble it starts. Bubbles already recorded in
    /// Player.Instance.showedEnemyReplicas are not shown again. Only when no tutorial branch
    /// returns, and also in non-tutorial battles, can an improvisation bubble follow.
    /// </summary>
    void Tutorial_OnEndBattleStepScenarioAndCheckForImprovisationReplicas() {
        // skip while an enemy replica is playing or the enemy is killed
        if (currentTutorialEnemyReplica != TutorialEnemyReplica.None ||
            GetEnemy().Killed) {
            return;
        }
        // The random check runs on every call that passes the gate above, even when a tutorial
        // branch returns later and the result goes unused.
        bool randomResult = Balance.Instance.RandomlyCheckIfTutorialBotImprovisedAnswerNeeded();
        if (battleType == BattleType.Tutorial) {
            switch (Player.Instance.state.selfInfo.finishedTutorMissions.Count) {
                #region Tut_Part_1
                case (int)TutorialMissions.None: {
                        if (turnId == 1) {
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.WeMoveSimultaneously);
                            return;
                        } else if (turnId == 4) {
                            Cell playerCell = GetPlayer().GetCellUnderBody();
                            var trapCells = field.GetCellOfType(BattleItem.PITFALL_TRAP);
                            if (trapCells.Count != 0) {
                                trapHighlightingController.enabled = true;
                                // The trap highlight animation restarts from its beginning on
                                // layer 1. When the bubble closes, the controller is disabled and
                                // the trap material's color is set back to white.
                                trapHighlightingController.Play("TrapHighlighting", 1, 0);
                                ShowEnemyTutorialReplica(TutorialEnemyReplica.Traps, onComplete: (enemyReplica) => {
                                    trapHighlightingController.enabled = false;
                                    Color res = Color.white;
                                    trapMaterial.SetColor("_Color", res);
                                });
                            }
                            return;
                        }
                        break;
                    }
                #endregion
                #region Tut_Part_2
                case (int)TutorialMissions.MainPartTutorialComplete: {
                        if (turnId == 1) {
                            // Red items are the cards whose keys appear in both the enemy's and
                            // the player's decks. The hand points at the nearest field cell
                            // holding one of them, if any.
                            List<BattleItem> redItems = new List<BattleItem>();
                            foreach (var kv in personDeck[enemyToken]) {
                                if (personDeck[playerToken].ContainsKey(kv.Key)) {
                                    redItems.Add(kv.Key);
                                }
                            }
                            if (redItems.Count > 0) {
                                Cell playerCell = GetPlayer().GetCellUnderBody();
                                Cell nearestRedCell = field.GetNearestCellWithItemType(playerCell, redItems);
                                if (nearestRedCell != null) {
                                    HandClicking.Instance.Show(nearestRedCell.transform.position);
                                }
                            }
                            // The move range is hidden while the bubble is open and redrawn by
                            // ShowMoveRange in its callback. Most later branches follow the same
                            // pattern.
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.RedCards, onComplete: (enemyReplica) => {
                                ShowMoveRange();
                                HandClicking.Instance.Hide();
                            });
                            return;
                        } else if (enemyItemDestroyed &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.CardDestroyed)) {
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.CardDestroyed, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.CardDestroyed);
                                ShowMoveRange();
                            });
                            return;
                        }
                        break;
                    }
                #endregion
                #region Tut_Part_3 : Rage
                // The rage part checks three cases in priority order: rage used, then rage bar
                // filled, then an enemy card destroyed. Only the first one that matches shows a
                // bubble this step.
                case (int)TutorialMissions.RageTutorialComplete: {
                        if (!GetEnemy().Killed &&
                            playerUsedRage &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.RageUsed)) {
                            Vector3 clickPosition = persons[playerToken].GlobalHUD.rageProgress.RageMultiplier.transform.position;
                            HandClicking.Instance.Show(clickPosition);
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.RageUsed, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.RageUsed);
                                HandClicking.Instance.Hide();
                                ShowMoveRange();
                            });
                            return;
                        } else if (!GetEnemy().Killed &&
                            playerFilledRageBar &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.RageBarFilled)) {
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.RageBarFilled, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.RageBarFilled);
                                ShowMoveRange();
                            });
                            return;
                        } else if (enemyItemDestroyed &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.CardDestroyed)) {
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.CardDestroyed, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.CardDestroyed);
                                ShowMoveRange();
                            });
                            return;
                        }
                        break;
                    }
                #endregion
                #region Tut_Part_4 : Slyngschot
                case (int)TutorialMissions.SlingshotTutorialComplete: {
                        if (turnId == 1) {
                            Cell playerCell = GetPlayer().GetCellUnderBody();
                            Cell nearestSlyngschotCell = field.GetNearestCellWithItemType(playerCell, new List<BattleItem>() { BattleItem.SLINGSHOT });
                            if (nearestSlyngschotCell != null) {
                                tutorialCell = nearestSlyngschotCell;
                                HandClicking.Instance.Show(nearestSlyngschotCell.transform.position, false);
                            }
                            // Input is given at once while the bubble stays open. tutorialCell
                            // marks the slingshot cell the hand points at until the bubble ends.
                            GiveInputAndRound(false);
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.DontLetMeUseCard, onComplete: (enemyRaplica) => {
                                tutorialCell = null;
                                HandClicking.Instance.Hide();
                            });
                            return;
                        } else if (playerUsedMace &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.MaceBuff)) {
                            HandClicking.Instance.Show(GetPlayer().GlobalHUD.GetBuffIcon(BattleItem.MACE).transform.position);
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.MaceBuff, onComplete: (enemyReplica) => {
                                ShowMoveRange();
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.MaceBuff);
                                HandClicking.Instance.Hide();
                            });
                            return;
                        } else if (collisionAppeared &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.Collision)) {
                            // The collision bubble points the hand at the player's rage progress
                            // HUD rather than at a field cell.
                            Vector3 clickPos = persons[playerToken].GlobalHUD.rageProgress.transform.position;
                            HandClicking.Instance.Show(clickPos);
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.Collision, onComplete: (enemyReplica) => {
                                HandClicking.Instance.Hide();
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.Collision);
                                ShowMoveRange();
                            });
                            return;
                        } else if (enemyItemDestroyed &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.DragonDestroyed)) {
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.DragonDestroyed, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.DragonDestroyed);
                                ShowMoveRange();
                            });
                            return;
                        }
                        break;
                    }
                #endregion
                #region Tut_Part_5 : ArenaLoss
                case (int)TutorialMissions.ArenaLoseTutorialComplete: {
                        if (enemyUsedMace &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.EnemyUseMace)) {
                            HandClicking.Instance.Show(GetEnemy().GlobalHUD.GetBuffIcon(BattleItem.MACE).transform.position);
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.EnemyUseMace, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.EnemyUseMace);
                                ShowMoveRange();
                                HandClicking.Instance.Hide();
                            });
                            return;
                        } else if (enemyItemDestroyed &&
                            !Player.Instance.showedEnemyReplicas.Contains(TutorialEnemyReplica.CardDestroyed)) {
                            field.HideMoveRange();
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.CardDestroyed, onComplete: (enemyReplica) => {
                                Player.Instance.showedEnemyReplicas.Add(TutorialEnemyReplica.CardDestroyed);
                                ShowMoveRange();
                            });
                            return;
                        }
                        break;
                    }
                    #endregion
            }
        }

        // A good hit is chosen without the random check, and it takes priority over the other two
        // cases. Staying in the same cell or moving to an empty cell gives a bubble only when
        // randomResult is true. The three flags are tested in this order, so at most one applies.
        TutorialEnemyReplica improvisationReplica = TutorialEnemyReplica.None;
        if (playerDamagedEnemy && !enemyDamagedPlayer) {
            improvisationReplica = TutorialEnemyReplica.ImprovisationGoodHit;
        } else if (playerStayedInTheSameCell) {
            if (randomResult) {
                improvisationReplica = TutorialEnemyReplica.ImprovisationNoMove;
            }
        } else if (playerMovedToEmptyCell) {
            if (randomResult) {
                improvisationReplica = TutorialEnemyReplica.ImprovisationDanceOrFight;
            }
        }
        if (improvisationReplica != TutorialEnemyReplica.None) {
            ShowEnemyTutorialReplica(improvisationReplica);
        }
    }

    /// <summary>
    /// Redraws the player's move range around their current cell, converting the cell to grid
    /// coordinates first.
    /// </summary>
    void ShowMoveRange() {
        Cell playerCell = persons[playerToken].GetCellUnderBody();
        PointXY xy = field.GetXY(playerCell);
        field.ShowMoveRange(xy.x, xy.y, GetPlayer().moveRange);
    }

    /// <summary>
    /// Runs once persons and cards are placed on the field, and shows the opening bubbles of a
    /// tutorial part on turn 0. Each part gives input exactly once. The flag bubbleShowed makes
    /// sure GiveInputAndRound is called either inside the part's bubble chain or at the end of this
    /// method, never both. A chain of bubbles works because each onComplete fires after the shared
    /// bubble state has been reset.
    /// </summary>
    void Tutorial_AfterPersonsAndCardsSetOnField() {
        bool bubbleShowed = false;
        switch (Player.Instance.state.selfInfo.finishedTutorMissions.Count) {
            #region Tut_Part_1
            case (int)TutorialMissions.None: {
                    if (turnId == 0) {
                        bubbleShowed = true;
                        // Part 1 gives input only after the welcome bubble closes. It then points
                        // at the nearest slingshot cell while the second bubble is open. Each
                        // bubble's end is logged as a numbered tutorial step.
                        ShowEnemyTutorialReplica(TutorialEnemyReplica.Welcome, onComplete: (enemyReplica1) => {
                            Analytics.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete, new Dictionary<string, object>() {
                                { "MainStepId", 1 }
                            });
                            GiveInputAndRound(false);
                            Cell playerCell = GetPlayer().GetCellUnderBody();
                            Cell nearestSlyngschotCell = field.GetNearestCellWithItemType(playerCell, new List<BattleItem>() { BattleItem.SLINGSHOT });
                            if (nearestSlyngschotCell != null) {
                                tutorialCell = nearestSlyngschotCell;
                                HandClicking.Instance.Show(nearestSlyngschotCell.transform.position, false);
                            }
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.TakeSlingShoot, onComplete: (enemyReplica2) => {
                                Analytics.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete, new Dictionary<string, object>() {
                                    { "MainStepId", 2 }
                                });
                                tutorialCell = null;
                                HandClicking.Instance.Hide();
                            });
                        });
                    }
                    break;
                }
            #endregion
            #region Tut_Part_2
            case (int)TutorialMissions.MainPartTutorialComplete: {
                    if (turnId == 0) {
                        bubbleShowed = true;
                        // The cards tab stays disabled through the three deck bubbles and is
                        // enabled again just before input is given.
                        menu.cardsTabButton.interactable = false;
                        ShowEnemyTutorialReplica(TutorialEnemyReplica.CardsOnField, onComplete: (enemyReplica1) => {
                            // The hand is placed one unit below the first card icon of the
                            // player's deck, and then one unit below the first icon of the enemy's
                            // deck.
                            HandClicking.Instance.Show(menu.playerCardIcons [0].transform.position + new Vector3(0, -1, 0));
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.PlayerDeck, onComplete: (enemyReplica2) => {
                                HandClicking.Instance.Show(menu.enemyCardIcons [0].transform.position + new Vector3(0, -1, 0));
                                ShowEnemyTutorialReplica(TutorialEnemyReplica.EnemyDeck, onComplete: (enemyReplica3) => {
                                    menu.cardsTabButton.interactable = true;
                                    GiveInputAndRound(false);
                                    Cell playerCell = GetPlayer().GetCellUnderBody();
                                    Cell nearestDetonatorCell = field.GetNearestCellWithItemType(playerCell, new List<BattleItem>() { BattleItem.EXPLOSION });
                                    if (nearestDetonatorCell != null) {
                                        tutorialCell = nearestDetonatorCell;
                                        HandClicking.Instance.Show(nearestDetonatorCell.transform.position, false);
                                    }
                                    ShowEnemyTutorialReplica(TutorialEnemyReplica.TakeDetonator, onComplete: (enemyReplica4) => {
                                        tutorialCell = null;
                                        HandClicking.Instance.Hide();
                                    });
                                });
                            });
                        });
                    }
                    break;
                }
            #endregion
            #region Tut_Part_3
            case (int)TutorialMissions.RageTutorialComplete: {
                    if (turnId == 0) {
                        bubbleShowed = true;
                        Cell playerCell = GetPlayer().GetCellUnderBody();
                        Cell nearestRageCell =
                            field.GetNearestCellWithItemType(playerCell, new List<BattleItem>() { BattleItem.TOTEM_RAGE_POTION });
                        if (nearestRageCell != null) {
                            tutorialCell = nearestRageCell;
                            HandClicking.Instance.Show(nearestRageCell.transform.position, false);
                        }
                        // Unlike parts 1, 2 and 4, part 3 gives input right away, while the rage
                        // bubble is still open.
                        GiveInputAndRound(false);
                        ShowEnemyTutorialReplica(TutorialEnemyReplica.Rage, onComplete: (enemyReplica1) => {
                            tutorialCell = null;
                            HandClicking.Instance.Hide();
                        });
                    }
                    break;
                }
            #endregion
            #region Tut_Part_4
            case (int)TutorialMissions.SlingshotTutorialComplete: {
                    if (turnId == 0) {
                        bubbleShowed = true;
                        ShowEnemyTutorialReplica(TutorialEnemyReplica.DragonCard, onComplete: (enemyReplica1) => {
                            GiveInputAndRound(false);
                            Cell playerCell = GetPlayer().GetCellUnderBody();
                            Cell nearestRageCell =
                                field.GetNearestCellWithItemType(playerCell, new List<BattleItem>() { BattleItem.TOTEM_RAGE_POTION });
                            if (nearestRageCell != null) {
                                tutorialCell = nearestRageCell;
                                HandClicking.Instance.Show(nearestRageCell.transform.position, false);
                            }
                            ShowEnemyTutorialReplica(TutorialEnemyReplica.RageWillHelp, onComplete: (enemyReplica2) => {
                                tutorialCell = null;
                                HandClicking.Instance.Hide();
                            });
                        });
                    }
                    break;
                }
            #endregion
            #region Tut_Part_5
            case (int)TutorialMissions.ArenaLoseTutorialComplete: {
                    if (turnId == 0) {
                        bubbleShowed = true;
                        ShowEnemyTutorialReplica(TutorialEnemyReplica.WinToUnlockArena, onComplete: (enemyReplica1) => {
                            GiveInputAndRound(false);
                        });
                    }
                    break;
                }
            #endregion
        }

        // No part matched, or the turn is not 0, so input is given here without any bubble.
        if (!bubbleShowed) {
            GiveInputAndRound(false);
        }
    }
}
