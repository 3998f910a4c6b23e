/*
 * Gives the game client one scene-wide gateway to its server. Every method that returns an
 * HttpRequest follows the same steps. It builds a JSON payload that starts with
 * Player.Instance.sessionId, read at call time, and creates the request for an endpoint under
 * rootUrl. It then attaches the caller's handlers through BindRequest, sends at once and returns
 * the request already in flight. Matchmaking uses a WebSocketPipe kept in wsp instead, and Update
 * pumps it each frame until Player_StopMatchMaking closes it. ActualizeBalance chains several of
 * these calls: it compares CRC maps, downloads and unpacks balance data when needed, reloads
 * Balance and checks protocol versions before calling back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;

using Debug = UnityEngine.Debug;

/// <summary>
/// The rootUrl and BindRequest used throughout are inherited members, since they are used
/// unqualified and are not declared in this class.
/// </summary>
public class GameService : WebService
{
#region RequestsList

    /// <summary>
    /// Backing field for Instance, set by the first GameService to run Awake and cleared only when
    /// that same object is destroyed.
    /// </summary>
    private static GameService instance;
    /// <summary>
    /// Null before any GameService has run Awake and after the instance is destroyed, so code that
    /// can run earlier has to check it.
    /// </summary>
    public static GameService Instance { get { return instance; } }


    /// <summary>
    /// Current matchmaking pipe, or null when none is open. Player_DeclareMatchMaking sets it,
    /// Player_StopMatchMaking closes and clears it, and Update pumps it while it is set. It is
    /// public, so other code can read or replace it as well.
    /// </summary>
    public WebSocketPipe wsp;

    void Awake()
    {
        // Only the first GameService becomes the instance. A second one logs an error but stays
        // alive, and destroying it leaves the first one as the instance.
        if (GameService.instance != null)
        {
            Debug.LogError("More than one instance of GameService");
            return;
        }
        instance = this;
    }

    void OnDestroy()
    {
        // A duplicate being destroyed leaves the real instance in place.
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Drives the matchmaking pipe once per frame through Process. While wsp is null nothing is
    /// pumped, and if this component stops updating, the pipe is no longer processed.
    /// </summary>
    void Update()
    {
        if (wsp != null)
        {
            wsp.Process();
        }
    }

    /// <summary>
    /// Brings local balance data in line with the server, then checks protocol versions. The three
    /// optional progress callbacks fire in order: after the server CRC map arrives, after the
    /// balance archive arrives and after it is unpacked. The last two fire only when a download was
    /// needed. OnActualized runs only if the client protocol version is equal to or higher than the
    /// server one read from the reloaded balance.
    /// </summary>
    public void ActualizeBalance(Action OnActualized, Action onServerBalanceCrcMapDownloaded = null, Action onBalanceDownloaded = null, Action onBalanceUnpacked = null)
    {
        // Read once, before the request goes out, so the comparison below uses the map that was
        // current when ActualizeBalance was called.
        JObject jLocalBalanceCrcMap = Balance.Instance.GetCurrentCrcMap();

        // Only the success handler is passed, so on an error response or HTTP failure of this
        // request nothing in this method calls any of its callbacks.
        GetServerBalanceCrcMap((HttpRequest httpRequest, JObject jResponse) =>
        {
            if (onServerBalanceCrcMapDownloaded != null)
                onServerBalanceCrcMapDownloaded();
            
            // An explicit cast to JObject, so a balance_crc_map value of another JSON type makes
            // it throw inside this callback.
            JObject jServerBalanceCrcMap = (JObject)jResponse["balance_crc_map"];

            // A missing local CRC map always forces a download; otherwise any difference from the
            // server map, compared as whole JSON trees, does. The server map is saved only once the
            // files are unpacked, so a failed download or unpack is tried again on the next run.
            if (jLocalBalanceCrcMap == null || jLocalBalanceCrcMap != null && !JToken.DeepEquals(jLocalBalanceCrcMap, jServerBalanceCrcMap))
            {
                // Null is passed as the HTTP error handler, so the chain continues only from the
                // data callback, which receives the raw HTTPResponse rather than parsed JSON.
                DownloadBalance(null,
                (HttpRequest httpReq2, HTTPResponse httpResponse) => {
                    if (onBalanceDownloaded != null)
                        onBalanceDownloaded();

                    byte[] httpBytes = httpResponse.Data;
                    Balance.Instance.UnpackFiles(httpBytes);
                    Balance.Instance.SaveCrcMap(jServerBalanceCrcMap);

                    if (onBalanceUnpacked != null)
                        onBalanceUnpacked();

                    // Reload comes after unpacking and saving, so Balance reads the new files.
                    // Both branches end in the same reload and version check, and OnActualized is
                    // reached only through it.
                    ReloadBalanceAndCompareNetProtocolVersions(OnActualized);
                });
            }
            else
            {
                ReloadBalanceAndCompareNetProtocolVersions(OnActualized);
            }
        });
    }

    /// <summary>
    /// Reloads Balance, reads the server protocol version from the GameSettings document and
    /// compares the client version with it. A lower client version opens UpdateGameWindow and drops
    /// the callback, so the caller's flow stops there. A higher one shows a system message and
    /// continues, and an equal one continues silently.
    /// </summary>
    private void ReloadBalanceAndCompareNetProtocolVersions(Action OnNetProtocolVersionsIdenticalOrClientHigher)
    {
        Balance.Instance.Reload();

        // XPath query for the first row element whose key attribute is protocol_version;
        // SelectSingleNode yields null when no row matches.
        var node = Balance.Instance.Docs["GameSettings"].SelectSingleNode("row[@key='protocol_version']");
        string netProtocolVersion = node.GetStr("value");

        Debug.Log(string.Format("Client version : {0}", App.Instance.VersionFullString));
        Debug.Log(string.Format("Current server protocol version : {0}", netProtocolVersion));
        Debug.Log(string.Format("Client protocol version : {0}", App.Instance.clientProtocolVersion));

        // Only the sign of cmp is used: below zero the client is older than the server, above zero
        // newer, zero equal.
        int cmp = App.Instance.clientProtocolVersion.CompareTo(netProtocolVersion);
        if (cmp < 0)
        {
            // No callback runs on this path, so whatever waited on OnActualized does not continue;
            // opening the update window is the only outcome.
            WindowManager.Instance.Open<UpdateGameWindow>();
        }
        else
        {
            if (cmp > 0)
            {
                // A newer client is let through but reported. For example, client 5 against server
                // 4 gives "Client net:5 > server net:4".
                string strMsg = string.Format("Client net:{0} > server net:{1}", App.Instance.clientProtocolVersion, netProtocolVersion);
                MessagePool.Instance.GetMessage("System", strMsg, "Show");
            }

            if (OnNetProtocolVersionsIdenticalOrClientHigher != null)
                OnNetProtocolVersionsIdenticalOrClientHigher();
        }
    }

    /// <summary>
    /// Sends the avatar URL as given, with no check for null or format; a null string becomes JSON
    /// null in avatar_url.
    /// </summary>
    public HttpRequest Player_UpdateInfo(
        string avatarUrl,
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        Debug.LogFormat("[GAME SERVICE] Player_UpdateInfo {0}", avatarUrl);

        var jPayload = new JObject
        {
            {"session_id", Player.Instance.sessionId},
            {"avatar_url", avatarUrl}
        };

        // BindRequest runs before Send, so the handlers are attached before the request goes out;
        // every wrapper below keeps this order.
        var request = new HttpRequest(rootUrl, "player/set_avatar_url", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Needs only the session; what the response holds is left entirely to the caller's
    /// OnResponseSuccess.
    /// </summary>
    public HttpRequest Player_GetSocialInfo(
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        Debug.LogFormat("[GAME SERVICE] Player_GetSocialInfo ");

        var jPayload = new JObject
        {
            {"session_id", Player.Instance.sessionId}
        };

        var request = new HttpRequest(rootUrl, "player/get_social_info", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Logs only the network type, not the id; the id still goes out as network_id next to it.
    /// </summary>
    public HttpRequest Player_BindSocialNetwork(
        string type, string id,
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        Debug.LogFormat("[GAME SERVICE] Player_BindSocialNetwork: Network {0} ", type);

        var jPayload = new JObject
        {
            {"session_id", Player.Instance.sessionId},
            {"network_type", type},
            {"network_id", id}
        };

        var request = new HttpRequest(rootUrl, "player/bind_social_network", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Unlike the two bindings above, this one writes no log line; access_type and access_id are
    /// passed through unchanged.
    /// </summary>
    public HttpRequest Player_BindCredentials(
        string accessType, string accessId,
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        var jPayload = new JObject
        {
            {"session_id", Player.Instance.sessionId},
            {"access_type", accessType},
            {"access_id", accessId}
        };

        var request = new HttpRequest(rootUrl, "player/bind_credentials", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// for_free is always sent, as true or false, so the server receives an explicit choice either
    /// way; faceId and skinId go out as JSON integers.
    /// </summary>
    public HttpRequest Player_Personalize(string nickname, int faceId, int skinId, bool forFree,
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("nickname", nickname);
        jPayload.Add("face_id", faceId);
        jPayload.Add("skin_id", skinId);
        jPayload.Add("for_free", forFree);

        var request = new HttpRequest(rootUrl, "player/personalize", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Sends both sides of the exchange exactly as the caller computed them, with no rate or amount
    /// check on this side. OnCallback is stored on the request in addition to the three bound
    /// handlers.
    /// </summary>
    public HttpRequest Player_Exchange(int fromCurrency, int fromValue, int toCurrency, int toValue,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("from_currency_id", fromCurrency);
        jPayload.Add("from_currency_amount", fromValue);
        jPayload.Add("to_currency_id", toCurrency);
        jPayload.Add("to_currency_amount", toValue);

        var request = new HttpRequest(rootUrl, "player/exchange", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        // Set after BindRequest and before Send, like every OnCallback assignment in this class; a
        // null OnCallback is simply stored as null.
        request.OnCallback = OnCallback;
        request.Send();

        return request;
    }

    public HttpRequest Player_GetChests(
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var request = new HttpRequest(rootUrl, "player/get_chests", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Chest_Open and Chest_Open_Speedup call the same chest/open endpoint; the only payload
    /// difference is the speed_up flag.
    /// </summary>
    public HttpRequest Chest_Open(int slotId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("slot_id", slotId);

        var request = new HttpRequest(rootUrl, "chest/open", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    public HttpRequest Chest_Open_Speedup(int slotId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("slot_id", slotId);
        // Present only in this variant; Chest_Open omits the key rather than sending false.
        jPayload.Add("speed_up", true);

        var request = new HttpRequest(rootUrl, "chest/open", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    /// <summary>
    /// Takes a slot id, like Chest_Open, so both refer to a chest by the slot it sits in.
    /// </summary>
    public HttpRequest Chest_StartUnlock(int slotId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("slot_id", slotId);

        var request = new HttpRequest(rootUrl, "chest/start_unlock", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    /// <summary>
    /// Rewards are claimed by slot id, the same kind of value Quest_ChangeQuest takes.
    /// </summary>
    public HttpRequest Quest_GetReward(int slotId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("slot_id", slotId);

        var request = new HttpRequest(rootUrl, "quest/get_reward", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    /// <summary>
    /// Only the session and card id are sent; no price or currency travels with the purchase.
    /// </summary>
    public HttpRequest Shop_BuyCard(int cardId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("card_id", cardId);

        var request = new HttpRequest(rootUrl, "shop/buy_card", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    public HttpRequest Player_GetQuests(
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject
        {
            { "session_id", Player.Instance.sessionId }
        };

        var request = new HttpRequest(rootUrl, "player/get_quests", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// ids must not be null, because the foreach would throw before any request is made. An empty
    /// list sends an empty network_ids array. For example, ids ["a","b"] become network_ids
    /// ["a","b"] in list order.
    /// </summary>
    public HttpRequest Player_GetLeaderboardFriends(string networkType, List<string> ids,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jIds = new JArray();
        foreach (string id in ids)
        {
            jIds.Add(id);
        }

        var jPayload = new JObject
        {
            { "session_id", Player.Instance.sessionId },
            { "network_type", networkType },
            { "network_ids", jIds }
        };

        var request = new HttpRequest(rootUrl, "player/get_friends_leaderboard", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// country_only is added only when local is true, so a global request omits the key instead of
    /// sending false.
    /// </summary>
    public HttpRequest Player_GetLeaderboard(bool local = false,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        if (local)
            jPayload.Add("country_only", true);

        var request = new HttpRequest(rootUrl, "player/get_leaderboard", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// Chests are bought by pack id, with the same payload shape Shop_BuyGold sends to
    /// shop/buy_gold.
    /// </summary>
    public HttpRequest Shop_BuyChest(int packId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("pack_id", packId);

        var request = new HttpRequest(rootUrl, "shop/buy_chest", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();

        return request;
    }

    /// <summary>
    /// Works out the store from the receipt, then sends platform, store, application and the
    /// receipt string unchanged.
    /// </summary>
    public HttpRequest Shop_PurchaiseGems(string receipt, 
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        // The Store value is read from a Config built from the receipt. The switch below maps the
        // two listed store names and turns every other value, including a missing one, into the
        // test store.
        var hash = Config.Create(receipt);
        var store = hash.GetParameterAsString("Store");
        switch (store)
        {
            case "GooglePlay":
                store = Purchaser.Store.google_play;
                break;
            case "AppleAppStore":
                store = Purchaser.Store.apple_app_store;
                break;
            default:
                store = Purchaser.Store.test_store;
                break;
        }

        // application comes from Balance for this platform, so the lookup depends on
        // Balance.Instance holding data for it when the purchase is sent.
        string platform = Purchaser.GetPlatform();
        string application = Balance.Instance.GetApplication(platform);

        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("platform", platform);
        jPayload.Add("store", store);
        jPayload.Add("application", application);
        jPayload.Add("receipt", receipt);

        var request = new HttpRequest(rootUrl, "shop/purchase_gems", jPayload);        
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Same shape as Shop_BuyChest, OnCallback included, sent to a different endpoint.
    /// </summary>
    public HttpRequest Shop_BuyGold(int packId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("pack_id", packId);

        var request = new HttpRequest(rootUrl, "shop/buy_gold", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();

        return request;
    }

    /// <summary>
    /// Fetches the shop's card offer; only the session is sent.
    /// </summary>
    public HttpRequest Shop_GetCards(
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var request = new HttpRequest(rootUrl, "shop/get_shop_cards", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// delta_exp is sent as given, as a change rather than a total, with no limit on its sign or
    /// size here.
    /// </summary>
    public HttpRequest Cheats_AddExp(int deltaExp,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("delta_exp", deltaExp);

        var request = new HttpRequest(rootUrl, "cheats/add_exp", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Turns each dictionary entry into one card_id and amount object, so a card id appears at most
    /// once. For example, {5: 2, 7: 1} becomes cards_info
    /// [{"card_id":5,"amount":2},{"card_id":7,"amount":1}]. An empty dictionary sends an empty
    /// array, and a null one throws in the foreach.
    /// </summary>
    public HttpRequest Cheats_GiveCards(IDictionary<int, int> cardsToGive,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var jCardsArray = new JArray();
        foreach (var card in cardsToGive)
        {
            var jCardInfo = new JObject();
            jCardInfo.Add("card_id", card.Key);
            jCardInfo.Add("amount", card.Value);
            jCardsArray.Add(jCardInfo);
        }
        jPayload.Add("cards_info", jCardsArray);

        var request = new HttpRequest(rootUrl, "cheats/give_cards", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// currencyId and value are sent as given, with no check on either.
    /// </summary>
    public HttpRequest Cheats_GiveMoney(int currencyId, int value,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("currency_id", currencyId);
        jPayload.Add("value", value);

        var request = new HttpRequest(rootUrl, "cheats/give_money", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// JArray.FromObject writes the list out in order, so card_ids keeps the caller's order;
    /// duplicates are sent as they are.
    /// </summary>
    public HttpRequest Player_BuildDeck(int deckId, List<int> cards,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("deck_id", deckId);

        var cardsArray = JArray.FromObject(cards);
        jPayload.Add("card_ids", cardsArray);

        var request = new HttpRequest(rootUrl, "player/build_deck", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// is_training is added only when true, so a normal bot battle omits the key.
    /// </summary>
    public HttpRequest Player_DeclareBattleAgainstBot(int deckId, bool isTraining = false,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("deck_id", deckId);
        if (isTraining)
            jPayload.Add("is_training", isTraining);

        var request = new HttpRequest(rootUrl, "player/declare_battle_against_bot", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Same payload as a non-training bot battle, sent to the tutorial endpoint instead.
    /// </summary>
    public HttpRequest Player_DeclareTutorialBattle(int deckId,
       Action<HttpRequest, JObject> OnResponseSuccess = null,
       Func<HttpRequest, JObject, bool> OnResponseError = null,
       Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("deck_id", deckId);

        var request = new HttpRequest(rootUrl, "player/declare_tutorial_battle", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Opens matchmaking over a WebSocket rather than HTTP. deck_id travels as a string parameter,
    /// the new pipe is stored in wsp for Update to pump, and the caller's handlers are wired onto
    /// it before it is returned.
    /// </summary>
    public WebSocketPipe Player_DeclareMatchMaking(int deckId,
        Action<WebSocketPipe> OnOpen = null,
        Action<WebSocketPipe, JObject> OnMessageSuccess = null,
        Func<WebSocketPipe, JObject, bool> OnMessageError = null, 
        Action<WebSocketPipe, Exception> OnWebSocketError = null,
        Action<WebSocketPipe, int, string> OnWebSocketClose = null,
        Action<WebSocketPipe> OnNoInternet = null,
        Action<WebSocketPipe> OnNoInternetTryAgain = null)
    {
        IDictionary<string, string> parameters = new Dictionary<string, string>();
        // The parameter map holds only strings, so the deck id is converted; deck 3 is sent as
        // "3".
        parameters["deck_id"] = deckId.ToString();

        this.wsp = new WebSocketPipe(rootUrl, "player/declare_matchmaking", parameters, false);
        this.wsp.OnOpen = OnOpen;

        this.wsp.OnMessageSuccess = OnMessageSuccess;
        this.wsp.OnMessageError = OnMessageError;
        this.wsp.OnError = OnWebSocketError;

        this.wsp.OnNoInternet = OnNoInternet;
        this.wsp.OnNoInternetTryAgain = OnNoInternetTryAgain;
        this.wsp.OnClose = OnWebSocketClose;

        return this.wsp;
    }

    /// <summary>
    /// Closes and forgets the pipe, and clearing wsp stops Update from pumping it. When no pipe is
    /// held, this does nothing.
    /// </summary>
    public void Player_StopMatchMaking()
    {
        if (this.wsp != null)
        {
            this.wsp.Close();
            this.wsp = null;
        }
    }

    /// <summary>
    /// Fetches the player's info with only the session id.
    /// </summary>
    public HttpRequest Player_GetInfo(
        Action<HttpRequest, JObject> OnResponseSuccess=null,
        Func<HttpRequest, JObject, bool> OnResponseError=null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError=null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var request = new HttpRequest(rootUrl, "player/get_info", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Upgrades by card id and takes an OnCallback, like the shop purchases.
    /// </summary>
    public HttpRequest Player_UpgradeCard(int cardId,
        Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("card_id", cardId);

        var request = new HttpRequest(rootUrl, "player/upgrade_card", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    /// <summary>
    /// Uses the two-handler BindRequest form, whose data callback receives the raw HTTPResponse;
    /// ActualizeBalance relies on this to get the balance archive as bytes.
    /// </summary>
    public HttpRequest DownloadBalance(Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null, Action<HttpRequest, HTTPResponse> OnDataDownloaded = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var request = new HttpRequest(rootUrl, "balance/download", jPayload);
        BindRequest(request, OnResponseHttpError, OnDataDownloaded);
        request.Send();
        return request;
    }

    /// <summary>
    /// ActualizeBalance reads the result of this request under balance_crc_map.
    /// </summary>
    public HttpRequest GetServerBalanceCrcMap(Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        var jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);

        var request = new HttpRequest(rootUrl, "balance/crc_map", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();

        return request;
    }

    /// <summary>
    /// Each step number becomes one array element in list order, so [1, 4] gives tutor_steps [1,4];
    /// a null list throws in the foreach.
    /// </summary>
    public HttpRequest FinishTutorSteps(List<int> steps, Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        JArray array = new JArray();
        foreach (int step in steps) 
            array.Add(step);
        jPayload.Add("tutor_steps", array);
        var request = new HttpRequest(rootUrl, "player/finish_tutor_steps", jPayload);
        BindRequest (request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// Looks up another player by id, while the session id still identifies the caller.
    /// </summary>
    public HttpRequest Social_PlayerInfo(int playerId, Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("player_id", playerId);
        HttpRequest request = new HttpRequest(rootUrl, "social/player_info", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    /// <summary>
    /// locale_id is the integer value of Localizator.language, so the server receives the enum's
    /// number rather than its name.
    /// </summary>
    public HttpRequest Social_GetNews(Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("locale_id", (int)Localizator.language);
        HttpRequest request = new HttpRequest(rootUrl, "social/news", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    public HttpRequest GetLastBattleInfo(Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null,
        Action<HttpRequest> OnCallback = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        HttpRequest request = new HttpRequest(rootUrl, "player/get_last_battle_info", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.OnCallback = OnCallback;
        request.Send();
        return request;
    }

    public HttpRequest Player_GetOnline(Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        HttpRequest request = new HttpRequest(rootUrl, "player/get_online", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

    /// <summary>
    /// for_free is always sent, true or false, together with the slot of the quest to replace.
    /// </summary>
    public HttpRequest Quest_ChangeQuest(int slotId, bool forFree, Action<HttpRequest, JObject> OnResponseSuccess = null,
        Func<HttpRequest, JObject, bool> OnResponseError = null,
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError = null)
    {
        JObject jPayload = new JObject();
        jPayload.Add("session_id", Player.Instance.sessionId);
        jPayload.Add("slot_id", slotId);
        jPayload.Add("for_free", forFree);
        HttpRequest request = new HttpRequest(rootUrl, "quest/change", jPayload);
        BindRequest(request, OnResponseSuccess, OnResponseError, OnResponseHttpError);
        request.Send();
        return request;
    }

#endregion
}
