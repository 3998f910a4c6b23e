/*
 * Runs one reward card from an opened chest. Start makes it unclickable and stops its animator
 * until the card set enables it. OnClick flips it with the animator. AddCardsProgress then shows a
 * max-level note or starts the coroutine that counts from oldValue up to newValue. That coroutine
 * drives the bar, its sprites and the labels, and plays the upgrade-available cue once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ChestCards : MonoBehaviour {

  public GameObject rareShiningBack;

  public GameObject epicShiningBack;

  public GameObject maxCardsText;

  public Image newBack;

  public Text newText;

  public bool opened;

  public Image cardBack;

  public Image cardIcon;

  public Image cardProgress;

  public Image cardProgressArrow;

  public Text cardProgressValue;

  public Image cardLevelBack;

  public Text cardLevel;

  public Image shiningBackLeveledCard;

  public Image shiningBackResounceCard;

  public Text cardName;

  public Text cardRarity;

  public Text cardAmountRecieved;

  public Text UpgradeAvailable;

  public bool isNew;

  public bool resourceCard;

  /// <summary>
  /// Count before the reward; the counter animates from here to newValue.
  /// </summary>
  public int oldValue;

  public int newValue;

  /// <summary>
  /// Whole-number count last shown, written each frame by the coroutine.
  /// </summary>
  public int currentValue;

  /// <summary>
  /// Cards needed for the next level; 0 marks a resource card, shown as a plain total.
  /// </summary>
  public int maxValue;

  public bool isMaxLevel;

  private float currValue;

  private float timePassed;

  public float timeToProgress = 0.5f;

  private Animator cardAnimator;

  /// <summary>
  /// Start runs after CardsFlyingPrefab has set isMaxLevel, so a max-level card shows a full green
  /// bar with no arrow or count.
  /// </summary>
  private void Start()
  {
    this.GetComponent<TouchButton>().Interactable = false;
    this.cardAnimator = this.GetComponent<Animator>();
    this.cardAnimator.enabled = false;
    if (!this.isMaxLevel)
      return;
    this.cardProgressArrow.gameObject.SetActive(false);
    this.cardProgressArrow.enabled = false;
    this.cardProgress.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Progress_Green");
    this.cardProgress.fillAmount = 1f;
    this.cardProgressValue.gameObject.SetActive(false);
  }

  public void OnClick()
  {
    this.rareShiningBack.SetActive(false);
    this.epicShiningBack.SetActive(false);
    this.opened = true;
    // Turning off the TouchButton component stops the card being opened twice.
    this.GetComponent<TouchButton>().enabled = false;
    this.cardAnimator.enabled = true;
    this.ShowCardBack();
    SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("card_opening");
  }

  public void ShowCardBack()
  {
    this.cardAnimator.SetTrigger("CardTurnsBack");
  }

  /// <summary>
  /// Resource cards take precedence over new cards, which take precedence over known weapons, when
  /// picking the animator trigger.
  /// </summary>
  private void StartShowingTexts()
  {
    if (this.resourceCard)
      this.cardAnimator.SetTrigger("ShowTextsResource");
    else if (this.isNew)
      this.cardAnimator.SetTrigger("ShowTextNewWearpon");
    else
      this.cardAnimator.SetTrigger("ShowTextsWearpon");
  }

  public void AddCardsProgress()
  {
    if (this.isMaxLevel)
      this.maxCardsText.SetActive(true);
    else
      this.StartCoroutine(this.AddCardsToProgress());
  }

  /// <summary>
  /// The Lerp starts at oldValue + 1, so the first frame already shows one card gained; it clamps
  /// at newValue, which ends the loop after timeToProgress seconds. If newValue is not above
  /// oldValue the loop never runs.
  /// </summary>
  private IEnumerator AddCardsToProgress()
  {
    bool upgradeAvailableShown = false;
    this.timePassed = 0.0f;
    this.currValue = this.oldValue;
    while (this.currValue < this.newValue)
    {
      this.timePassed += Time.deltaTime;
      // For example, old 3, new 8, timeToProgress 0.5: at 0.25 s Lerp(4, 8, 0.5) = 6, so the text
      // reads "6/10" with max 10, plus "x3".
      this.currValue = Mathf.Lerp(this.oldValue + 1, this.newValue, this.timePassed / this.timeToProgress);
      this.currentValue = Mathf.FloorToInt(this.currValue);
      if (this.maxValue > 0)
      {
        if (this.currentValue < this.maxValue)
        {
          this.cardProgress.fillAmount = 1f * this.currValue / this.maxValue;
          this.cardProgress.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Progress_Blue");
          this.cardProgressArrow.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Arrow_Blue");
        }
        else if (!upgradeAvailableShown)
        {
          this.cardProgress.fillAmount = 1f;
          this.cardProgress.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Progress_Green");
          this.cardProgressArrow.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Arrow_Green");
          // A requirement of 1 is met by the first card, so the level text becomes 1, the
          // requirement becomes 2, and the bar goes back to blue at half full for one card.
          if (this.maxValue == 1)
          {
            this.cardLevel.text = "1";
            this.maxValue = 2;
            this.cardProgress.fillAmount = 1f * this.currValue / this.maxValue;
            this.cardProgress.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Progress_Blue");
            this.cardProgressArrow.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_Arrow_Blue");
          }
          else
          {
            this.UpgradeAvailable.GetComponent<Animator>().SetTrigger("ShowUpgradeAvailable");
            upgradeAvailableShown = true;
          }
        }
        this.cardProgressValue.text = this.currentValue.ToString() + "/" + this.maxValue;
        this.cardAmountRecieved.text = "x" + (this.currentValue - this.oldValue);
      }
      else
      {
        this.cardProgressValue.text = this.currentValue.ToString();
        this.cardAmountRecieved.text = "+" + (this.currentValue - this.oldValue);
      }
      yield return null;
    }
  }
}
