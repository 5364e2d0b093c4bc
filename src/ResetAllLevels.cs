/*
 * Wipes all continent progress and per-level hint records but keeps the hint balance, sets the
 * undoTutorial flag and reloads scene 0.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class ResetAllLevels : MonoBehaviour {

  public void Reset() {
    PersistentLayer persist = GlobalLevelSelector.Load();
    persist.continents.Clear();
    persist.hints.Clear();
    GlobalLevelSelector.Save();

    PlayerPrefs.SetInt("undoTutorial", 1);
    SceneManager.LoadScene(0);
  }
}
