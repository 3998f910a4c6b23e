/*
 * Holds the signed-in player's data: JSON models for server state, quests, chests, shop and news,
 * a locally stored Cache of client flags, and a foundCards map for the UI. JsonProperty names map
 * snake_case server fields onto these classes. UpdateCards merges state.cards and the first deck
 * into foundCards, taking rarity from Balance and upgrade costs from the CardUpgrades XML. The
 * Cache object is read and written as JSON in a per-player file named with the id from the global
 * Cache singleton. LoadCache must run before UpdateCards or SaveCache uses it.
 */
using UnityEngine;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Xml;

public class Player : SingletonMonoBehaviour<Player>
{
    #region Addintional classes
    #region Descriprion from Meta
    /// <summary>
    /// Player profile as sent by the server. Nullable faceId and skinId allow those values to be
    /// absent from the JSON.
    /// </summary>
    public class SelfInfo
    {
        [DefaultValue((string)null)] public string nickname;

        [JsonProperty("face_id")] 
        public int? faceId;

        [JsonProperty("skin_id")] 
        public int? skinId;

        [JsonProperty("free_personalizations")]
        public int freePersonalizations;

        public int level;

        public int exp;

        public int wins;

        public int loses;

        public int draws;

        public int rating;

        [JsonProperty("active_deck")]
        public int activeDeck;

        [JsonProperty("finished_tutor_missions")]
        public List<int> finishedTutorMissions;

        [JsonProperty("is_tutorial_finished")]
        public bool isTutorialFinished;

        [JsonProperty("battles_before_arena")]
        public int battlesBeforeArena;

        [JsonProperty("country_code")]
        public string countryCode;

        [JsonProperty("max_rating")]
        public int maxRating;

        [JsonProperty("free_daily_change_quests")]
        public int freeDailyChangeQuests;

        [JsonProperty("daily_change_quests_start_time")]
        public DateTime dailyChangeQuestsStartTime;

        /// <summary>
        /// A null nickname and the placeholder "UnknownPlayer" both count as not yet changed.
        /// </summary>
        public bool IsNickNameChanged { get { return nickname != null && nickname != "UnknownPlayer"; } }       
    }    

    public class BattleServiceInfo
    {
        [JsonProperty("battle_id")]
        public string battleId;
        
        [JsonProperty("battle_token")]
        public string battleToken;
        
        [JsonProperty("service_info")]
        public string serviceInfo;
    }
    
    public class Money
    {
        [JsonProperty("currency_id")]
        public int currencyId;
        
        public int value;        
    }

    public class Card
    {
		public int id;
        public int level;
        /// <summary>
        /// Read from the JSON field amount. UpdateCards turns this lifetime total into the count
        /// left after upgrades, using CalculateAmount.
        /// </summary>
        [JsonProperty("amount")]
        public int totalAmount;
    }

    public class Chest
    {
        public int type;
        public string status;

        [JsonProperty("unlock_time")]
        public DateTime unlockTime;

        [JsonProperty("slot_id")]
        public int slotId;
    }

    public class Quest
    {
        [JsonProperty("slot_id")]
        public int slotId;

        [JsonProperty("quest_id")]
        public int? id;

        public int difficulty;

        [JsonProperty("value")]
        public int currentValue;

        [JsonProperty("need_value")]
        public int neededValue;

        [JsonProperty("reward_id")]
        public int rewardId;

        [JsonProperty("last_quest_appearance")]
        public DateTime lastQuestAppearance;

        /// <summary>
        /// Has no JsonProperty, so Json.NET matches it by its own name.
        /// </summary>
        public DateTime newQuestAppearance;
    }

    public class Deck
    {
        public int id;
        public List<int> cards;
    }
    #endregion

    public class State
    {
        [JsonProperty("player_status")]
        public string status;
        
        [JsonProperty("battle_service_info")]
        public BattleServiceInfo battleServiceInfo;
        
        [JsonProperty("player_info")] 
        public SelfInfo selfInfo;

        [JsonProperty("player_money")]
        public List<Money> moneys;

        [JsonProperty("player_cards")]
        public List<Card> cards;

        [JsonProperty("player_decks")]
        public List<Deck> decks;        
    }

    public class ShopCards
    {
        [JsonProperty("cards_info")] 
        public List<ShopCard> cards;

        [JsonProperty("last_generation_time")] 
        public DateTime lastGeneratedTime;
    }

