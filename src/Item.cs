/*
 * Visual for a field item. Assigning Id also swaps its sprite, and GetCellUnder finds the cell
 * beneath the sprite centre through Field's raycast. It reports its own destruction through
 * onItemDestroy and toggles a red-light effect.
 */
using UnityEngine;
using UnityEngine.UI;

public class Item : MonoBehaviour
{
    BattleItem id;

    public BattleItem Id {
        set {
            id = value;
            spriteRenderer.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(((int)id).ToString());
        }
        get { return id; }
    }

    public SpriteRenderer spriteRenderer;
    public SpriteRenderer whiteSpellSpriteRenderer;
    public Animator animator;

    public GameObject commonRedLight;

    public Cell GetCellUnder()
    {
        var _result = SingletonMonoBehaviour<Field>.Instance.GetCellUnderPosition(Utils.GetPositionOnSprite(spriteRenderer, 0.5f, 0.5f));
        return _result;
    }

    public delegate void OnItemDestroy();

    public OnItemDestroy onItemDestroy;

    void OnDestroy()
    {
        if (onItemDestroy != null) onItemDestroy();
    }

	public void PlayRedLightAnimation()
	{
		commonRedLight.SetActive(true);
		// Starting at a random normalized time keeps the red lights on several items from blinking
		// in step.
		commonRedLight.GetComponent<Animator>().Play("Light", 0, UnityEngine.Random.value);
	}

	public void HideRedLightAnimation()
	{
		commonRedLight.GetComponent<Animator>().Stop();
		commonRedLight.SetActive(false);
	}
}
