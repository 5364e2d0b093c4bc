/*
 * Binds a toggle to the "hintReminder" preference, where a ticked toggle means reminders are off.
 */
using UnityEngine;

public class HintReminderCheckbox : MonoBehaviour {
    // Use this for initialization
    void Start () {
        GetComponent<UnityEngine.UI.Toggle>().isOn = PlayerPrefs.GetInt("hintReminder", 1) == 0;
    }

    public void enableHintReminder(bool notremind){
        // Stores 0 when ticked, 1 otherwise.
        PlayerPrefs.SetInt("hintReminder", (notremind)? 0 : 1);
    }
}
