/*
 * Drives rage tutorial animators: sets each side's rage level by trigger, then shows one rage
 * object per side and picks the fight result by comparing the two levels.
 */
using UnityEngine;
using System.Collections.Generic;

public class RageTutorial : MonoBehaviour
{
	public Animator heroRage;
	public Animator enemyRage;
	public Animator rageFight;
	public List<GameObject> playerRages;
	public List<GameObject> enemyRages;

	public void SetHeroRage(int i)
	{
		// E.g. i = 3 fires trigger SetRage3.
		heroRage.SetTrigger("SetRage" + i);
	}

	public void SetEnemyRage(int i)
	{
		enemyRage.SetTrigger("SetRage" + i);
	}

	public void RagesFight(int playerRage, int enemyRage)
	{
		for(int i = 0; i < playerRages.Count; ++i)
			playerRages[i].SetActive(i == playerRage);
		playerRages[0].transform.parent.gameObject.SetActive(true);

		for(int i = 0; i < enemyRages.Count; ++i)
			enemyRages[i].SetActive(i == enemyRage);
		enemyRages[0].transform.parent.gameObject.SetActive(true);

		// The higher index wins, e.g. 2 against 1 fires PlayerWin; equal indices fire Draw.
		if(playerRage > enemyRage)
			rageFight.SetTrigger("PlayerWin");
		else if(playerRage < enemyRage)
			rageFight.SetTrigger("EnemyWin");
		else
			rageFight.SetTrigger("Draw");
	}
}
