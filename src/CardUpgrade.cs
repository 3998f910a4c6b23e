/*
 * Drives the card-upgrade popup: it fills its widgets from the card picked by id, then animates
 * its card counter and level text as the upgrade plays. Init must run first, because it caches the
 * reference card, its level and its card requirement, which all later calls read. StartCountDown
 * starts Update draining the counter from the requirement to zero over timerTime. ChangeLevelText
 * then shows the next level and either the following requirement or the max-level state. The audio
 * methods and CardAnimationFinished only play named sounds or forward to OnAnimationEnded.
 */
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

public class CardUpgrade : MonoBehaviour {

  public UnityEngine.UI.Image CardBack;

  public UnityEngine.UI.Image CardIcon;

  public UnityEngine.UI.Image CardLevelBack;

  public UnityEngine.UI.Text CardLevelText;

  public UnityEngine.UI.Text CardLevel;

  public UnityEngine.UI.Text CardName;

  public UnityEngine.UI.Text CardsValue;

  public GameObject arrow;

  public GameObject maxText;

  public GameObject progressFilled;

  /// <summary>
  /// Indexed by rarity minus one, so three entries cover the three rarities.
  /// </summary>
  public UnityEngine.Color[] RarityColors = new UnityEngine.Color[3];

  public UnityEngine.Sprite[] LevelBackSprites = new UnityEngine.Sprite[3];

  public UnityEngine.Color[] LevelTextColors = new UnityEngine.Color[3];

  /// <summary>
  /// Invoked by CardAnimationFinished; it stays unset unless a listener is attached.
  /// </summary>
  public CardUpgrade.AnimationEnded OnAnimationEnded;

  /// <summary>
  /// Level stored for the card in the player's found cards; the label shows it plus one.
  /// </summary>
  private int cardLevel;

  /// <summary>
  /// Card count the counter drains from, replaced by the next level's requirement in
  /// ChangeLevelText.
  /// </summary>
  private int cardsMaxValue;

  /// <summary>
  /// Seconds Update takes to drain the counter to zero.
  /// </summary>
  public float timerTime;

  private float time;

  private bool startCountdown;

  private Card referenceCard;

  /// <summary>
  /// Expects cardId in both CardsPage.allCards and the player's foundCards, since both are indexed
  /// without a check.
  /// </summary>
  public void Init(int cardId)
  {
    this.maxText.SetActive(false);
    this.arrow.SetActive(true);
    this.CardsValue.gameObject.SetActive(true);
    this.progressFilled.SetActive(false);
    // Resetting the flag keeps a reused popup from counting before StartCountDown is called.
    this.startCountdown = false;
    this.referenceCard = SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardId];
    // Rarity values start at 1, so they are shifted to index the colour array.
    this.CardBack.color = this.referenceCard.cardBackColors[(int) this.referenceCard.state.rarity - 1];
    this.CardIcon.sprite = this.referenceCard.icon.sprite;
    this.CardLevelBack.sprite = this.referenceCard.cardLevelBack.GetComponent<Image>().sprite;
    this.cardLevel = SingletonMonoBehaviour<Player>.Instance.foundCards[cardId].level;
    this.CardLevelText.GetComponent<Localizator>().key = "chest_level";
    this.CardLevelText.GetComponent<Localizator>().Localize(this.cardLevel);
    this.CardLevel.text = (this.cardLevel + 1).ToString();
    this.CardName.text = this.referenceCard.cardName.text;
    this.cardsMaxValue = this.referenceCard.maxValue;
    // Starts full, for example "20/20", so the countdown has a known start.
    this.CardsValue.text = this.cardsMaxValue.ToString() + "/" + this.cardsMaxValue;
    this.CardsValue.GetComponent<Localizator>().FitText();
  }

  public void ChangeLevelText()
  {
    this.CardLevelText.GetComponent<Localizator>().Localize(this.cardLevel + 1);
    this.startCountdown = false;
    // Looks up the requirement for level cardLevel + 2, the level after the one just reached; a
    // null node means there is no further level.
    XmlNode cardUpgradeNode = SingletonMonoBehaviour<Balance>.Instance.GetCardUpgradeNode(this.referenceCard.state.rarity, this.cardLevel + 2);
    if (cardUpgradeNode == null)
    {
      this.maxText.SetActive(true);
      this.arrow.SetActive(false);
      this.CardsValue.gameObject.SetActive(false);
      this.progressFilled.SetActive(true);
    }
    else
    {
      // Requirement for the next upgrade, shown as "0/N" because the new level starts with no
      // cards.
      this.cardsMaxValue = cardUpgradeNode.GetInt("need_amount");
      this.CardsValue.text = "0/" + this.cardsMaxValue;
      this.CardsValue.GetComponent<Localizator>().FitText();
    }
  }

  public void StartCountDown()
  {
    this.time = 0.0f;
    this.startCountdown = true;
  }

  public void CardAnimationFinished()
  {
    if (this.OnAnimationEnded == null)
      return;
    this.OnAnimationEnded();
  }

  /// <summary>
  /// Runs every frame, but only changes the counter between StartCountDown and ChangeLevelText.
  /// </summary>
  private void Update()
  {
    if (!this.startCountdown)
      return;
    this.time += Time.deltaTime;
    // Lerp clamps its factor to 0..1, so the counter stops at zero; with max 20 and timerTime 1,
    // at 0.5 s it shows "10/20", and CeilToInt keeps it at 1 until the very end.
    int cardsLeft = Mathf.CeilToInt(Mathf.Lerp(this.cardsMaxValue, 0.0f, this.time / this.timerTime));
    this.CardsValue.text = cardsLeft.ToString() + "/" + this.cardsMaxValue;
    this.CardsValue.GetComponent<Localizator>().FitText();
  }

  public void LevelFlying()
  {
    SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("level_flying");
  }

  public void CardBouncing()
  {
    SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("card_bouncing");
  }

  public void StatShowing()
  {
    SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("stat_showing");
  }

  public delegate void AnimationEnded();
}
