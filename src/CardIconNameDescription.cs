/*
 * Fills a card's name, description and icon from localization keys and sprite names built from an
 * id.
 */
using UnityEngine;
using UnityEngine.UI;

public class CardIconNameDescription: MonoBehaviour
{
    public Localizator cardName;
    public Localizator cardDescription;
    public Image cardIcon;

    public void Init(int cardId)
    {
        cardName.key = "CellType_title_" + cardId;
        cardName.Localize();

        cardDescription.key = "CellType_tooltip_" + cardId;
        cardDescription.Localize();

        cardIcon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + cardId);
    }

    public void Init(int itemId, string tooltipPrefix, string spritePrefix)
    {
        cardDescription.key = tooltipPrefix + itemId;
        cardDescription.Localize();

        Sprite sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(spritePrefix + itemId);
        // Example: if spritePrefix plus 7 has no sprite, spritePrefix plus 1 is used instead. This
        // overload leaves the name label untouched.
        if (sprite == null)
        {
            cardIcon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(spritePrefix + 1);
        }
        else
        {
            cardIcon.sprite = sprite;
        }
    }
}
