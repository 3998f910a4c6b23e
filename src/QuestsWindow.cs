/*
 * Shows the player's quest slots, one QuestElement per slot up to a configured maximum. It drives
 * three server flows: claiming a reward, replacing a quest, and syncing once an empty slot's wait
 * runs out. Slot ids are 1-based and index questSlots, Player.Instance.quests lookups and the
 * cached progress array at slotId - 1. Progress bars animate one slot at a time, first after a
 * delay in Update and then each time a slot reports completion. After each change, the affected
 * slot's animator gets "Hide", its cached progress resets to 0 and the cache is saved.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System;
using Audio;
using UnityEngine.UI;

public class QuestsWindow : Window
{
    //--Configurable Settings--
    public GridBuilder grid;
    public GameObject QuestElementPrefab;//Warning! Expected prefab with QuestElement on it.
    /// <summary>
    /// Seconds to wait after Init before the first progress bar may animate; delayTimePassed counts
    /// up toward it from 0.
    /// </summary>
    public float questProgressDelay = 0.5f;
    private float delayTimePassed;

    //--Request related--
    private int selectedSlotId; //Quest slot selected for receiving quest by status-button under slot
    private QuestElement selectedElement;   //QuestElement instance related to selected quest slot 
    private int changeQuestId;  //Quest slot selected for refreshing quest by corresponding button
    private bool questSyncedRequested;  //Protects from multiple quest syncronization

    //--Quest Internal data--

    /// <summary>
    /// Quest slots.
    /// </summary>
    private List<QuestElement> questSlots = new List<QuestElement>();
    /// <summary>
    /// Slot whose empty-quest update started the quest synchronization.
    /// </summary>
    private int syncedSlotId;

    #region Window Methods
    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }

    /// <summary>
    /// Stops all slot animators. In the tutorial, if the final task quest (id -1) is still listed,
    /// it also removes the hand pointer and input block that Init set up.
    /// </summary>
    public override void OnClose()
    {
        base.OnClose();
        for (int i = 0; i < questSlots.Count; i++)
        {
            questSlots[i].slotAnimator.enabled = false;
        }
        if (Balance.Instance.IsTutorialActive)
        {
            var finalTaskQuest = Player.Instance.quests.Find(q => q.id == -1);
            if (finalTaskQuest != null)
            {
                HandClicking.Instance.Hide();
                HandClicking.Instance.Unblock();
            }
        }
    }
    #endregion

    #region Init

    /// <summary>
    /// Resetting the timer and sync flag lets the progress animation and one sync request happen
    /// again on every Init.
    /// </summary>
    public void Init()
    {
        delayTimePassed = 0;
        questSyncedRequested = false;

        //Init requred slots
        var nodePath = "row[@key=\"max_quest_slots\"]";
        // The slot count is the "value" attribute of the max_quest_slots row in the GameSettings
        // balance document.
        XmlNode xNode = Balance.Instance.Docs["GameSettings"].SelectSingleNode(nodePath);
        int maxQuestSlotsCount = XmlNodeExtentions.GetInt(xNode, "value");

        // The slot pool only grows. Event handlers are attached only when a slot is created, so
        // calling Init again adds no duplicate subscriptions.
        if (questSlots.Count < maxQuestSlotsCount)
        {
            for (int i = questSlots.Count; i < maxQuestSlotsCount; i++)
            {
                GameObject questGo = Instantiate(QuestElementPrefab);
                questGo.transform.SetParent(grid.transform, false);
                QuestElement quest = questGo.GetComponent<QuestElement>();
                quest.onEmptyQuestUpdate += OnEmptyQuestUpdated;
                quest.OnProgressCompleted += OnProgressCompleted;
                quest.onClick = OnSlotClick;
                quest.onChangeQuest = OnChangeQuest;
                questSlots.Add(quest);
            }
        }

        grid.Build();

        //Initiate quest data in slots
        for (int i = 0; i < Player.Instance.quests.Count; i++)
        {
            // A quest with an id fills its slot as a quest; a null id puts the slot in the empty
            // state.
            if (Player.Instance.quests[i].id != null)
            {
                questSlots[Player.Instance.quests[i].slotId-1].InitAsQuest(Player.Instance.quests[i]);
            }
            else
            {
                questSlots[Player.Instance.quests[i].slotId-1].InitEmpty(Player.Instance.quests[i]);
            }
        }

        // During the tutorial, a pending final task quest (id -1) gets the hand pointer over its
        // button, and input is blocked except for that button image.
        if (Balance.Instance.IsTutorialActive)
        {
            var finalTaskQuest = Player.Instance.quests.Find(q => q.id == -1);
            if (finalTaskQuest != null)
            {
                HandClicking.Instance.Show(questSlots[finalTaskQuest.slotId - 1].buttonImage.transform.position, false, false);
                HandClicking.Instance.Block(new List<Image> { questSlots[finalTaskQuest.slotId - 1].buttonImage });
            }
        }
    }
    #endregion

    //-------------------------------------------
    #region Progress Bar Handler

    private void Update()
    {
        // Fires once per Init: when the accumulated time first reaches the delay, the first Quest
        // slot with new progress above old is allowed to animate. For example, with a 0.5 s delay
        // and 0.2 s frames, it fires on the third frame at 0.6 s.
        if (delayTimePassed < questProgressDelay)
        {
            delayTimePassed += Time.deltaTime;
            if (delayTimePassed >= questProgressDelay)
            {
                for (int i = 0; i < questSlots.Count; i++)
                {
                    if (questSlots[i].state == QuestSlotState.Quest)
                    {
                        if (questSlots[i].newProgressValue > questSlots[i].oldProgressValue)
                        {
                            questSlots[i].progressUpdateAllowed = true;
                            break;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Called when a slot finishes its bar animation. It passes the turn to the first Quest slot
    /// still showing newProgressValue above oldProgressValue, so bars fill one after another in
    /// slot order.
    /// </summary>
    public void OnProgressCompleted()
    {
        for (int i = 0; i < questSlots.Count; i++)
        {
            if (questSlots[i].state == QuestSlotState.Quest)
            {
                if (questSlots[i].newProgressValue > questSlots[i].oldProgressValue)
                {
                    questSlots[i].progressUpdateAllowed = true;
                    break;
                }
            }
        }
    }
    #endregion
    //-------------------------------------------

    //-------------------------------------------
    #region Receiving Quest Reward

    private void OnSlotClick(int slotId)
    {
        // The selection is stored before the request so the reward handler knows which slot and
        // element to animate.
        this.selectedSlotId = slotId;
        this.selectedElement = questSlots[selectedSlotId - 1];

        // Claiming the final tutorial quest removes the hand pointer and logs both the last
        // tutorial step (15) and tutorial completion.
        if (Balance.Instance.IsTutorialActive)
        {
            if (questSlots[slotId-1].quest.id == -1)
            {
                HandClicking.Instance.Hide();
                HandClicking.Instance.Unblock();
                SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete,
                    new Dictionary<string, object>() { { "MainStepId", 15 } });
                SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TutorialComplete, null);
            }
        }

        // A spinner is shown and the reward button disabled while the request runs. The last
        // callback hides the spinner again.
        selectedElement.requestInProgressIndicator.gameObject.SetActive(true);
        selectedElement.requestInProgressIndicator.Play("PlayFrames", 0, 0.0f);
        selectedElement.getRewardButton.interactable = false;

        // The slot and element are captured locally and written back in the callback, because
        // another click may overwrite the fields before the response arrives.
        QuestElement element = selectedElement;
        GameService.Instance.Quest_GetReward(slotId, (req, resp) =>
        {
            this.selectedSlotId = slotId;
            this.selectedElement = element;
            OnSuccesfulGetReward(req, resp);
        }, null, null, (httpReq) =>
        {
            element.requestInProgressIndicator.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// The player's money, exp and level are replaced by the server's values. The exp gain for
    /// analytics is the difference from the old exp, e.g. 120 to 150 logs 30.
    /// </summary>
    private void OnSuccesfulGetReward(HttpRequest httpRequest, JObject jResponse)
    {
        JToken rewardObject = jResponse["quest_reward_result"];
        //---Getting rewarded resources---
        // [Currencies]
        Player.Instance.state.moneys = rewardObject["player_money"].ToObject<List<Player.Money>>();
        // [Exp]
        int newExpCount = rewardObject["player_exp"].ToObject<int>();
        int expDelta = newExpCount - Player.Instance.state.selfInfo.exp;
        Player.Instance.state.selfInfo.exp = newExpCount;
        Player.Instance.state.selfInfo.level = rewardObject["player_level"].ToObject<int>();

        //---Log Analytics---
        int questId = selectedElement.quest.id ?? 0;
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ExpChanged,
            new Dictionary<string, object>()
            {
                { "ExpSource", ExpSource.FinishQuest },
                { "ExpCount", expDelta },
                { "QuestId", questId }
            });

        //---Starting Displaying Resource Income Animations---
        for (int i = 0; i < this.selectedElement.moneyRewards.Count; i++)
        {
            int moneyValue = this.selectedElement.moneyRewards[i].value;

            if (this.selectedElement.moneyRewards[i].currencyId == (int)CurrencyId.Gold && moneyValue > 0)
            {
                SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CoinsChanged,
                    new Dictionary<string, object>()
                    {
                        { "CoinsCount", moneyValue },
                        { "CoinsSource", CoinsSource.QuestReward },
                        { "QuestId", questId }
                    });
                StartCoroutine(ShowSystemMessage("you_got_gold", moneyValue, i * 1.0f));
            }
            else if (this.selectedElement.moneyRewards[i].currencyId == (int)CurrencyId.Gems && moneyValue > 0)
            {
                SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.HardCurrencyChanged,
                    new Dictionary<string, object>()
                    {
                        { "CrystalsCount", moneyValue },
                        { "CrystalsSource", CrystalSource.QuestReward },
                        { "QuestId", questId }
                    });
                StartCoroutine(ShowSystemMessage("you_got_gems", moneyValue, i * 1.0f));
            }
        }

        //---Play animation of flying resource icons--- 
        //(Playing coins animation)
        Vector3 from = questSlots[selectedSlotId - 1].reward.transform.position;
        Vector3 to = MetaGameUI.Instance.GoldIcon.transform.position;
        Action onEndFunction = new Action(MetaGameUI.Instance.goldScaler.RunScaleEffect);
        FlyingReward.Create(0, 5, from, to, transform, onEndFunction);
        //(Playing exp-bar animation)
        int addingExp = this.selectedElement.expReward;
        StartCoroutine(ShowSystemMessage("you_got_exp", addingExp, 2));
        from = questSlots[selectedSlotId - 1].reward.transform.position;
        to = MetaGameUI.Instance.ExpScoreAndProgress.LevelText.transform.position;
        onEndFunction = new Action(MetaGameUI.Instance.ExpScoreAndProgress.iconScaler.RunScaleEffect);
        FlyingReward.Create(1, 5, from, to, transform, onEndFunction);

        //---Try get new quest or clear slot--- 
        var quest = Player.Instance.quests.Find(q => q.slotId == selectedSlotId);
        // If the slot's next quest is already due, quests are fetched and the slot is refilled.
        // Otherwise the quest is marked empty (id null), the slot plays "Hide" and its cached
        // progress resets.
        if (quest.newQuestAppearance <= ServerTimer.Instance.CurrentTime)
        {
            // The slot id is copied so the callback restores the slot that was claimed, even if
            // the field changes meanwhile.
            int rewardSlotId = selectedSlotId;
            GameService.Instance.Player_GetQuests((req, resp) =>
            {
                this.selectedSlotId = rewardSlotId;
                OnSuccessfulGetQuests(req, resp);
            }, null, null);
        }
        else
        {
            Player.Instance.quests.Find(q => q.slotId == selectedSlotId).id = null;
            questSlots[selectedSlotId - 1].slotAnimator.enabled = true;
            questSlots[selectedSlotId - 1].slotAnimator.SetTrigger("Hide");
            Player.Instance.cache.questSlotsProgress[selectedSlotId - 1] = 0;
        }
        // The cache is saved in both branches, after any progress reset.
        Player.Instance.SaveCache();

        //Open Chest window
        JToken chestRewardData;
        // A chest reward is optional. When present, the chest window opens with this slot's chest
        // type, the chest is logged and the quests window closes.
        if (jResponse.TryGetValue("chest_reward_result", out chestRewardData))
        {
            OpenChestWindow openChestWindow = WindowManager.Instance.Open<OpenChestWindow>();
            JObject chestData = chestRewardData.ToObject<JObject>();
            openChestWindow.Init(chestData, this.questSlots[selectedSlotId - 1].chestType);

            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ChestChanged,
                new Dictionary<string, object>()
                {
                    { "ChestId", this.questSlots[selectedSlotId - 1].chestType },
                    { "ChestSource", ChestSource.Quest }
                });
            Close();
        }

        // Refreshes the menu, the map quest icon and the shop so they reflect the new money, exp
        // and level.
        MetaGameUI.Instance.UpdateMenu();
        MapPage.Instance.SetQuestAltairIcon();
        ShopPage.Instance.UpdatePage();

        AudioService.Instance.Play("any_resource_earned");
    }

    /// <summary>
    /// Only the selected slot's quest is taken from the response. Its next appearance is set one
    /// day after its last appearance, and it replaces the slot's old entry in the player's list.
    /// </summary>
    public void OnSuccessfulGetQuests(HttpRequest httpRequest, JObject jResponse)
    {
        List<Player.Quest> quests = jResponse["player_quests"].ToObject<List<Player.Quest>>();
        Player.Quest quest = quests.Find(q => q.slotId == selectedSlotId);

        quest.newQuestAppearance = quest.lastQuestAppearance.AddDays(1);
        var removedQuest = Player.Instance.quests.Find(q => q.slotId == selectedSlotId);
        Player.Instance.quests.Remove(removedQuest);
        Player.Instance.quests.Add(quest);

        ///Little animation before showing new quest - hiding current quest
        questSlots[selectedSlotId - 1].slotAnimator.enabled = true;
        // The slot then plays "Hide", its cached progress resets to 0 and the cache is saved.
        questSlots[quest.slotId - 1].slotAnimator.SetTrigger("Hide");
        Player.Instance.cache.questSlotsProgress[quest.slotId - 1] = 0;
        Player.Instance.SaveCache();
        MapPage.Instance.SetQuestAltairIcon();
    }

    /// <summary>
    /// Waits the given delay, then shows the localized template with the amount filled into its {0}
    /// placeholder as a system message.
    /// </summary>
    private IEnumerator ShowSystemMessage(string message, int amount, float delay)
    {
        yield return new WaitForSeconds(delay);
        string messageText = string.Format(LocalizedStrings.Instance.GetLocalizedString(message, Localizator.language), amount);
        MessagePool.Instance.GetMessage("System", messageText, "Show", true, null);
    }
    #endregion
    //-------------------------------------------


    #region Empty Slot Handling 

    private void OnEmptyQuestUpdated(int slotId)
    {
        // Only the first slot to report starts a sync; later reports are ignored until the success
        // handler clears the flag.
        if (!this.questSyncedRequested)
        {
            syncedSlotId = slotId;

            GameService.Instance.Player_GetQuests(OnEmptyQuestUpdatedSuccess, null, null);

            this.questSyncedRequested = true;
        }
    }

    private void OnEmptyQuestUpdatedSuccess(HttpRequest httpRequest, JObject jResponse)
    {
        // Captured before the list is replaced: the empty entries whose appearance time has
        // passed, which are the slots receiving new quests.
        List<Player.Quest> oldQuests = Player.Instance.quests.FindAll(q => (q.newQuestAppearance <= ServerTimer.Instance.CurrentTime && q.id == null));

        // The whole quest list is replaced, and every entry's next appearance becomes one day
        // after its last appearance.
        Player.Instance.quests = jResponse["player_quests"].ToObject<List<Player.Quest>>();
        for (int i = 0; i < Player.Instance.quests.Count; i++)
        {
            Player.Instance.quests[i].newQuestAppearance = 
                Player.Instance.quests[i].lastQuestAppearance.AddDays(1);
        }

        // Only the slots that were due play "Hide" and lose their cached progress; other slots are
        // left as they are.
        for (int i = 0; i < oldQuests.Count; i++)
        {
            questSlots[oldQuests[i].slotId - 1].slotAnimator.enabled = true;
            questSlots[oldQuests[i].slotId - 1].slotAnimator.SetTrigger("Hide");
            Player.Instance.cache.questSlotsProgress[oldQuests[i].slotId - 1] = 0;
        }
        Player.Instance.SaveCache();
        MapPage.Instance.SetQuestAltairIcon();

        // Clearing the flag allows the next empty-slot report to start another sync.
        this.questSyncedRequested = false;
    }
    #endregion

    #region Quest Refreshing
    private void OnChangeQuest(int slotId)
    {
        this.changeQuestId = slotId;
        ChangeQuestWindow changeQuestWindow = WindowManager.Instance.Open<ChangeQuestWindow>();
        // With free daily changes left the dialog shows a price of 0; otherwise it shows the
        // balance change cost.
        if (Player.Instance.state.selfInfo.freeDailyChangeQuests > 0)
        {
            changeQuestWindow.Init(0, "replace_quest_title", "replace_quest_desc", "change", "cancel");
        }
        else
        {
            Player.Money changeCost = Balance.Instance.GetChangeQuestCost();
            changeQuestWindow.Init(changeCost.value, "replace_quest_title", "replace_quest_desc", "change", "cancel");
        }
        changeQuestWindow.onButtonClick = OnChangeAgreedQuest;
    }

    private void OnChangeAgreedQuest()
    {
        // Funds are checked again at confirmation. The bool passed to Quest_ChangeQuest is true
        // when a free change is used.
        if (Player.Instance.state.selfInfo.freeDailyChangeQuests > 0)
        {
            GameService.Instance.Quest_ChangeQuest(this.changeQuestId, true, this.OnSuccessfulChangeQuest, null, null);
        }
        else
        {
            Player.Money changeCost = Balance.Instance.GetChangeQuestCost();
            if (Player.Instance.state.moneys.Find(m => m.currencyId == changeCost.currencyId).value >= changeCost.value)
            {
                GameService.Instance.Quest_ChangeQuest(this.changeQuestId, false, this.OnSuccessfulChangeQuest, null, null);
            }
            else
            {
                // When the player cannot pay, this opens the add-gold or add-gems flow that
                // matches the cost currency and closes the quests window without sending a
                // request.
                if (changeCost.currencyId == (int)CurrencyId.Gold)
                    MetaGameUI.Instance.AddGold();
                else if (changeCost.currencyId == (int)CurrencyId.Gems)
                    MetaGameUI.Instance.AddGems();

                Close();
            }
        }
    }

    /// <summary>
    /// Money is taken from the response, and the new quest replaces the changed slot's entry, with
    /// its next appearance one day after its last.
    /// </summary>
    private void OnSuccessfulChangeQuest(HttpRequest httpRequest, JObject jResponse)
    {
        Player.Instance.state.moneys = jResponse["player_money"].ToObject<List<Player.Money>>();

        Player.Quest newQuest = jResponse["new_quest_info"].ToObject<Player.Quest>();
        newQuest.slotId = changeQuestId;
        newQuest.newQuestAppearance = newQuest.lastQuestAppearance.AddDays(1);
        var oldQuest = Player.Instance.quests.Find(q => q.slotId == changeQuestId);
        Player.Instance.quests.Remove(oldQuest);
        Player.Instance.quests.Add(newQuest);

        // A paid change is logged as a crystal spend with the balance cost, whatever currency that
        // cost uses.
        if (Player.Instance.state.selfInfo.freeDailyChangeQuests <= 0)
        {
            Player.Money changeCost = Balance.Instance.GetChangeQuestCost();
            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalSpended,
                new Dictionary<string, object>()
                {
                    { "CrystalsSpended", changeCost.value },
                    { "CrystalsSpendingTarget", CrystalsSpendingTarget.RefreshQuest }
                });
        }

        // The free change counter is decremented on every successful change, after the paid check
        // above. All slots then update their refresh button sprite.
        Player.Instance.state.selfInfo.freeDailyChangeQuests--;

        for (int i = 0; i < questSlots.Count; i++)
        {
            questSlots[i].ChangeRefreshButtonSprite();
        }

        ///Little animation before showing new quest - hiding current quest
        questSlots[newQuest.slotId - 1].slotAnimator.enabled = true;
        questSlots[newQuest.slotId - 1].slotAnimator.SetTrigger("Hide");
        Player.Instance.cache.questSlotsProgress[newQuest.slotId - 1] = 0;
        Player.Instance.SaveCache();

        MetaGameUI.Instance.UpdateMenu();
    }
    #endregion
}
