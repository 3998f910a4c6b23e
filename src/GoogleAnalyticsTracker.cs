/*
 * Turns game analytics events into Google Analytics hits through the IAnalytics interface.
 * LogEvent picks a category, action, label and integer value for each AnalyticsEvent. It reads
 * event details from the optional dictionary by fixed string keys and player data from
 * Player.Instance.state, and collects custom dimensions keyed by index. After the switch it builds
 * one EVENT hit on GoogleAnalytics.Client, attaches every collected dimension, logs a debug line
 * and sends the hit; a completed purchase also sends a separate TRANSACTION hit first. The only
 * state kept between calls is a counter that turns the first TrackBattleOrMetaGameReady call into
 * a GameInit event.
 */
using System.Collections.Generic;
using System.Text;

public class GoogleAnalyticsTracker : IAnalytics
{
    /// <summary>
    /// Counts TrackBattleOrMetaGameReady calls on this instance. Only the value 0 triggers
    /// GameInit, so that path sends GameInit at most once per tracker instance; GameInit events
    /// logged directly are not counted here.
    /// </summary>
    private int readyBattleOrMetaGameCount = 0;

    #region IAnalytics implementation

    /// <summary>
    /// The appId argument is not used, and LogEvent does not depend on anything set here, because
    /// each hit is built on GoogleAnalytics.Client fetched inside LogEvent.
    /// </summary>
    public void Init(string appId)
    {
        //Особых действий при инициализации сервиса не требуется.
    }

    /// <summary>
    /// Sends at most one event hit per call. dict may be null only for cases that read no keys:
    /// GameStart, SDKInits, GameInit, TutorialComplete, StartMatchmaking, CancelMatchmaking,
    /// BattleReconnected, ActivateRageCell and TrackBattleOrMetaGameReady. For other handled
    /// events, a null dict or a missing key throws. Each stored value must unbox to the exact type
    /// cast, so a boxed long under an int key throws InvalidCastException.
    /// </summary>
    public void LogEvent(AnalyticsEvent analyticsEvent, IDictionary<string, object> dict = null)
    {
        string eventCategory = null;
        string eventAction = null;
        string eventLabel = null;
        int eventValue = 0;

        // Maps dimension index to text. Add throws ArgumentException on a repeated index, so a
        // case must not add indices 5 to 8 once the shared block has filled them, and must not add
        // the same index twice.
        Dictionary<int, string> customDimentions = new Dictionary<int, string>();
        
        // GameStart, SDKInits and Error skip this block, so those events never read player state.
        // For any other event logged while the state is null, dimensions 5 to 8 stay absent.
        if (analyticsEvent != AnalyticsEvent.GameStart &&
            analyticsEvent != AnalyticsEvent.SDKInits &&
            analyticsEvent != AnalyticsEvent.Error &&
            Player.Instance.state != null)
        {
            // Dimensions 5 and 6 both start at the current level. Only PlayerLevelUp replaces 6
            // with the new level, and BattleStarted reads 6 back as its event value.
            int currentLevel = Player.Instance.state.selfInfo.level;
            int crystalsCount = Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gems).value;
            int coinsCount = Player.Instance.state.moneys.Find(m => m.currencyId == (int)CurrencyId.Gold).value;

            customDimentions.Add(5, currentLevel.ToString()); //level_from
            customDimentions.Add(6, currentLevel.ToString()); //level_to
            customDimentions.Add(7, crystalsCount.ToString()); //crystal_count
            customDimentions.Add(8, coinsCount.ToString()); //coin_count

        }

