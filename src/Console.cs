using System.Collections.Generic;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Developer console with one scrollable feed for each log type; text is assigned only to blocks
/// that overlap the visible panel to keep layout costs down.
/// </summary>
public class Console : Window {
	[Serializable]
	public class FeedConfig {
		public string name;
		public LogType logType;
		public Color textColor;
		public RectTransform panelRt;
		public ScrollRect scrollRect;
		public RectTransform feedRt;
		public FeedBuilder feedBuilder;
		/// <summary>
		/// Holds one block per message of this feed's log type, in logger order, so block index i
		/// matches GetMessage(logType, i).
		/// </summary>
		[NonSerialized] public List<Text> textBlocks = new List <Text>();
		public int firstVisibleIndex;
		public int lastVisibleIndex;
	}

	public InputField commandLine;
	public ToggleGroup toggleGroup;
	public GameObject logTextBlockPrefab;
	public List <FeedConfig> feedConfigs;

	private RectTransform selfRt;

	#region MonoBehaviour methods
	void Start () {
		selfRt = GetComponent<RectTransform> ();

		// Заполняем начальными данными
		CreateMissingMessageBlocks ();

		foreach (var item in feedConfigs) {
			item.feedBuilder.Build ();
			item.scrollRect.verticalNormalizedPosition = 0;
		}

		CalculateTextVisibility();
	}

	// Algorithm:
	// At start, find out the first and the last visible indexes.
	// We should calculate it manually, because a user can change message manualy. 
	// (Our logic won't work if we change text manually without re-calculate visibility.)
	// Remember visible indexes.
	// On update, check two text blocks (First visible block and next one) 
	// for intersection with a log panel.
	// Then check blocks after the last visible index.
	// NOTE: If a block intersects with the panel, then it becomes visible, and we should add 
	// text message to the block.
	// If gets out of the panel, we should clear it to avoid unnecessary calculations.
	void CalculateTextVisibility() {
		foreach (var item in feedConfigs) {
			item.firstVisibleIndex = -1;
			item.lastVisibleIndex = -1;
			List<int> visibleIndexes = new List<int> ();

			for (int i = 0; i < item.textBlocks.Count; ++i) {
				var trBlock = (RectTransform)item.textBlocks [i].transform;

				bool changed = Utils.IsRectTransformsIntersects (item.panelRt, trBlock);
				if (changed) {
					visibleIndexes.Add (i);
				}
				// The block index is used as the message index within this log type, so textBlocks
				// must stay in step with the logger.
				LogMessage message = SingletonMonoBehaviour<Logger>.Instance.GetMessage (item.logType, i);
				item.textBlocks [i].text = (changed) ? message.text : string.Empty;
			}

			if (visibleIndexes.Count > 0) {
				item.firstVisibleIndex = visibleIndexes [0];
				item.lastVisibleIndex = visibleIndexes [visibleIndexes.Count - 1];
			}
		}
	}

	/// <summary>
	/// Looks only one block beyond each edge of the visible range, so it handles small scroll
	/// steps; a jump over several blocks leaves the range stale until CalculateTextVisibility runs
	/// again.
	/// </summary>
	public void UpdateTextVisibiltyInRealtime(int logType) {
		// Throws a NullReferenceException if no feed is configured for this logType.
		FeedConfig fc = feedConfigs.Find ((FeedConfig f) => {
			return (int)f.logType == logType;
		});

		int range = 1;
		// Check visible indices as a usual list.
		// First check a block before the first visible index.
		// Then check a block after the last visible index.
		if (fc.firstVisibleIndex != -1) {
			// Update trBlock above first visible index (in a list) if it is out of the panel to avoid unneccessary calculations
			for (int i = fc.firstVisibleIndex - range; i <= fc.firstVisibleIndex; i++) {
				if (i >= 0 && i < fc.textBlocks.Count) {
					var bottomTrBlock = (RectTransform)fc.textBlocks [i].transform;
				
					bool visible = Utils.IsRectTransformsIntersects (fc.panelRt, bottomTrBlock);
					if (!visible) {
						// The top block has scrolled out, so the range moves down by one.
						fc.firstVisibleIndex = i + 1;
					} else {
						if (i < fc.firstVisibleIndex) {
							fc.firstVisibleIndex = i;
						}
					}

					LogMessage message = SingletonMonoBehaviour<Logger>.Instance.GetMessage (fc.logType, i);
					fc.textBlocks [i].text = (visible) ? message.text : string.Empty; //Also we need to synchronize text data
				}
			}
		}

		if (fc.lastVisibleIndex != -1) {
			for (int i = fc.lastVisibleIndex + range; i >= fc.lastVisibleIndex; i--) {
				if (i >= 0 && i < fc.textBlocks.Count) {
					// Update trBlock under last visible index (in a list)
					var topTrBlock = (RectTransform)fc.textBlocks [i].transform;

					bool visible = Utils.IsRectTransformsIntersects (fc.panelRt, topTrBlock);
					if (!visible) {
						// The bottom block has scrolled out, so the range moves up by one.
						fc.lastVisibleIndex = i - 1;
					} else {
						if (i > fc.lastVisibleIndex) {
							fc.lastVisibleIndex = i;
						}
					}

					LogMessage message = SingletonMonoBehaviour<Logger>.Instance.GetMessage (fc.logType, i);
					fc.textBlocks [i].text = (visible) ? message.text : string.Empty; //Also we need to synchronize text data
				}
			}
		}
	}

