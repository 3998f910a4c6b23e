/*
 * Applies server-sent JSON battle results to the scene: destroyed map items, health changes, buffs
 * and their removal, and the Spine animations around item use. HandleTargets passes each target
 * object to HandleTarget, which runs ApplyHealthChanges, CheckReflections and AddEffects in an
 * order that depends on whether the target carries effects. When an influence epicenter is given,
 * HandleTarget then schedules WaitAndNoteTargetHandled, which decrements unhandledTargetsCount
 * after a per-influence delay. Health changes are recorded in healthHistory, shown as pooled
 * messages and followed by the CheckHealthCorrects coroutine, which reports shield, reflection,
 * vulnerability and multiplier corrections. Every message shown here is added to
 * messagesToHideBeforeNextRound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Audio;

public partial class Battle : SingletonMonoBehaviour<Battle>
{
    /// <summary>
    /// Each entry gives a token and the x/y of a cell whose attached item is removed. All entries
    /// are handled in the same frame, and the coroutine then waits utilizeItemsTiming once for the
    /// whole batch, not once per item.
    /// </summary>
    IEnumerator UtilizeItems(JArray jPersons)
    {
        foreach(JObject jPerson in jPersons)
        {
            string token = jPerson["token"].Value<string>();
            int x = jPerson["x"].Value<int>();
            int y = jPerson["y"].Value<int>();

            // Удаление объекта карты. 
            Cell cell = field.GetCell(x, y);
            // The cell is expected to hold an item. Its Id is still read after Destroy is called
            // below, because Unity defers the actual destruction to the end of the frame.
            Item item = cell.AttachedItem;

            if (token == playerToken)
            {
                // In the tutorial, a destruction under the player's token is recorded as a flag
                // plus the destroyed item's Id.
                if (battleType == BattleType.Tutorial)
                {
                    enemyItemDestroyed = true;
                    enemyItemDestroyedId = (int)item.Id;
                }
            }

            // The effect is placed at the cell's world position under the field's shared object
            // transform.
            RapidEffect effect = RapidEffectPool.Instance.GetEffect("UseItem", cell.transform.position, field.otherObjectsTransform);            
            Destroy(item.gameObject);

            // Card info is looked up on the side opposite the token: the enemy's cards when the
            // token is the player's, the player's cards otherwise.
            BattleMenu.CardInfo cardInfo = (token == playerToken ? menu.GetEnemyCardInfo(item.Id) : menu.GetPlayerCardInfo(item.Id));

            // The header is the localized "destroyed" string in upper case, and the card's
            // description goes into the additional text.
            string messageText = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("destroyed", Localizator.language).ToUpper();

            Message useItemMsg = MessagePool.Instance.GetMessage("UseItem", messageText, "Show", false, persons[token].Messages.transform);
            messagesToHideBeforeNextRound.Add(useItemMsg);

            UseItemMessage useItemMessage = useItemMsg.GetComponent<UseItemMessage>();
            useItemMessage.additionalText.text = cardInfo.description;

            // The buff row is hidden before the vertical formatter runs, so the layout is built
            // without it.
            useItemMessage.buffFormatter.gameObject.SetActive(false);
            useItemMessage.verticalFormatter.Format();

            SingletonMonoBehaviour<AudioService>.Instance.Play("cell_destoryed");

            if (token == PlayerToken)
            {
                SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.DestroyOpponentCell, new Dictionary<string, object>()
                {
                    { "CardId", item.Id }
                });
            }
        }

        yield return new WaitForSeconds(utilizeItemsTiming);
    }

    /// <summary>
    /// Targets are handled synchronously in array order, and all of them share the same epicenter.
    /// </summary>
    void HandleTargets(JArray jTargets, InfluenceEpicenter influenceEpicenter = null)
    {
        foreach (JObject jTarget in jTargets) HandleTarget(jTarget, influenceEpicenter);
    }

    void HandleTarget(JObject jTarget, InfluenceEpicenter influenceEpicenter = null)
    {
        JArray jEffects = (JArray)jTarget["effects"];
        // A present but empty "effects" array counts as having no effects.
        bool hasEffects = jEffects != null && jEffects.Count > 0;

        if (hasEffects)
        {
            // With effects, health is changed silently (throwMessage false), and the returned
            // delta goes to AddEffects, so the buff message shows the health change itself.
            // Reflections are applied between the two steps.
            int healthChanges = ApplyHealthChanges(jTarget, influenceEpicenter, false);
            CheckReflections(jTarget, influenceEpicenter);
            AddEffects(jTarget, influenceEpicenter, healthChanges);
        }
        else
        {
            // Without effects, AddEffects finds nothing to add, and the health change then shows
            // its own floating message.
            AddEffects(jTarget, influenceEpicenter, 0);
            ApplyHealthChanges(jTarget, influenceEpicenter);
            CheckReflections(jTarget, influenceEpicenter);
        }

        // Only targets that come from an epicenter are counted down. The countdown runs as a
        // coroutine, so HandleTarget returns immediately.
        if (influenceEpicenter != null) StartCoroutine(WaitAndNoteTargetHandled(influenceEpicenter));
    }

    void CheckReflections(JObject jTarget, InfluenceEpicenter influenceEpicenter)
    {
        JObject jHealthChanges = (JObject)jTarget["health_changes"];
        if (jHealthChanges != null)
        {
            // Only "corrects" entries with id 20 produce a second health change here. Every other
            // id is ignored by this method.
            JArray jCorrects = (JArray)jHealthChanges["corrects"];
            if (jCorrects != null && jCorrects.Count > 0)
            {
                foreach (JObject jCorrect in jCorrects)
                {
                    int correctId = jCorrect["id"].Value<int>();
                    int value = jCorrect["value"].Value<int>();

                    if (correctId == 20) // 20 - отражение.
                    {
                        // A synthetic target is built that carries only a health delta of -value
                        // and the token of the influence's source. It goes through
                        // ApplyHealthChanges with its message, so a value of 5 becomes a delta of
                        // -5 on the source. It has no corrects, so no correction coroutine follows
                        // it.
                        JObject jReflectedTarget = new JObject();
                        JObject jReflectedHealthChanges = new JObject();
                        jReflectedHealthChanges.Add("delta", -value);
                        jReflectedTarget.Add("health_changes", jReflectedHealthChanges);
                        jReflectedTarget.Add("token", influenceEpicenter.influence.token);
                        ApplyHealthChanges(jReflectedTarget, influenceEpicenter);
                    }
                }
            }
        }
    }

    IEnumerator WaitAndNoteTargetHandled(InfluenceEpicenter influenceEpicenter)
    {
        // The timing is looked up by influence id. The entry keyed by BattleItem.UNDEFINED serves
        // as the default for influences without their own entry.
        InfluenceTiming timing = handleTargetTimings.Find(it => it.influence == influenceEpicenter.influence.id);
        if (timing == null) timing = handleTargetTimings.Find(it => it.influence == BattleItem.UNDEFINED);
        yield return new WaitForSeconds(timing.timing);
        // The counter drops only after the delay, so it returns to its earlier value once every
        // target's delay has passed.
        unhandledTargetsCount--;
    }


    /// <summary>
    /// Returns the applied delta, or 0 when the target has no "health_changes". Along the way it
    /// records history, shows the message, plays the hit feedback and logs analytics.
    /// </summary>
    int ApplyHealthChanges(JObject jTarget, InfluenceEpicenter influenceEpicenter = null, bool throwMessage = true)
    {
        string token = jTarget["token"].Value<string>();
        Person person = persons[token];

        int delta = 0;
        
        JObject jHealthChanges = (JObject)jTarget["health_changes"];
        if (jHealthChanges != null)
        {
            delta = jHealthChanges["delta"].Value<int>();
            // Health is changed before the shot is filled, so shot.result holds the health after
            // the change.
            person.ChangeHealth(delta);

            // сохранение истории.
            HealthChangesShot shot = new HealthChangesShot();
            shot.turnId = turnId;
            // Step and influence id come from the epicenter when there is one. Otherwise the
            // current battle step and BattleItem.UNDEFINED are used.
            shot.step = (influenceEpicenter != null) ? influenceEpicenter.influence.step : step;
            shot.influenceId = (influenceEpicenter != null) ? influenceEpicenter.influence.id : BattleItem.UNDEFINED;
            shot.delta = delta;
            shot.result = person.Health;
            JArray jCorrects = (JArray)jHealthChanges["corrects"];
            if (jCorrects != null && jCorrects.Count > 0)
            {
                // The corrections are keyed by id. A repeated id in one list would make
                // Dictionary.Add throw.
                shot.corrects = new Dictionary<int, int>();
                foreach (JObject jCorrect in jCorrects)
                {
                    int correctId = jCorrect["id"].Value<int>();
                    int value = jCorrect["value"].Value<int>();
                    shot.corrects.Add(correctId, value);
                }
            }
            // Each token's history list is created on first use, and shots are appended in the
            // order they are applied.
            if (!healthHistory.ContainsKey(token)) healthHistory.Add(token, new List<HealthChangesShot>());
            healthHistory[token].Add(shot);

            if (battleType == BattleType.Tutorial)
            {
                // The tutorial flags are set only by negative deltas caused by an influence from
                // the other side.
                if (person.IsEnemy && influenceEpicenter != null && influenceEpicenter.influence.person.IsPlayer && delta < 0) playerDamagedEnemy = true;
                if (person.IsPlayer && influenceEpicenter != null && influenceEpicenter.influence.person.IsEnemy && delta < 0) enemyDamagedPlayer = true;
            }

            // "lucky" is optional and absent means false. The luck sound plays even when the delta
            // is zero or the message is suppressed.
            bool isLucky = jHealthChanges["lucky"] != null && jHealthChanges["lucky"].Value<bool>();
            if (isLucky) SingletonMonoBehaviour<AudioService>.Instance.Play("luck");
            if (delta != 0)
            {
                if (throwMessage)
                {
                    string healthChangesStr = (delta > 0 ? string.Format("+{0}", delta) : delta.ToString());
                    // The damage fraction is clamped to 0..1. For example, a delta of -30 against
                    // a MaxHealth of 100 gives 0.3; the first threshold at or above it is 0.4
                    // (i=1), so the "DamageValue2" animation plays. A heal of +10 gives 0.1 and
                    // "DamageValue1", with the text "+10".
                    float damageValue = Mathf.Clamp01(Mathf.Abs(delta) / (float)person.MaxHealth);
                    const string damageValuePostfix = "DamageValue{0}";

                    // The final threshold of 100 exceeds any clamped value, so the loop always
                    // picks a tier and stops at the break.
                    List<float> damageValues = new List<float>() { 0.2f, 0.4f, 0.6f, 100f };

                    for (int i = 0; i < damageValues.Count; i++)
                    {
                        if (damageValue <= damageValues[i])
                        {
                            Message healthChangesMessage = MessagePool.Instance.GetMessage("Health", healthChangesStr, string.Format(damageValuePostfix, (i+1)), false, person.Messages.transform);
                            messagesToHideBeforeNextRound.Add(healthChangesMessage);
                            Formatter formatter = healthChangesMessage.GetComponent<Formatter>();

                            GameObject luckGameObject = formatter.GetGameObject("Luck");
                            GameObject rageGameObject = formatter.GetGameObject("Rage");
                            GameObject buffIconGameObject = formatter.GetGameObject("BuffIcon");

                            // During APPLY_REMAINED_WDOTS the buff icon is shown, with its sprite
                            // loaded from UI/BuffIcons/ followed by the influence id.
                            bool needToShowBuffIconDuringApplyingReamainedWDots = (influenceEpicenter != null && influenceEpicenter.influence.step == BattleStep.APPLY_REMAINED_WDOTS);
                            if (buffIconGameObject.activeSelf != needToShowBuffIconDuringApplyingReamainedWDots) buffIconGameObject.SetActive(needToShowBuffIconDuringApplyingReamainedWDots);

                            if (influenceEpicenter != null && influenceEpicenter.influence.step == BattleStep.APPLY_REMAINED_WDOTS)
                            {
                                string spritePath = string.Format("UI/BuffIcons/{0}", (int)influenceEpicenter.influence.id);
                                buffIconGameObject.GetComponent<Image>().sprite = Resources.Load<Sprite>(spritePath);
                            }

                            // The rage mark follows the influence's rageAppliedAndUpgraded flag.
                            bool needToShowRageGameObject = (influenceEpicenter != null && influenceEpicenter.influence.rageAppliedAndUpgraded);
                            bool needToShowBuffIcon = needToShowBuffIconDuringApplyingReamainedWDots || (influenceEpicenter != null && influenceEpicenter.influence.id == BattleItem.TICKING_BOMB);

                            if (luckGameObject.activeSelf != isLucky) luckGameObject.SetActive(isLucky);
                            if (rageGameObject.activeSelf != needToShowRageGameObject) rageGameObject.SetActive(needToShowRageGameObject);
                            // The second rule handles TICKING_BOMB. It only toggles and loads the
                            // sprite when the active state differs, so during APPLY_REMAINED_WDOTS
                            // the icon set above stays on.
                            if (buffIconGameObject.activeSelf != needToShowBuffIcon)
                            {
                                string spritePath = string.Format("UI/BuffIcons/{0}", (int)influenceEpicenter.influence.id);
                                buffIconGameObject.GetComponent<Image>().sprite = Resources.Load<Sprite>(spritePath);
                                buffIconGameObject.SetActive(needToShowBuffIcon);
                            }

                            // The formatter is rebuilt after all the toggles, so hidden children
                            // take no space.
                            formatter.Format();
                            break;
                        }
                    }
                }
                // Whatever throwMessage is, a negative delta plays the blood effect, the hit sound
                // and the hit animation.
                if (delta < 0)
                {
                    RapidEffect effect = RapidEffectPool.Instance.GetEffect("BloodStroke", person.GetCenterPosition(), field.otherObjectsTransform);
                    SingletonMonoBehaviour<AudioService>.Instance.Play(person.skinId == 2 ? "female_person_hit" : "person_hit");
                    Spine.TrackEntry trackEntry = person.GetCurrentAnimationTrackEntry();
                    // Hit only replaces the current animation while Idle is playing, so other
                    // running animations are not cut off. A looping Idle is queued after Hit.
                    if (trackEntry.Animation.Name == "Idle")
                    {
                        trackEntry = person.PlayAnimation("Hit");
                        trackEntry = person.AddAnimation("Idle", true);
                    }
                }
            }

            JArray jCorrectsTemp = (JArray)jHealthChanges["corrects"];
            // The corrections coroutine starts whenever the array exists. With an empty array it
            // may still wait half a second and then do nothing.
            if (jCorrectsTemp != null) StartCoroutine(CheckHealthCorrects(token, jCorrectsTemp, delta));

            if (influenceEpicenter != null)
            {
                // Составим строку из множителей
                StringBuilder modificatorsString = new StringBuilder();
                // Each correction adds "id,level,value;". For example, two corrections give
                // "6,3,-5;10,-1,2" once the trailing semicolon is dropped, with -1 standing for a
                // card missing from the deck.
                if (jCorrectsTemp != null)
                {
                    foreach (JObject jCorrect in jCorrectsTemp)
                    {
                        BattleItem correctId = (BattleItem)jCorrect["id"].Value<int>();
                        int value = jCorrect["value"].Value<int>();
                        // SHIELD and MIGHT levels are read from the player's deck, and every other
                        // correction from the enemy's.
                        string battleTokenForCorrects = (correctId == BattleItem.SHIELD || correctId == BattleItem.MIGHT) ? PlayerToken : enemyToken;
                        modificatorsString.Append(string.Format("{0},{1},{2};", (int)correctId, personDeck[battleTokenForCorrects].ContainsKey(correctId) ? personDeck[battleTokenForCorrects][correctId] : -1, value));
                    }
                }

                string modificators = modificatorsString.ToString();
                // Only the final separator is removed, and an empty string stays empty.
                if (modificators.Length > 0) modificators = modificators.Remove(modificators.Length - 1, 1);

                if (influenceEpicenter.influence.person.IsPlayer)
                {
                    // For example, a rageCoeff of 2 is logged as 3 when rage was applied and
                    // upgraded.
                    int rageCoef = influenceEpicenter.influence.rageAppliedAndUpgraded ? influenceEpicenter.influence.person.rageCoeff + 1 : influenceEpicenter.influence.person.rageCoeff;

                    // The damage event is logged only when the player's deck contains the
                    // influencing card.
                    if (personDeck[PlayerToken].ContainsKey(influenceEpicenter.influence.id))
                    {
                        int cardLevel = personDeck[PlayerToken][influenceEpicenter.influence.id];
                        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ApplyDamage, new Dictionary<string, object>()
                        {
                            { "CardId", influenceEpicenter.influence.id },
                            { "CardLevel", cardLevel },
                            { "Luck", isLucky },
                            { "Delta", delta },
                            { "RageCoef", rageCoef },
                            { "PowerModificators", modificators }
                        });
                    }

                    // The coefficient from the initial bleed application is kept in
                    // rageCoefForInitiallyAppliedWDots. The other branch reuses it when it logs
                    // the remaining bleed ticks.
                    if (influenceEpicenter.influence.id == BattleItem.ARROW_BLEED && influenceEpicenter.influence.step == BattleStep.ACTIVATE_AND_INITIALLY_APPLY_WDOTS)
                    { // костыль для кровотечения.
                        rageCoefForInitiallyAppliedWDots = rageCoef;
                    }
                }
                else
                {
                    // Remaining bleed ticks are logged with the player's card level and the stored
                    // coefficient rather than a freshly computed one.
                    if (influenceEpicenter.influence.id == BattleItem.ARROW_BLEED && influenceEpicenter.influence.step == BattleStep.APPLY_REMAINED_WDOTS)
                    { // костыль для кровотечения
                        int cardLevel = personDeck[PlayerToken][influenceEpicenter.influence.id];
                        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ApplyDamage, new Dictionary<string, object>()
                        {
                            { "CardId", influenceEpicenter.influence.id },
                            { "CardLevel", cardLevel },
                            { "Luck", isLucky },
                            { "Delta", delta },
                            { "RageCoef", rageCoefForInitiallyAppliedWDots },
                            { "PowerModificators", modificators }
                        });
                    }
                }
            }
        }

        return delta;
    }

    /// <summary>
    /// Shows one feedback item per non-zero correction in list order. The coroutine yields between
    /// them, so messages appear one after another.
    /// </summary>
    IEnumerator CheckHealthCorrects(string token, JArray jCorrects, int delta)
    {
        Person targetPerson = persons[token];

        // A non-zero delta delays the corrections by half a second so they follow the health
        // message. A zero delta shows them at once.
        if (delta != 0) yield return new WaitForSeconds(0.5f);
        foreach (JObject jCorrect in jCorrects)
        {
            int correctId = jCorrect["id"].Value<int>();
            int value = jCorrect["value"].Value<int>();

            // Shield feedback plays a sound, a reaction effect put over the person and the
            // localized "shield_blocked" text, then waits half a second.
            if (correctId == 6 && value != 0) // 6 - щит.
            {
                SingletonMonoBehaviour<AudioService>.Instance.Play("shield_blocked");

                RapidEffect shieldReactionEffect = RapidEffectPool.Instance.GetEffect("ShieldReactionOnHit", targetPerson.GetCenterPosition(), targetPerson.transform);
                targetPerson.PutEffectOver(shieldReactionEffect);

                string blockedLocalizedStr = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("shield_blocked", Localizator.language);
                Message shieldBlocksMessage = MessagePool.Instance.GetMessage("ShieldBlocks", blockedLocalizedStr, "Show", false, targetPerson.Messages.transform);
                messagesToHideBeforeNextRound.Add(shieldBlocksMessage);

                yield return new WaitForSeconds(0.5f);
            }
            // Reflection reuses the shield sound and message template but has its own reaction
            // effect and the "reflected" text.
            if (correctId == 20 && value != 0) // 20 - отражение.
            {
                SingletonMonoBehaviour<AudioService>.Instance.Play("shield_blocked");

                RapidEffect shieldReactionEffect = RapidEffectPool.Instance.GetEffect("ReflectionReactionOnHit", targetPerson.GetCenterPosition(), targetPerson.transform);
                targetPerson.PutEffectOver(shieldReactionEffect);

                string blockedLocalizedStr = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("reflected", Localizator.language);
                Message shieldBlocksMessage = MessagePool.Instance.GetMessage("ShieldBlocks", blockedLocalizedStr, "Show", false, targetPerson.Messages.transform);
                messagesToHideBeforeNextRound.Add(shieldBlocksMessage);

                yield return new WaitForSeconds(0.5f);
            }
            // Vulnerability shows only text, through the same "ShieldBlocks" template.
            if (correctId == 7 && value != 0) // 7 - уязвимость.
            {
                string increasedLocalizedStr = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("vulnerability_increased", Localizator.language);
                Message shieldBlocksMessage = MessagePool.Instance.GetMessage("ShieldBlocks", increasedLocalizedStr, "Show", false, targetPerson.Messages.transform);
                messagesToHideBeforeNextRound.Add(shieldBlocksMessage);

                yield return new WaitForSeconds(0.5f);
            }
            // Unlike the other cases, no wait follows this message, so it can appear together with
            // the next one.
            if (correctId == 10 && value != 0) // 10 - множитель урона по врагу.
            {
                string addedLocalizedStr = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("might_added", Localizator.language);
                Message shieldBlocksMessage = MessagePool.Instance.GetMessage("ShieldBlocks", addedLocalizedStr, "Show", false, targetPerson.Messages.transform);
                messagesToHideBeforeNextRound.Add(shieldBlocksMessage);
            }
        }

        yield return null;
    }

    /// <summary>
    /// Adds or updates every listed buff on the person. Messages are shown only when an epicenter
    /// is given, which is how RemoveEffects re-adds buffs silently.
    /// </summary>
    void AddEffects(JObject jTarget, InfluenceEpicenter influenceEpicenter = null, int healthChanges = 0)
    {
        string token = jTarget["token"].Value<string>();
        Person person = persons[token];

        JArray jEffects = (JArray)jTarget["effects"];
        if (jEffects != null)
        {
            foreach (JObject jEffect in jEffects)
            {
                int duration = jEffect["duration"].Value<int>();
                BattleItem id = (BattleItem)jEffect["id"].Value<int>();
                int power = jEffect["power"].Value<int>();
                int initialDuration = jEffect["initial_duration"].Value<int>();
                int byCardId = jEffect["by_card_id"].Value<int>();
                int scope = jEffect["scope"].Value<int>();

                // An id the person already has goes through UpdateBuff with the new duration and
                // power instead of AddBuff.
                if (person.HasBuff(id)) person.UpdateBuff(id, duration, power);
                else person.AddBuff(id, duration, power);

                if (influenceEpicenter != null)
                {
                    // Ids in buffItems get a "UseItem" message with name, text and buff row. All
                    // other ids get a bare "Buff" message that also carries the health change.
                    if (buffItems.Contains(id))
                    {
                        BattleMenu.CardInfo cardInfo = (token == playerToken ? menu.GetPlayerCardInfo(id) : menu.GetEnemyCardInfo(id));

                        string itemName = string.Empty;
                        string messageText = string.Empty;
                        // The item name and message text are filled through out parameters from
                        // the card info of the target's own side.
                        SetStringsForUsedItem(token, cardInfo, out itemName, out messageText);

                        Message useItemMsg = MessagePool.Instance.GetMessage("UseItem", itemName, "Show", false, persons[token].Messages.transform);
                        messagesToHideBeforeNextRound.Add(useItemMsg);

                        UseItemMessage useItemMessage = useItemMsg.GetComponent<UseItemMessage>();
                        useItemMessage.additionalText.text = messageText;

                        useItemMessage.buffFormatter.gameObject.SetActive(true);
                        // No health delta is passed here, so the formatter's HealthChanges child,
                        // if any, stays hidden.
                        FormatBuffByInfluenceEpicenter(token, id, duration, power, useItemMessage.buffFormatter, influenceEpicenter, jEffect);
                        useItemMessage.verticalFormatter.Format();
                    }
                    else
                    {
                        Message useItemMsg = MessagePool.Instance.GetMessage("Buff", string.Empty, "Show", false, persons[token].Messages.transform);
                        messagesToHideBeforeNextRound.Add(useItemMsg);

                        Formatter buffFormatter = useItemMsg.GetComponent<Formatter>();
                        FormatBuffByInfluenceEpicenter(token, id, duration, power, buffFormatter, influenceEpicenter, jEffect, healthChanges);
                    }
                }
            }
        }
    }

    void FormatBuffByInfluenceEpicenter(string targetToken, BattleItem id, int duration, int power, Formatter buffFormatter, InfluenceEpicenter influenceEpicenter, JObject jEffect, int healthChangesDelta = 0)
    {
        bool isLucky = false;
        Luck luck = Luck.NONE;
        // luck_id is read only when "lucky" is present, and it must then exist as well.
        if (jEffect["lucky"] != null)
        {
            isLucky = jEffect["lucky"].Value<bool>();
            luck = (Luck)jEffect["luck_id"].Value<int>();
        }

        GameObject luckGameObject = buffFormatter.GetGameObject("Luck");
        GameObject rageGameObject = buffFormatter.GetGameObject("Rage");
        BuffIcon buffIcon = buffFormatter.GetGameObject("Buff").GetComponent<BuffIcon>();

        // Duration, power and id are set on the icon before the luck and rage decorations are
        // decided.
        buffIcon.SetParameters(duration, power, id);

        if (luckGameObject.activeSelf != isLucky) luckGameObject.SetActive(isLucky);

        // Rage here depends on whether "rage_upgrade" is present in the raw influence JSON, not on
        // the rageAppliedAndUpgraded field used for health messages.
        JObject jRageUpgrade = (JObject)influenceEpicenter.influence.jInfluence["rage_upgrade"];
        bool rageAppliedAndUpgraded = (jRageUpgrade != null);
        if (rageGameObject.activeSelf != rageAppliedAndUpgraded) rageGameObject.SetActive(rageAppliedAndUpgraded);

        buffIcon.SetSprite(id);

        // Colours are reset to white first, so green from an earlier use of the same pooled object
        // does not persist.
        buffIcon.powerText.color = Color.white;
        buffIcon.remainingStepsText.color = Color.white;

        if (rageAppliedAndUpgraded) buffIcon.powerText.color = Color.green;
        if (isLucky)
        {
            SingletonMonoBehaviour<AudioService>.Instance.Play("luck");
            // Double or triple duration luck turns the steps text green, and DOUBLE_POWER turns
            // the power text green. Rage turns the power text green whatever the luck.
            if (luck == Luck.DOUBLE_DURATION || luck == Luck.TRIPLE_DURATION) buffIcon.remainingStepsText.color = Color.green;
            else if (luck == Luck.DOUBLE_POWER) buffIcon.powerText.color = Color.green;
        }

        GameObject healthChangesGameObject = buffFormatter.GetGameObject("HealthChanges");
        // The HealthChanges child is optional. Its text is set even when it is hidden, for example
        // "-12" for a delta of -12.
        if (healthChangesGameObject != null)
        {
            bool showHealthChanges = (healthChangesDelta != 0);
            if (healthChangesGameObject.activeSelf != showHealthChanges) healthChangesGameObject.SetActive(showHealthChanges);
            healthChangesGameObject.GetComponent<Text>().text = healthChangesDelta.ToString();
        }

        buffFormatter.Format();

        // The final colours are copied onto the compact and global HUD icons for the same buff id,
        // so the HUD shows the same highlights.
        BuffIcon compactHudBuffIcon = persons[targetToken].CompactHUD.GetBuffIcon(id);
        BuffIcon globalHudBuffIcon = persons[targetToken].GlobalHUD.GetBuffIcon(id);
        compactHudBuffIcon.powerText.color = buffIcon.powerText.color;
        compactHudBuffIcon.remainingStepsText.color = buffIcon.remainingStepsText.color;
        globalHudBuffIcon.powerText.color = buffIcon.powerText.color;
        globalHudBuffIcon.remainingStepsText.color = buffIcon.remainingStepsText.color;
    }

    void RemoveEffects(JArray jTargets)
    {
        // Each target is reset on its own, in array order.
        foreach (JObject jTarget in jTargets) RemoveEffects(jTarget);
    }

    /// <summary>
    /// The target lists the effects still active on the person; the others are dropped.
    /// </summary>
    void RemoveEffects(JObject jTarget)
    {
        Person person = persons[jTarget["token"].Value<string>()];
        // Permanent effects go back to the pool and all buffs are cleared before re-adding.
        // Because the list is empty, every buff in the target takes the AddBuff path. No epicenter
        // is passed, so no messages are shown.
        person.ReturnPermanentBuffEffectsToPool();
        person.RemoveAllBuffs();
        AddEffects(jTarget);
    }

    void PlayAnimation(string personToken, IList<string> animations, object data, System.Action<object> onUseItemMoment)
    {
        // With no animations, the callback runs at once with the data, so callers get the use
        // moment either way.
        if (animations == null || animations.Count == 0)
        {
            if (onUseItemMoment != null) onUseItemMoment(data);
        }
        else
        {
            Person person = persons[personToken];

            // The first animation replaces the current track. Its "UseItem" Spine event calls the
            // callback with the data passed through the animation.
            Spine.TrackEntry track = person.PlayAnimation(animations[0], false, (_pers, _state, _e, _data) =>
            {
                if (_e.Data.name == "UseItem") onUseItemMoment(_data);
            }, data);

            // The counter rises by one per queued animation and falls when each one ends, so three
            // animations add 3 until all of them finish.
            importantSpineAnimationsCount++;
            track.End += (st, ti) => { importantSpineAnimationsCount--; };

            for (int i = 1; i < animations.Count; i++)
            {
                track = person.AddAnimation(animations[i], false);

                track.End += (st, ti) => { importantSpineAnimationsCount--; };
                importantSpineAnimationsCount++;
            }
            // The looping Idle is queued last and is not counted, so it never holds the counter
            // up.
            person.AddAnimation("Idle", true);
        }
    }
}
