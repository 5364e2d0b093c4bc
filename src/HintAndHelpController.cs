/*
 * Drives a hint dialog that spends stored hints on the selected level, sells hint packs through
 * PurchaseController and offers hints for watching a reward video. Awake and OnEnable register the
 * dialog with PurchaseController, which calls back through the IStoreListener methods and
 * RewardReceived. The hint counts come from GlobalLevelSelector.Load, and Use saves its changes
 * back. A "lastAdWatched" timestamp in PlayerPrefs and a delay that grows with "rewardsCollected"
 * lock the video button, and Update refreshes its countdown each frame.
 */
using System;
using System.Linq;
using Firebase.Analytics;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

/////////////////////////////////////////////////////////////////
// Attach this code to the hint dialog box.
// The dialog is used for buying more hints.
// At any time, the use button will charge one hint from allocation,
// calling FirebaseAnalytics to record the hint.
/////////////////////////////////////////////////////////////////
public class HintAndHelpController : MonoBehaviour, IStoreListener {
	public Text NumHints;
	public Button UseHints;
	public Text ActiveHints;
	public Text StatusText;
	public Text[] Prices;
	/// <summary>
	/// Set by Buy while a store purchase is pending, so further taps are ignored; ProcessPurchase
	/// or OnPurchaseFailed clears it.
	/// </summary>
	private bool isPurchasing;

    public GameObject hintTutorial;
    public Button Get1;
    public Text Get1Price;

    public static DateTime epochStart = new System.DateTime( 1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc );
    /// <summary>
    /// Seconds per day; GetWatchDelay multiplies it by the rewards collected so far.
    /// </summary>
    private static int DAY = 24 * 60 * 60;

    public void SetStatusText( string text ) {
		StatusText.text = text;
	}
	
	private void Awake() {
		// Have the PurchaseController tell us when it gets initialized
		PurchaseController.instance.SetTarget( this );
		
		// Store initialization may already have finished before this dialog exists, so prices are
		// filled in here rather than waiting for OnInitialized.
		if ( PurchaseController.instance.IsInitialized() ) {
			OnInitializedOrStart();
		} else {
			SetStatusText( "Still initializing..." );
		}
	}

	// Use this for initialization
	void Start () {
		isPurchasing = false;

        PersistentLayer persist = GlobalLevelSelector.Load();
        // Stays 0 when the selected level has no entry in persist.hints.
        int hintsLevel = 0;
        for (int i = 0; i < persist.hints.Count; ++i)
        {
            if (persist.hints[i].Level == GlobalLevelSelector.LevelSelected)
            {
                hintsLevel = persist.hints[i].Hints;
                break;
            }
        }
        AdjustLabels(hintsLevel, persist.hintsRemaining);
        PurchaseController.instance.SetHintDialog(this);

        UpdateRewardVideoUI();
    }

    private void OnEnable()
    {
        PersistentLayer persist = GlobalLevelSelector.Load();

        // The tutorial opens only when the flag is 1 and a hint is available, then moves to 2 so
        // it shows once.
        if (PlayerPrefs.GetInt("hintTutorial", 0) == 1 && persist.hintsRemaining > 0)
        {
            hintTutorial.SetActive(true);
            PlayerPrefs.SetInt("hintTutorial", 2);
        }
        else
        {
            hintTutorial.SetActive(false);

        }

        // Moves the "hintBlinked" flag from 1 to 2 on opening; OnDisable, OnDestroy, Use and
        // ProcessPurchase each move it on from 2.
        if (PlayerPrefs.GetInt("hintBlinked", 0) == 1)
        {
            PlayerPrefs.SetInt("hintBlinked", 2);
        }


        PurchaseController.instance.SetHintDialog(this);

        UpdateRewardVideoUI();
    }

    private void OnDisable()
    {
        if (PlayerPrefs.GetInt("hintBlinked", 0) == 2)
        {
            PlayerPrefs.SetInt("hintBlinked", 3);
        }
    }

    private void OnDestroy() {
		// Undo it
		PurchaseController.instance.SetTarget( null );
        if (PlayerPrefs.GetInt("hintBlinked", 0) == 2)
        {
            PlayerPrefs.SetInt("hintBlinked", 3);
        }

        // Clears both references held by PurchaseController.
        PurchaseController.instance.SetHintDialog(null);

    }