        // Each case fills the four event fields and its own dimensions, then breaks to the shared
        // sending code below. TrackBattleOrMetaGameReady and events without a case return early
        // and send no event hit of their own.
        switch (analyticsEvent)
        {
            case AnalyticsEvent.GameStart: //open_game
                eventCategory = "Gameplay";
                eventAction = "Start";
                eventLabel = "Game";
                eventValue = 0;
                break;
            case AnalyticsEvent.SDKInits: //connect_server
                eventCategory = "Tech";
                eventAction = "Init";
                eventLabel = "Sdk";
                eventValue = 0;
                break;
            case AnalyticsEvent.GameInit: //connect_server
                eventCategory = "Tech";
                eventAction = "Init";
                eventLabel = "Game";
                eventValue = 0;

                // join_state is always sent as 0, and dimensions 3 and 4 carry fixed text rather
                // than device data.
                int joinState = 0;
                customDimentions.Add(1, joinState.ToString()); //join_state
                customDimentions.Add(2, Player.Instance.id.ToString());
                customDimentions.Add(3, "No advertizing identifier"); //advertiser_id
                customDimentions.Add(4, "No info about rooted/not rooted"); //not_rooted (0 - false)
                customDimentions.Add(20, Localizator.language.ToString()); //language
                break;
            case AnalyticsEvent.TrackBattleOrMetaGameReady:
                // Only the first call reaches GameInit, which runs as a full recursive LogEvent
                // and sends its own hit. This call then counts itself and returns without sending
                // anything further.
                if (readyBattleOrMetaGameCount == 0)
                    LogEvent(AnalyticsEvent.GameInit, dict);
                readyBattleOrMetaGameCount++;
                return;
            case AnalyticsEvent.TutorialComplete: //tutorial_end
                eventCategory = "Tutorial";
                eventAction = "Finish";
                eventLabel = "MainTutorial";
                eventValue = 5;
                break;
            case AnalyticsEvent.ShowShopScreen: //proposal_show
                // The origin arrives as a boxed int and is cast to the enum, whose name becomes
                // the label. An int with no named member prints as its digits instead.
                ShopScreenOrigin screenOrigin = (ShopScreenOrigin)((int)dict["ShopScreenOrigin"]);
                eventCategory = "Shop";
                eventAction = "Open";
                eventLabel = screenOrigin.ToString();
                eventValue = 1;
                break;
            case AnalyticsEvent.StartPurchase:
            case AnalyticsEvent.RejectPurchase:
            case AnalyticsEvent.ReturnPurchase:
            case AnalyticsEvent.CompletePurchase:
                // The four purchase events share this code. The label names the stage, PurchaseId
                // becomes both the event label and dimension 9, and the value stays 0 for every
                // stage except completion.
                string purchaseId = (string)dict["PurchaseId"];
                int premiumCurrencyCount = 0;
				string label = string.Empty;
				if (analyticsEvent == AnalyticsEvent.StartPurchase) {
					label = "Start";
				} else if (analyticsEvent == AnalyticsEvent.RejectPurchase) {
                    // string.Format prints a null RejectReason as empty text, giving Reject_. A
                    // missing RejectReason key still throws.
                    label = string.Format("Reject_{0}", dict["RejectReason"]);
				} else if (analyticsEvent == AnalyticsEvent.ReturnPurchase) {
					label = "Return";
                } else if (analyticsEvent == AnalyticsEvent.CompletePurchase) {
                    label = "Finish";
                    // The value is the price in hundredths, truncated: 4.99 gives 499 and 4.995
                    // also gives 499. A product beyond the int range throws OverflowException,
                    // because decimal-to-int casts are always checked.
                    decimal localizedPrice = (decimal)dict["LocalizedPrice"];
                    int pp = (int)(localizedPrice*100);
                    premiumCurrencyCount = pp;
                    string currencyIsoCode = (string)dict["IsoCurrencyCode"];
                    customDimentions.Add(22, currencyIsoCode); //currency
                    // A separate TRANSACTION hit carrying the price, SKU, name and currency is
                    // built and sent here, before the event hit below is created. A completion
                    // therefore produces two hits.
                    GoogleAnalyticsClient client = GoogleAnalytics.Client;
                    client.CreateHit(GoogleAnalyticsHitType.TRANSACTION);
                    // Revenue and product price are sent as the full-unit float, while the event
                    // value uses the truncated hundredths computed above.
                    client.SetTransactionRevenue((float)localizedPrice);
                    client.SetProductCategory(1, "Gems");
                    client.SetProductSKU(1, purchaseId);
                    client.SetSetProductName(1, purchaseId);
                    client.SetProductPrice(1, (float)localizedPrice);
                    client.SetCurrencyCode(currencyIsoCode);
                    client.Send();
                    UnityEngine.Debug.Log(string.Format("Send Transaction Hit, purchaseId : {0}, price : {1}", purchaseId, pp));
                }
                eventCategory = "Shop";
                eventAction = label;
                eventLabel = purchaseId;
                eventValue = premiumCurrencyCount;
                customDimentions.Add(9, purchaseId); //gem_pack_id_start
                break;
            case AnalyticsEvent.RateGame: //rate_review
                eventCategory = "Feature";
                eventAction = "Rate";
                eventLabel = (string)dict["State"];
                eventValue = 0;
                break;
            case AnalyticsEvent.PushSupport: //support_push
                eventCategory = "Feature";
                eventAction = "Support";
                eventLabel = (string)dict["SourceId"];
                eventValue = 0;
                break;
            case AnalyticsEvent.SocialLoginAccept:
                eventCategory = "Social";
                eventAction = "Login";
                eventLabel = (string)dict["SocialNet"];
                eventValue = 0;
                break;
            case AnalyticsEvent.SocialLoginDiscard:
                eventCategory = "Social";
                eventAction = "Reject";
                eventLabel = (string)dict["SocialNet"];
                eventValue = 0;
                break;
            // The amount spent becomes the event value, and the label encodes what it was spent
            // on.
            case AnalyticsEvent.CoinsSpended:
                int coinsSpended = (int)dict["CoinsSpended"];
                CoinsSpendingTarget cTarget = (CoinsSpendingTarget)(int)dict["CoinsSpendingTarget"];
                string cLabel = string.Empty;
                // Only the upgrade and buy targets get a label, e.g. card 5 upgraded to level 3
                // gives upgrade_card_5_to_lvl_3. Any other target leaves the label empty but the
                // hit is still sent.
                if (cTarget == CoinsSpendingTarget.UpgradeCard)
                    cLabel = string.Format("upgrade_card_{0}_to_lvl_{1}", dict["CardId"], dict["CardLevel"]);
                else if (cTarget == CoinsSpendingTarget.BuyCard)
                    cLabel = string.Format("buy_card_{0}", dict["CardId"]);
                eventCategory = "Spending";
                eventAction = "Coins";
                eventLabel = cLabel;
                eventValue = coinsSpended;
                break;
            case AnalyticsEvent.CrystalSpended:
                int crystalsSpended = (int)dict["CrystalsSpended"];
                CrystalsSpendingTarget crTarget = (CrystalsSpendingTarget)(int)dict["CrystalsSpendingTarget"];
                string crLabel = string.Empty;
                // Each target reads its own key, if it has one. A target not listed here leaves
                // the label empty.
                if (crTarget == CrystalsSpendingTarget.BuyCard)
                    crLabel = string.Format("buy_chest_{0}", dict["ChestId"]);
                else if (crTarget == CrystalsSpendingTarget.BuyCoinsPack)
                    crLabel = string.Format("buy_coins_pack_{0}", dict["CoinsPackId"]);
                else if (crTarget == CrystalsSpendingTarget.ExchangeIfNotEnoughCoins)
                    crLabel = string.Format("exchange_crystals_if_not_enough_coins");
                else if (crTarget == CrystalsSpendingTarget.UnlockChest)
                    crLabel = string.Format("unlock_chest_{0}", dict["ChestId"]);
                else if (crTarget == CrystalsSpendingTarget.RefreshQuest)
                    crLabel = string.Format("refresh_quests");
                else if (crTarget == CrystalsSpendingTarget.ChangeAvatar)
                    crLabel = string.Format("change_avatar");
                eventCategory = "Spending";
                eventAction = "Crystals";
                eventLabel = crLabel;
                eventValue = crystalsSpended;
                break;
            case AnalyticsEvent.CoinsEarned:
                int coinsCount = (int)dict["CoinsCount"];
                CoinsSource cSource = (CoinsSource)(int)dict["CoinsSource"];
                string cLabelE = string.Empty;
                // QuestReward with QuestId 12 gives quest_12_reward. Sources not listed leave the
                // label empty, and the earned amount is the value.
                if (cSource == CoinsSource.BattleReward)
                    cLabelE = string.Format("battle_reward");
                else if (cSource == CoinsSource.QuestReward)
                    cLabelE = string.Format("quest_{0}_reward", dict["QuestId"]);
                else if (cSource == CoinsSource.BoughtInShop)
                    cLabelE = string.Format("bought_pack_{0}_in_shop", dict["CoinsPackId"]);
                else if (cSource == CoinsSource.CrystalsExchangedIfNotEnough)
                    cLabelE = string.Format("{0}_crystals_exchanged_if_not_enough", dict["CrystalsCount"]);
                eventCategory = "Earning";
                eventAction = "Coins";
                eventLabel = cLabelE;
                eventValue = coinsCount;
                break;
            case AnalyticsEvent.CrystalsEarned:
                int crystalCount = (int)dict["CrystalsCount"];
                CrystalSource csrsSource = (CrystalSource)(int)dict["CrystalsSource"];
                string crLabelE = string.Empty;
                // Pack ids are wrapped in square brackets, e.g. bought_pack_[3]_in_shop, unlike
                // the coin label. Other sources give an empty label.
                if (csrsSource == CrystalSource.QuestReward)
                    crLabelE = string.Format("quest_{0}_reward", dict["QuestId"]);
                else if (csrsSource == CrystalSource.BoughtInShop)
                    crLabelE = string.Format("bought_pack_[{0}]_in_shop", dict["CrystalsPackId"]);
                eventCategory = "Earning";
                eventAction = "Crystals";
                eventLabel = crLabelE;
                eventValue = crystalCount;
                break;
            case AnalyticsEvent.StartMatchmaking:
                eventCategory = "Gameplay";
                eventAction = "Matching";
                eventLabel = "Start";
                eventValue = 0;
                break;
            case AnalyticsEvent.CancelMatchmaking:
                eventCategory = "Gameplay";
                eventAction = "Matching";
                eventLabel = "Canceled";
                eventValue = 0;
                break;
            case AnalyticsEvent.BattleStarted:
                BattleType btype = (BattleType)(int)dict["BattleType"];
                Dictionary<BattleItem, int> battleDeck = (Dictionary<BattleItem, int>)dict["BattleDeck"];
                StringBuilder deckStr = new StringBuilder();
                // Serialises the deck as cardId,level pairs, each followed by ';', in the
                // dictionary's enumeration order. Cards 3 at level 2 and 7 at level 1 give
                // 3,2;7,1; before trimming.
                foreach (KeyValuePair<BattleItem, int> kvp in battleDeck)
                {
                    int cardId = (int)kvp.Key;
                    int level = kvp.Value;
                    deckStr.Append(string.Format("{0},{1};", cardId, level));
                }
                string result = deckStr.ToString();
                // Drops the trailing ';', giving 3,2;7,1. An empty deck yields an empty string and
                // Remove(-1, 1) throws ArgumentOutOfRangeException, so the deck must hold at least
                // one card.
                result = result.Remove(result.Length - 1, 1);
                int rating = Player.Instance.state.selfInfo.rating;
                eventCategory = "Battle";
                eventAction = "Start";
                eventLabel = btype.ToString();
                // The value is the current player level read back from dimension 6. That entry
                // exists only when the shared block ran, so without player state this lookup
                // throws KeyNotFoundException.
                eventValue = int.Parse(customDimentions[6]);
                // The battle token from player state is sent as the battle id, here and in every
                // in-battle event below.
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken); //battle_id
                customDimentions.Add(11, result); //deck_hash
                customDimentions.Add(12, rating.ToString()); //rating_my
                break;
            case AnalyticsEvent.BattleReconnected:
                eventCategory = "Battle";
                eventAction = "Reconnects";
                eventLabel = "Reconnect";
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken); //battle_id
                break;
            case AnalyticsEvent.BattleEnded:
                BattleResult battleResult = (BattleResult)(int)dict["BattleResult"];
                int turnsCount = (int)dict["BattleTurnsCount"];
                int newRating = (int)dict["NewRating"];
                int ratingMy = Player.Instance.state.selfInfo.rating;
                eventCategory = "Battle";
                eventAction = "End";
                eventLabel = battleResult.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken); //battle_id
                // Dimension 12 carries the rating from the payload here, not the one held in
                // player state.
                customDimentions.Add(12, newRating.ToString()); //new_rating
                customDimentions.Add(13, turnsCount.ToString());
                break;
            case AnalyticsEvent.ShowBattleCardInfoTooltip:
                int cardId1 = (int)dict["CardId"];
                eventCategory = "Battle";
                eventAction = "Tooltips";
                eventLabel = cardId1.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                break;
            case AnalyticsEvent.ActivateOwnCard:
                int cardId2 = (int)dict["CardId"];
                int cardLevel2 = (int)dict["CardLevel"];
                // Luck is sent as True or False in dimension 16, and the rage count becomes the
                // event value.
                bool luck = (bool)dict["Luck"];
                int rage = (int)dict["RageCount"];
                eventCategory = "Battle";
                eventAction = "ActivateCard";
                eventLabel = cardId2.ToString();
                eventValue = rage;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                customDimentions.Add(14, cardId2.ToString());//cards_id
                customDimentions.Add(15, cardLevel2.ToString()); //cards_level
                customDimentions.Add(16, luck.ToString());
                break;
            case AnalyticsEvent.ActivateRageCell:
                eventCategory = "Battle";
                eventAction = "ActivateCell";
                eventLabel = "Rage";
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                break;
            case AnalyticsEvent.DestroyOpponentCell:
                int cardId3 = (int)dict["CardId"];
                eventCategory = "Battle";
                eventAction = "DestroyOppCard";
                eventLabel = cardId3.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                break;
            
            case AnalyticsEvent.BattleCollisionForCard:
                int cardId4 = (int)dict["CardId"];
                eventCategory = "Battle";
                eventAction = "CardCollision";
                eventLabel = cardId4.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                break;
            case AnalyticsEvent.BattleEmoji:
                int emojiS = (int)dict["EmojiId"];
                eventCategory = "Battle";
                eventAction = "UseEmoji";
                eventLabel = emojiS.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                break;
            case AnalyticsEvent.ApplyDamage:
                int cardId5 = (int)dict["CardId"];
                int cardLevel = (int)dict["CardLevel"];
                bool luck2 = (bool)dict["Luck"];
                // Sends the most dimensions of any case: battle id, plus card, level, luck, delta,
                // modifier text and rage coefficient at 14 to 18 and 21.
                int rageCoef = (int)dict["RageCoef"];
                int delta = (int)dict["Delta"];
                string modificatorsStr = (string)dict["PowerModificators"];
                eventCategory = "Battle";
                eventAction = "ApplyCardDamageEffect";
                eventLabel = cardId5.ToString();
                eventValue = 0;
                customDimentions.Add(10, Player.Instance.state.battleServiceInfo.battleToken);
                customDimentions.Add(14, cardId5.ToString());//cards_id
                customDimentions.Add(15, cardLevel.ToString()); //cards_level
                customDimentions.Add(16, luck2.ToString());
                customDimentions.Add(17, delta.ToString());
                customDimentions.Add(18, modificatorsStr);
                customDimentions.Add(21, rageCoef.ToString());
                break;
            case AnalyticsEvent.ChestOpened:
                int chestId = (int)dict["ChestId"];
                ChestSource chestSource = (ChestSource)(int)dict["ChestSource"];
                eventCategory = "Chest";
                eventAction = "Open";
                // The label is the lowercase source name, and the value is the chest id itself.
                eventLabel = chestSource.ToString().ToLower();
                eventValue = chestId;
                customDimentions.Add(19, chestId.ToString());
                break;
            case AnalyticsEvent.ChestDeleted:
                int chestId2 = (int)dict["ChestId"];
                eventCategory = "Chest";
                eventAction = "Delete";
                eventLabel = chestId2.ToString();
                eventValue = 0;
                customDimentions.Add(19, chestId2.ToString());
                break;
            case AnalyticsEvent.ChestEarnedAfterBattle:
                int chestId3 = (int)dict["ChestId"];
                eventCategory = "Chest";
                eventAction = "Earning";
                eventLabel = chestId3.ToString();
                eventValue = 0;
                customDimentions.Add(19, chestId3.ToString());
                break;
            case AnalyticsEvent.CardEarned:
                int cardId6 = (int)dict["CardId"];
                int cardsCount = (int)dict["CardsCount"];
                CardSource receiveType = (CardSource)(int)dict["CardSource"];
                // Any source other than Shop is treated as a chest and needs a ChestId entry. For
                // example, chest 4 gives action from_chest_4, with the card id as label and the
                // card count as value.
                string label3 = receiveType == CardSource.Shop ? "from_shop" : string.Format("from_chest_{0}", dict["ChestId"]);
                eventCategory = "CardEarning";
                eventAction = label3;
                eventLabel = cardId6.ToString();
                eventValue = cardsCount;
                customDimentions.Add(14, cardId6.ToString());//cards_id
                break;
            case AnalyticsEvent.CardUpgrade:
                int cardId7 = (int)dict["CardId"];
                int newCardLevel = (int)dict["NewCardLevel"];
                eventCategory = "CardUpgrade";
                eventAction = "Upgrade";
                eventLabel = cardId7.ToString();
                eventValue = newCardLevel;
                customDimentions.Add(14, cardId7.ToString());//cards_id
                customDimentions.Add(15, newCardLevel.ToString()); //cards_level
                break;
            case AnalyticsEvent.PlayerLevelUp:
                int newPlayerLevel = (int)dict["NewPlayerLevel"];
                eventCategory = "Gameplay";
                eventAction = "PlayerLvlUp";
                eventLabel = newPlayerLevel.ToString();
                eventValue = 0;
                // The indexer sets or adds, so this works whether or not the shared block filled
                // dimension 6. Dimension 5 keeps the level read from player state, while 6 takes
                // the payload level.
                customDimentions[6] = newPlayerLevel.ToString();
                break;
            case AnalyticsEvent.EarningExp:
                ExpSource expSource = (ExpSource)(int)dict["ExpSource"];
                int playerExpCount = (int)dict["ExpCount"];
                string expLabel = string.Empty;
                // CardId and QuestId are unboxed to int before formatting, so both must be boxed
                // ints. Other sources leave the label empty.
                if (expSource == ExpSource.UpgradeCard)
                    expLabel = string.Format("from_upgrade_card_{0}", (int)dict["CardId"]);
                else if (expSource == ExpSource.FinishQuest)
                    expLabel = string.Format("from_finish_quest_{0}", (int)dict["QuestId"]);
                eventCategory = "Gameplay";
                eventAction = "EarningExp";
                eventLabel = expLabel;
                eventValue = playerExpCount;
                break;
            case AnalyticsEvent.ShowCardInfoWindow:
                int cardId8 = (int)dict["CardId"];
                eventCategory = "Gameplay";
                eventAction = "ShowCardInfo";
                eventLabel = cardId8.ToString();
                eventValue = 0;
                customDimentions.Add(14, cardId8.ToString());//cards_id
                break;
            case AnalyticsEvent.BattleCardPanel:
                BattleCardPanelActions action = (BattleCardPanelActions)(int)dict["Action"];
                eventCategory = "Battle";
                // The action becomes CardsPanel_ followed by the enum name, and the label is left
                // empty.
                eventAction = string.Format("CardsPanel_{0}", action.ToString());
                eventLabel = string.Empty;
                eventValue = 0;
                break;
            case AnalyticsEvent.FirstDeckChange:
                int cardId9 = (int)dict["CardId"];
                eventCategory = "Gameplay";
                eventAction = "FirstChangeDeck";
                eventLabel = cardId9.ToString();
                eventValue = 0;
                // Finds the deck whose id matches the cached current deck. Each of its cards is
                // then paired with its level from the player's card list, in the deck's list
                // order.
                Player.Deck playerDeck = Player.Instance.state.decks.Find(d => d.id == Player.Instance.cache.currentDeck);
                StringBuilder deckStr2 = new StringBuilder();
                foreach (int cardId10 in playerDeck.cards)
                {
                    int level = Player.Instance.state.cards.Find(c => c.id == cardId10).level;
                    deckStr2.Append(string.Format("{0},{1};", cardId10, level));
                }
                string result2 = deckStr2.ToString();
                // Uses the same trailing-separator trim as BattleStarted; an empty deck makes
                // Remove throw.
                result2 = result2.Remove(result2.Length - 1, 1);
                customDimentions.Add(11, result2);
                break;
            case AnalyticsEvent.TutorialStepComplete:
                int mainStepId = (int)dict["MainStepId"];
                eventCategory = "Tutorial";
                eventAction = "CompleteMainStep";
                eventLabel = mainStepId.ToString();
                eventValue = 0;
                break;
            case AnalyticsEvent.TutorialBubbleSkiped:
                float t = (float)dict["Time"];
                TutorialEnemyReplica replica = (TutorialEnemyReplica)(int)dict["Replica"];
                eventCategory = "Tutorial";
                eventAction = "SkipBubble";
                eventLabel = replica.ToString();
                // The time is truncated toward zero for the value: 3.7 gives 3.
                eventValue = (int)t;
                break;
            case AnalyticsEvent.Error:
                ErrorSource source = (ErrorSource)(int)dict["Source"];
                string errorMessage = (string)dict["Message"];
                int errorCode = 0;
                // Code wins over Type when both are present, and with neither the value stays 0.
                // Source and Message are always required.
                if (dict.ContainsKey("Code"))
                    errorCode = (int)dict["Code"];
                else if (dict.ContainsKey("Type"))
                    errorCode = (int)dict["Type"];
                eventCategory = "Error";
                eventAction = source.ToString();
                eventLabel = errorMessage;
                eventValue = errorCode;
                break;
            // Events without a case are only written to the local log, and no hit is sent.
            default:
                UnityEngine.Debug.Log(string.Format("Unhandled analytics event by google tracker : {0}", analyticsEvent));
                return;
        }

        // Shared sending path: one EVENT hit gets the four fields, then every collected dimension,
        // and Send runs last so the hit carries all of them.
        GoogleAnalyticsClient googleClient = GoogleAnalytics.Client;
        googleClient.CreateHit(GoogleAnalyticsHitType.EVENT);
        googleClient.SetEventCategory(eventCategory);
        googleClient.SetEventAction(eventAction);
        googleClient.SetEventLabel(eventLabel);
        googleClient.SetEventValue(eventValue);

        string dimensions = string.Empty;
        // Dimensions go to the hit and into a readable list for the log line, such as [5]=3 [6]=3
        // [7]=120 [8]=500, in the dictionary's enumeration order.
        foreach (KeyValuePair<int, string> kvp in customDimentions)
        {
            googleClient.SetCustomDimension(kvp.Key, kvp.Value);
            dimensions += string.Format("[{0}]={1}", kvp.Key, kvp.Value);
            dimensions += " ";
        }

        // CALV lists category, action, label and value, joined by dashes, followed by the
        // dimension list.
        string logLine = string.Format("ANALYTICS EVENT, Name : {0}, CALV : {1}-{2}-{3}-{4}, Params : {5} ",
            analyticsEvent, eventCategory, eventAction, eventLabel, eventValue, dimensions);
        UnityEngine.Debug.Log(logLine);

        googleClient.Send();
        return ;
    }


    #endregion
}
