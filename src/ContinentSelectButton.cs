using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// One continent on the scroller of scene 0, pressable once the continent has a progress record;
/// its press hands the continent's cities to scene 1.
/// </summary>
public class ContinentSelectButton : MonoBehaviour {
  public string Continent;
  public string FullName;
  public TextAsset[] CityAssets;
  public Sprite[] CityBackgrounds;
  public Sprite[] CityFronts;

  void Start() {
    Refresh();
  }

  public void Refresh() {
    GetComponent<Button>().interactable = GlobalLevelSelector.Load().continents.Exists(c => c.Name == Continent);
  }

  public void Select() {
    GlobalLevelSelector.ContinentId = Continent;
    GlobalLevelSelector.ContinentSelected = CityAssets;
    GlobalLevelSelector.ContinentBackgrounds = CityBackgrounds;
    GlobalLevelSelector.ContinentFronts = CityFronts;
    SceneManager.LoadScene(1);
  }
}
