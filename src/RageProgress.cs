using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The rage bar of a person's HUD with its power multiplier.
/// </summary>
public class RageProgress : MonoBehaviour
{
	public Image bar;
	public Text RageMultiplier;

	public void SetRageMultiplierText(int rageCoeff)
	{
		RageMultiplier.text = string.Format("x{0}", rageCoeff);
	}

	public void SetRage(int rage, int maxRage)
	{
		bar.fillAmount = maxRage > 0 ? (float)rage / maxRage : 0f;
	}
}
