/*
 * Share actions for a solved level, a finished city and a finished continent. Each logs an
 * analytics event, gets a PNG, either generated by LevelGameController or captured from the
 * screen, and passes it with a message to NativeShare. Sharing runs in a coroutine that waits for
 * the image file to exist first.
 */
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Firebase.Analytics;

public class ShareButton : MonoBehaviour
{
  public LevelGameController controller;
  /// <summary>
  /// Continent display name, set by SelectLastContinent before the reward panel is shown.
  /// </summary>
  public string Continent;

  public void doShare()
  {
    FirebaseAnalytics.LogEvent("shareButton_"+GlobalLevelSelector.LevelSelected);
    // The level image path comes from the controller, so the file may already exist when the
    // coroutine starts.
    string path = controller.generateLevelShareImage();
    StartCoroutine(delayedShare(string.Format("I solved {0} {1}!", GlobalLevelSelector.CitySelected.name, GlobalLevelSelector.LevelIndex), path, "https://social.example/puzzlestudio/", "Move the Box"));
  }

  private void shareScreenshot(string filename, string message) {
    // The screenshot is written after this call returns, which is why the share waits for the
    // file.
    ScreenCapture.CaptureScreenshot(filename);

    // The wait looks for the file under Application.persistentDataPath.
    StartCoroutine(delayedShare(message,
                                System.IO.Path.Combine(Application.persistentDataPath, filename),
                                "https://social.example/puzzlestudio/",
                                "Move the Box"));
  }

  public void doShareScreenshot()
  {
    FirebaseAnalytics.LogEvent("shareCity_" + GlobalLevelSelector.CitySelected.name);
    shareScreenshot("city" + DateTime.Now.ToString("MMddyy_hhmmss") + ".png",
                    string.Format("I completed {0}!", GlobalLevelSelector.CitySelected.name));
  }

  public void doShareContinent()
  {
    FirebaseAnalytics.LogEvent("shareContinent_" + Continent);
    shareScreenshot("continent" + DateTime.Now.ToString("MMddyy_hhmmss") + ".png",
                    string.Format("I completed {0}!", Continent));
  }

  IEnumerator delayedShare(string message, string path,
                           string url, string title) {
    Debug.Log("Starting delayedShare for " + path);
    // Checks every 0.05 s until the file exists.
    while (!File.Exists(path)) {
      yield return new WaitForSeconds(0.05f);
    }

    Debug.Log(message);
    Debug.Log(path);
    // Shares only the image and the message, with a chooser titled "Select sharing app".
    NativeShare.Share(string.Empty, path, null, message, "image/png", false, "Select sharing app");
  }
}
