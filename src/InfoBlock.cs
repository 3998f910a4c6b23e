/*
 * Fills a card info panel from a card effect XML node. Awake creates eight InfoField rows under
 * the grid, indexed by InfoFieldType. Show sets their icons and labels. Init reads the node, fills
 * in values, hides rows that don't apply, and rebuilds the grid layout. When an upgrade is
 * possible, it also adds the next-level increases to the rows and to the card upgrade window. The
 * order of the Init* calls matters, because the damage and DoT values are stored in fields and
 * later steps read them.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Xml;

public class InfoBlock : MonoBehaviour
{
    public Image            Border;
    public Text             BlockName;
    public GridBuilder      Grid;

    /// <summary>
    /// Each slot is addressed as (int)InfoFieldType, so every InfoFieldType value used here must
    /// fall within 0 to 7.
    /// </summary>
    private InfoField[]     infoFields = new InfoField[8];

    public GameObject       InfoFieldPrefab;

    private bool            AreaDamage = false;
    private bool            LineDamage = false;
    private bool            CellDamage = false;
    private int             radius;

    /// <summary>
    /// The base_effect value that marks a damage-over-time card. Only such cards show the DoT row
    /// and its upgrade.
    /// </summary>
    const int               DOT_BASE_EFFECT = 10;

    private XmlNode         cardEffectNode;

    private int             currentDamageValue;
    private int             additionalDamageValue;

    private int             currentDoTValue;
    private int             additionalDoTValue;

    private int             cardLevel;

    /// <summary>
    /// Runs before Show or Init can touch infoFields, and fills all eight slots from the prefab.
    /// localScale is reset because reparenting under the grid can change the scale.
    /// </summary>
    private void Awake()
    {
        for (int index = 0; index < infoFields.Length;index++)
        {
            GameObject obj = Instantiate(InfoFieldPrefab);
            obj.transform.SetParent(Grid.transform);
            obj.transform.localScale = Vector3.one;

            infoFields[index] = obj.GetComponent<InfoField>();
        }
    }
    /// <summary>
    /// The field id doubles as the icon name in the row's icon list and as the label's localization
    /// key.
    /// </summary>
    private void InitInfoField(InfoFieldType infoFieldType, string fieldId)
    {
        infoFields[(int)infoFieldType].InitSprite(fieldId);
        infoFields[(int)infoFieldType].Name.GetComponent<Localizator>().key = fieldId;
        infoFields[(int)infoFieldType].Name.GetComponent<Localizator>().Localize();
    }

    /// <summary>
    /// Clears the green upgrade highlight on every row, so that a later Init starts with no
    /// leftover upgrade marks.
    /// </summary>
    public void Show(bool show)
    {
        Border.gameObject.SetActive(show);
        BlockName.gameObject.SetActive(show);
        Grid.gameObject.SetActive(show);

        for (int index = 0; index < infoFields.Length; index++)
        {
            infoFields[index].GreenBack.gameObject.SetActive(false);
        }

        InitInfoField(InfoFieldType.BaseEffect, "base_effect");
        InitInfoField(InfoFieldType.Power, "power");
        InitInfoField(InfoFieldType.DoT, "dot");
        InitInfoField(InfoFieldType.DPH, "damage_percent_health");
        InitInfoField(InfoFieldType.Luck, "luck");
        InitInfoField(InfoFieldType.Splash, "splash");
        InitInfoField(InfoFieldType.Duration, "duration");
        InitInfoField(InfoFieldType.Target, "target");
    }

    /// <summary>
    /// Power must be set before DoT, because InitCardDoT divides currentDamageValue. Both must be
    /// set before the upgrade step, which subtracts currentDoTValue. Grid.Build runs last so the
    /// layout counts only the rows still active.
    /// </summary>
    public void Init(XmlNode cardEffectNode, int cardId, bool upgradeAvailable, int level)
    {
        cardLevel = level;

		this.cardEffectNode = cardEffectNode;

        AreaDamage = false;
        LineDamage = false;
        InitBlockName();
        InitCardBaseEffect();
        InitCardTarget();
        InitCardDuration();
        InitCardPower();
		InitCardLuck();
		InitCardSplash();
		InitCardDoT();
        InitCardDPH();

        CardUpgradeWindow cardUpgradeWindow = null;

        if (upgradeAvailable == true)
        {
            cardUpgradeWindow = SingletonMonoBehaviour<WindowManager>.Instance.GetWindow<CardUpgradeWindow>();
            // Clears the window's old rows first, so that opening another card doesn't pile up
            // entries.
            cardUpgradeWindow.ClearUpElementList();

            SetPowerFieldUpgradeValue();
            SetDoTFieldUpgradeValue();

            cardUpgradeWindow.CreateCardUpElement("power", "power", currentDamageValue, additionalDamageValue);
            int baseEffect = XmlNodeExtentions.GetInt(cardEffectNode, "base_effect");
            if (baseEffect == DOT_BASE_EFFECT)
                cardUpgradeWindow.CreateCardUpElement("dot", "dot", currentDoTValue, additionalDoTValue);

        }

        Grid.Build();
    }

    /// <summary>
    /// DoT per turn is power split evenly over the duration, rounded down. For example, power 25
    /// over 3 turns shows 8.
    /// </summary>
    private void InitCardDoT()
    {
        int baseEffect = XmlNodeExtentions.GetInt(cardEffectNode, "base_effect");

        if (baseEffect != DOT_BASE_EFFECT)
        {
            infoFields[(int)InfoFieldType.DoT].gameObject.SetActive(false);
            return;
        }

        infoFields[(int)InfoFieldType.DoT].gameObject.SetActive(true);

        int duration = XmlNodeExtentions.GetInt(cardEffectNode, "duration");

        currentDoTValue = Mathf.FloorToInt((float)currentDamageValue / duration);

        infoFields[(int)InfoFieldType.DoT].Value.text = currentDoTValue.ToString();
    }

    private void InitCardDPH()
    {
        int cardId = XmlNodeExtentions.GetInt(cardEffectNode, "id");
        // The percent-of-health field appears only for the dragon breath card.
        if (cardId != (int)BattleItem.DRAGON_BREATH)
        {
            infoFields[(int)InfoFieldType.DPH].gameObject.SetActive(false);
            return;
        }

        infoFields[(int)InfoFieldType.DPH].gameObject.SetActive(true);
        int extraPower = XmlNodeExtentions.GetInt(cardEffectNode, "extra_power");
        infoFields[(int)InfoFieldType.DPH].Value.text = extraPower + "%";
    }

    /// <summary>
    /// The label key comes from the card's type number, for example "type_2".
    /// </summary>
    private void InitBlockName()
    {
        int cardType = XmlNodeExtentions.GetInt(cardEffectNode, "type");
        BlockName.GetComponent<Localizator>().key = "type_" + cardType;
        BlockName.GetComponent<Localizator>().Localize();
    }

    private void InitCardBaseEffect()
    {
        int baseEffect = XmlNodeExtentions.GetInt(cardEffectNode, "base_effect");

        string baseEffectLoc = "base_effect_" + baseEffect;
        SetInfoFieldValueLocalized(InfoFieldType.BaseEffect, baseEffectLoc);
    }

    /// <summary>
    /// Target "1" and any unlisted value just localize "target_&lt;n&gt;". Target "3" uses a range
    /// key and then adds the scope number. Targets "4" and "5" show a square side length of
    /// scope*2+1 before the localized text; for example, scope 2 gives "5 …". FitText runs after
    /// the text is changed by hand.
    /// </summary>
    private void InitCardTarget()
    {
        string cardTarget = XmlNodeExtentions.GetStr(cardEffectNode, "target");
        int cardScope = XmlNodeExtentions.GetInt(cardEffectNode, "scope");
        string targetLoc = string.Empty;
        switch (cardTarget)
        {
            case "1":
                targetLoc = "target_" + cardTarget;
                SetInfoFieldValueLocalized(InfoFieldType.Target, targetLoc);
                break;

            case "3":
                targetLoc = "target_" + cardTarget + ",range";
                SetInfoFieldValueLocalized(InfoFieldType.Target, targetLoc);
                infoFields[(int)InfoFieldType.Target].Value.text += " "+cardScope;
				infoFields[(int)InfoFieldType.Target].Value.GetComponent<Localizator>().FitText();
			break;

			case "4":
			case "5":
				int gridSize = cardScope * 2 + 1;
				infoFields[(int)InfoFieldType.Target].Value.text = gridSize + " " + SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("target_" + cardTarget, Localizator.language);
				infoFields[(int)InfoFieldType.Target].Value.GetComponent<Localizator>().FitText();
				break;

			default:
                SetInfoFieldValueLocalized(InfoFieldType.Target, "target_" + cardTarget);
                break;
        }
      
    }

    private void InitCardDuration()
    {
        int duration = XmlNodeExtentions.GetInt(cardEffectNode, "duration");
        LocalizeDuration(duration);
    }

	private void InitCardLuck()
	{
		// Luck id 4 shares the label of id 1. An id of 0 means the card has no luck effect, so the
		// row is hidden.
		int luck_id = XmlNodeExtentions.GetInt(cardEffectNode, "luck_id");
        if (luck_id == 4)
            luck_id = 1;

        if (luck_id == 0)
		{
			infoFields[(int)InfoFieldType.Luck].gameObject.SetActive(false);
		}
		else {
			infoFields [(int)InfoFieldType.Luck].gameObject.SetActive (true);
			SetInfoFieldValueLocalized (InfoFieldType.Luck, "luck_id_" + luck_id);
		}
	}

 	private void InitCardSplash()
	{
		int splash_direction = XmlNodeExtentions.GetInt(cardEffectNode, "splash_direction");

		// A splash direction of 0 means no splash, so the row is hidden. Any other value picks the
		// label "splash_direction_<n>".
		if (splash_direction == 0)
		{
			infoFields[(int)InfoFieldType.Splash].gameObject.SetActive(false);
		}
		else {
			infoFields [(int)InfoFieldType.Splash].gameObject.SetActive (true);
			SetInfoFieldValueLocalized (InfoFieldType.Splash, "splash_direction_" + splash_direction);
		}

	}

    /// <summary>
    /// Stores the current-level power in currentDamageValue for later use by InitCardDoT and the
    /// upgrade window.
    /// </summary>
    private void InitCardPower()
    {
        int cardId = XmlNodeExtentions.GetInt(cardEffectNode, "id");
        currentDamageValue = SingletonMonoBehaviour<Balance>.Instance.GetCardPower(cardId, cardLevel);
        infoFields[(int)InfoFieldType.Power].Value.text = currentDamageValue.ToString();
    }

    private void SetInfoFieldValueLocalized(InfoFieldType infoFieldType, string value)
    {
        infoFields[(int)infoFieldType].Value.GetComponent<Localizator>().key = value;
        infoFields[(int)infoFieldType].Value.GetComponent<Localizator>().Localize();
    }

    private void SetInfoFieldUpgradeValue(InfoFieldType infoFieldType, string value)
    {
        infoFields[(int)infoFieldType].UpgradeValueIncrease(value);
    }

    /// <summary>
    /// Appends the power gain for one level up to the row text already set by InitCardPower.
    /// </summary>
    private void SetPowerFieldUpgradeValue()
    {
        int cardId = XmlNodeExtentions.GetInt(cardEffectNode, "id");
        CalculateDeltaPower(cardId, (cardLevel + 1));
        infoFields[(int)InfoFieldType.Power].UpgradeValueIncrease(additionalDamageValue.ToString());
    }

    /// <summary>
    /// The increase is next-level DoT minus current DoT. For example, next power 31 over 3 turns
    /// gives 10, and 10 - 8 = 2, so "+ 2" is added. A zero increase adds nothing to the row. The
    /// value still goes into additionalDoTValue for the upgrade window.
    /// </summary>
    private void SetDoTFieldUpgradeValue()
    {
        int baseEffect = XmlNodeExtentions.GetInt(cardEffectNode, "base_effect");
        if (baseEffect != DOT_BASE_EFFECT)
        {
            return;
        }
        int cardId = XmlNodeExtentions.GetInt(cardEffectNode, "id");
        int value = SingletonMonoBehaviour<Balance>.Instance.GetCardPower(cardId, (cardLevel + 1));
        int duration = XmlNodeExtentions.GetInt(cardEffectNode, "duration");
        int nextUpgradeValue = Mathf.FloorToInt((float)value / duration);
        additionalDoTValue = nextUpgradeValue - currentDoTValue;
        if (additionalDoTValue != 0)
        {
            infoFields[(int)InfoFieldType.DoT].UpgradeValueIncrease(additionalDoTValue.ToString());
        }
    }

    /// <summary>
    /// Stores power at the given level minus power at the level before it.
    /// </summary>
    private void CalculateDeltaPower(int cardId, int level)
    {
        int nextUpgradeValue = SingletonMonoBehaviour<Balance>.Instance.GetCardPower(cardId, level);
        int previousUpgradeValue = SingletonMonoBehaviour<Balance>.Instance.GetCardPower(cardId, level - 1);
        additionalDamageValue = nextUpgradeValue - previousUpgradeValue;
    }

    /// <summary>
    /// A positive duration shows a turn count through the "turns" key. Zero or a negative value
    /// shows "instant".
    /// </summary>
    private void LocalizeDuration(int duration)
    {
        if (duration > 0)
        {
            infoFields[(int)InfoFieldType.Duration].Value.GetComponent<Localizator>().key = "turns";
            infoFields[(int)InfoFieldType.Duration].Value.GetComponent<Localizator>().Localize(duration);
        }
           
        else
        {
            infoFields[(int)InfoFieldType.Duration].Value.GetComponent<Localizator>().key = "instant";
            infoFields[(int)InfoFieldType.Duration].Value.GetComponent<Localizator>().Localize();
        }
    }
}
