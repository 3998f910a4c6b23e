/*
 * Shows a skill's sprite, its greyed-out state and a points counter, all derived from its public
 * fields once UpdateSprite and UpdateLockingPointsAvailability are called.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkillIcon : MonoBehaviour
{
    public Toggle toggle;
    public Image skillImage;
    public Image circleImage;
    public Material material;

    public int SpecializationId = 0;
    public int WeaponIndex = 0;
    public int UpgradeIndex = 0;
    public int Points = 0;
    public int PointsMax = 1;
    public int MinLevel = 0;

    public bool Locked = false;
    public bool PrevUpgradeHasPoints = false;

    public int WearponId = 1;
    public int SkillId = 1;

    public Sprite baseSkillSprite;

    public Text pointsText;

    public void UpdateSprite()
    {
        string spritePath = string.Format("UI/Skills/{0}", WearponId);
        Sprite sprite = Resources.Load<Sprite>(spritePath);
        // A missing sprite falls back to UI/Skills/Default. baseSkillSprite below loads the same
        // path without that fallback, so it can be null.
        if (sprite == null)
        {
            sprite = Resources.Load<Sprite>("UI/Skills/Default");
        }
        skillImage.sprite = sprite;

        spritePath = string.Format("UI/Skills/{0}", WearponId);
        baseSkillSprite = Resources.Load<Sprite>(spritePath);
    }

    public void UpdateLockingPointsAvailability()
    {
        // Each call makes fresh material copies, so the saturation change does not reach other
        // images that use the same material.
        skillImage.material = new Material(material);
        circleImage.material = new Material(material);

        float saturation = Locked ? 0 : 1;
        skillImage.material.SetFloat("_Saturation", saturation);
        circleImage.material.SetFloat("_Saturation", saturation);

        // Example: Points 2 and PointsMax 5 show 2/5. The text is visible only when the previous
        // upgrade has points and the skill is not locked.
        pointsText.text = string.Format("{0}/{1}", Points, PointsMax);
        pointsText.gameObject.SetActive(PrevUpgradeHasPoints && !Locked);
    }
}
