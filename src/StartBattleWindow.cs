using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "player versus enemy" intro. It closes itself after showTime seconds, and Battle starts the
/// persons' jumps onto the field when it closes.
/// </summary>
public class StartBattleWindow : Window {
	public Text playerNicknameText;
	public Text enemyNicknameText;
	public float showTime = 2f;

	public void Init(string playerNickname, string enemyNickname) {
		playerNicknameText.text = playerNickname;
		enemyNicknameText.text = enemyNickname;
		StartCoroutine(CloseAfterShowTime());
	}

	IEnumerator CloseAfterShowTime() {
		yield return new WaitForSeconds(showTime);
		Close();
	}
}
