/*
 * Drives one quest slot in a list. The slot shows either an empty slot with a countdown to the
 * next quest, or an active quest with its icon, reward panel and progress bar. InitAsQuest or
 * InitEmpty sets the slot up: it creates the QuestIcon child on first use and hides every optional
 * component before showing the ones for the current state. Progress from the last shown value to
 * the new one is animated in Update once progressUpdateAllowed is set, and OnProgressCompleted
 * fires when that animation ends. Clicks, quest changes and expired empty-slot timers are passed
 * on through callbacks that receive the slot id.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using System.Xml;
using System.Collections.Generic;

public class QuestElement : MonoBehaviour
{
    public Sprite emptyBack;
    public Sprite questBack;

    public Sprite greenButtonSprite;
    public Sprite yellowButtonSprite;
    public Sprite grayButtonSprite;

    public Image backGround;
    public Image progress;
    
    public GameObject questPrefab;
    public GameObject emptySlot;
    public Transform container;
    
    public Image buttonImage;

    /// <summary>
    /// Created by PreInit on first initialization and null until then, which is how both Init
    /// methods decide whether to call PreInit.
    /// </summary>
    QuestIcon questIcon;
    public Text rewardMoney;
    public Text rewardExp;
    public Formatter reward;

    public GameObject rewardWithChest;
    public Image chestReward;
    public Localizator chestRewardName;
    public Text rewardMoneyChest;
    public Text rewardExpChest;
    public Formatter rewardFormatter;

    public GameObject rewardWithGems;
    public Text gemsRewardGems;
    public Text gemsRewardGold;
    public Text gemsRewardExp;
    public Formatter expFormatter;
    public Formatter goldFormatter;
    public Formatter gemsFormatter;

    /// <summary>
    /// oldProgressValue is where the bar animates from and newProgressValue is the target;
    /// currentProgressValue is the last whole number shown, used to play one counter sound per
    /// step.
    /// </summary>
    public int oldProgressValue;
    public int newProgressValue;
    public int currentProgressValue;
    public int expReward;
    public Animator requestInProgressIndicator;
    public Button getRewardButton;
    public GameObject refreshButton;
    /// <summary>
    /// Read from balance data in InitMoneyReward; a non-zero value selects the chest reward panel.
    /// </summary>
    public int chestType;
    public Sprite blueRefreshButtonSprite;
    public Sprite greenRefreshButtonSprite;

    public GameObject GetRewardText;
    public GameObject CompleteToGetRewardText;
    public PriceFormatter EmptySlotTimer;

    public QuestSlotState state;
    public Player.Quest quest;
    public List<Player.Money> moneyRewards = new List<Player.Money>();
    /// <summary>
    /// Seconds the progress animation in Update runs.
    /// </summary>
    public float progressTime = 0.5f;
    /// <summary>
    /// Set false by InitAsQuest and after the animation finishes; the animation runs only while
    /// this is true.
    /// </summary>
    public bool progressUpdateAllowed;

    public System.Action OnProgressCompleted;

    /// <summary>
    /// Seconds elapsed in the current progress animation; InitAsQuest resets it to zero.
    /// </summary>
    float deltaTime;

    /// <summary>
    /// Optional child objects that ResetComponents deactivates before each initialization, so only
    /// the parts activated afterwards stay visible.
    /// </summary>
    public List<GameObject> allComponents = new List<GameObject>();

    /// <summary>
    /// Receives the Show trigger in ElementHidden.
    /// </summary>
    [HideInInspector]
    public Animator slotAnimator;

    /// <summary>
    /// Each callback receives the quest's slot id and is invoked only when set.
    /// </summary>
    public System.Action<int> onClick;
    public System.Action<int> onChangeQuest;
    public System.Action<int> onEmptyQuestUpdate;

    /// <summary>
    /// Instantiates the quest icon prefab under container with worldPositionStays false, so it
    /// keeps its local layout.
    /// </summary>
    void PreInit()
    {
        var instantiatedObject = Instantiate(questPrefab);

        instantiatedObject.transform.SetParent(container, false);
        questIcon = instantiatedObject.GetComponent<QuestIcon>();
    }

    /// <summary>
    /// Hides the icon and every entry in allComponents; both Init methods call PreInit first, so
    /// the icon exists here.
    /// </summary>
    void ResetComponents()
    {
        questIcon.gameObject.SetActive(false);
        for (int i = 0; i < allComponents.Count; i++)
        {
            allComponents[i].SetActive(false);
        }
    }

    /// <summary>
    /// Sets the slot up for an active quest: it reads the cached progress as the animation start,
    /// fills icon and reward panel, and picks the complete or incomplete layout.
    /// </summary>
    public void InitAsQuest(Player.Quest quest)
    {
        this.quest = quest;

        if (questIcon == null)
        {
            PreInit();
        }

        ResetComponents();

        progressUpdateAllowed = false;
        deltaTime = 0;
        // Cached progress is stored per slot at index slotId - 1. The value cached at the previous
        // display becomes the animation start, and the new value is written back and saved at
        // once, so a second call with no change animates nothing.
        oldProgressValue = SingletonMonoBehaviour<Player>.Instance.cache.questSlotsProgress[quest.slotId - 1];
        newProgressValue = quest.currentValue;
        currentProgressValue = oldProgressValue;

        SingletonMonoBehaviour<Player>.Instance.cache.questSlotsProgress[quest.slotId - 1] = newProgressValue;
        SingletonMonoBehaviour<Player>.Instance.SaveCache();

        progress.gameObject.SetActive(true);
        // Example: a cached 3 of a needed 10 fills the bar to 0.3 before the animation moves it.
        progress.fillAmount = oldProgressValue / (float)quest.neededValue;

        state = QuestSlotState.Quest;
        backGround.sprite = questBack;

        questIcon.gameObject.SetActive(true);
        // A quest with no id is passed on as type 0.
        questIcon.Init((quest.id.HasValue ? quest.id.Value : 0), oldProgressValue, quest.neededValue);
        InitMoneyReward((quest.id.HasValue ? quest.id.Value : 0), quest.difficulty);

        // Completion is judged on the old value here; if the new value reaches the goal, Update
        // switches to the complete layout when the animation ends.
        if (oldProgressValue < quest.neededValue)
        {
            QuestInitForIncomplete();
        }
        else
        {
            QuestInitForComplete();
        }

        // Stops the empty-slot countdown coroutine that InitEmpty may have started for this slot.
        StopAllCoroutines();
    }

    /// <summary>
    /// Reads reward data from balance XML. Positive quest types look up the row by quest.rewardId,
    /// then the subrow for the difficulty, and take currencies from its subsubrow children. Other
    /// types use the TutorialQuestRewards row keyed by the type and take currencies from its subrow
    /// children.
    /// </summary>
    void InitMoneyReward(int questType, int difficulty)
    {
        string xPath;
        XmlNode node;

        if (questType > 0)
        {
            xPath = string.Format("row[@id={0}]", quest.rewardId);
            node = SingletonMonoBehaviour<Balance>.Instance.Docs["QuestLevelRewards"].SelectSingleNode(xPath);
            xPath = string.Format("subrow[@difficulty_id={0}]", difficulty);
            node = node.SelectSingleNode(xPath);
        }
        else
        {
            xPath = string.Format("row[@reward_id={0}]", questType);
            node = SingletonMonoBehaviour<Balance>.Instance.Docs["TutorialQuestRewards"].SelectSingleNode(xPath);
        }

        chestType = node.GetInt("chest_types");
        expReward = node.GetInt("exp");

        XmlNodeList rewards;
        if (questType > 0)
            rewards = node.SelectNodes("subsubrow");
        else
            rewards = node.SelectNodes("subrow");
        // Rebuilt on each call so rewards from an earlier quest in this slot do not remain.
        moneyRewards.Clear();
        for (int i = 0; i < rewards.Count; i++)
        {
            Player.Money money = new Player.Money();
            money.currencyId = rewards[i].GetInt("currency_id");
            money.value = rewards[i].GetInt("amount");
            moneyRewards.Add(money);
        }

        // Panel choice: a chest type wins. Otherwise a single currency entry uses the plain panel
        // showing gold, and more entries use the panel showing gems and gold. Amounts are found by
        // currency id.
        if (chestType != 0)
        {
            rewardWithChest.SetActive(true);
            rewardExpChest.text = expReward.ToString();
            rewardMoneyChest.text = moneyRewards.Find(m => m.currencyId == (int)ShopCurrency.Gold).value.ToString();
            chestReward.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("ChestType_" + chestType);
            chestRewardName.key = "chest_offer_" + chestType;
            chestRewardName.Localize();
            rewardFormatter.Format();
        }
        else
        {
            if (moneyRewards.Count == 1)
            {
                reward.gameObject.SetActive(true);
                rewardMoney.text = moneyRewards.Find(m => m.currencyId == (int)ShopCurrency.Gold).value.ToString();
                rewardExp.text = expReward.ToString();
                reward.Format();
            }
            else
            {
                rewardWithGems.SetActive(true);
                gemsRewardExp.text = expReward.ToString();
                gemsRewardGems.text = moneyRewards.Find(m => m.currencyId == (int)ShopCurrency.Gems).value.ToString();
                gemsRewardGold.text = moneyRewards.Find(m => m.currencyId == (int)ShopCurrency.Gold).value.ToString();
                expFormatter.Format();
                gemsFormatter.Format();
                goldFormatter.Format();
            }
        }
    }

    /// <summary>
    /// Blue sprite while free daily quest changes remain, green otherwise.
    /// </summary>
    public void ChangeRefreshButtonSprite()
    {
        if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freeDailyChangeQuests > 0)
            refreshButton.GetComponent<Image>().sprite = blueRefreshButtonSprite;
        else
            refreshButton.GetComponent<Image>().sprite = greenRefreshButtonSprite;
    }

    /// <summary>
    /// Incomplete layout: refresh shown, reward button grey and not interactable, hint text to
    /// complete the quest.
    /// </summary>
    void QuestInitForIncomplete()
    {
        refreshButton.SetActive(true);
        ChangeRefreshButtonSprite();
        buttonImage.gameObject.SetActive(true);
        buttonImage.sprite = grayButtonSprite;
        getRewardButton.interactable = false;
        requestInProgressIndicator.gameObject.SetActive(false);
        CompleteToGetRewardText.SetActive(true);
    }

    /// <summary>
    /// Complete layout: refresh hidden and the green reward button enabled.
    /// </summary>
    void QuestInitForComplete()
    {
        refreshButton.SetActive(false);
        buttonImage.gameObject.SetActive(true);
        buttonImage.sprite = greenButtonSprite;
        getRewardButton.interactable = true;
        requestInProgressIndicator.gameObject.SetActive(false);
        GetRewardText.SetActive(true);
    }

    public void OnDebug()
    {
        if (ServerTimer.DoesInstanceExist())
            Debug.Log("Server Time " + ServerTimer.Instance.CurrentTime);
        else
            Debug.Log("Server Timer does not exist");
    }

    /// <summary>
    /// Switches the slot to the empty state and restarts the once-per-second UpdateSlot coroutine
    /// that drives the countdown.
    /// </summary>
    public void InitEmpty(Player.Quest quest)
    {
        refreshButton.SetActive(false);
        this.quest = quest;

        if (questIcon == null)
        {
            PreInit();
        }
        ResetComponents();

        state = QuestSlotState.Empty;
        emptySlot.SetActive(true);
        backGround.sprite = emptyBack;

        StopAllCoroutines();
        StartCoroutine(UpdateSlot());
    }

    void Update()
    {
        // Runs only for an active quest whose new value exceeds the shown one, and only after
        // progressUpdateAllowed is set.
        if (state == QuestSlotState.Quest && progressUpdateAllowed && oldProgressValue < newProgressValue)
        {
            if (deltaTime < progressTime)
            {
                // Refresh is disabled while the bar moves and enabled again at the end.
                refreshButton.GetComponent<TouchButton>().Interactable = false;
                deltaTime += Time.deltaTime;
                // Utils.GetAcceleratedValue turns elapsed time into the interpolation factor.
                // Example: from 3 to 7 with a needed 10, a factor of 0.5 gives 5, shown as 5/10
                // with the bar at 0.5.
                float timeProgress = Mathf.Lerp(oldProgressValue, newProgressValue, Utils.GetAcceleratedValue(deltaTime, progressTime));
                progress.fillAmount = timeProgress / quest.neededValue;
                int anim = Mathf.FloorToInt(timeProgress);
                questIcon.questProgress.text = anim + "/" + quest.neededValue;

                // A counter sound plays each time the floored value changes.
                if (currentProgressValue != anim)
                {
                    Audio.AudioService.Instance.Play("counter");
                    currentProgressValue = anim;
                }
            }
            else
            {
                refreshButton.GetComponent<TouchButton>().Interactable = true;
                // The final step sets bar and text to quest.currentValue, so the display ends on
                // the exact value whatever the last interpolated frame showed.
                oldProgressValue = newProgressValue;
                progress.fillAmount = quest.currentValue / (float)quest.neededValue;

                if (quest.currentValue < quest.neededValue)
                {
                    questIcon.questProgress.text = quest.currentValue + "/" + quest.neededValue;
                }
                else
                {
                    CompleteToGetRewardText.SetActive(false);

                    questIcon.questProgress.gameObject.SetActive(false);
                    questIcon.questComplete.SetActive(true);
                    QuestInitForComplete();
                }
                // Clearing the flag ends the animation; oldProgressValue now equals
                // newProgressValue, so the guard also holds until the next InitAsQuest.
                progressUpdateAllowed = false;
                if (OnProgressCompleted != null)
                {
                    OnProgressCompleted();
                }
            }
        }
    }

    /// <summary>
    /// Ticks once per second while it runs, and only the Empty state does work. With a pending
    /// appearance time it shows the remaining time in the timer text. Once server time passes that
    /// moment, it calls onEmptyQuestUpdate on each tick until the slot is reinitialized.
    /// DateTime.MaxValue hides the empty slot.
    /// </summary>
    IEnumerator UpdateSlot()
    {
        while (true)
        {
            switch (state)
            {
                case QuestSlotState.Empty:

                    if (quest.newQuestAppearance != DateTime.MaxValue)
                    {
                        if (quest.newQuestAppearance > SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime)
                        {
                            TimeSpan deltaTime = quest.newQuestAppearance.Subtract(SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime);
                            Localizator loc = EmptySlotTimer.priceText.GetComponent<Localizator>();
                            Utils.LocalizeTimeSpan(deltaTime, ref loc);
                            EmptySlotTimer.Format();

                        }
                        else
                        {
                            if (onEmptyQuestUpdate != null)
                            {
                                onEmptyQuestUpdate(quest.slotId);
                            }
                        }
                    }
                    else
                    {
                        emptySlot.SetActive(false);
                    }
                    break;
            }
            yield return new WaitForSeconds(1f);
        }
    }

    /// <summary>
    /// Forwards the click with the slot id; nothing happens without a listener.
    /// </summary>
    public void OnClick()
    {
        if (onClick != null)
        {
            onClick(quest.slotId);
        }
    }

    public void OnChangeQuest()
    {
        if (onChangeQuest != null)
        {
            onChangeQuest(quest.slotId);
        }
    }

    /// <summary>
    /// Looks up the player's current quest for this slot by slot id. It reinitializes as empty when
    /// that quest has no id and as an active quest otherwise, then plays the Show trigger.
    /// </summary>
    public void ElementHidden()
    {
        var currentQuest = SingletonMonoBehaviour<Player>.Instance.quests.Find(q => q.slotId == this.quest.slotId);
        if (currentQuest.id == null)
        {
            InitEmpty(currentQuest);
        }
        else
        {
            InitAsQuest(currentQuest);
        }

        slotAnimator.SetTrigger("Show");
    }
}
