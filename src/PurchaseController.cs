/*
 * Single persistent store and ad manager that lives across scene loads. It registers three
 * consumable hint packs with Unity IAP, credits hints when a purchase is processed and passes
 * every store callback on to an optional Target listener. It also loads and shows Google Mobile
 * Ads rewarded videos, grants one hint per reward, and tells the registered HintAndHelpController
 * to refresh its UI as the ad changes state. Purchases and rewards both change hint totals through
 * GlobalLevelSelector.Load and Save.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;
using Firebase.Analytics;
using GoogleMobileAds.Api;

public class PurchaseController : MonoBehaviour, IStoreListener {
  /// <summary>
  /// The first instance to wake, kept by Awake; a later copy destroys itself.
  /// </summary>
  public static PurchaseController instance = null;
  public const string kProductIDHints5 = "iphone.mtb.hints.5";
  public const string kProductIDHints15 = "iphone.mtb.hints.15";
  public const string kProductIDHints30 = "iphone.mtb.hints.30";

  /// <summary>
  /// Optional listener that receives each store callback after this controller has handled it.
  /// </summary>
  IStoreListener Target;

  private IStoreController StoreController;
  private IExtensionProvider StoreExtensionProvider;

  private RewardBasedVideoAd rewardBasedVideo;
  /// <summary>
  /// Dialog told about ad load, close and reward events; it is null when none is registered.
  /// </summary>
  private HintAndHelpController hintDialog;

  void Awake () {
    if (instance == null) {
      instance = this;
    } else if (instance != this) {
      Destroy(gameObject);
      // Returning here stops the duplicate from starting IAP and ads or attaching ad handlers
      // again.
      return;
    }

    DontDestroyOnLoad(this.gameObject);

    if (!IsInitialized()) {
      InitializePurchasing();
    }

    string appId = "YOUR_ADMOB_APP_ID";
    MobileAds.Initialize(appId);
    this.rewardBasedVideo = RewardBasedVideoAd.Instance;
    this.rewardBasedVideo.OnAdLoaded += this.HandleRewardBasedVideoLoaded;
    this.rewardBasedVideo.OnAdFailedToLoad += this.HandleRewardBasedVideoFailedToLoad;
    this.rewardBasedVideo.OnAdOpening += this.HandleRewardBasedVideoOpened;
    this.rewardBasedVideo.OnAdStarted += this.HandleRewardBasedVideoStarted;
    this.rewardBasedVideo.OnAdRewarded += this.HandleRewardBasedVideoRewarded;
    this.rewardBasedVideo.OnAdClosed += this.HandleRewardBasedVideoClosed;
    this.rewardBasedVideo.OnAdLeavingApplication += this.HandleRewardBasedVideoLeftApplication;
    this.RequestRewardedVideo();
  }

  public void SetTarget(IStoreListener target) {
    Target = target;
  }

  public void SetHintDialog(HintAndHelpController dialog) {
    this.hintDialog = dialog;
  }

  public void OnInitializeFailed(InitializationFailureReason error) {
    Debug.Log("PurchaseController.OnInitializeFailed " + error);

    if (Target != null) {
      Target.OnInitializeFailed(error);
    }
  }


  /// <summary>
  /// Once both references are stored, IsInitialized returns true and purchases can begin.
  /// </summary>
  public void OnInitialized (IStoreController controller, IExtensionProvider extensions) {
    StoreController = controller;
    StoreExtensionProvider = extensions;

    if (Target != null) {
      Target.OnInitialized(controller, extensions);
    }
  }

  public bool IsInitialized () {
    return StoreController != null && StoreExtensionProvider != null;
  }

  void InitializePurchasing() {
    ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

    builder.AddProduct(kProductIDHints5, ProductType.Consumable);
    builder.AddProduct(kProductIDHints15, ProductType.Consumable);
    builder.AddProduct(kProductIDHints30, ProductType.Consumable);

    UnityPurchasing.Initialize(this, builder);
  }

  /// <summary>
  /// Returns an empty string when the purchase has started; the outcome arrives later through
  /// ProcessPurchase or OnPurchaseFailed. Any other return value is a message explaining why
  /// nothing was started.
  /// </summary>
  public string BuyProductID(string productId) {
    if (IsInitialized()) {
      Product product = StoreController.products.WithID(productId);

      if (product != null && product.availableToPurchase) {
        StoreController.InitiatePurchase(product);
        return string.Empty;
      } else {
        return "FAIL: Product is not found or is not available.";
      }
    } else {
      return "Still initializing...";
    }
  }

  /// <summary>
  /// Reads StoreController directly, so call it only once IsInitialized returns true.
  /// </summary>
  public Product GetProductID(string productID) {
    return StoreController.products.WithID(productID);
  }

  /// <summary>
  /// Adds the hints for the product id (5, 15 or 30) and saves. An unrecognized id is logged and
  /// the save still runs. The Target's result is only logged: Complete is always returned, so the
  /// store treats every purchase as consumed.
  /// </summary>
  public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args) {
    Debug.Log("Process purchase " + args.purchasedProduct.definition.id);
    PersistentLayer persist = GlobalLevelSelector.Load();

    if (String.Equals(args.purchasedProduct.definition.id, kProductIDHints5,
                      StringComparison.Ordinal)) {
      persist.hintsRemaining += 5;
    }
    else if (String.Equals(args.purchasedProduct.definition.id, kProductIDHints15,
                           StringComparison.Ordinal)) {
      persist.hintsRemaining += 15;
    }
    else if (String.Equals(args.purchasedProduct.definition.id, kProductIDHints30,
                           StringComparison.Ordinal)) {
      persist.hintsRemaining += 30;
    }
    else {
      Debug.Log(String.Format("FAIL: Unrecognized product {0}", args.purchasedProduct.definition.id));
    }
    GlobalLevelSelector.Save();

    if (Target != null) {
      // The Target runs after the hints are saved, so a Load from the Target sees the new balance.
      PurchaseProcessingResult targetState = Target.ProcessPurchase(args);
      Debug.Log(String.Format("Target returned {0}", targetState));
    }
    return PurchaseProcessingResult.Complete;
  }

  public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason) {
    Debug.Log(String.Format("FAIL: {0}, reason {1}", product.definition.storeSpecificId, failureReason));

    if (Target != null) {
      Target.OnPurchaseFailed(product, failureReason);
    }
  }

  public void ShowRewardAd(){
    // When no ad is loaded, this only logs a message and shows nothing.
    if (this.rewardBasedVideo.IsLoaded()) {
      this.rewardBasedVideo.Show();
    } else {
      print("Video is not loaded.");
    }
  }

  public bool IsRewardAdLoaded() {
    return this.rewardBasedVideo.IsLoaded();
  }

  /// <summary>
  /// Called from Awake and after every close, so a new ad is always being loaded for the next
  /// request.
  /// </summary>
  private void RequestRewardedVideo() {
    string adUnitId = "YOUR_ADMOB_REWARDED_AD_UNIT_ID";
    AdRequest request = new AdRequest.Builder().Build();
    this.rewardBasedVideo.LoadAd(request, adUnitId);
  }

  public void HandleRewardBasedVideoLoaded(object sender, EventArgs args) {
    print("HandleRewardBasedVideoLoaded event received");
    // Refreshing the dialog on both load and load failure lets it enable or disable its video
    // option.
    if (this.hintDialog != null) {
      this.hintDialog.UpdateRewardVideoUI();
    }
  }

  public void HandleRewardBasedVideoFailedToLoad(object sender, AdFailedToLoadEventArgs args) {
    print("HandleRewardBasedVideoFailedToLoad event received with message: " + args.Message);
    if (this.hintDialog != null) {
      this.hintDialog.UpdateRewardVideoUI();
    }
  }

  public void HandleRewardBasedVideoOpened(object sender, EventArgs args) {
      print("HandleRewardBasedVideoOpened event received");
  }

  public void HandleRewardBasedVideoStarted(object sender, EventArgs args) {
      print("HandleRewardBasedVideoStarted event received");
  }

  public void HandleRewardBasedVideoClosed(object sender, EventArgs args) {
    if (this.hintDialog != null) {
      this.hintDialog.UpdateRewardVideoUI();
    }
    // A shown ad cannot be shown again, so a new one is requested as soon as the old one closes.
    RequestRewardedVideo();
  }

  public void HandleRewardBasedVideoRewarded(object sender, Reward args) {
    string type = args.Type;
    double amount = args.Amount;
    print(
        "HandleRewardBasedVideoRewarded event received for "
                    + amount.ToString() + " " + type);
    // give player a hint
    PersistentLayer persist = GlobalLevelSelector.Load();
    // One hint is granted whatever Type and Amount the reward carries.
    persist.hintsRemaining += 1;
    GlobalLevelSelector.Save();
    // The reward time is stored as whole seconds since HintAndHelpController.epochStart.
    int secondsSinceStart = (int)(DateTime.UtcNow - HintAndHelpController.epochStart).TotalSeconds;
    PlayerPrefs.SetInt("lastAdWatched", secondsSinceStart);
    // Running count of rewards, which is also sent with the analytics event.
    PlayerPrefs.SetInt("rewardsCollected", PlayerPrefs.GetInt("rewardsCollected", 0) + 1);
    FirebaseAnalytics.LogEvent("rewardGiven",
      "num", PlayerPrefs.GetInt("rewardsCollected", 0));

    if (this.hintDialog != null) {
      this.hintDialog.RewardReceived();
    }
  }

  public void HandleRewardBasedVideoLeftApplication(object sender, EventArgs args) {
    if (this.hintDialog != null) {
      this.hintDialog.UpdateRewardVideoUI();
    }
  }

}
