/*
 * Keeps one AudioController alive across scene loads: the first to wake becomes instance and is
 * kept, and a later copy destroys itself. Music starts on wake and follows ToggleMusic at once.
 * Each sound effect checks the sounds switch as it plays, so ToggleSounds only changes the stored
 * value.
 */
using UnityEngine;

/// <summary>
/// Music and sound effects, kept across scenes as PurchaseController is; both switches are kept in
/// PlayerPrefs and start on.
/// </summary>
public class AudioController : MonoBehaviour {
	public static AudioController instance = null;
	public AudioSource music;
	public AudioSource sounds;
	public AudioClip erased;
	public AudioClip moved;
	public AudioClip horn;

	void Awake () {
		if (instance == null) {
			instance = this;
		} else if (instance != this) {
			Destroy (gameObject);
			// Returning here skips Play, so a duplicate never starts the music a second time.
			return;
		}
		DontDestroyOnLoad (gameObject);
		if (IsMusicOn ()) {
			music.Play ();
		}
	}

	public bool IsMusicOn () {
		return PlayerPrefs.GetInt ("music", 1) == 1;
	}

	public bool IsSoundsOn () {
		return PlayerPrefs.GetInt ("sounds", 1) == 1;
	}

	public void ToggleMusic () {
		PlayerPrefs.SetInt ("music", IsMusicOn () ? 0 : 1);
		if (IsMusicOn ()) {
			music.Play ();
		} else {
			music.Stop ();
		}
	}

	public void ToggleSounds () {
		PlayerPrefs.SetInt ("sounds", IsSoundsOn () ? 0 : 1);
	}

	public void PlayErased () {
		PlayEffect (erased);
	}

	public void PlayMoved () {
		PlayEffect (moved);
	}

	public void PlayHorn () {
		PlayEffect (horn);
	}

	void PlayEffect (AudioClip clip) {
		if (IsSoundsOn ()) {
			sounds.PlayOneShot (clip);
		}
	}
}
