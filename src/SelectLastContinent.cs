/*
 * Prepares the continent-select screen on wake. When the per-continent HintsUsed totals disagree
 * with the per-level hint records, it rebuilds them by mapping each level id in a continent
 * button's city XML to that continent. It then starts on the page after the last completed
 * continent, creates a record for that continent if needed and sets the greeting.
 * continentRewardAccepted grants at most one pending completion reward per call and shows the
 * reward panel for it.
 */
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Firebase.Analytics;

public class SelectLastContinent : MonoBehaviour {
  public GameObject RewardPanel;
  public Text topText;

  void Awake() {
    ScrollRectSnap_CS scroller = GetComponent<ScrollRectSnap_CS>();
    PersistentLayer persist = GlobalLevelSelector.Load();

    int totalCount = 0;
    for (int j = 0; j < persist.continents.Count; j++) {
      totalCount += persist.continents[j].HintsUsed;
    }

    int totalHints = 0;
    for (int j = 0; j < persist.hints.Count; j++) {
      totalHints += persist.hints[j].Hints;
    }

    // Example: continent totals adding up to 3 against level records adding up to 5 trigger a
    // rebuild; equal sums skip it.
    if (totalCount != totalHints) {
      Dictionary<string, int> hintsUsed = new Dictionary<string, int>();

      // This loop and the others here skip the last scroller button and read only the earlier ones
      // as continents.
      for (int i = 0; i < scroller.bttn.Length - 1; ++i) {
        ContinentSelectButton continentSelect = scroller.bttn[i].GetComponent<ContinentSelectButton>();
        for (int j = 0; j < continentSelect.CityAssets.Length; j++) {

          XmlDocument doc = new XmlDocument();
          doc.LoadXml(continentSelect.CityAssets[j].text);
          XmlNodeList levels = doc.GetElementsByTagName("level");
          for (int k = 0; k < levels.Count; k++) {
            string levelId = levels.Item(k).Attributes["id"].Value;
            // Only the first hint record whose Level matches the id is counted for each level.
            for (int l = 0; l < persist.hints.Count; l++) {
              if (persist.hints[l].Level == levelId) {
                int count = 0;
                if (hintsUsed.TryGetValue(continentSelect.Continent, out count)) {
                  hintsUsed[continentSelect.Continent] += persist.hints[l].Hints;
                } else {
                  hintsUsed.Add(continentSelect.Continent, persist.hints[l].Hints);
                }
                break;
              }
            }
          }
        }
      }

      // Continents with no matching hints keep their old HintsUsed, and no record is created for a
      // continent that has none.
      foreach (KeyValuePair<string, int> kvp in hintsUsed) {
        for (int i = 0; i < persist.continents.Count; ++i) {
          if (persist.continents[i].Name == kvp.Key) {
            persist.continents[i].HintsUsed = kvp.Value;
          }
        }
      }


      GlobalLevelSelector.Save();
    }

    int startIndex = 0;
    for (int i = 0; i < scroller.bttn.Length - 1; ++i) {
      ContinentSelectButton continentSelect = scroller.bttn[i].GetComponent<ContinentSelectButton>();
      Debug.Log(continentSelect.Continent);

      for (int j = 0; j < persist.continents.Count; ++j) {
        if (persist.continents[j].Name == continentSelect.Continent) {
          // A LastSolved of 96 or more counts as complete. startIndex ends one past the last
          // complete continent in button order; example: with buttons 0 and 1 complete it becomes
          // 2.
          if (persist.continents[j].LastSolved >= 96) {
              startIndex = i + 1;
              Debug.Log(continentSelect.Continent + " -> " + persist.continents[j].LastSolved);
          }
          break;
        }
      }
    }
    // startIndex reaching the last button means every continent is complete, so no record is
    // created and the congratulation text is shown.
    if (startIndex < scroller.bttn.Length - 1) {
      ContinentSelectButton continentSelect = scroller.bttn[startIndex].GetComponent<ContinentSelectButton>();
      int idx = -1;
      for (int j = 0; j < persist.continents.Count; ++j) {
        if (persist.continents[j].Name == continentSelect.Continent) {
          idx = j;
          break;
        }
      }

      if (idx >= 0) {
        Debug.Log("Solved on selected " + persist.continents[idx].LastSolved);
      } else {
        PersistentLayer.Continent continent = new PersistentLayer.Continent();
        continent.Name = continentSelect.Continent;
        continent.LastSolved = 0;
        persist.continents.Add(continent);
        GlobalLevelSelector.Save();
        // Refresh lets the button reflect the record that was just created.
        continentSelect.Refresh();
      }
      topText.text = "Welcome!";
    }
    else {
      topText.text = "Congrats!";
    }

    scroller.setIndex(startIndex);
    // Runs the reward check once at startup.
    continentRewardAccepted();
  }

  /// <summary>
  /// Takes the first continent, in saved order, that is complete and not yet rewarded, marks it
  /// rewarded, adds one hint and logs an event. Repeated calls therefore hand out pending rewards
  /// one at a time. The save runs even when nothing changed.
  /// </summary>
  public void continentRewardAccepted() {
    ScrollRectSnap_CS scroller = GetComponent<ScrollRectSnap_CS>();
    PersistentLayer persist = GlobalLevelSelector.Load();
    string cont = string.Empty;
    for (int i = 0; i < persist.continents.Count; ++i) {
      if (persist.continents[i].LastSolved >= 96 && !persist.continents[i].Reward) {
        persist.continents[i].Reward = true;
        persist.hintsRemaining += 1;

        FirebaseAnalytics.LogEvent("redeem_" + persist.continents[i].Name + "_"
                                      + persist.continents[i].HintsUsed);
        for (int j = 0; j < scroller.bttn.Length - 1; ++j) {
          ContinentSelectButton continentSelect = scroller.bttn[j].GetComponent<ContinentSelectButton>();

            if (persist.continents[i].Name == continentSelect.Continent) {
              cont = continentSelect.FullName;
              break;
            }
        }

        break;
      }
    }
    GlobalLevelSelector.Save();

    // cont stays empty when no reward is due, or when the rewarded continent has no matching
    // button; then the scroller is shown instead of the panel.
    if (cont.Length > 0) {
      Text continentName = RewardPanel.transform.Find("GameObject/Name/ContinentName").GetComponent<Text>();
      continentName.text = cont;
      ShareButton shareButton = RewardPanel.transform.Find("GameObject/Share").GetComponent<ShareButton>();
      shareButton.Continent = cont;
      // Deactivating before activating makes the panel go through activation again even if it was
      // already showing.
      RewardPanel.SetActive(false);
      scroller.panel.gameObject.SetActive(false);
      RewardPanel.SetActive(true);
    }
    else {
      RewardPanel.SetActive(false);
      scroller.panel.gameObject.SetActive(true);
    }
  }
}
