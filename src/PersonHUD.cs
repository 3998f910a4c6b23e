using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// A person's panel: the compact one over the head and the global one at the screen's edge share
/// this class. The global one also shows the avatar, the cups and the rage progress.
/// </summary>
public class PersonHUD : MonoBehaviour
{
	public Image playerImage;
	public NicknameText nicknameText;
	public HealthText healthText;
	public Image healthBar;
	public Text cupsText;
	public RageProgress rageProgress;
	public Transform buffsRoot;
	public BuffIcon buffIconPrefab;

	Dictionary<BattleItem, BuffIcon> buffIcons = new Dictionary<BattleItem, BuffIcon>();

	/// <summary>
	/// Flipped images are mirrored, so the enemy's face looks at the player.
	/// </summary>
	public void SetImage(Sprite sprite, bool flip = false)
	{
		playerImage.sprite = sprite;
		Vector3 scale = playerImage.transform.localScale;
		scale.x = Mathf.Abs(scale.x) * (flip ? -1f : 1f);
		playerImage.transform.localScale = scale;
	}

	public void SetNickname(string nickname)
	{
		nicknameText.text.text = nickname;
	}

	public void SetHealth(int health, int maxHealth)
	{
		healthText.text.text = string.Format("{0}/{1}", health, maxHealth);
		healthBar.fillAmount = maxHealth > 0 ? (float)health / maxHealth : 0f;
	}

	public void SetCupsNumber(int cups)
	{
		cupsText.gameObject.SetActive(true);
		cupsText.text = cups.ToString();
	}

	public void HideCups()
	{
		cupsText.gameObject.SetActive(false);
	}

	public BuffIcon GetBuffIcon(BattleItem id)
	{
		BuffIcon icon;
		buffIcons.TryGetValue(id, out icon);
		return icon;
	}

	public void SetBuffIcon(BattleItem id, int duration, int power)
	{
		BuffIcon icon = GetBuffIcon(id);
		if (icon == null)
		{
			icon = Instantiate(buffIconPrefab);
			icon.transform.SetParent(buffsRoot, false);
			icon.SetSprite(id);
			buffIcons.Add(id, icon);
		}
		icon.SetParameters(duration, power, id);
	}

	public void RemoveBuffIcon(BattleItem id)
	{
		BuffIcon icon = GetBuffIcon(id);
		if (icon != null)
		{
			buffIcons.Remove(id);
			Destroy(icon.gameObject);
		}
	}
}
