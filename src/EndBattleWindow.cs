using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

/// <summary>
/// The battle's result: win, loss or draw, the rating change and the rewards. The rewards are
/// left in SceneBridge for the map; closing the window takes Battle back to the meta game.
/// </summary>
public class EndBattleWindow : Window {
	public Text playerNicknameText;
	public Text enemyNicknameText;
	public Text resultText;
	public Text ratingText;
	public Text goldText;
	public GameObject chestReward;
	public Baloon playerBaloon;
	public Baloon enemyBaloon;
	public Button okButton;

	void Awake() {
		okButton.onClick.AddListener(Close);
	}

	/// <summary>
	/// A chest type below 1 means no chest was won.
	/// </summary>
	public void Init(string playerNickname, string enemyNickname, BattleResult result, int ratingDelta, int chestType, int gold) {
		playerNicknameText.text = playerNickname;
		enemyNicknameText.text = enemyNickname;
		resultText.text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("battle_" + result.ToString().ToLower(), Localizator.language);
		ratingText.text = ratingDelta > 0 ? string.Format("+{0}", ratingDelta) : ratingDelta.ToString();
		goldText.text = gold.ToString();
		chestReward.SetActive(chestType > ChestType.Custom);

		SceneBridge.ArenaCoinsReward = gold;
		SceneBridge.RecievedChestType = chestType > ChestType.Custom ? chestType : ChestType.Custom;
		if (result == BattleResult.Win) {
			SceneBridge.BattleWinCount++;
		}
	}

	/// <summary>
	/// finish_battle (or last_battle_info.finish_battle_info) holds winner_token, absent or null for
	/// a draw, and players [{token, nickname, rating, rating_delta, gold, chest_type?}].
	/// </summary>
	public void HandleFinishBattle(JObject jFinishBattle, string myToken, BattleType battleType, int turnId) {
		JToken jWinner = jFinishBattle["winner_token"];
		string winnerToken = jWinner != null ? jWinner.Value<string>() : null;
		BattleResult result = winnerToken == null ? BattleResult.Draw : (winnerToken == myToken ? BattleResult.Win : BattleResult.Lose);

		JObject jMe = null;
		JObject jEnemy = null;
		foreach (JObject jPlayer in (JArray)jFinishBattle["players"]) {
			if (jPlayer["token"].Value<string>() == myToken) {
				jMe = jPlayer;
			} else {
				jEnemy = jPlayer;
			}
		}

		int gold = jMe["gold"].Value<int>();
		int chestType = jMe["chest_type"] != null ? jMe["chest_type"].Value<int>() : ChestType.Custom;
		int rating = jMe["rating"].Value<int>();
		Init(jMe["nickname"].Value<string>(), jEnemy["nickname"].Value<string>(), result, jMe["rating_delta"].Value<int>(), chestType, gold);

		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.BattleEnded, new Dictionary<string, object> {
			{ "BattleResult", (int)result },
			{ "BattleTurnsCount", turnId },
			{ "NewRating", rating }
		});
		if (gold > 0) {
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CoinsEarned, new Dictionary<string, object> {
				{ "CoinsCount", gold },
				{ "CoinsSource", (int)CoinsSource.BattleReward }
			});
		}
		if (chestType > ChestType.Custom) {
			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.ChestEarnedAfterBattle, new Dictionary<string, object> {
				{ "ChestId", chestType }
			});
		}
	}

	/// <summary>
	/// Like the persons' baloons in battle: ids below 7 are text messages, the rest icons.
	/// </summary>
	public void ShowEmoji(string token, int emojiId) {
		Baloon baloon = token == SingletonMonoBehaviour<Battle>.Instance.PlayerToken ? playerBaloon : enemyBaloon;
		if (emojiId < 7) {
			baloon.SetMessageKeyAndLocalize(string.Format("emoji_{0}", emojiId), false, false);
		} else {
			baloon.SetEmojiIcon(emojiId);
		}
		baloon.Show(-1);
		float emotionLifetime = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='emotion_lifetime']").GetFloat("value");
		baloon.Hide(emotionLifetime);
	}
}