    public class ShopCard
    {
        [JsonProperty("purchased_amount")] 
        public int purchasedAmount;

        [JsonProperty("card_id")] 
        public int cardId;
    }

    /// <summary>
    /// Client-side flags saved to the per-player cache file, not to the server. The field
    /// initializers supply the values used when LoadCache finds no file.
    /// </summary>
    public class Cache
    {
        public bool disableBots;
        public bool cardsPageVisited;
        public bool defendedByFacebook;
        public int collisionTutorialPlayed; 
        public bool changeCardTutorialShowed;
        public int deckChangingApproachesCount;
        public bool enteredBattleArena;
       
        public int currentDeck = 1;
        /// <summary>
        /// UpdateCards flags a card as new when its id is missing from this list, so ids 2 and 9
        /// start out as not new.
        /// </summary>
        public List<int> newCards = new List<int> { 2, 9 };
        public List<int> questSlotsProgress = new List<int>();
        public List<int> shownNews = new List<int>();
        public bool isSoundOn = true;
        public bool isMusicOn = true;
        public bool downPanelActive = true;
    }

    public class News
    {
        public string subject;
        public string body;
        public int id;
        [JsonProperty("image_url")]
        public string imageUrl;
        public DateTime date;
        [JsonProperty("locale_id")]
        public int localeId;
    }
    #endregion
    
    #region Data
    #region Constants
    public const string GOOGLE_PLAY_ACCESS_TYPE = "android";
    public const string ITUNES_ACCESS_TYPE = "ios";
    public const string FACEBOOK_ACCESS_TYPE = "facebook";
    public const string DEFAULT_ACCESS_TYPE = "unknown";
    #endregion
    #region From Meta
    /// <summary>
    /// Null until set and again after Clear; InBattle checks for that before reading it.
    /// </summary>
    public State state;
    public List<News> news = new List<News>();
    public Cache cache;   
    public List<Quest> quests = new List<Quest>();
    public List<Chest> chests = new List<Chest>();
    public List<TutorialEnemyReplica> showedEnemyReplicas = new List<TutorialEnemyReplica>();
    #endregion
    #region For UI    
    /// <summary>
    /// UI view of owned cards, keyed by card id, filled and refreshed by UpdateCards.
    /// </summary>
    public SerializableDictionary<int, CardState> foundCards = new SerializableDictionary<int, CardState>();
    public ShopCards shopCards;
    #endregion
    #region Session data
    public int id;
    public string sessionId;
    public string metaGameUrl;
    #endregion
    #endregion

    #region Logic
    #region Chests       
    /// <summary>
    /// Negative types map to icon 1, and any other value is returned as is. For example, -2 gives 1
    /// and 3 gives 3.
    /// </summary>
    public int GetChestIconType(int type)
    {                       
        if (type < 0)
        {
            return 1;
        }
        return type;        
    }            
    #endregion
    #region Common objects work
    public bool IsFirstTutorialMission()
    {
        // True until the server lists at least one finished tutorial mission. Needs state and
        // selfInfo to be loaded.
        return state.selfInfo.finishedTutorMissions.Count == 0;
    }

    public static bool InBattle
    {
        // Can be read at any time: false unless the Player instance exists, state is loaded and
        // state carries battle service info.
        get { return SingletonMonoBehaviour<Player>.DoesInstanceExist() && SingletonMonoBehaviour<Player>.Instance.state != null && SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo != null;}
    }

    public string GetCacheFilePath()
    {
        // global:: is needed because the nested Player.Cache class would otherwise shadow the
        // top-level Cache singleton that supplies playerId. For example, playerId 42 on Android
        // gives persistentDataPath/Android/PlayerCache_42.
        string fileName = string.Format("PlayerCache_{0}", SingletonMonoBehaviour<global::Cache>.Instance.state.playerId);
        string pathToDirectory = Path.Combine(Application.persistentDataPath, Application.platform.ToString());
        string filePath = Path.Combine(pathToDirectory, fileName);
        return filePath;
       
    }

    /// <summary>
    /// Resets session fields and collections. news, id and the cache file on disk are left as they
    /// are.
    /// </summary>
    public void Clear()
    {
        state = null;
        cache = null;
        shopCards = null;
        sessionId = string.Empty;
        metaGameUrl = string.Empty;
        quests = new List<Quest>();
        chests = new List<Chest>();
        showedEnemyReplicas = new List<TutorialEnemyReplica>();
        foundCards = new SerializableDictionary<int, CardState>();
        // Deletes every PlayerPrefs key of the app, not only this player's keys.
        PlayerPrefs.DeleteAll();
    }

