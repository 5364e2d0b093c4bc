/*
 * Stores this button's city, level id and index in GlobalLevelSelector, then loads scene 2, the
 * scene Done reloads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class LevelSelectButton : MonoBehaviour {
	public string levelId;
	public TextAsset city;
	public int levelIndex;

	public void SelectLevel() {
		GlobalLevelSelector.CitySelected = city;
		GlobalLevelSelector.LevelSelected = levelId;
		GlobalLevelSelector.LevelIndex = levelIndex;
		SceneManager.LoadScene (2);
	}
}
