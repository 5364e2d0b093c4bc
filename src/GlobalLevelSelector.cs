using UnityEngine;

/// <summary>
/// What the scenes hand on to each other, and the one PersistentLayer that every caller changes
/// before it calls Save.
/// </summary>
public static class GlobalLevelSelector {
	public static TextAsset CitySelected;
	public static TextAsset[] ContinentSelected;
	public static Sprite[] ContinentBackgrounds;
	public static Sprite[] ContinentFronts;
	public static string ContinentId;
	public static string ContinentSolved;
	public static string LevelSelected;
	public static int LevelIndex;
	private static PersistentLayer layer;

	public static PersistentLayer Load() {
		if (layer == null) {
			string json = PlayerPrefs.GetString ("persistentLayer", string.Empty);
			layer = json.Length > 0 ? JsonUtility.FromJson<PersistentLayer> (json) : new PersistentLayer ();
		}
		return layer;
	}

	public static void Save() {
		PlayerPrefs.SetString ("persistentLayer", JsonUtility.ToJson (Load ()));
		PlayerPrefs.Save ();
	}
}