    public void Buy(int num) {
		if ( isPurchasing ) {
			return;
		}
		isPurchasing = true;
		// An empty result means the store request went out and isPurchasing stays set until a
		// store callback; any text is an immediate failure, shown at once with the flag cleared,
		// e.g. Buy(10) shows the quantity message.
		string buyResult = string.Empty;
		if ( num == 5 ) {
			buyResult = PurchaseController.instance.BuyProductID("iphone.mtb.hints.5");
		} else if ( num == 15 ) {
			buyResult = PurchaseController.instance.BuyProductID("iphone.mtb.hints.15");
		} else if ( num == 30 ) {
			buyResult = PurchaseController.instance.BuyProductID("iphone.mtb.hints.30");
		} else {
			buyResult = "Not an allowed quantity of hints.";
		}
		if ( buyResult.Length > 0 ) {
			SetStatusText( buyResult );
			isPurchasing = false;
		}
	}

    public void Show()
    {
        PersistentLayer persist = GlobalLevelSelector.Load();

        // The event name carries the level, and the parameters count stored hint and continent
        // entries, not hints remaining.
        FirebaseAnalytics.LogEvent("showVideo_" + GlobalLevelSelector.LevelSelected,
            new Parameter("totalHints", persist.hints.Count),
            new Parameter("totalContinents", persist.continents.Count));
        PurchaseController.instance.ShowRewardAd();
    }


    public void Use() {

        if (PlayerPrefs.GetInt("hintBlinked", 0) == 2)
        {
            PlayerPrefs.SetInt("hintBlinked", 4);
        }

        PersistentLayer persist = GlobalLevelSelector.Load();
        // With no hints left the call does nothing, and the dialog stays open.
        if ( persist.hintsRemaining > 0 ) {
            persist.hintsRemaining -= 1;

            bool found = false;
            // Starts at 1, which matches the count of a newly added entry when the level has none
            // yet.
            int hintsLevel = 1;
            for ( int i = 0; i < persist.hints.Count; ++i ) {
                if ( persist.hints[i].Level == GlobalLevelSelector.LevelSelected ) {
                    found = true;
                    PersistentLayer.Hint foundLevel = persist.hints[ i ];
                    hintsLevel = foundLevel.Hints += 1;
                    break;
                }
            }
            if ( ! found ) {
                PersistentLayer.Hint newHintLevel = new PersistentLayer.Hint();
                newHintLevel.Level = GlobalLevelSelector.LevelSelected;
                newHintLevel.Hints = 1;
                persist.hints.Add( newHintLevel );
            }
			
            // Only the first continent whose Name matches ContinentId is incremented; none is
            // added if no continent matches.
            for ( int i = 0; i < persist.continents.Count; ++i ) {
                if ( persist.continents[i].Name == GlobalLevelSelector.ContinentId ) {
                    persist.continents[i].HintsUsed++;
                    break;
                }
            }

 			// Saved before logging, so the analytics value reflects the stored count.
 			GlobalLevelSelector.Save();
            FirebaseAnalytics.LogEvent("usedHint_" + GlobalLevelSelector.LevelSelected, "remain", persist.hintsRemaining);

            AdjustLabels( hintsLevel, persist.hintsRemaining );
			// Hides the dialog after a hint is spent.
			gameObject.SetActive( false );
		}
	}

    private void AdjustLabels(int used, int total)
    {
        // Passing -1 updates only the total and button, leaving the per-level label as it was.
        if ( used != -1 ) {
			ActiveHints.text = string.Format( "{0} hints active", used );
		}
		NumHints.text = string.Format("You have {0} hints", total);
		UseHints.interactable = (total > 0);
	}
	
	// IStoreListener
	public void OnInitialized( IStoreController controller, IExtensionProvider extensions ) {
		OnInitializedOrStart();
	}

	public void OnInitializedOrStart() {
		// Getting detail on products with definitions
		Product product = PurchaseController.instance.GetProductID("iphone.mtb.hints.5");
		// The order of Prices must match the 5, 15 and 30 packs.
		Prices[0].text = product.metadata.localizedPriceString;
		product = PurchaseController.instance.GetProductID("iphone.mtb.hints.15");
		Prices[1].text = product.metadata.localizedPriceString;
		product = PurchaseController.instance.GetProductID("iphone.mtb.hints.30");
		Prices[2].text = product.metadata.localizedPriceString;
	}
	
