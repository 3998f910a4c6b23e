/*
 * Shows one unlocked card. Init sets its sprite, localized name and rarity label, and tints the
 * label and card back by rarity. Awake gives each instance its own material copy, so Update can
 * feed the animator's Whiteness value into that material's blending every frame. The animation
 * calls CardAnimationFinished to notify the listener.
 */
using UnityEngine;
using UnityEngine.UI;

public class UnlockedCard : MonoBehaviour 
{
	public delegate void UnlockedCardAnimationFinished();
	public UnlockedCardAnimationFinished OnUnlockedCardAnimationFinished;

	public Image cardBack;
	public Image Icon;
	public Text CardName;
	public Text CardRarity;
	public Material baseMaterial;
	public Color[] rarityColors = new Color[3];
	public Animator animator;

	public void Init(int cardId)
	{
		Icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Card_" + cardId);
		this.CardName.GetComponent<Localizator>().key = "CellType_title_" + cardId;
		this.CardName.GetComponent<Localizator>().Localize();

		CardRarity rarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(cardId);

        this.CardRarity.GetComponent<Localizator>().key = rarity.ToString().ToLower();
        this.CardRarity.GetComponent<Localizator>().Localize();

        // Rarity values start at 1, so rarity 1 uses rarityColors[0]; the array has three entries
        // by default.
        this.CardRarity.color = rarityColors[(int)rarity - 1];
        cardBack.color = rarityColors[(int)rarity - 1];
	}

	public void CardAnimationFinished()
	{
		if (OnUnlockedCardAnimationFinished != null)
			OnUnlockedCardAnimationFinished();
	}

    void Awake()
    {
		Icon.material = new Material(baseMaterial);
    }

    void Update()
	{
		float whiteness = animator.GetFloat("Whiteness");
		Icon.material.SetFloat("_Blending", whiteness);
	}	
}
