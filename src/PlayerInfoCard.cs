/*
 * Shows one card's level badge, sprite and power, and reports its id and level through onClick
 * when pressed. The rarity from Balance, 1 to 3, picks the badge sprite and the text colour.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PlayerInfoCard : MonoBehaviour
{
    public Action<int, int> onClick;

    public Image levelBack;
    public Text levelText;
    public Color[] cardLevelTextsColors = new Color[3];
    public Sprite[] cardLevelBackSprites = new Sprite[3];
    public Image Icon;
    public Text normalDamageText;

    public int id;
    int level;

    int cardPower;

    public void OnClick()
    {
        // onClick is optional; with no handler set, a press does nothing.
        if (onClick != null)
        {
            onClick(id, level);
        }
    }

    public void Init(int id, int level)
    {
        this.id = id;
        this.level = level;

        int cardRarity = (int)SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(id);
        // Rarity minus one indexes the arrays; for example rarity 3 uses element 2.
        levelBack.sprite = cardLevelBackSprites[cardRarity - 1];
		levelText.color = cardLevelTextsColors[cardRarity - 1];

        levelText.text = level.ToString();
        Icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + this.id);

        InitStaticValues();

        normalDamageText.text = NormalDamage(level);
    }

    void InitStaticValues()
    {
        // The card power from Balance for this id and level is what the damage text shows.
        cardPower = SingletonMonoBehaviour<Balance>.Instance.GetCardPower(id, level);
    }

    string NormalDamage(int level)
    {
        int normalDamage = cardPower;

        return normalDamage.ToString();
    }
}
