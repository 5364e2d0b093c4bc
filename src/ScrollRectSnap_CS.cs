/*
 * Horizontal paging for a row of evenly spaced buttons. Drag calls record the gesture, and on
 * release either a quick horizontal swipe moves one page or the button nearest the center is
 * chosen. Update then eases the panel toward that page and fires panelSwitch once per page change,
 * while LateUpdate cross-fades between two background images. Dot indicators and a parallax layer
 * follow the panel position.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// UnityEvent carrying the new page index, so listeners can be wired in the inspector.
/// </summary>
[System.Serializable]
public class SwitchEvent : UnityEvent<int> {
}

public class ScrollRectSnap_CS : MonoBehaviour {
  public RectTransform panel;
  public GameObject[] bttn;
  public RectTransform center;
  public Sprite[] backgrounds;
  public Image backgroundImage1;
  public Image backgroundImage2;
  public GameObject[] Dots;

  public RectTransform parallaxImage;
  public int parallaxRange;
  private float parallaxScale;
  private int parallaxPosition;

  private bool dragging;
  /// <summary>
  /// Page width, taken from the gap between the first two buttons; this needs at least two buttons,
  /// all spaced the same.
  /// </summary>
  private int bttnDistance;
  /// <summary>
  /// Page currently reported to listeners; it trails minIndex until Update takes up a change.
  /// </summary>
  private int currentIndex;
  private bool crossFading;
  private float crossTimer;
  private const int fadeSteps = 20;
  private int fadeStep;

  /// <summary>
  /// Target page chosen by EndDrag or setIndex.
  /// </summary>
  private int minIndex;

  private Vector2 dragStart;
  private float dragStartTime;

  public SwitchEvent panelSwitch;

  void Start() {
      bttnDistance = (int)Mathf.Abs(bttn[1].GetComponent<RectTransform>().anchoredPosition.x - bttn[0].GetComponent<RectTransform>().anchoredPosition.x);

      // The parallax layer travels parallaxRange/(button count+10) per page. Example: a range of
      // 300 with 5 buttons gives 20 px per page, so with pages 1000 px apart the scale is 0.02.
      float parallaxMin = ((float)parallaxRange / (bttn.Length + 10));
      parallaxScale = (parallaxMin / bttnDistance);

      if (parallaxImage != null) {
        parallaxPosition = Mathf.RoundToInt((panel.anchoredPosition.x - center.anchoredPosition.x + bttnDistance/2) * parallaxScale);
        parallaxImage.anchoredPosition = new Vector2(parallaxPosition, parallaxImage.anchoredPosition.y);
      }
  }

  /// <summary>
  /// Jumps straight to a page without easing or a cross-fade. Setting minIndex equal stops Update
  /// from starting a transition, but listeners are still notified.
  /// </summary>
  public void setIndex(int index) {
    currentIndex = index;
    bttnDistance = (int)Mathf.Abs(bttn[1].GetComponent<RectTransform>().anchoredPosition.x - bttn[0].GetComponent<RectTransform>().anchoredPosition.x);
    panel.anchoredPosition = new Vector2(-currentIndex * bttnDistance, panel.anchoredPosition.y);
    if (backgrounds!= null && backgrounds.Length > 0) {
      backgroundImage1.sprite = backgrounds[currentIndex];
    }
    minIndex = currentIndex;
    AdjustDots();
    panelSwitch.Invoke(currentIndex);
  }

  void LateUpdate() {
    if (crossFading) {
      crossTimer += Time.deltaTime;
      // The elapsed fade is cut into steps of 1/20 s, and alpha is only rewritten when a new step
      // is reached.
      int idx = Mathf.RoundToInt(crossTimer * fadeSteps);

      // After one second the fade is finished; swapping the references keeps backgroundImage1 as
      // the visible image for the next fade.
      if (crossTimer >= 1.0f) {
        backgroundImage1.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
        backgroundImage2.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
        Image temp = backgroundImage1;
        backgroundImage1 = backgroundImage2;
        backgroundImage2 = temp;
        crossFading = false;
      }
      else if(idx > fadeStep) {
        fadeStep = idx;
        backgroundImage1.color = new Color(1.0f, 1.0f, 1.0f, 1.0f - crossTimer);
        backgroundImage2.color = new Color(1.0f, 1.0f, 1.0f, crossTimer);
      }
    }
  }

  void Update() {
    // While a drag is in progress the panel follows the finger and no snapping or page change
    // happens.
    if (!dragging) {
      if (currentIndex != minIndex) {
        // A cross-fade only runs when there is one background per button; otherwise the page
        // changes with no change of background.
        if (backgrounds.Length == bttn.Length) {
          // backgroundImage1 still shows the old page, and backgroundImage2 is prepared with the
          // new page, fully transparent.
          backgroundImage1.sprite = backgrounds[currentIndex];
          backgroundImage1.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
          backgroundImage2.sprite = backgrounds[minIndex];
          backgroundImage2.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
          crossFading = true;
          crossTimer = 0.0f;
          fadeStep = 0;
        }

        currentIndex = minIndex;
        AdjustDots();
        panelSwitch.Invoke(currentIndex);
      }

      // Each frame closes a fraction deltaTime*10 of the remaining gap, about 17% at 60 fps, so
      // the panel eases in without overshooting.
      var targetValue = Mathf.Lerp(panel.anchoredPosition.x, -minIndex * bttnDistance, Time.deltaTime * 10);
      panel.anchoredPosition = new Vector2(targetValue, panel.anchoredPosition.y);

    }

    if (parallaxImage != null) {
      // The parallax layer also follows the panel during drags.
      int parallaxTarget = Mathf.RoundToInt((panel.anchoredPosition.x - center.anchoredPosition.x + bttnDistance/2) * parallaxScale);
      if (parallaxTarget != parallaxPosition) {
        parallaxImage.anchoredPosition = new Vector2(parallaxTarget, parallaxImage.anchoredPosition.y);
      }
    }
  }
  public void StartDrag() {
    dragging = true;
    dragStart = Input.mousePosition;
    dragStartTime = Time.time;
  }

  public void EndDrag() {
    dragging = false;
    float duration = Time.time - dragStartTime;
    Vector2 direction = Input.mousePosition;
    direction -= dragStart;

    // A release within 0.3 s that moved more sideways than up or down counts as a swipe. Example:
    // dx -120 and dy 40 in 0.2 s moves to the next page, clamped to the last one.
    if (duration < 0.3 && Mathf.Abs(direction.x) > Mathf.Abs(direction.y)) {
      if (direction.x < 0) {
        minIndex = Mathf.Min(currentIndex + 1, bttn.Length - 1);
      } else {
        minIndex = Mathf.Max(currentIndex - 1, 0);
      }
    } else {
      // Otherwise the button whose world x is closest to the center wins; on a tie the lower index
      // stays.
      float nearestDistance = Mathf.Abs(center.transform.position.x - bttn[0].transform.position.x);
      minIndex = 0;

      for ( int i = 1; i < bttn.Length; ++i) {
        float distance = Mathf.Abs(center.transform.position.x - bttn[i].transform.position.x);
        if (distance < nearestDistance) {
          nearestDistance = distance;
          minIndex = i;
        }
      }
    }
  }

  /// <summary>
  /// The current page's dot is full size and opaque; every other dot is 0.7 scale at 0.65 alpha.
  /// </summary>
  private void AdjustDots() {
    for (int i = 0; i < Dots.Length; ++i) {
      if (i == currentIndex) {
        Dots[i].transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        Dots[i].GetComponent<Image>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
      } else {
        Dots[i].transform.localScale = new Vector3(0.7f, 0.7f, 1.0f);
        Dots[i].GetComponent<Image>().color = new Color(1.0f, 1.0f, 1.0f, 0.65f);
      }
    }
  }
}