	void OnEnable () {
		// Subscribing here and unsubscribing in OnDisable keeps a hidden console from handling
		// messages; messages logged while hidden get their blocks here when the console is shown
		// again.
		SingletonMonoBehaviour<Logger>.Instance.onMessageAdded += OnMessageAddedToLogger;
		if (selfRt != null && CreateMissingMessageBlocks ()) {
			foreach (var item in feedConfigs) {
				item.feedBuilder.Build ();
			}
			CalculateTextVisibility ();
		}
	}

	/// <summary>
	/// The feeds' blocks together stand for the logger's messages in order, so each message past
	/// their count gets a block here. Returns whether any block was made.
	/// </summary>
	private bool CreateMissingMessageBlocks () {
		int blockCount = 0;
		foreach (var item in feedConfigs) {
			blockCount += item.textBlocks.Count;
		}
		int messagesCount = SingletonMonoBehaviour<Logger>.Instance.GetMessagesCount ();
		for (int i = blockCount; i < messagesCount; i++) {
			CreateRightSizedMessageBlock (SingletonMonoBehaviour<Logger>.Instance.GetMessage (i));
		}
		return blockCount < messagesCount;
	}

	void OnDisable () {
		// The logger may already be destroyed during shutdown, and calling Instance at that point
		// could create it again.
		if (SingletonMonoBehaviour<Logger>.DoesInstanceExist()) {
			SingletonMonoBehaviour<Logger>.Instance.onMessageAdded -= OnMessageAddedToLogger;
		}
	}
	#endregion MonoBehaviour methods

	private void OnMessageAddedToLogger(LogMessage message) {
		RectTransform rt = CreateRightSizedMessageBlock (message);
		FeedConfig fc = feedConfigs.Find ((FeedConfig f) => { return f.logType == message.type; });
		fc.feedBuilder.Build ();

		// Visibility update only, if we have no messages in log (console was empty).
		if (fc.textBlocks.Count == 1) {
			CalculateTextVisibility ();
		}
	}

	private RectTransform CreateRightSizedMessageBlock(LogMessage message) {
		FeedConfig fc = feedConfigs.Find ((FeedConfig f) => { return f.logType == message.type; });
		GameObject textObj = Instantiate (logTextBlockPrefab);
		textObj.transform.SetParent (fc.feedRt, false);
		Text uiText = textObj.GetComponent <Text>();
		uiText.text = message.text;
		uiText.color = fc.textColor;

		// Этот блок предназначен для правиьной инициализации трансформа контейнера для текста.
		// Если эти строки отсутствуют, лог не может определить текст, попадающий на экран,
		// потому что трансформы текста, используемые для регистрации видимости, не инициализированы.
		RectTransform rt = (RectTransform)textObj.transform;
		// The block is sized to the full message first and then emptied, so the layout keeps the
		// correct height even though no text is drawn.
		rt.sizeDelta = new Vector2 (uiText.preferredWidth, uiText.preferredHeight);
		uiText.text = string.Empty;

		fc.textBlocks.Add (uiText);

		return rt;
	}

	#region Callbacks
	public void OnToggleValueChanged(int logType) {
		foreach (var item in feedConfigs) {
			bool shouldBeActivated = ((int)item.logType == logType);
			item.scrollRect.gameObject.SetActive (shouldBeActivated);
		}
	}

	public void Clear() {
		StartCoroutine(Clearing ());
	}

