/*
 * Settings screen with two buttons that turn music and sound effects on and off through
 * AudioController.instance. Each click flips the setting and then redraws both buttons from the
 * current state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SettingsMenuController : MonoBehaviour {
  private AudioController Audio;
  public Button toggleMusic, toggleSounds;

  public Sprite greenButton;
  public Sprite redButton;

  void Start() {
    Audio = AudioController.instance;
    toggleMusic.onClick.AddListener(OnToggleMusic);
    toggleSounds.onClick.AddListener(OnToggleSounds);
    UpdateText();
  }

  // Update is called once per frame
  void Update () {
  }

  void OnToggleMusic() {
    Audio.ToggleMusic();
    UpdateText();
  }

  void OnToggleSounds() {
    Audio.ToggleSounds();
    UpdateText();
  }

  /// <summary>
  /// Both buttons are redrawn from AudioController's state rather than from the click, so labels
  /// and sprites (green for on, red for off) always match the real settings.
  /// </summary>
  void UpdateText() {
    if (Audio.IsMusicOn()) {
      toggleMusic.GetComponentInChildren<Text>().text = "On";
      toggleMusic.image.sprite = greenButton;
    } else {
      toggleMusic.GetComponentInChildren<Text>().text = "Off";
      toggleMusic.image.sprite = redButton;
    }

    if (Audio.IsSoundsOn()) {
      toggleSounds.GetComponentInChildren<Text>().text = "On";
      toggleSounds.image.sprite = greenButton;

    } else {
      toggleSounds.GetComponentInChildren<Text>().text = "Off";
      toggleSounds.image.sprite = redButton;

    }
  }
}
