/*
 * Loads the game's tuning tables from XML files in a per-platform "Balance" folder under
 * persistent data and answers lookups against them. Awake only makes sure the folder exists;
 * UnpackFiles writes downloaded files into it, and Reload must then run before any getter, because
 * every lookup reads the Docs dictionary that Reload fills. Most getters select one "row" element
 * by an attribute with XPath and read a value from it; some return a fixed default when the row is
 * absent. A JSON checksum map is kept beside the XML files through GetCurrentCrcMap and
 * SaveCrcMap.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Ionic.Zip;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

public class Balance : SingletonMonoBehaviour<Balance> {
	#region public properties
	/// <summary>
	/// Root elements keyed by file name without the ".xml" extension, for example "GameSettings".
	/// Filled only by Reload.
	/// </summary>
	public Dictionary<string, XmlElement> Docs = new Dictionary<string, XmlElement>();
	/// <summary>
	/// Holds the last value read by GetSecToGemsConst; it is not set until that method runs.
	/// </summary>
	public float secToGems;
	/// <summary>
	/// Set from the GameSettings "rage_max" row each time Reload runs.
	/// </summary>
	public int rageMaxValue;
	public int topLeadersRecieved;
	public int neighboursRanksRecieved;
	/// <summary>
	/// Null means not read yet. Reload never resets it, so the first value read is kept after a
	/// reload.
	/// </summary>
	private bool? isTutorialActive;
	public bool IsTutorialActive {
		get {
			if (isTutorialActive == null) { // lazy initialization
				var gameSettingsDoc = Docs["GameSettings"];
				var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"is_tutorial_active\"]");
				// A value of 0 turns the tutorial off, and any other value turns it on. For
				// example, 1 gives true.
				bool isNoTutorial = xmlRow.GetInt ("value") == 0;
				isTutorialActive = !isNoTutorial;
			}
			return (bool)isTutorialActive;
		}
	}
	#endregion
	#region protected MonoBehaviour methods
	protected override void Awake ()
	{
		base.Awake ();

		// Creating the folder here lets later writes into it, such as SaveCrcMap, assume it
		// exists.
		string balanceDirectroyPath = GetBalanceDirectoryPath ();
		if (!Directory.Exists(balanceDirectroyPath)) {
			Directory.CreateDirectory (balanceDirectroyPath);
		}
	}
	#endregion

	public string GetSupportAdress() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"support_email\"]");
		return xmlRow.GetStr ("value");
	}

	public int GetFirstRateInterval() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"first_call_rate_in_days\"]");
		// Rows for the rate intervals are optional. When the row is missing, 2 is returned.
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		return 2;
	}

	public int GetSecondRateInterval() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"second_call_rate_in_days\"]");
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		return 3;
	}

	public int GetThirdRateInterval() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"third_call_rate_in_days\"]");
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		return 7;
	}

	public int GetPushChestStart1() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow= gameSettingsDoc.SelectSingleNode ("row[@key=\"push_chest_start_1\"]");
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		return 300;
	}

	public int GetPushChestStart2() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow= gameSettingsDoc.SelectSingleNode ("row[@key=\"push_chest_start_2\"]");
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		return 3600;
	}

	public int GetPushReturn() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow= gameSettingsDoc.SelectSingleNode ("row[@key=\"push_return\"]");
		if (xmlRow != null) {
			return xmlRow.GetInt ("value");
		}
		// Falls back to 86400 when the row is missing, which is 1 × 24 × 3600.
		return 1 * 24 * 3600;
	}

	public string GetHelpRussian(){
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow= gameSettingsDoc.SelectSingleNode ("row[@key=\"help_russian\"]");
		if (xmlRow != null) {
			return xmlRow.GetStr ("value");
		}
		return "https://support.example/ru";
	}

	public string GetHelpEnglish(){
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow= gameSettingsDoc.SelectSingleNode ("row[@key=\"help_english\"]");
		if (xmlRow != null) {
			return xmlRow.GetStr ("value");
		}
		return "https://support.example/en";
	}


	public string GetDefaultNickname() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"default_nickname\"]");
		return xmlRow.GetStr ("value");
	}

	public int GetDefaultFaceId() {
		var gameSettingsDoc = Docs["GameSettings"];
		var xmlRow = gameSettingsDoc.SelectSingleNode ("row[@key=\"default_face_id\"]");
		return xmlRow.GetInt ("value");
	}

	/// <summary>
	/// The path is persistentDataPath/&lt;platform&gt;/Balance/BALANCE_CRC.json, inside the same
	/// folder as the XML files.
	/// </summary>
	private string GetBalanceCrcMapPath() {
		string persistanceDataPath = Application.persistentDataPath;
		string platformName = Application.platform.ToString ();
		string platformDirectoryPath = Path.Combine (persistanceDataPath, platformName);
		string balanceDirectroyPath = Path.Combine (platformDirectoryPath, "Balance");
		string balanceCrcMapPath = Path.Combine (balanceDirectroyPath, "BALANCE_CRC.json");
		return balanceCrcMapPath;
	}

	private string GetBalanceDirectoryPath() {
		string persistanceDataPath = Application.persistentDataPath;
		string platformName = Application.platform.ToString ();
		string platformDirectoryPath = Path.Combine (persistanceDataPath, platformName);
		string balanceDirectroyPath = Path.Combine (platformDirectoryPath, "Balance");
		return balanceDirectroyPath;
	}

	public int GetTimeToUnlock(int chestType) {
		int time = 0;

		string tagXPath = String.Empty;
		XmlNode chestNode = null;
		// Negative types are looked up by "chest_type" in TutorialChestRewards, and other types by
		// "type" in Chests. For example, -1 reads row[@chest_type=-1].
		if (chestType < 0) { // special chest
			tagXPath = String.Format("row[@chest_type={0}]", chestType);
			chestNode = Docs ["TutorialChestRewards"].SelectSingleNode (tagXPath);
		} else { // usual player chest
			tagXPath = String.Format("row[@type={0}]", chestType);
			chestNode = Docs ["Chests"].SelectSingleNode (tagXPath);
		}

		time = chestNode.GetInt ("time");

		return time;
	}

	public JObject GetCurrentCrcMap() {
		JObject crcMap = null;
		string balanceCrcMapPath = GetBalanceCrcMapPath ();
		// Returns null when no map has been saved yet, so callers must handle that case.
		if (File.Exists (balanceCrcMapPath)) {
			string jsonString = File.ReadAllText (balanceCrcMapPath);
			crcMap = JObject.Parse (jsonString);
		}
		return crcMap;
	}

	public void SaveCrcMap(JObject jCrcMap) {
		string balanceCrcMapPath = GetBalanceCrcMapPath ();
		File.WriteAllText (balanceCrcMapPath, jCrcMap.ToString());
	}

	private void LoadXmlDoc(string docName) {
		string jBalancePath = System.IO.Path.Combine (GetBalanceDirectoryPath (), docName + ".xml");
		XmlDocument doc = new XmlDocument ();
		doc.Load (jBalancePath);
		// Add throws on a duplicate key, which is why Reload clears the dictionary before loading.
		Docs.Add (docName, doc.DocumentElement);
	}

	/// <summary>
	/// Loads the documents in a fixed list, replacing all earlier ones. A missing or malformed file
	/// throws from XmlDocument.Load partway through, leaving Docs only partly filled.
	/// </summary>
	public void Reload() {
		Docs.Clear ();
		LoadXmlDoc ("PersonLevels");
		LoadXmlDoc ("CardShopSettings");
		LoadXmlDoc ("CardUpgrades");
		LoadXmlDoc ("CardParams");
		LoadXmlDoc ("GemsShopPacks");
		LoadXmlDoc ("GoldShopPacks");
		LoadXmlDoc ("ChestShopPacks");
		LoadXmlDoc ("BattleEnvironments");
		LoadXmlDoc ("GameSettings");
		LoadXmlDoc ("Chests");
		LoadXmlDoc ("Quests");
		LoadXmlDoc ("QuestLevelRewards");
		LoadXmlDoc ("TutorialQuestRewards");
		LoadXmlDoc ("TutorialQuests");
		LoadXmlDoc ("TutorialBattleArenas");
		LoadXmlDoc ("TutorialChestRewards");
		LoadXmlDoc ("PlatformApplications");
		LoadXmlDoc ("CardLevelPowers");

		// These read GameSettings, so they must run after that document is loaded.
		SetMaxRageValue ();
		SetLeaderBoardParameters ();
	}

	public void UnpackFiles (byte[] zipBytes){
		Stream stream = new MemoryStream (zipBytes);
		var unzip = ZipFile.Read (stream);
		// Existing files are overwritten, so a new archive replaces older balance files with the
		// same names.
		unzip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
		string persistanceDataPath = Application.persistentDataPath;
		string platformName = Application.platform.ToString ();
		string platformDirectoryPath = System.IO.Path.Combine (persistanceDataPath, platformName);
		string balancePath = System.IO.Path.Combine (platformDirectoryPath, "Balance");
		string balanceFullPath = Path.GetFullPath (balancePath);
		// The trailing separator stops a sibling folder whose name only starts with "Balance",
		// such as "BalanceOld", from passing the prefix check below.
		if (!balanceFullPath.EndsWith (Path.DirectorySeparatorChar.ToString ())) {
			balanceFullPath += Path.DirectorySeparatorChar;
		}
		foreach (ZipEntry entry in unzip) {
			// Relative parts such as ".." are resolved first. Entries whose full path falls
			// outside the balance folder are logged and skipped, and the rest are still extracted.
			string entryFullPath = Path.GetFullPath (Path.Combine (balancePath, entry.FileName));
			if (!entryFullPath.StartsWith (balanceFullPath, StringComparison.Ordinal)) {
				Debug.LogError ("Balance archive entry " + entry.FileName + " points outside the balance folder.");
				continue;
			}
			entry.Extract (balancePath, ExtractExistingFileAction.OverwriteSilently);
		}
	}

	public List<GoldOffer> GetGoldOffers() {
		List<GoldOffer> goldOffers = new List<GoldOffer> ();

		// Offers depend on the player's current level: the GoldShopPacks row for that level holds
		// one "subrow" per pack.
		string tagXPath = String.Format("row[@level={0}]", SingletonMonoBehaviour<Player>.Instance.state.selfInfo.level);
		XmlNode levelNode = Balance.Instance.Docs ["GoldShopPacks"].SelectSingleNode (tagXPath);

		tagXPath = "subrow";
		XmlNodeList soldSubrows = levelNode.SelectNodes (tagXPath);
		for (int i = 0; i < soldSubrows.Count; ++i) {
			GoldOffer goldOffer = new GoldOffer();
			goldOffer.id = soldSubrows [i].GetInt ("pack_id");
			goldOffer.amount = soldSubrows [i].GetInt ("amount");
			goldOffer.currencyId = soldSubrows [i].GetInt ("currency_id");
			goldOffer.price = soldSubrows [i].GetInt ("price");
			goldOffers.Add (goldOffer);
		}

		return goldOffers;
	}

	public List<GemsOffer> GetGemsOffers(string platform) {
		List<GemsOffer> gemsOffers = new List<GemsOffer> ();

		// Only rows whose platform attribute equals the argument are returned. An unknown platform
		// gives an empty list.
		string tagXPath = String.Format("row[@platform=\"{0}\"]", platform);
		XmlNodeList rows = Docs ["GemsShopPacks"].SelectNodes (tagXPath);
		for (int i = 0; i < rows.Count; ++i) {
			GemsOffer gemsOffer = new GemsOffer();
			gemsOffer.id = rows[i].GetStr ("id");
			gemsOffer.amount = rows[i].GetInt ("amount");
			gemsOffer.currencyId = rows [i].GetInt ("currency_id");
			gemsOffer.price = rows [i].GetFloat ("price");
			gemsOffers.Add (gemsOffer);
		}

		return gemsOffers;
	}

	public List<ChestOffer> GetChestOffers() {
		List<ChestOffer> chestOffers = new List<ChestOffer> ();

		string tagXPath = "row";
		XmlNodeList rows = Docs ["ChestShopPacks"].SelectNodes (tagXPath);
		for (int i = 0; i < rows.Count; ++i) {
			ChestOffer chestOffer = new ChestOffer();
			chestOffer.id = rows[i].GetInt ("id");
			chestOffer.currencyId = rows[i].GetInt ("currency_id");
			chestOffer.price = rows[i].GetInt ("price");
			chestOffers.Add (chestOffer);
		}

		return chestOffers;
	}

	/// <summary>
	/// Reads the next level's row. For example, level 3 returns the "exp" of row level 4, which is
	/// the experience needed to leave level 3.
	/// </summary>
	public int GetMaxExpirience(int level) {
		string tagXPath = String.Format ("row[@level={0}]", level + 1);
		XmlNode levelNode = Docs ["PersonLevels"].SelectSingleNode (tagXPath);
		int maxExpirience = levelNode.GetInt ("exp");
		return maxExpirience;
	}

	public Player.Money GetPersonalizationCost() {
		string tagXPath = "row[@key=\"personalization_cost\"]";
		XmlNode costNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		string costStr = costNode.GetStr ("value");
		// The value is "currency,amount". For example, "1,100" gives currencyId 1 and value 100. A
		// value without a comma throws when index 1 is read.
		string[] howMuchStr = costStr.Split(new char[]{ ',' });
		Player.Money money = new Player.Money ();
		money.currencyId = int.Parse (howMuchStr [0]);
		money.value = int.Parse (howMuchStr [1]);
		return money;
	}

	public int GetHP(int level) {
		string tagXPath = String.Format ("row[@level={0}]", level);
		XmlNode levelNode = Docs ["PersonLevels"].SelectSingleNode (tagXPath);
		int hp = levelNode.GetInt ("health");
		return hp;
	}

	public int GetMaxDeckSize() {
		string tagXPath = String.Format ("row[@key=\"max_deck_size\"]");
		XmlNode deckSizeNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		int maxSize = deckSizeNode.GetInt ("value");
		return maxSize;
	}

	public float GetTutorialBotImprovisedAnswerChance() {
		string tagXPath = String.Format ("row[@key=\"tutorial_bot_improvised_answer_chance\"]");
		XmlNode answerChanceNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		float chance = answerChanceNode.GetFloat ("value");
		return chance;
	}

	public bool RandomlyCheckIfTutorialBotImprovisedAnswerNeeded() {
		float neededChance = GetTutorialBotImprovisedAnswerChance ();
		// Returns true when the draw falls below the configured chance. A chance of 0.25 gives
		// true on about a quarter of calls.
		var randomResult = UnityEngine.Random.Range (0.0f, 1.0f);
		return (randomResult < neededChance);
	}

	private void SetMaxRageValue(){
		string tagXPath = String.Format ("row[@key=\"rage_max\"]");
		XmlNode rageNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		rageMaxValue = rageNode.GetInt ("value");
	}

	private void SetLeaderBoardParameters() {
		// top
		string tagXPath = String.Format ("row[@key=\"top_size\"]");
		XmlNode topNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		topLeadersRecieved = topNode.GetInt ("value");
		// neighbours
		tagXPath = String.Format ("row[@key=\"neighbour_size\"]");
		XmlNode neighbourNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		neighboursRanksRecieved = neighbourNode.GetInt ("value");
	}

	/// <summary>
	/// Besides returning the rate, this stores it in secToGems.
	/// </summary>
	public float GetSecToGemsConst(){
		string tagXPath = String.Format ("row[@key=\"second_to_gems_exchange\"]");
		XmlNode rageNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		secToGems = rageNode.GetFloat ("value");
		return secToGems;
	}

	public int GetMaxChestSlots() {
		string tagXPath = String.Format("row[@key=\"max_chest_slots\"]");
		XmlNode chestSlotsNode = SingletonMonoBehaviour<Balance>.Instance.Docs ["GameSettings"].SelectSingleNode (tagXPath);
		int maxSlots = chestSlotsNode.GetInt ("value");
		return maxSlots;
	}

	public XmlNode GetCardNode(int itemId) {
		string tagXPath = String.Format("row[@id={0}]", itemId);
		XmlNode itemNode = Docs ["CardParams"].SelectSingleNode (tagXPath);
		return itemNode;
	}

	/// <summary>
	/// Power comes from the card's subrow for the given level in CardLevelPowers. A missing card or
	/// level is logged, and the power stays 0.
	/// </summary>
	public int GetCardPower(int cardId, int level) {
		int cardPower = 0;

		string tagXPath = String.Format ("row[@card_id={0}]", cardId);
		XmlNode cardNode = Docs ["CardLevelPowers"].SelectSingleNode (tagXPath);
		if (cardNode != null) {
			tagXPath = String.Format ("subrow[@card_level={0}]", level);
			cardNode = cardNode.SelectSingleNode (tagXPath);
			if (cardNode != null) {
				cardPower = cardNode.GetInt ("power");
			} else {
				Debug.LogError ("No power for " + cardId + " and level " + level + " in CardPowers xml.");
			}
		} else {
			Debug.LogError ("No card id " + cardId + " in CardPowers xml.");
		}

		// cross splash cards deal doubled power
		tagXPath = String.Format ("row[@id=\"{0}\"]", cardId);
		var cardXNode = Balance.Instance.Docs ["CardParams"].SelectSingleNode (tagXPath);
		var splashDirection = cardXNode.GetInt ("splash_direction");
		// For example, a base power of 5 becomes 10 for a cross-spread card.
		if (splashDirection == (int)SpreadType.CrossSpread) {
			cardPower = cardPower * 2;
		}

		return cardPower;
	}

	public CardRarity GetCardRarity(int itemId) {
		XmlNode cardNode = GetCardNode (itemId);
		CardRarity cardRarity = (CardRarity)cardNode.GetInt ("rarity");

		// Undefined rarity is reported as Common, so later lookups by rarity use the Common rows.
		if (cardRarity == CardRarity.Undefined) {
			cardRarity = CardRarity.Common;
		}

		return cardRarity;
	}

	public int GetPersonLevelForUnlock(int itemId){
		string tagXPath = String.Format("row[@id={0}]", itemId);
		XmlNode itemNode = Docs ["CardParams"].SelectSingleNode (tagXPath);
		int minPlayerLevel  =itemNode.GetInt ("player_level");
		return minPlayerLevel;
	}

	public int GetCardBaseEffect(int cardId) {
		string tagXPath = String.Format("row[@id={0}]", cardId);
		XmlNode cardNode = Docs ["CardParams"].SelectSingleNode (tagXPath);
		int baseEffect = cardNode.GetInt ("base_effect");
		return baseEffect;
	}

	public XmlNode GetCardUpgradeNode(CardRarity cardRarity, int level) {
		string tagXPath = String.Format("row[@type={0} and @level={1}]", (int)cardRarity, level);
		XmlNode levelInfoNode = Docs ["CardUpgrades"].SelectSingleNode (tagXPath);
		return levelInfoNode;
	}

	/// <summary>
	/// The number of upgrade rows for a rarity is taken as its level count. For example, 5 rows
	/// give a maximum of 5.
	/// </summary>
	public int GetMaxCardLevel(CardRarity cardRarity) {
		string tagXPath = String.Format("row[@type={0}]", (int)cardRarity);
		XmlNodeList rows = Docs ["CardUpgrades"].SelectNodes (tagXPath);
		return rows.Count;
	}

	/// <summary>
	/// Parsed the same way as the personalization cost, from a "currency,amount" string.
	/// </summary>
	public Player.Money GetChangeQuestCost() {
		string tagXPath = String.Format("row[@key=\"daily_change_quests_cost\"]");
		XmlNode costNode = Docs ["GameSettings"].SelectSingleNode (tagXPath);
		string costStr = costNode.GetStr ("value");
		string[] howMuchStr = costStr.Split(new char[]{ ',' });
		Player.Money money = new Player.Money ();
		money.currencyId = int.Parse (howMuchStr [0]);
		money.value = int.Parse (howMuchStr [1]);
		return money;
	}

	public XmlNode GetCardShopSettingsNode(CardRarity cardRarity){
		string tagXPath = String.Format("row[@type={0}]", (int)cardRarity);
		XmlNode cardShopSettingsNode = Docs ["CardShopSettings"].SelectSingleNode (tagXPath);
		return cardShopSettingsNode;
	}

	public string GetApplication(string platform) {
		string tagXPath = String.Format("row[@platform=\"{0}\"]", platform);;
		XmlNode platformAplicationsDoc = Docs["PlatformApplications"].SelectSingleNode(tagXPath);
		return platformAplicationsDoc.GetStr ("application");
	}

	/// <summary>
	/// Built by GetGoldOffers from one shop subrow; price is paid in the currency given by
	/// currencyId.
	/// </summary>
	public class GoldOffer {
		public int id;
		public int amount;
		public int currencyId;
		public int price;
	}

	/// <summary>
	/// The id is a string here, unlike gold and chest offers, and the price may be fractional.
	/// </summary>
	public class GemsOffer {
		public string id;
		public int amount;
		public int currencyId;
		public float price;
	}

	public class ChestOffer {
		public int id;
		public int price;
		public int currencyId;
	}
}
