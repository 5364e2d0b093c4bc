// Stand-ins for services that do not run here: Firebase analytics (Firebase.Analytics) and the
// NativeShare plug-in log what they are given; the Google Mobile Ads rewarded video
// (GoogleMobileAds.Api) loads at once and, shown, opens, starts, rewards and closes.
using System;
using UnityEngine;

namespace Firebase.Analytics {
	public class Parameter {
		internal string text;

		public Parameter (string name, long value) {
			text = name + "=" + value;
		}
	}

	public static class FirebaseAnalytics {
		public static void LogEvent (string name, params Parameter[] parameters) {
			Debug.Log ("Analytics " + name + " " + string.Join (" ", Array.ConvertAll (parameters, p => p.text)));
		}

		public static void LogEvent (string name, string parameterName, long parameterValue) {
			LogEvent (name, new Parameter (parameterName, parameterValue));
		}
	}
}

namespace GoogleMobileAds.Api {
	public static class MobileAds {
		/// <summary>
		/// Does nothing here, where the Google Mobile Ads Initialize call starts the SDK with the
		/// app id.
		/// </summary>
		public static void Initialize (string appId) {
		}
	}

	public class AdRequest {
		public class Builder {
			public AdRequest Build () {
				return new AdRequest ();
			}
		}
	}

	public class AdFailedToLoadEventArgs : EventArgs {
		public string Message;
	}

	public class Reward : EventArgs {
		public string Type;
		public double Amount;
	}

	public class RewardBasedVideoAd {
		public static readonly RewardBasedVideoAd Instance = new RewardBasedVideoAd ();
		bool loaded;
		public event EventHandler<EventArgs> OnAdLoaded, OnAdOpening, OnAdStarted, OnAdClosed, OnAdLeavingApplication;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
		public event EventHandler<Reward> OnAdRewarded;

		/// <summary>
		/// The request and ad unit id are ignored, and OnAdFailedToLoad is never raised here, where
		/// a real ad loads over the network and can fail.
		/// </summary>
		public void LoadAd (AdRequest request, string adUnitId) {
			loaded = true;
			OnAdLoaded?.Invoke (this, EventArgs.Empty);
		}

		public bool IsLoaded () {
			return loaded;
		}

		public void Show () {
			loaded = false;
			OnAdOpening?.Invoke (this, EventArgs.Empty);
			OnAdStarted?.Invoke (this, EventArgs.Empty);
			OnAdRewarded?.Invoke (this, new Reward { Type = "hint", Amount = 1 });
			OnAdClosed?.Invoke (this, EventArgs.Empty);
		}
	}
}

public static class NativeShare {
	public static void Share (string body, string filePath, string url, string subject, string mimeType, bool chooser, string chooserText) {
		Debug.Log ("NativeShare " + subject + " " + filePath + " (" + mimeType + ")");
	}
}
