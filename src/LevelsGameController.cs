/*
 * Builds the level-select screen for one continent from a list of city XML assets. Awake settles
 * which continent and background set to use, falling back to values set in the inspector. Start
 * then finds or creates the saved progress record for that continent. It binds each level button
 * to its city and level id, and styles each button as solved, current or locked. Finally it snaps
 * the ScrollRectSnap_CS scroller to the city that holds the current level. PanelSwitch and
 * NameSwitch update the city banner as pages change.
 */
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class LevelsGameController : MonoBehaviour {

	public TextAsset[] DefaultCities;
  public string DefaultId;
	public Transform[] CityPanels;
	public Sprite[] ButtonImages;
  public GameObject CityName;
  private int currentSelected;

  void Awake() {

    // With no continent chosen in GlobalLevelSelector, the inspector defaults are used, so the
    // scene also works when opened directly.
    if (GlobalLevelSelector.ContinentSelected == null) {
      GlobalLevelSelector.ContinentSelected = DefaultCities;
      GlobalLevelSelector.ContinentId = DefaultId;
    }


    // The first scene to run stores its scroller backgrounds globally, and every later run copies
    // that stored set back into its own scroller.
    if (GlobalLevelSelector.ContinentBackgrounds == null) {
      GlobalLevelSelector.ContinentBackgrounds = GetComponent<ScrollRectSnap_CS>().backgrounds;
    }

    GetComponent<ScrollRectSnap_CS>().backgrounds = GlobalLevelSelector.ContinentBackgrounds;

  }

  void Start () {

    PersistentLayer persist = GlobalLevelSelector.Load();

    PersistentLayer.Continent continent = null;
    // Continent records are matched by Name against ContinentId, and the first match wins.
    foreach (PersistentLayer.Continent c in persist.continents) {
      if (c.Name == GlobalLevelSelector.ContinentId) {
        continent = c;
        break;
      }
    }
    // A continent never visited before gets a fresh record with LastSolved 0, which is saved at
    // once so the record exists from then on.
    if (continent == null) {
      continent = new PersistentLayer.Continent();
      continent.Name = GlobalLevelSelector.ContinentId;
      continent.LastSolved = 0;
      persist.continents.Add(continent);
      GlobalLevelSelector.Save();
    }

		// Running global level number of the current city's first button: it grows by 24 per city,
		// so level j of city i is i*24+j.
		int premadeLevelNumber = 0;

    int startIndex = 0;

    for (int i = 0; i < GlobalLevelSelector.ContinentSelected.Length; i++) {

      XmlDocument doc = new XmlDocument();
			doc.LoadXml(GlobalLevelSelector.ContinentSelected[i].text);
      // Each panel is expected to hold its title Text at child 0 and its level buttons under child
      // 1.
      CityPanels[i].GetChild(0).GetComponent<Text>().text = GlobalLevelSelector.ContinentSelected[i].name;

			XmlNodeList levels = doc.GetElementsByTagName("level");
			for (int j = 0; j < CityPanels[i].GetChild(1).childCount; j++) {
        Transform btn = CityPanels[i].GetChild(1).GetChild(j);
        LevelSelectButton levelBtn = btn.GetComponent<LevelSelectButton>();
        levelBtn.city = GlobalLevelSelector.ContinentSelected[i];
				// The j-th button takes the id of the j-th level element in document order.
				levelBtn.levelId = levels.Item(j).Attributes["id"].Value;
        levelBtn.levelIndex = j + 1;

				// LastSolved counts solved levels across the whole continent. Example: with
				// LastSolved 30, every button of city 0 is solved, and city 1's button j=6
				// (24+6=30) is the current one.
				if (premadeLevelNumber + j < continent.LastSolved) {
          btn.GetComponent<Image>().sprite = ButtonImages[0];
          btn.GetComponent<Button>().onClick.AddListener(levelBtn.SelectLevel);
          btn.GetChild(0).GetComponent<Text>().text = (j + 1).ToString();
        }
        else if (premadeLevelNumber + j == continent.LastSolved) {
          btn.GetComponent<Image>().sprite = ButtonImages[1];
          btn.GetComponent<Button>().onClick.AddListener(levelBtn.SelectLevel);
          btn.GetChild(0).GetComponent<Text>().text = (j + 1).ToString();
          startIndex = i;
        }
        else {
          // Locked buttons get no click listener and keep their existing label.
          btn.GetComponent<Image>().sprite = ButtonImages[2];
        }
      }
      premadeLevelNumber += 24;
    }

    // If no button matched LastSolved, startIndex keeps its value of 0.
    GetComponent<ScrollRectSnap_CS>().setIndex(startIndex);
  }

  void Update() {
    if (Input.GetKeyDown(KeyCode.Escape)) {
      Back();
    }
  }

  public void Back() {
    // Returns to the scene at build index 0.
    SceneManager.LoadScene(0);
  }

  /// <summary>
  /// Stores the page index and restarts the BannerMove animation from its first frame.
  /// </summary>
  public void PanelSwitch(int currentIndex) {
    currentSelected = currentIndex;
    CityName.GetComponent<Animator>().Play("BannerMove", 0, 0);
  }

  /// <summary>
  /// Uses the index stored by PanelSwitch, so it shows the right name only after PanelSwitch has
  /// run for the new page.
  /// </summary>
  public void NameSwitch() {
    CityName.GetComponent<Text>().text = GlobalLevelSelector.ContinentSelected[currentSelected].name;
  }
}
