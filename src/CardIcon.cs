/*
 * Shows one battle card: a level badge coloured by rarity, the card sprite, and the card power as
 * damage, which can switch to a rage value scaled by a coefficient. Init fills all of this from
 * Balance and sprite data. DisplayAnimationFinished fires OnCardIconAppeared, which BattleMenu
 * uses to reveal the next icon. While highlighted, Update copies the animator's Saturation value
 * into the icon material every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CardIcon : MonoBehaviour
{
    public delegate void CardIconAppeared();

    public Image levelBack;
    public Text levelText;
    /// <summary>
    /// Indexed by rarity minus one, so rarities 1 to 3 map to elements 0 to 2.
    /// </summary>
    public Color[] cardLevelTextsColors = new Color[3];
    public Sprite[] cardLevelBackSprites = new Sprite[3];
    public Animator iconAnimator;
    public Image Icon;
    public Text normalDamageText;
    public Text rageDamageText;

    public TooltipTrigger trigger;

    public CardIcon.CardIconAppeared OnCardIconAppeared;

    public BattleItem id;
    int level;

    #region DamagePanel
    public GameObject normalDamage;
    public GameObject rageDamage;

    bool AreaDamage;
    bool LineDamage;
    int radius;
    int cardPower;
    float unluckChance;
    string unluckParam;
    int unluckValue;
    int splashDirection;
    #endregion

    bool highlightIcon;

    public void Init(BattleItem id, int level, string tooltipText)
    {
        this.id = id;
        this.level = level;

        int cardRarity = (int)SingletonMonoBehaviour<Balance>.Instance.GetCardRarity((int)id);
        // Example: rarity 2 selects element 1 of both arrays; any rarity outside 1 to 3 is out of
        // range for three-element arrays.
        levelBack.sprite = cardLevelBackSprites[cardRarity - 1];
        levelText.color = cardLevelTextsColors[cardRarity - 1];

        levelText.text = level.ToString();
        Icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + (int)this.id);

        // cardPower has to be loaded before the damage text is built from it.
        InitStaticValues();

        normalDamageText.text = NormalDamage(level);
        trigger.SetTipMessage(tooltipText);
    }

    /// <summary>
    /// Subscribes each time the object is enabled; the matching unsubscribe is in OnDisable.
    /// </summary>
    void OnEnable()
    {
        trigger.onTooltipTriggered += OnTooltipTriggered;
    }

    void OnDisable()
    {
        trigger.onTooltipTriggered -= OnTooltipTriggered;
    }

    /// <summary>
    /// Logs an analytics event carrying the card id each time the tooltip shows.
    /// </summary>
    void OnTooltipTriggered()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object> { { "CardId", id } };
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ShowBattleCardInfoTooltip, parameters);
    }

    public void SetNormalDamage()
    {
        normalDamage.SetActive(true);
        rageDamage.SetActive(false);
    }

    public void SetRageDamage(int rageCoef)
    {
        normalDamage.SetActive(false);
        rageDamage.SetActive(true);

        // Example: card power 40 with rageCoef 3 shows 120.
        rageDamageText.text = RageDamage(level, rageCoef);
    }

    void InitStaticValues()
    {
        cardPower = SingletonMonoBehaviour<Balance>.Instance.GetCardPower((int)id, level);
    }

    string RageDamage(int level, int rageCoef)
    {
        int normalDamage = cardPower;
        int rageDamage = normalDamage * rageCoef;

        return rageDamage.ToString();
    }

    string NormalDamage(int level)
    {
        int normalDamage = cardPower;

        return normalDamage.ToString();
    }

    public void SetHighlighting(bool highlight)
    {
        // The animator is touched only when the state changes, so a repeated call with the same
        // value does not restart the highlight from frame 0.
        if (highlight != highlightIcon)
        {
            if (highlight)
            {
                iconAnimator.Play("Highlight", 0, 0);
            }
            else
            {
                iconAnimator.Stop();
            }
        }

        highlightIcon = highlight;
    }

    public bool IsHighlighted()
    {
        return highlightIcon;
    }

    void Update()
    {
        if (highlightIcon)
        {
            float saturation = iconAnimator.GetFloat("Saturation");
            Icon.material.SetFloat("_Saturation", saturation);
        }
        else
        {
            // Saturation 1 restores the normal look whenever highlighting is off.
            Icon.material.SetFloat("_Saturation", 1.0f);
        }
    }

    /// <summary>
    /// BattleMenu subscribes ShowNextCard to this delegate, so calling it continues the one-by-one
    /// card reveal.
    /// </summary>
    public void DisplayAnimationFinished()
    {
        if (OnCardIconAppeared != null)
        {
            OnCardIconAppeared();
        }
    }
}