    /// <summary>
    /// Creates the platform folder if it is missing; LoadCache must have run so that cache is not
    /// null.
    /// </summary>
    public void SaveCache()
    {
        // Each save overwrites the whole file with the current cache.
        string json = JsonConvert.SerializeObject(cache);
        string filePath = GetCacheFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// A missing file yields a fresh Cache with default values. An existing file replaces cache
    /// entirely with what was saved.
    /// </summary>
    public void LoadCache()
    {
        string filePath = GetCacheFilePath();
        if(File.Exists(filePath))
        {
            string json = File.ReadAllText(filePath);
            cache = JsonConvert.DeserializeObject<Cache>(json);
        }
        else
        {
            cache = new Cache();
        }
    }

    public bool ChestsInProgress()
    {
        // Reads the singleton instance rather than this. Returns true when some chest is
        // "in_progress" and its unlock time is still later than the server clock.
        return SingletonMonoBehaviour<Player>.Instance.chests.Find(c => c.status == "in_progress" && c.unlockTime > SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime) != null;
    }

    #endregion
    #region Cards
    /// <summary>
    /// Merges server cards into foundCards. Known ids are updated in place, and new ids get a full
    /// entry with rarity from Balance. Each card from state is set to Collection before the first
    /// deck's cards are set to Deck. Needs state and cache to be loaded.
    /// </summary>
    public void UpdateCards()
    {
        
        for (int i = 0; i < state.cards.Count; i++)
        {

          
            // Rarity is kept from when the card was first added. Only the new flag, level, count
            // and place are refreshed.
            if(foundCards.ContainsKey(state.cards[i].id))
            {
                CardState forUpdate = foundCards[state.cards[i].id];
                forUpdate.isNew = !cache.newCards.Contains(forUpdate.id);
                forUpdate.level = state.cards[i].level;         
                forUpdate.count = CalculateAmount(state.cards[i].totalAmount, (int)forUpdate.rarity, forUpdate.level);
                forUpdate.place = CardPlace.Collection;
                // The entry is written back after the local copy is edited, so the change holds
                // even if CardState is a value type.
                foundCards[(state.cards[i].id)] = forUpdate;
                continue;
            }

            CardState cardState = new CardState();
            cardState.id = state.cards[i].id;
            cardState.isNew = !cache.newCards.Contains(cardState.id);
            cardState.level = state.cards[i].level;
            cardState.rarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(state.cards[i].id);         
            cardState.count = CalculateAmount(state.cards[i].totalAmount, (int)cardState.rarity, cardState.level);
            cardState.place = CardPlace.Collection;           
            foundCards.Add(state.cards[i].id, cardState);
        }

        // Only decks[0] marks Deck placement. Each of its card ids must already be in foundCards,
        // or the lookup throws KeyNotFoundException.
        if (state.decks.Count > 0)
        {
            for (int i = 0; i < state.decks[0].cards.Count; i++)
            {
                if(foundCards[state.decks[0].cards[i]].place != CardPlace.Deck)
                {
                    CardState forUpdate = foundCards[state.decks[0].cards[i]];
                    forUpdate.place = CardPlace.Deck;
                    foundCards[state.decks[0].cards[i]] = forUpdate;
                }               
            }
        }
    }

    /// <summary>
    /// Subtracts the need_amount of each upgrade step, from level 2 up to level, from the card's
    /// lifetime total; level 1 or below returns totalAmount unchanged. For example, a total of 30
    /// at level 3 with step costs 2 and 4 gives 30 - 2 - 4 = 24.
    /// </summary>
    public int CalculateAmount(int totalAmount, int rarity, int level)
    {
        int amount = totalAmount;
        for (int i = 2; i <= level; i++)
        {
            // For rarity 1 at step 2 this gives row[@type=1 and @level=2], the CardUpgrades row
            // for that rarity and level.
            string path = string.Format("row[@type={0} and @level={1}]", rarity, i);
            XmlNode needCount = SingletonMonoBehaviour<Balance>.Instance.Docs["CardUpgrades"].SelectSingleNode(path);
            amount -= needCount.GetInt("need_amount");
        }
        return amount;          
    }
    #endregion
    #endregion
} 
