/*
 * Fills a quest card from balance XML. The name and description are localized from the quest's
 * template, with the needed value and a localized parameter inserted. The icon sprite falls back
 * to a default, and either progress text or a complete marker is shown. Negative quest types read
 * the TutorialQuests table and use the type itself as both template and parameter id.
 */
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

public class QuestIcon : OfferIcon
{
    //types of quest
    const int USE_CARD_TEMPLATE_ID = 1;
    const int DEAL_DAMAGE_USING_CARD = 3;
    const int USE_TARGET_TEMPLATE_ID = 9;

    public Image Icon;
    public Text questName;
    public Text questDescription;
    public Text questProgress;

    public GameObject questComplete;

    public void Init(int questType, int currentValue, int neededValue)
    {
        string xPath = string.Format("row[@id={0}]", questType);
        XmlNode node;

        var parameterId = 0;
        var templateId = 0;

        // Tutorial rows are not read for template or parameter columns; the negative id is used
        // for both instead.
        if (questType < 0)
        {
            node = SingletonMonoBehaviour<Balance>.Instance.Docs["TutorialQuests"].SelectSingleNode(xPath);
            parameterId = questType;
            templateId = questType;
        }
        else
        {
            node = SingletonMonoBehaviour<Balance>.Instance.Docs["Quests"].SelectSingleNode(xPath);
            parameterId = node.GetInt("parameter_id");
            templateId = node.GetInt("template_id");
        }

        // GetSprite is called once to test for a quest-specific sprite and again to assign it.
        if (SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("QuestIcon_" + questType))
        {
            Icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("QuestIcon_" + questType);
        }
        else
        {
            Icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("QuestIcon_default");
        }

        string parameter = string.Empty;

        // Only card and target templates get a parameter; other templates localize with an empty
        // one.
        if (templateId == USE_CARD_TEMPLATE_ID || templateId == DEAL_DAMAGE_USING_CARD)
        {
            parameter = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("CellType_title_" + parameterId, Localizator.language);
        }
        else if (templateId == USE_TARGET_TEMPLATE_ID)
        {
            parameter = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("target_" + parameterId, Localizator.language);
        }

        questName.GetComponent<Localizator>().key = "quest_name_" + templateId;
        questName.GetComponent<Localizator>().Localize(neededValue, parameter);
        questDescription.GetComponent<Localizator>().key = "quest_description_" + templateId;
        questDescription.GetComponent<Localizator>().Localize(neededValue, parameter);

        // Example: 4 of 10 shows "4/10"; 10 of 10 hides the text and shows the complete marker.
        if (currentValue < neededValue)
        {
            questComplete.SetActive(false);
            questProgress.gameObject.SetActive(true);
            questProgress.text = currentValue + "/" + neededValue;
        }
        else
        {
            questComplete.SetActive(true);
            questProgress.gameObject.SetActive(false);
        }
    }
}