	public void OnInitializeFailed( InitializationFailureReason error ) {
		SetStatusText( "FAIL: " + error );
	}
	
	public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        if (PlayerPrefs.GetInt("hintBlinked", 0) == 2)
        {
            PlayerPrefs.SetInt("hintBlinked", 5);
        }
        PersistentLayer persist = GlobalLevelSelector.Load();
        // Only the stored hint count is reloaded and shown here.
        AdjustLabels( -1, persist.hintsRemaining );
		isPurchasing = false;
		// Complete tells Unity IAP the purchase is finished and need not be delivered again.
		return PurchaseProcessingResult.Complete;
	}

	public void OnPurchaseFailed( Product product, PurchaseFailureReason failureReason ) {
		isPurchasing = false;
		// A cancel by the user clears the pending state without showing an error.
		if ( failureReason != PurchaseFailureReason.UserCancelled ) {
			SetStatusText( string.Format( "FAIL: {0}, reason {1}", product.definition.storeSpecificId, failureReason ) );
		}
	}

    private void Update()
    {
        int lastWatch = PlayerPrefs.GetInt("lastAdWatched", 0);
        // 0 means no cooldown is running, so nothing is done each frame.
        if (lastWatch != 0)
        {
            int utcTimeInSeconds = (int)((System.DateTime.UtcNow - epochStart).TotalSeconds);
            int period = GetWatchDelay();

            // When the cooldown has passed, the timestamp is reset to 0 and the button is
            // re-evaluated; for example, with rewardsCollected 2 the period is 172800 s, and 3600
            // s after a watch the label reads "1d 23h 0m 0s".
            if (((utcTimeInSeconds - lastWatch) > period))
            {
                PlayerPrefs.SetInt("lastAdWatched", 0);
                UpdateRewardVideoUI();
            }
            else
            {
                TimeSpan t = new TimeSpan(0, 0, period - (utcTimeInSeconds - lastWatch));
                SetRewardVideoTime(t);
            }
        }
    }


    public void UpdateRewardVideoUI()
    {
        int lastWatch = PlayerPrefs.GetInt("lastAdWatched", 0);
        int utcTimeInSeconds = (int)((System.DateTime.UtcNow - epochStart).TotalSeconds);
        int period = GetWatchDelay();

        // When no cooldown is running, the button is enabled only if no hints remain and an ad is
        // loaded.
        if (lastWatch == 0 || ((utcTimeInSeconds - lastWatch) > period))
        {
            PersistentLayer persist = GlobalLevelSelector.Load();
            if (persist.hintsRemaining > 0)
            {
                Get1Price.text = "Use existing hints first";
                Get1.interactable = false;

            }
            else if (PurchaseController.instance.IsRewardAdLoaded())
            {
                Get1Price.text = "Watch a full video ad";
                Get1.interactable = true;

            }
            else
            {
                Get1Price.text = "No ad available, try later";
                Get1.interactable = false;

            }
        }
        else
        {
            TimeSpan t = new TimeSpan(0, 0, period - (utcTimeInSeconds - lastWatch));
            SetRewardVideoTime(t);
        }
    }

    private void SetRewardVideoTime(TimeSpan period)
    {
        // Hours, Minutes and Seconds are the parts left after whole days.
        string label = (period.Hours + "h " + period.Minutes + "m " + period.Seconds + "s");
        // The day prefix shows from one full day on, since Hours alone drops whole days.
        if (period.Days > 0)
        {
            label = period.Days + "d " + label;
        }

        Get1Price.text = label;
        Get1.interactable = false;
    }

    public void RewardReceived()
    {
        PersistentLayer persist = GlobalLevelSelector.Load();
        AdjustLabels(-1, persist.hintsRemaining);

        UpdateRewardVideoUI();
    }

    private int GetWatchDelay()
    {
        // With no rewards collected the delay is 0, so any earlier watch expires at the next
        // check.
        return PlayerPrefs.GetInt("rewardsCollected", 0) * DAY;
    }
}