	private IEnumerator Clearing() {
		SingletonMonoBehaviour<Logger>.Instance.Clear ();
		foreach (var item in feedConfigs) {
			foreach (var message in item.textBlocks) {
				Destroy (message.gameObject);
			}
			item.textBlocks.Clear ();
			item.firstVisibleIndex = -1;
			item.lastVisibleIndex = -1;

			// Waits one frame so the destroyed blocks are gone before the feed is rebuilt and
			// scrolled to the top.
			yield return null;
			item.feedBuilder.Build ();
			item.scrollRect.verticalNormalizedPosition = 1;
		}
	}

	public void CopyToClipboard() {
		SingletonMonoBehaviour<Logger>.Instance.CopyToClipboard ();
	}

	public void OpenSendLogsWindow(int contentInt) {
		SendReportContent content = (SendReportContent)contentInt;
		SendReportWindow w = SingletonMonoBehaviour<WindowManager>.Instance.Open<SendReportWindow>();
		w.Init (content, SendReportSource.ConsoleWindow);
	}

	public void OpenSendLogsWindow(SendReportContent content) {
		SendReportWindow w = SingletonMonoBehaviour<WindowManager>.Instance.Open<SendReportWindow> ();
		w.Init (content, SendReportSource.ConsoleWindow);
	}

	public void SaveFiles() {
		SingletonMonoBehaviour<Logger>.Instance.SaveFiles();
	}

	void SendRequest () {
		// Format is a command followed by space-separated arguments, e.g. "cheats_givemoney 100 5"
		// gives 100 gold and 5 cash.
		if (commandLine.text.Length == 0) {
			return;
		}
		string[] cmds = commandLine.text.Split (' ');
		if (cmds.Length > 0) {
			try {
				string cmd = cmds [0].ToLower ();
				if (GameService.Instance != null) {
					GameService gs = GameService.Instance;
					if (cmd == "shop_buycard") {
						int cardId = int.Parse (cmds [1]);
						gs.Shop_BuyCard (cardId);
					} else if (cmd == "shop_buychest") {
						int chestId = int.Parse (cmds [1]);
						gs.Shop_BuyChest (chestId);
					} else if (cmd == "shop_buygold") {
						int goldCount = int.Parse (cmds [1]);
						gs.Shop_BuyGold (goldCount);
					} else if (cmd == "shop_getcards") {
						gs.Shop_GetCards ();
					} else if (cmd == "cheats_addexp") {
						int exp = int.Parse (cmds [1]);
						gs.Cheats_AddExp (exp);
					} else if (cmd == "cheats_givecards") {
						Dictionary<int, int> cards = new Dictionary<int, int> ();
						for (int i = 1; i < cmds.Length; i++) {
							// Each argument is a cardId,count pair, e.g. "12,3"; repeating a card
							// id throws when Add finds the duplicate key.
							string [] couple = cmds [i].Split (',');
							int cardId = int.Parse (couple [0]);
							int cnt = int.Parse (couple [1]);
							cards.Add (cardId, cnt);
						}
						gs.Cheats_GiveCards (cards);
					} else if (cmd == "cheats_givemoney") {
						int gold = int.Parse (cmds [1]);
						int cash = int.Parse (cmds [2]);
						gs.Cheats_GiveMoney (gold, cash);
					} else if (cmd == "cheats_declarebattleagainstbot") {
						int botId = int.Parse (cmds [1]);
						gs.Player_DeclareBattleAgainstBot (botId, false);
					} else if (cmd == "player_builddeck") {
						int deckId = int.Parse (cmds [1]);
						List<int> cards = new List<int> ();
						for (int i = 2; i < cmds.Length; i++) {
							int cardId = int.Parse (cmds [i]);
							cards.Add (cardId);
						}
						gs.Player_BuildDeck (deckId, cards);

					} else if (cmd == "player_declarematchmaking") {
						int battleType = int.Parse (cmds [1]);
						gs.Player_DeclareMatchMaking (battleType);
					} else if (cmd == "player_getinfo") {
						gs.Player_GetInfo ();
					} else if (cmd == "player_upgradecard") {
						int cardId = int.Parse (cmds [1]);
						gs.Player_UpgradeCard (cardId);
					} else if (cmd == "player_getslots") {
						gs.Player_GetQuests ();
					}
				}
			} catch (Exception e) {
				// Rethrowing with "throw e" resets the stack trace; the finally block still clears
				// the command line.
				throw e;
			} finally {
				commandLine.text = string.Empty;
			}
		}	
	}
	#endregion Callbacks
}
