/*
 * Fills a shop tile for one card id. Init stores the id, derives rarity, level and progress from
 * the Player's owned cards and Balance, and then draws the icon, progress bar, name and rarity. An
 * owned card shows its amount against the next level's need_amount, or against int.MaxValue at max
 * level. An unowned card shows 0/1. A click opens CardInfoWindow with the card's state from
 * CardsPage.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CardShopIcon : MonoBehaviour
{
    public Image CardIcon;
    public Image ProgressFill;
    public Image ProgressArrow;
    public Image CardRarityBack;
    public Text CardName;
    public Text CardRarityText;
    public Text CardsAmount;
    public List<Color> rarityTextColors;

    private CardRarity rarity;
    private int cardLevel;
    private int cardMaxValue;
    private int cardCurrentValue;
    public int cardId;

    public void Init(int cardId)
    {
        this.cardId = cardId;
        InitPrivateFields();
        InitView();
    }

    private void InitPrivateFields()
    {
        Player.Card card = SingletonMonoBehaviour<Player>.Instance.state.cards.Find(x => x.id == cardId);
        if (card != null)
        {
            this.rarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(card.id);
            this.cardLevel = card.level;
            // The current amount comes from Player.CalculateAmount, given the total amount, the
            // rarity number and the level.
            this.cardCurrentValue = SingletonMonoBehaviour<Player>.Instance.CalculateAmount(card.totalAmount, (int)this.rarity, this.cardLevel);

            if (this.cardLevel != SingletonMonoBehaviour<Balance>.Instance.GetMaxCardLevel(this.rarity))
                this.cardMaxValue = this.GetMaxCardsValue(this.rarity, this.cardLevel);
            else
                this.cardMaxValue = int.MaxValue;
        }
        else
        {
            // Not owned: an Unknown rarity falls back to Common so the rarity-indexed colors stay
            // valid, and progress shows 0/1.
            this.rarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(cardId);
            if (this.rarity == CardRarity.Unknown)
            {
                this.rarity = CardRarity.Common;
            }

            this.cardLevel = 0;
            this.cardCurrentValue = 0;
            this.cardMaxValue = 1;
        }
    }

    public void OnCardClick()
    {
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("common_tap");

        var cardInfo = SingletonMonoBehaviour<WindowManager>.Instance.Open<CardInfoWindow>();
        cardInfo.fromCardShop = true;
        // cardId must be a key in CardsPage.allCards, or the indexer throws.
        cardInfo.SetCard(SingletonMonoBehaviour<CardsPage>.Instance.allCards[cardId].state, null, true);
    }

    /// <summary>
    /// Returns the next level's need_amount, or logs and returns 0 when Balance has no such entry.
    /// With 0, SetProgressView shows the bar as full, since any amount is at least 0.
    /// </summary>
    private int GetMaxCardsValue(CardRarity rarity, int level)
    {
        var curCardLevel = SingletonMonoBehaviour<Balance>.Instance.GetCardUpgradeNode(rarity, level + 1);
        int max = 0;
        if (curCardLevel != null)
            max = curCardLevel.GetInt("need_amount");
        else
            Debug.LogError(string.Format("No state for card rarity {0} level {1}!", rarity, level + 1));

        return max;
    }

    private void InitView()
    {
        this.CardIcon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + cardId);
        SetProgressView();
        SetCardName();
        SetRarityField();
    }

    void SetProgressView()
    {
        var isFilled = this.cardCurrentValue >= this.cardMaxValue;
        var fillSpriteName = isFilled ? "Card_Progress_Green" : "Card_Progress_Blue";
        var arrowSpriteName = isFilled ? "Card_Arrow_Green" : "Card_Arrow_Blue";

        this.ProgressFill.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(fillSpriteName);
        this.ProgressArrow.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(arrowSpriteName);

        // Example: 4 of 10 shows blue sprites and a 0.4 fill; 10 or more of 10 shows green sprites
        // and a full bar.
        this.ProgressFill.fillAmount = (this.cardCurrentValue >= this.cardMaxValue) ? 1 : (float)this.cardCurrentValue / this.cardMaxValue;
        this.CardsAmount.text = this.cardCurrentValue + "/" + this.cardMaxValue;
    }

    void SetCardName()
    {
        this.CardName.GetComponent<Localizator>().key = "CellType_title_" + cardId;
        this.CardName.GetComponent<Localizator>().Localize();
    }

    void SetRarityField()
    {
        this.CardRarityText.GetComponent<Localizator>().key = this.rarity.ToString().ToLower();
        this.CardRarityText.GetComponent<Localizator>().Localize();
        // Colors are indexed by the rarity number minus one, and the back sprite name is the
        // rarity name plus _SmallBack, such as Common_SmallBack.
        this.CardRarityText.color = this.rarityTextColors[(int)this.rarity - 1];
        this.CardRarityBack.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(this.rarity.ToString() + "_SmallBack");
    }
}
