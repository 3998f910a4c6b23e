/*
 * Holds scene references for the battle interface, hides the websocket check button on startup and
 * forwards that button's action to the BattleService singleton.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class BattleUI : SingletonMonoBehaviour<BattleUI> {
	public Text waitingForPlayers;
	public RectTransform mainFieldAreaRectTransform;
	public RectTransform globalHuds;
	public RectTransform compactHuds;
	public RectTransform baloons;
	public RectTransform personsPopupMessages;
	public RectTransform nextRoundMessageRoot;
	public BattleMenu menu;
	public TurnTimeout turnTimeout;
	public Button checkWsButton;

	protected override void Awake() {
		base.Awake();

		// Hidden at start, so the button is invisible unless shown elsewhere.
		checkWsButton.gameObject.SetActive(false);
	}

	public void CheckWSClose() {
		SingletonMonoBehaviour<BattleService>.Instance.CheckWSClose();
	}
}
