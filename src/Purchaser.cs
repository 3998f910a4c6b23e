/*
 * Sells consumable gem packs through Unity IAP and credits them through the game server before
 * finishing each store transaction. Init builds one product per paired offer from Balance and
 * starts IAP, which later calls OnInitialized or OnInitializeFailed. BuyConsumable starts a store
 * purchase, and the store answers through ProcessPurchase or OnPurchaseFailed. ProcessPurchase
 * sends the receipt to GameService and leaves the transaction pending. Exactly one of three server
 * callbacks then settles it. The purchaseInProgress flag and the WaitingHaze overlay are set when
 * a purchase starts and cleared by every outcome handler except OnDeferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BestHTTP;

using UnityEngine;
using UnityEngine.Purchasing;

using Newtonsoft.Json.Linq;

public class Purchaser : MonoBehaviour, IStoreListener
{
    
    /// <summary>
    /// String identifiers for stores, holding the same values as StoreType.
    /// </summary>
    public static class Store
    {
        public static string amazon_app_store = "amazon_app_store";         // Amazon                 
        public static string apple_app_store = "apple_app_store";           // Apple
        public static string google_play = "google_play";                   // Google

        public static string test_store = "test_store";
    }

    /// <summary>
    /// String identifiers for platforms, holding the same values as PlatformType; GetPlatform
    /// returns one of these.
    /// </summary>
    public static class Platform
    {
        public static string ios = "ios";
        public static string android = "android";
        public static string osx = "osx";

        public static string test_platform = "test_platform";
    }

    #region VARS

    
    /// <summary>
    /// Assigned only in OnInitialized, so BuyConsumable and the confirm calls expect initialization
    /// to have succeeded.
    /// </summary>
    private IStoreController storeController;
    private IAppleExtensions appleExtensions;
    /// <summary>
    /// Blocks a second BuyConsumable while one purchase is open; every outcome handler except
    /// OnDeferred resets it.
    /// </summary>
    bool purchaseInProgress;

    /// <summary>
    /// Runs at most once: OnInitialized invokes and then clears it, and OnInitializeFailed clears
    /// it without invoking it.
    /// </summary>
    Action<ProductCollection> successfulInitAction;
    /// <summary>
    /// Overwritten by each accepted BuyConsumable and invoked only after the server credits the
    /// purchase.
    /// </summary>
    Action purchaseSuccessfulAction;

    bool initialized;
    public bool IsInitialized { get { return initialized; } }
    #endregion

    public void Init(Action<ProductCollection> successfulInit)
    {
        successfulInitAction = successfulInit;
        
        // Offers are paired by list position across the two platforms, so both lists must be in
        // the same order.
        List<Balance.GemsOffer> offersAndroid = SingletonMonoBehaviour<Balance>.Instance.GetGemsOffers(Platform.android);
        List<Balance.GemsOffer> offersIos = SingletonMonoBehaviour<Balance>.Instance.GetGemsOffers(Platform.ios);

        var module = StandardPurchasingModule.Instance();
        // Only changes the fake store that Unity IAP uses when no real store is present.
        module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;
        var builder = ConfigurationBuilder.Instance(module);

        // The count is the shorter of the two lists, e.g. 5 Android and 4 iOS offers register
        // products "0" to "3", and the fifth Android offer is left out.
        for (int i = 0; i < offersAndroid.Count && i < offersIos.Count; i++)
        {
            // The product id is the list index as text, and each store gets its own offer id for
            // it; ProcessPurchase and the server callbacks see these index ids in definition.id.
            builder.AddProduct(i.ToString(), ProductType.Consumable, new IDs()
            {
                { offersAndroid[i].id, GooglePlay.Name },
                { offersIos[i].id, AppleAppStore.Name },
            });
        }
        // Returns at once; IAP reports the result later through OnInitialized or
        // OnInitializeFailed on this listener.
        UnityPurchasing.Initialize(this, builder);
    }

    #region IStoreListener
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        storeController = controller;
        appleExtensions = extensions.GetExtension<IAppleExtensions>();
        initialized = true;
        // A deferred purchase only logs in OnDeferred, so its flag and overlay stay as they were.
        appleExtensions.RegisterPurchaseDeferredListener(OnDeferred);

        Debug.Log("Available items:");
        foreach (var item in controller.products.all)
        {
            if (item.availableToPurchase)
            {
                Debug.Log(string.Join(" - ",
                    new[]
                    {
                        item.metadata.localizedTitle,
                        item.metadata.localizedDescription,
                        item.metadata.isoCurrencyCode,
                        item.metadata.localizedPrice.ToString(),
                        item.metadata.localizedPriceString,
                        item.transactionID,
                        item.receipt
                    }));
            }
        }
        
        // Clearing after the call keeps a later initialization from calling the same callback
        // again.
        if (successfulInitAction != null)
        {
            successfulInitAction.Invoke(controller.products);
            successfulInitAction = null;
        }
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        initialized = false;
        Debug.Log("Billing failed to initialize!");
        switch (error)
        {
            case InitializationFailureReason.AppNotKnown:
                Debug.LogError("Is your App correctly uploaded on the relevant publisher console?");
                break;
            case InitializationFailureReason.PurchasingUnavailable:
                Debug.Log("Billing disabled!");
                break;
            case InitializationFailureReason.NoProductsAvailable:
                Debug.Log("No products available for purchase!");
                break;
        }
        // A failed init drops the callback without calling it, so the caller gets no notice of the
        // failure.
        successfulInitAction = null;
    }

    public void BuyConsumable(string id, Action finishAction)
    {
        // A purchase already open ignores the call, and the new finishAction is not stored.
        if (purchaseInProgress == true)
            return;
        
        purchaseSuccessfulAction = finishAction;

        // Throws if initialization has not finished, because storeController is still unset.
        storeController.InitiatePurchase(storeController.products.WithID(id));
        var item =  storeController.products.WithID(id);
        Debug.Log("PRODUCT_" + string.Join(" - ",
                    new[]
                    {
                        item.metadata.localizedTitle,
                        item.metadata.localizedDescription,
                        item.metadata.isoCurrencyCode,
                        item.metadata.localizedPrice.ToString(),
                        item.metadata.localizedPriceString,
                        item.transactionID,
                        item.receipt
                    }));
        // The flag and overlay are set after InitiatePurchase, and ProcessPurchase sets them
        // again.
        purchaseInProgress = true;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Show(true, 0f);
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Debug.Log("Purchase OK: " + e.purchasedProduct.definition.id);
        Debug.Log("Receipt: " + e.purchasedProduct.receipt);

        // Set here as well so the guard and overlay also cover purchases the store hands over
        // without a BuyConsumable call.
        purchaseInProgress = true;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Show(true, 0f);

        // Each lambda captures this purchase's Product, so the server reply is matched to the
        // right transaction.
        Action<HttpRequest, JObject> successInvokation = (httpReq, response) => OnSuccessfulPurchaseGems(e.purchasedProduct, response);
        Func<HttpRequest, JObject, bool> logicalFail = (httpReq, response) => OnPurchaseGemsError(e.purchasedProduct, response);
        Action<HttpRequest, HTTPRequest, HTTPResponse, bool> httpFail = (httpReq, req, resp, haj) => OnPurchaseGemsHttpError(e.purchasedProduct, req, resp, haj);
        GameService.Instance.Shop_PurchaiseGems(e.purchasedProduct.receipt, successInvokation, logicalFail, httpFail);
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.StartPurchase, new Dictionary<string, object> { { "PurchaseId", e.purchasedProduct.definition.id } });
        // Pending keeps the store transaction open until ConfirmPendingPurchase runs. If the app
        // closes before then, the store delivers the purchase again on a later launch.
        return PurchaseProcessingResult.Pending;
    }

    public void OnSuccessfulPurchaseGems(Product product, JObject response)
    {
        // Replaces the local balances with the server's full player_money list rather than adding
        // the pack amount.
        SingletonMonoBehaviour<Player>.Instance.state.moneys = response["player_money"].ToObject<List<Player.Money>>();

        List<Balance.GemsOffer> gemOffers = SingletonMonoBehaviour<Balance>.Instance.GetGemsOffers(GetPlatform());
        // The offer is looked up by the store-specific id, which is the per-store offer id Init
        // registered, within the offers for the current platform.
        Balance.GemsOffer gemOffer = gemOffers.Find(gf=> gf.id == product.definition.storeSpecificId);

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CompletePurchase,
            new Dictionary<string, object>
            {
                { "PurchaseId", product.definition.id },
                { "LocalizedPrice", product.metadata.localizedPrice },
                { "IsoCurrencyCode", product.metadata.isoCurrencyCode }
            });

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalsEarned,
            new Dictionary<string, object>
            {
                { "CrystalsCount", gemOffer.amount },
                { "CrystalsSource", CrystalSource.BoughtInShop },
                { "CrystalsPackId", product.definition.id }
            });

        Debug.Log("CONFIRM_" + product.definition.id);
        // Confirming only after the server has credited the gems ends the store transaction, so it
        // is not delivered again.
        storeController.ConfirmPendingPurchase(product);
        purchaseInProgress = false;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
        // Only this success path runs and clears the BuyConsumable callback; the failure handlers
        // leave it set.
        if (purchaseSuccessfulAction != null)
        {
            purchaseSuccessfulAction.Invoke();
            purchaseSuccessfulAction = null;
        }
    }

    //Handle logical error
    public bool OnPurchaseGemsError(Product product, JObject response)
    {
        Debug.Log("GIVE_GEMS_ERROR_" + response);
        // Confirming in this case closes a transaction the server already handled; any other error
        // code leaves it pending for redelivery.
        if (response["error_code"].ToObject<int>() == 66) // PRODUCT_ALREADY_COMMITED
        {
            Debug.Log("PRODUCT_ALREADY_COMMITED");
            storeController.ConfirmPendingPurchase(product);
        }

        string rejectReason = response["error_message"].Value<string>();
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RejectPurchase, new Dictionary<string, object>
        {
            { "PurchaseId", product.definition.id },
            { "RejectReason", rejectReason }
        });

        purchaseInProgress = false;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
        // Always false; the caller's handling of that value is decided in GameService.
        return false;
    }
    //Handle http error
    public void OnPurchaseGemsHttpError(Product product, HTTPRequest request, HTTPResponse response, bool handleAsJson)
    {
        Debug.Log("GIVE_GEMS_HTTP_ERROR_REQUEST_" + request.Uri + "_RESPONSE_" + (response != null ? response.DataAsText : null));

        // Analytics records a rejection only when the failure is not handled as JSON. The store
        // transaction is never confirmed here, so it stays pending.
        if (!handleAsJson)
        {
            // Gives a reason such as "Http status code : 500", or "Unknown" when no response
            // arrived.
            string rejectReason = response != null ? string.Format("Http status code : {0}", response.StatusCode) : "Unknown";
            SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RejectPurchase, new Dictionary<string, object>
            {
                { "PurchaseId", product.definition.id },
                { "RejectReason", rejectReason }
            });
        }

        purchaseInProgress = false;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
    }
        
    /// <summary>
    /// Called by IAP when the store purchase itself fails; nothing reaches the server, and the flag
    /// and overlay are reset.
    /// </summary>
    public void OnPurchaseFailed(Product item, PurchaseFailureReason r)
    {
        Debug.Log("Purchase failed: " + item.definition.id);
        Debug.Log(r);

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RejectPurchase, new Dictionary<string, object>
        {
            { "PurchaseId", item.definition.id },
            { "RejectReason", r.ToString() }
        });

        purchaseInProgress = false;
        SingletonMonoBehaviour<WaitingHaze>.Instance.Hide(true);
    }

    void OnDeferred(Product item)
    {
        Debug.Log("Purchase deferred: " + item.definition.id);
    }
    #endregion

    /// <summary>
    /// Editor and any other runtime not listed map to test_platform, which picks the test offer set
    /// in Balance.
    /// </summary>
    public static string GetPlatform(){
        string runTimePlatform;
        switch(Application.platform){
        case RuntimePlatform.Android:
            runTimePlatform = Platform.android;
            break;
        case RuntimePlatform.IPhonePlayer:
            runTimePlatform = Platform.ios;
            break;
        case RuntimePlatform.OSXPlayer:
            runTimePlatform = Platform.osx;
            break;
        default:
            runTimePlatform = Platform.test_platform;
            break;
        }
        return runTimePlatform;
    }

    /// <summary>
    /// Always selects the Android row, with a 1-based package number: index 0 matches the id ending
    /// in "package1".
    /// </summary>
    public static string GetOfferXPath(int index){
        string xPath = string.Format("row[@platform=\"{0}\" and @id=\"com.tiletactics.package{1}\"]", Platform.android, index + 1);
        return xPath;
    }
}
