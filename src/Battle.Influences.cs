/*
 * Plays one person's influences, as described by JSON, one after another. Influences walks the
 * list and calls the caller's hook for each entry. It then waits for the person to be Idle, plays
 * the animations and hands the influence to ForeachEpicenter, which plays a sound and calls the
 * epicenter hook for each target point. The shared unhandledTargetsCount and
 * missedInfluenciesCount track outstanding targets. An influence that leaves none outstanding
 * counts as missed until a timing elapses. OnInfluenceStartsWithAnimation fits the onInfluence
 * hook signature, and OnBeforeInfluenceEpicentersStarts logs analytics and resets rage before
 * epicenters start.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Audio;
using Newtonsoft.Json.Linq;
using UnityEngine;
using System;

public partial class Battle : SingletonMonoBehaviour<Battle>
{
   IEnumerator Influences(JObject jPerson, Func<Influence, IList<string>> onInfluence, Action<InfluenceEpicenter> onInfluenceEpicenter, BattleStep step, bool useCellItem = false)
	{
		string token = jPerson["token"].Value<string>();
		JArray jInfluences = (JArray)jPerson["influences"];

        // One Influence instance is reused and overwritten for every entry, so any callback still
        // holding it sees the latest id and jInfluence.
        var influence = new Influence();
		influence.step = step;
		influence.token = token;
		influence.person = persons[token];
        influence.personCell = persons[token].GetCellUnderBody();

        JObject lastInfluence = null;

        // Guards Last(), which throws on an empty sequence; lastInfluence is later compared by
        // reference to skip the pause after the final entry.
        if (jInfluences.Count > 0)
        {
            lastInfluence = (JObject)jInfluences.Last();
        }
        foreach (JObject jInfluence in jInfluences)
        {
			influence.id = (BattleItem)jInfluence["id"].Value<int>();
			influence.rageAppliedAndUpgraded = jInfluence["rage_upgrade"] != null;
            
			// Latches: once any rage-upgraded player influence is seen, playerUsedRage stays true.
			if (!playerUsedRage)
			{
				playerUsedRage = influence.rageAppliedAndUpgraded && influence.person.IsPlayer;
			}
			influence.jInfluence = jInfluence;

            IList<string> animations = null;
			if (onInfluence != null)
			{
				animations = onInfluence(influence);
			}

            // UseCellItem runs only when the cell's attached item matches this influence id; a
            // missing item is just logged and the loop continues.
            if (useCellItem)
            {
                Item item = influence.personCell.AttachedItem;
                if (item == null)
                {
                    Debug.Log(string.Format("Person cell have no attached item, person token {0}", influence.person.token));

                }
                else if (item.Id == influence.id)
                {
                    UseCellItem(influence.token);
                }
 
            }

            int influencedTargetsCount = GetInfluencedTargetsCount(jInfluence);
			// The count accumulates across influences, so zero means nothing is outstanding at
			// all. Example: 0 pending plus 0 targets gives 0, which is counted as missed; 2
			// pending plus 0 targets stays 2, which is not counted.
			unhandledTargetsCount += influencedTargetsCount;
			if (unhandledTargetsCount == 0)
			{
				missedInfluenciesCount++;
				StartCoroutine(WaitAndNoteInfluenceIsOver(influence));
			}

            // Polls once per frame so a new animation never starts while the previous one is still
            // playing.
            while (influence.person.GetCurrentAnimationTrackEntry().animation.Name != "Idle")
            {
                yield return null;
            }
            // The callback casts its data back to Influence, applies the analytics and rage step,
            // then starts the epicenter coroutine for it.
            PlayAnimation(token, animations, influence, data =>
            {
                var predPlayingInfluence = (Influence)data;

                OnBeforeInfluenceEpicentersStarts(predPlayingInfluence);

                StartCoroutine(ForeachEpicenter(predPlayingInfluence, onInfluenceEpicenter));
            });

			if (jInfluence != lastInfluence)
            {
                yield return new WaitForSeconds(switchInfluenceTimeInterval);
            }
            
            // Blocks the next entry until InfluenceRoutineIsActive turns false.
            while (InfluenceRoutineIsActive)
            {
                yield return null;
            }
        }
    }

	IEnumerator WaitAndNoteInfluenceIsOver(Influence influence)
	{
		// Uses the timing for this influence id, or falls back to the UNDEFINED entry when none
		// matches.
		InfluenceTiming influenceTiming = missedInfluenceTimings.Find(it => it.influence == influence.id);
		if (influenceTiming == null)
		{
			influenceTiming = missedInfluenceTimings.Find(it => it.influence == BattleItem.UNDEFINED);
		}
		yield return new WaitForSeconds(influenceTiming.timing);
		// Releases the missed count taken in Influences after the timing elapses.
		missedInfluenciesCount--;
	}

    IEnumerator ForeachEpicenter(Influence influence, Action<InfluenceEpicenter> onInfluenceEpicenter)
    {
        JArray jEpicenters = (JArray)influence.jInfluence["epicenters"];
        
		JObject lastEpicenter = (JObject)jEpicenters.Last();

        foreach (JObject jEpicenter in jEpicenters)
        {
            JArray epicenterCoords = (JArray)jEpicenter["coords"];

		    // Coordinates are read as [x, y] from the epicenter's "coords" array.
		    int x = epicenterCoords[0].Value<int>();
		    int y = epicenterCoords[1].Value<int>();

		    Cell cell = field.GetCell(x, y);

            var influenceEpicenter = new InfluenceEpicenter();
			influenceEpicenter.influence = influence;
			influenceEpicenter.coords = new PointXY(x, y);
			influenceEpicenter.cell = cell;
			influenceEpicenter.jEpicenter = jEpicenter;
			influenceEpicenter.jTargets = (JArray)jEpicenter["targets"];


			// The sound is chosen by id. REFLECTION shares the shield sound, TRAP_MAGNET sounds
			// only during ACTIVATE_DEBUFF_CELL, and dragon breath picks a side from IsPlayer. Ids
			// not listed play nothing.
			switch(influence.id) {
				case BattleItem.PITFALL_TRAP:
                    AudioService.Instance.Play("trap");
					break;
				case BattleItem.SLINGSHOT:
                    AudioService.Instance.Play("slingshot");
					break;
				case BattleItem.FIREBALL:
                    AudioService.Instance.Play("fireball_flying");
					break;
				case BattleItem.FIREWALL:
                    AudioService.Instance.Play("firewall");
					break;
				case BattleItem.SHURIKEN:
                    AudioService.Instance.Play("shuriken");
					break;
				case BattleItem.VULNERABILITY:
                    AudioService.Instance.Play("vulnerability");
					break;
				case BattleItem.STORM:
                    AudioService.Instance.Play("storm");
					break;
				case BattleItem.PRIZM:
                    AudioService.Instance.Play("prism");
					break;
				case BattleItem.SHIELD:
                    AudioService.Instance.Play("shield");
					break;
				case BattleItem.REFLECTION:
                    AudioService.Instance.Play("shield");
					break;
				case BattleItem.HEAL:
                    AudioService.Instance.Play("heal");
					break;
				case BattleItem.MIGHT:
                    AudioService.Instance.Play("might");
					break;
				case BattleItem.DRAGON_BREATH:
                    AudioService.Instance.Play(influence.person.IsPlayer ? "dragon_breath_left" : "dragon_breath_right");
					break;
				case BattleItem.TRAP_MAGNET:
					if (influence.step == BattleStep.ACTIVATE_DEBUFF_CELL) {
                        AudioService.Instance.Play("shuriken");
					}
					break;
				case BattleItem.THROWING_KNIVES:
                    AudioService.Instance.Play("shuriken");
					break;
			}

            if (onInfluenceEpicenter != null)
            {
                onInfluenceEpicenter(influenceEpicenter);
            }

            // Pauses between epicenters but not after the last one.
            if (jEpicenter != lastEpicenter)
            {
				yield return new WaitForSeconds(switchEpicenterTimeInterval);
            }
        }
    }

    /// <summary>
    /// Adds "CheckUse" for any step whose name starts with ACTIVATE_, except pitfall traps, and
    /// adds "Protect" for dragon breath. Example: DRAGON_BREATH in an ACTIVATE_ step returns
    /// ["CheckUse", "Protect"].
    /// </summary>
    IList<string> OnInfluenceStartsWithAnimation(Influence influence)
	{
        List<string> animations = new List<string>();
        if (influence.step.ToString().StartsWith("ACTIVATE_") && influence.id != BattleItem.PITFALL_TRAP)
        {
            animations.Add("CheckUse");
        }
		if (influence.id == BattleItem.DRAGON_BREATH)
		{
			animations.Add("Protect");
		}
		return animations;
	}

    void OnBeforeInfluenceEpicentersStarts(Influence influence)
    {
		// Logs only the player's own deck cards, skipping environment items.
		if (influence.person.IsPlayer && !environmentItems.Contains(influence.id) && personDeck[playerToken].ContainsKey(influence.id))
		{
			int level = personDeck[playerToken][influence.id];
			var jLuckySelector = new List<JToken>(influence.jInfluence.SelectTokens("$..lucky"));
			// Lucky is true if any "lucky" token at any depth of the influence JSON is true.
			bool isLucky = jLuckySelector.FindAll(jt => jt.Value<bool>()).Count > 0;
			Analytics.Instance.LogEvent(AnalyticsEvent.ActivateOwnCard, new Dictionary<string, object>
			{
				{ "CardId", influence.id },
				{ "CardLevel", level },
				{ "Luck", isLucky },
				{ "RageCount", influence.rageAppliedAndUpgraded ? influence.person.rageCoeff : 1 }
			});
		}

        // On a rage upgrade, rage is reset to 0 and the server's new coefficient is applied to
        // both the card panel and the person.
        if (influence.rageAppliedAndUpgraded)
        {
            var rageCoeff = influence.jInfluence["rage_upgrade"]["rage_coeff"].Value<int>();
            var rageProgress = influence.jInfluence["rage_upgrade"]["rage_progress"].Value<int>();

            UpdateCardsInPanel(influence.person.token, 0, rageCoeff);
            influence.person.SetRage(0);
            influence.person.SetRageCoeff(rageCoeff);
        }
    }


}
