/*
 * Plays one puzzle level. It loads a Field from the selected city's text asset, spawns a box
 * object for each occupied cell, and runs a state machine in Update: the boxes slide in, the
 * player drags one box to swap it with its neighbour, boxes fall, groups are erased, and the turn
 * ends or the game ends once no boxes remain. Field holds the logical grid, while gameState,
 * currentTurn and dragState are shared by Update, the button handlers and the coroutines.
 * AdjustTurnCount refreshes the moves counter, the hint arrow and the tutorials, so it must run
 * after currentTurn or gameState changes. Undo, Again, Hint, Done and the share-image export are
 * entry points called from outside this class.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Xml;
using System;
using System.IO;
using UnityEngine.SceneManagement;
using Firebase.Analytics;
using UnityEngine.Events;

public class LevelGameController : MonoBehaviour {
	public GameObject[] boxes;
	public float boxGap;
	/// <summary>
	/// After a committed move the cycle is SwitchOffHints, then TryFalling, then AnimatingFalling
	/// and TryErasure, with AnimatingErasure looping back to TryFalling until nothing changes. That
	/// ends in EndOfTurn, which returns to None, or in EndOfGame.
	/// </summary>
	public enum State { None, Dragging, SwitchOffHints, TryErasure, AnimatingErasure, TryFalling, AnimatingFalling, EndOfTurn, EndOfGame, AnimatingInitialAppearance };
	private State gameState = State.AnimatingInitialAppearance;
	/// <summary>
	/// The pressed box and its world position when pressed, the neighbour being visually swapped
	/// and its position, and the world point of the press.
	/// </summary>
	public struct Drag {
		public box target;
		public Vector3 target_start;
		public box opposite;
		public Vector3 opposite_start;
		public Vector3 click;
	}
	private Drag dragState;
	private Field field;
	public string DefaultContinentId;
	public TextAsset[] DefaultContinent;
	public Sprite[] DefaultBackgrounds;
	public Text turnsCount;
	private int currentTurn = 0;
	public Button doneButton;
	public Button againButton;
	public Text levelText;
	public GameObject hintObject;
	/// <summary>
	/// Number of turns from the start that show the hint arrow, read per level from saved data;
	/// Hint adds one.
	/// </summary>
	private int hintsEnabled = 0;
	private AudioController audioController;
	public GameObject eraseParticles;
	public Color outOfMoves;
	public GameObject[] tutorialObjects;
	/// <summary>
	/// Start replaces this value with a point derived from the camera.
	/// </summary>
	Vector2 BottomLeft = new Vector2 (-2.37f, -4.37f);
	public readonly Vector2 BoxSize = new Vector2 (1.55f, 1.55f);
	/// <summary>
	/// Fraction of a box size the drag must exceed before the swap is committed.
	/// </summary>
	public float swapGap = 0.5f;
	/// <summary>
	/// Double-tap detection: two presses within 0.2 s, on an empty cell or after the game ends,
	/// call Again.
	/// </summary>
	float firstTap;
	bool tapping;
	public Image backgroundImage;
	public Sprite defaultPanel;
	public SpriteRenderer[] panels;
	/// <summary>
	/// Keeps Again from starting a second DelayedReset while one is still waiting.
	/// </summary>
	bool resetScheduled;

	public GameObject rewardAnimation;

	/// <summary>
	/// Each cell takes BoxSize*(1+2*boxGap) and the box sits boxGap*BoxSize inside it. For example,
	/// boxGap 0.1 gives a pitch of 1.86, so column 2 has x = BottomLeft.x + 0.155 + 3.72.
	/// </summary>
	private Vector2 GetPosition(int row, int col) {
		float gx = BoxSize.x * (1.0f + boxGap * 2.0f);
		float gy = BoxSize.y * (1.0f + boxGap * 2.0f);
		Vector2 deltaGap = BottomLeft + BoxSize * boxGap;
		return deltaGap + new Vector2(col * gx, row * gy);
	}

	/// <summary>
	/// Inverse of GetPosition along x, rounded to the nearest column.
	/// </summary>
	private int GetCol(Vector3 position) {
		return Mathf.RoundToInt ((position.x - BottomLeft.x - BoxSize.x * boxGap) / (BoxSize.x * (1.0f + boxGap * 2.0f)));
	}

	private int GetRow(Vector3 position) {
		return Mathf.RoundToInt ((position.y - BottomLeft.y - BoxSize.y * boxGap) / (BoxSize.y * (1.0f + boxGap * 2.0f)));
	}

	/// <summary>
	/// offset moves every box one full orthographic screen width to the right. Undo and
	/// DelayedReset destroy the objects of the boxes the field returns before calling this.
	/// </summary>
	private void InstantiateField(bool offset = false) {
		Vector2 of = Vector2.zero;
		if (offset) {
			of.x = Camera.main.orthographicSize * 2.0f * Camera.main.aspect;
		}
		for (int col = 0; col < Field.Cols; col++) {
			for (int row = 0; row < Field.Rows; row++) {
				box b = field [row, col];
				if (b != null) {
					b.go = Instantiate (boxes[b.Type], GetPosition (b.Row, b.Col) + of, Quaternion.identity);
				}
			}
		}
	}

	public Animator hintButtonAnimator;

	public Texture2D doneStamp;
	public Sprite[] turnCounts;

	public AnimationCurve appearancePosition;
	public float appearanceTime = 0.5f;

	int undoCount;
	int resetCount;

	/// <summary>
	/// A value of 0 means unset; the next Update stores Time.time in it.
	/// </summary>
	float stateStart;
	/// <summary>
	/// Boxes moved by the last FallBoxes call, and their shared fall speed.
	/// </summary>
	List<box> fallingBoxes;
	float fallingV;
	/// <summary>
	/// While any of these objects is active, presses are ignored in the None state.
	/// </summary>
	public GameObject[] blockInputIfActive;

	void Start () {
		gameState = State.AnimatingInitialAppearance;
		undoCount = 0;
		resetCount = 0;
		// Resetting this flag to 0 on each load lets the hint button blink once per level.
		PlayerPrefs.SetInt ("hintBlinked", 0);

		audioController = AudioController.instance;

		// Defaults used when no city has been chosen before this scene loads.
		if (GlobalLevelSelector.CitySelected == null) {
			GlobalLevelSelector.ContinentSelected = DefaultContinent;
			GlobalLevelSelector.ContinentBackgrounds = DefaultBackgrounds;
			GlobalLevelSelector.CitySelected = DefaultContinent[0];
			GlobalLevelSelector.ContinentId = DefaultContinentId;
		}

		if (GlobalLevelSelector.ContinentFronts == null) {
			GlobalLevelSelector.ContinentFronts = new Sprite[4] { defaultPanel, defaultPanel, defaultPanel, defaultPanel };
		}

		// Bottom-left of the grid: the horizontal screen centre at a fixed fraction of the screen
		// height, moved up half a box and left three boxes.
		BottomLeft = Camera.main.ScreenToWorldPoint(new Vector3(Camera.main.pixelWidth / 2, Camera.main.pixelHeight * 194 / 1920f, Camera.main.nearClipPlane));
		BottomLeft.y += BoxSize.y / 2;
		BottomLeft.x -= BoxSize.x * 3;

		field = new Field ();
		field.Load (GlobalLevelSelector.CitySelected, boxes.Length);

		// Looks up the city's index in the continent to choose its background and panel sprite; if
		// the city isn't found, the sprites stay as they are.
		for (int i = 0; i < GlobalLevelSelector.ContinentSelected.Length; i++) {
			if (GlobalLevelSelector.CitySelected == GlobalLevelSelector.ContinentSelected [i]) {
				backgroundImage.sprite = GlobalLevelSelector.ContinentBackgrounds [i];
				for (int j = 0; j < panels.Length; j++) {
					panels [j].sprite = GlobalLevelSelector.ContinentFronts [i];
				}
				break;
			}
		}

		InstantiateField ();

		PersistentLayer layer = GlobalLevelSelector.Load ();
		hintsEnabled = 0;
		foreach (PersistentLayer.Hint h in layer.hints) {
			if (h.Level == GlobalLevelSelector.LevelSelected) {
				hintsEnabled = h.Hints;
				break;
			}
		}

		// Set to 1 so the counter shows the full budget (for example "Moves 3 of 3"), then back to
		// 0 because the settling cascade after the slide-in ends in EndOfTurn, which raises it to
		// 1.
		currentTurn = 1;

		AdjustTurnCount ();

		currentTurn = 0;

		levelText.text = string.Format ("Level {0:D2}", GlobalLevelSelector.LevelIndex);

		stateStart = 0f;
	}

	/// <summary>
	/// Hides each erased box at once and puts a particle effect in its place with random rotation
	/// and a scale from 0.7 to 1.1. The sound plays after 0.11 s, and at 0.5 s everything is
	/// destroyed. The state then goes to TryFalling so boxes above the gaps drop.
	/// </summary>
	IEnumerator EraseBoxes(List<box> erased) {
		List<GameObject> animations = new List<GameObject>();
		foreach (var b in erased) {
			GameObject go = Instantiate(eraseParticles, GetPosition(b.Row, b.Col), Quaternion.AngleAxis(UnityEngine.Random.value * 360, new Vector3(0.0f, 0.0f, 1.0f)));
			float scale = 0.7f + 0.4f * UnityEngine.Random.value;
			go.transform.localScale = new Vector3(scale, scale, 1.0f);
			b.go.SetActive (false);
			animations.Add (go);
		}
		yield return new WaitForSeconds (0.11f);
		audioController.PlayErased ();
		yield return new WaitForSeconds (0.39f);
		foreach (var b in erased) {
			Destroy(b.go);
		}
		foreach (var a in animations) {
			Destroy (a);
		}
		gameState = State.TryFalling;
	}

	void Update () {
		if (Input.GetKeyDown (KeyCode.Escape)) {
			Back ();
		}

		// Fills in stateStart after Start or after the falling setup zeroed it.
		if (stateStart < float.Epsilon) {
			stateStart = Time.time;
		}

		switch (gameState) {
		case State.AnimatingInitialAppearance:
			// Progress from 0 to 1 over appearanceTime; LerpUnclamped lets the curve overshoot the
			// target cell.
			float p = (Time.time - stateStart) / appearanceTime;
			if (p >= 1.0f) {
				for (var x = 0; x < Field.Cols; x++) {
					for (var y = 0; y < Field.Rows; y++) {
						box cell = field [y, x];
						if (cell != null) {
							cell.go.transform.position = GetPosition (cell.Row, cell.Col);
						}
					}
				}
				// Snaps every box exactly onto its cell before the first gravity and erasure pass.
				stateStart = Time.time;
				gameState = State.TryFalling;
			} else {
				Vector2 offset = new Vector2 (Camera.main.orthographicSize * 2.0f * Camera.main.aspect, 0);
				for (var x = 0; x < Field.Cols; x++) {
					for (var y = 0; y < Field.Rows; y++) {
						box cell = field [y, x];
						if (cell != null) {
							Vector2 endPos = GetPosition (cell.Row, cell.Col);
							Vector2 startPos = endPos + offset;
							cell.go.transform.position = Vector2.LerpUnclamped (startPos, endPos, appearancePosition.Evaluate(p));
						}
					}
				}
			}
			break;
		case State.None:
			bool inputAllowed = true;
			foreach (GameObject go in blockInputIfActive) {
				if (go.gameObject.activeSelf) {
					inputAllowed = false;
					break;
				}
			}
			if (inputAllowed == false) {
				break;
			}
			if (Input.GetMouseButtonDown(0)) {
				Vector3 mousePosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
				// Cell under the pointer, found by converting world coordinates back to row and
				// column.
				box pressed = field[GetRow(mousePosition), GetCol(mousePosition)];
				if (pressed != null) {
					dragState.target_start = pressed.go.transform.position;
					dragState.target = pressed;
					dragState.opposite = null;
					dragState.click = mousePosition;
					gameState = State.Dragging;
				} else {
					// A press on an empty cell within 0.2 s of the last one calls Again; a slower
					// press starts a new window.
					if (tapping) {
						float t = Time.time;
						if (t - firstTap < 0.2) {
							// act as a tap occurred!
							tapping = false;
							Again ();
						} else {
							firstTap = t;
						}
					} else {
						firstTap = Time.time;
						tapping = true;
					}
				}
			}
			break;
		case State.EndOfGame:
			// The same double-tap check as in None, except that here a press anywhere counts.
			if (Input.GetMouseButtonDown (0)) {
				if (tapping) {
					float t = Time.time;
					if (t - firstTap < 0.2) {
						// act as a tap occurred!
						tapping = false;
						Again ();
					} else {
						firstTap = t;
					}
				} else {
					firstTap = Time.time;
					tapping = true;
				}
			}
			break;
		case State.Dragging:
			if (Input.GetMouseButton (0)) {
				Vector3 mousePosition = Camera.main.ScreenToWorldPoint (Input.mousePosition);
				Vector3 move = mousePosition - dragState.click;
				int dc = 0, dr = 0;
				float offsetRatio = 0.0f;
				// The drag locks to its dominant axis: dc or dr becomes ±1 and offsetRatio is the
				// distance in box sizes.
				if (Mathf.Abs(move.x) > Mathf.Abs(move.y)) {
					move.y = 0.0f;
					dc = move.x > 0 ? 1 : -1;
					offsetRatio = Mathf.Abs (move.x) / BoxSize.x;
				} else {
					move.x = 0.0f;
					dr = move.y > 0 ? 1 : -1;
					offsetRatio = Mathf.Abs (move.y) / BoxSize.y;
				}
				dragState.target.go.transform.position = dragState.target_start + move;
				// Neighbour in the drag direction. When the direction changes, the previous
				// neighbour is put back first.
				box newOp = field [dragState.target.Row + dr, dragState.target.Col + dc];
				if (newOp != dragState.opposite) {
					if (dragState.opposite != null) {
						dragState.opposite.go.transform.position = dragState.opposite_start;
					}
					dragState.opposite = newOp;
					if (dragState.opposite != null) {
						dragState.opposite_start = dragState.opposite.go.transform.position;
					}
				}
				if (newOp != null) {
					// The neighbour moves opposite to the pointer so the two boxes look as if they
					// trade places.
					newOp.go.transform.position = dragState.opposite_start - move;
				}
				// For example, with swapGap 0.5 and BoxSize 1.55 the swap happens past 0.775
				// units. Both boxes are then snapped to the cells their Row and Col give after
				// Move; a rejected move returns to None without counting a turn.
				if (offsetRatio > swapGap) {
					if (field.Move (dragState.target.Row, dragState.target.Col, dr, dc)) {
						gameState = State.SwitchOffHints;
					} else {
						gameState = State.None;
					}
					dragState.target.go.transform.position = GetPosition (dragState.target.Row, dragState.target.Col);
					if (newOp != null) {
						newOp.go.transform.position = GetPosition (newOp.Row, newOp.Col);
					}
					audioController.PlayMoved ();
				}
			} else {
				// Released before the threshold: both boxes go back to where they started.
				dragState.target.go.transform.position = dragState.target_start;
				if (dragState.opposite != null) {
					dragState.opposite.go.transform.position = dragState.opposite_start;
				}
				gameState = State.None;
			}
			break;
		case State.SwitchOffHints:
			// The hint arrow and the counter stay hidden during the cascade; AdjustTurnCount shows
			// the counter again at EndOfTurn.
			hintObject.SetActive (false);
			turnsCount.gameObject.SetActive (false);
			gameState = State.TryFalling;
			break;
		case State.TryErasure:
			var erased = field.EraseGroups ();
			if (erased.Count == 0) {
				// Once erasing and falling both find nothing, the level is won or lost if the
				// board is empty; otherwise the turn ends.
				if (field.NumBoxes() == 0) {
					gameState = State.EndOfGame;
					// A win needs the board cleared within field.Goal turns. The final move never
					// passes through EndOfTurn, so currentTurn is still that move's number.
					if (currentTurn <= field.Goal) {
						doneButton.gameObject.SetActive (true);

						// Records progress for the continent, creating its entry the first time.
						PersistentLayer layer = GlobalLevelSelector.Load ();
						PersistentLayer.Continent continent = null;
						foreach (PersistentLayer.Continent c in layer.continents) {
							if (c.Name == GlobalLevelSelector.ContinentId) {
								continent = c;
								break;
							}
						}
						if (continent == null) {
							continent = new PersistentLayer.Continent ();
							continent.Name = GlobalLevelSelector.ContinentId;
							continent.LastSolved = GlobalLevelSelector.LevelIndex;
							layer.continents.Add (continent);
							GlobalLevelSelector.Save ();
						} else {
							// The offset is 24 for each city before the selected one in
							// ContinentSelected, so the third city adds 48.
							int indexOffset = 0;
							for (int i = 0; i < GlobalLevelSelector.ContinentSelected.Length; i++) {
								if (GlobalLevelSelector.CitySelected == GlobalLevelSelector.ContinentSelected [i]) {
									indexOffset = i * 24;
									break;
								}
							}
							// LastSolved only increases, so replaying an earlier level neither
							// lowers it nor logs the event again.
							if (continent.LastSolved < GlobalLevelSelector.LevelIndex + indexOffset) {
								continent.LastSolved = GlobalLevelSelector.LevelIndex + indexOffset;
								FirebaseAnalytics.LogEvent ("solved_" + GlobalLevelSelector.LevelSelected);
								GlobalLevelSelector.Save ();
							}
						}
					} else {
						againButton.gameObject.SetActive (true);
					}
					// In EndOfGame this blanks the counter text and hides the hint arrow.
					AdjustTurnCount ();
				} else {
					gameState = State.EndOfTurn;
				}
			} else {
				gameState = State.AnimatingErasure;
				StartCoroutine (EraseBoxes (erased));
			}
			break;
		case State.TryFalling:
			// FallBoxes reports the boxes that moved; an empty list means the board is settled and
			// erasure is tried.
			fallingBoxes = field.FallBoxes ();
			if (fallingBoxes.Count == 0) {
				gameState = State.TryErasure;
			} else {
				gameState = State.AnimatingFalling;
				// Zeroing stateStart makes the next Update restart the clock.
				stateStart = 0f;
				fallingV = 0f;
			}
			break;
		case State.AnimatingFalling:
			// Fall speed grows by 100 units/s each second; the state moves on once every box has
			// reached its cell.
			fallingV += 100.0f * Time.deltaTime;
			bool falling = false;
			foreach (box b in fallingBoxes) {
				Vector3 endPos = GetPosition (b.Row, b.Col);
				b.go.transform.position -= new Vector3 (0, fallingV * Time.deltaTime, 0);
				// Clamps a box that reached or passed its cell so it never sinks below its slot.
				if (b.go.transform.position.y <= endPos.y) {
					b.go.transform.position = new Vector3 (endPos.x, endPos.y, b.go.transform.position.z);
				} else {
					falling = true;
				}
			}
			if (!falling) {
				gameState = State.TryErasure;
			}
			break;
		case State.EndOfTurn:
			// This is the only place a completed turn is counted; failed moves never reach it.
			currentTurn++;
			AdjustTurnCount ();
			gameState = State.None;
			break;
		}
	}

	/// <summary>
	/// Works only while idle or after the game ended, and only if the field has a move to undo.
	/// Undoing from EndOfGame leaves currentTurn as it is, because the final move was never
	/// counted.
	/// </summary>
	public void Undo() {
		if (field.StackSize () == 0) {
			return;
		}
		if (gameState != State.None && gameState != State.EndOfGame) {
			return;
		}
		undoCount++;
		var erased = field.Undo ();
		foreach (var b in erased) {
			Destroy (b.go);
		}
		InstantiateField ();
		if (gameState == State.EndOfGame) {
			gameState = State.None;
			doneButton.gameObject.SetActive (false);
			againButton.gameObject.SetActive (false);
		} else {
			currentTurn--;
		}
		AdjustTurnCount ();
	}

	public void Back() {
		// Loads scene 1, the same scene nextCity loads when a later city remains.
		SceneManager.LoadScene (1);
	}

	/// <summary>
	/// Waits 10 s, then keeps polling every 0.5 s while hintBlinked is 2, and logs the value it
	/// ends with.
	/// </summary>
	IEnumerator TrackHints() {
		yield return new WaitForSeconds(10);
		int c = PlayerPrefs.GetInt ("hintBlinked", 0);
		while (c == 2) {
			yield return new WaitForSeconds (0.5f);
			c = PlayerPrefs.GetInt ("hintBlinked", 0);
		}
		FirebaseAnalytics.LogEvent ("blink_" + GlobalLevelSelector.LevelSelected, "state", c);
	}

	/// <summary>
	/// With Goal 3, turn 1 shows "Moves 3 of 3", turn 3 shows "Moves 1 of 3" and turn 4 shows "Out
	/// of moves".
	/// </summary>
	private void AdjustTurnCount() {
		if (gameState == State.EndOfGame || gameState == State.EndOfTurn) {
			turnsCount.gameObject.SetActive (true);
		}
		if (gameState == State.EndOfGame) {
			turnsCount.text = string.Empty;
		} else if (currentTurn <= field.Goal) {
			turnsCount.color = Color.white;
			turnsCount.text = string.Format ("Moves {0} of {1}", (field.Goal - currentTurn + 1), field.Goal);
		} else {
			turnsCount.color = outOfMoves;
			turnsCount.text = "Out of moves";
		}

		// The undo tutorial shows once ever, the first time the player runs past the goal; the
		// undoTutorial flag defaults to 1, meaning not yet shown.
		if (gameState != State.AnimatingInitialAppearance && gameState != State.EndOfGame && currentTurn > field.Goal && PlayerPrefs.GetInt("undoTutorial",1) == 1) {
			PlayerPrefs.SetInt ("undoTutorial", 0);
			tutorialObjects [3].SetActive (true);
		} else {
			tutorialObjects [3].SetActive (false);
		}

		// After the undo tutorial, more than 5 undos plus resets show the hint tutorial. Its flag
		// goes from 0 to 1 when shown and to 2 on the next call, which hides it.
		if (PlayerPrefs.GetInt("undoTutorial",1) == 0 && PlayerPrefs.GetInt("hintTutorial",0) == 0 && (undoCount + resetCount) > 5) {
			PlayerPrefs.SetInt ("hintTutorial", 1);
			tutorialObjects [4].SetActive (true);
		} else {
			if (PlayerPrefs.GetInt ("hintTutorial", 0) == 1) {
				PlayerPrefs.SetInt ("hintTutorial", 2);
			}
			tutorialObjects [4].SetActive (false);
		}

		// More than 15 undos plus resets make the hint button blink once per level, and TrackHints
		// logs what happens afterwards.
		if ((undoCount + resetCount) > 15 && PlayerPrefs.GetInt ("hintReminder", 1) == 1 && PlayerPrefs.GetInt ("hintBlinked", 0) == 0) {
			hintButtonAnimator.enabled = true;
			PlayerPrefs.SetInt ("hintBlinked", 1);
			StartCoroutine (TrackHints ());
		}

		// getTutorial is a 1-based index into tutorialObjects; that tutorial shows only on the
		// first turn.
		if (gameState != State.AnimatingInitialAppearance && field.getTutorial () > 0) {
			tutorialObjects [field.getTutorial () - 1].SetActive (currentTurn == 1 && gameState != State.EndOfGame);
		}

		// The arrow for turn n uses hint n-1 and shows only while n is at most hintsEnabled.
		if (currentTurn > hintsEnabled || gameState == State.EndOfGame  || gameState == State.AnimatingInitialAppearance) {
			hintObject.gameObject.SetActive (false);
		} else {
			Field.Hint h = field.getHint (currentTurn - 1);
			if (h != null) {
				hintObject.gameObject.SetActive (true);
				// The arrow sits half a box right of the cell, or half a box up and turned 90
				// degrees for vertical moves.
				Vector3 pos = GetPosition (h.Row, h.Col) + (h.Up ? new Vector2 (0.0f, BoxSize.y * 0.5f) : new Vector2 (BoxSize.x * 0.5f, 0.0f));
				hintObject.transform.position = pos;
				hintObject.transform.localRotation = Quaternion.identity;
				if (h.Up) {
					hintObject.transform.RotateAround (pos, new Vector3 (0, 0, 1), 90);
				}
			} else {
				hintObject.gameObject.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Finds the current level by id in the city's XML. A following level becomes the selection,
	/// with the 1-based index i+2, and the scene reloads. The last level shows the reward panel and
	/// wires OK to nextCity.
	/// </summary>
	public void Done() {
		XmlDocument xml = new XmlDocument ();
		xml.LoadXml (GlobalLevelSelector.CitySelected.text);
		XmlNodeList nodes = xml.GetElementsByTagName ("level");
		for (var i = 0; i < nodes.Count; i++) {
			XmlNode node = nodes.Item (i);
			if (node.Attributes ["id"].Value == GlobalLevelSelector.LevelSelected) {
				if (i + 1 < nodes.Count) {
					GlobalLevelSelector.LevelSelected = nodes.Item (i + 1).Attributes ["id"].Value;
					GlobalLevelSelector.LevelIndex = i + 1 + 1;
					SceneManager.LoadScene (2);
				} else {
					Button ok = rewardAnimation.transform.Find ("GameObject/OK").GetComponent<Button> ();
					ok.onClick.AddListener (nextCity);

					Text continentName = rewardAnimation.transform.Find ("GameObject/Name/ContinentName").GetComponent<Text> ();
					continentName.text = GlobalLevelSelector.CitySelected.name;

					audioController.PlayHorn ();

					rewardAnimation.SetActive (true);
					doneButton.gameObject.SetActive (false);
				}
				break;
			}
		}
	}

	public void nextCity() {
		// Finishing the continent's last city marks the continent solved and loads scene 0.
		if (GlobalLevelSelector.CitySelected == GlobalLevelSelector.ContinentSelected[GlobalLevelSelector.ContinentSelected.Length-1]) {
			GlobalLevelSelector.ContinentSolved = GlobalLevelSelector.ContinentId;
			SceneManager.LoadScene (0);
		} else {
			SceneManager.LoadScene (1);
		}
	}

	/// <summary>
	/// Polls every 0.1 s until the board is idle, so the field is never reset in the middle of a
	/// cascade.
	/// </summary>
	IEnumerator DelayedReset() {
		while (gameState != State.None && gameState != State.EndOfGame) {
			yield return new WaitForSeconds (0.1f);
		}
		resetCount++;
		var erased = field.Reset ();
		foreach (var b in erased) {
			Destroy (b.go);
		}
		if (gameState == State.EndOfGame) {
			doneButton.gameObject.SetActive (false);
			againButton.gameObject.SetActive (false);
		}
		InstantiateField ();
		// Restarts the way Start does, with the same turn 1 then 0 trick; TryFalling settles the
		// board and the first EndOfTurn sets turn 1.
		gameState = State.TryFalling;
		currentTurn = 1;
		AdjustTurnCount ();
		currentTurn = 0;
		stateStart = Time.time;

		resetScheduled = false;
	}

	/// <summary>
	/// Ignored when there is nothing to reset or a reset is already waiting.
	/// </summary>
	public void Again() {
		if (field.StackSize () == 0) {
			return;
		}
		if (resetScheduled) {
			return;
		}
		resetScheduled = true;
		StartCoroutine (DelayedReset ());
	}

	public void Hint() {
		// One more hinted turn, then a restart so the hints apply from the first move.
		hintsEnabled++;
		AdjustTurnCount ();
		Again ();
	}

	/// <summary>
	/// Draws the level's starting layout, loaded fresh from the asset rather than the current
	/// board, into a temporary RenderTexture. It adds the background, panels, goal badge and stamp,
	/// saves a PNG in the temporary cache and returns its path.
	/// </summary>
	public String generateLevelShareImage() {
		Field field_copy = new Field ();
		field_copy.Load (GlobalLevelSelector.CitySelected, boxes.Length);

		Rect target = new Rect(0, 0, Screen.width, Screen.height);

		// Screen-space box size: a 1920-pixel-high screen gives 155-pixel boxes.
		Vector2 boxSize = new Vector2 (target.height * 1.55f / 19.2f, target.height * 1.55f / 19.2f);
		Vector2 startField = new Vector2 (0, target.height * 1726f / 1920f);

		RenderTexture defRenderTexture = RenderTexture.active;
		RenderTexture screenshot = RenderTexture.GetTemporary ((int)target.width, (int)target.height, 24);
		RenderTexture.active = screenshot;

		GL.PushMatrix ();
		// Pixel coordinates with y pointing down, so the origin is the top-left of the render
		// target.
		GL.LoadPixelMatrix (0, screenshot.width, screenshot.height, 0);

		Texture2D tex = backgroundImage.sprite.texture;
		Rect textureRect = backgroundImage.sprite.textureRect;
		// DrawTexture takes the sprite's rectangle in 0 to 1 UV space, so pixel coordinates are
		// divided by the texture size.
		textureRect.x /= tex.width;
		textureRect.width /= tex.width;
		textureRect.y /= tex.height;
		textureRect.height /= tex.height;
		Graphics.DrawTexture (target, tex, textureRect, 0, 0, 0, 0);

		tex = panels[0].sprite.texture;
		textureRect = panels[0].sprite.textureRect;
		float aspect = textureRect.width / textureRect.height;
		float scale = target.height * (textureRect.height / 100f) / 19.2f;
		float width = scale * aspect;
		textureRect.x /= tex.width;
		textureRect.width /= tex.width;
		textureRect.y /= tex.height;
		textureRect.height /= tex.height;
		// Three panel tiles laid edge to edge, with the middle one centred.
		float beg = (target.width - width) / 2.0f - width;
		for (int i = 0; i < 3; i++) {
			Graphics.DrawTexture (new Rect (beg + i * width, target.height * 19.21f / 19.2f - scale, width, scale), tex, textureRect, 0, 0, 0, 0);
		}

		for (var col = 0; col < Field.Cols; col++) {
			for (var row = 0; row < Field.Rows; row++) {
				box b = field_copy [row, col];
				if (b != null) {
					// Rows run upward from startField, so the y value falls as the row rises.
					Vector2 pos = startField + new Vector2(boxSize.x * col, -boxSize.y * (row + 1));

					GameObject go = boxes [b.Type];
					SpriteRenderer sr = go.GetComponent<SpriteRenderer> ();

					tex = sr.sprite.texture;
					textureRect = sr.sprite.textureRect;
					textureRect.x /= tex.width;
					textureRect.width /= tex.width;
					textureRect.y /= tex.height;
					textureRect.height /= tex.height;

					Rect bsize = new Rect (pos.x, pos.y, boxSize.x, boxSize.y);
					Graphics.DrawTexture (bsize, tex, textureRect, 0, 0, 0, 0);
				}
			}
		}

		// The badge sprite for a goal of n moves is turnCounts[n-1].
		tex = turnCounts [field_copy.Goal-1].texture;
		textureRect = turnCounts [field_copy.Goal-1].textureRect;
		aspect = textureRect.width / textureRect.height;
		scale = target.height * 194 / 1920f * 3f / 7f;
		width = aspect * scale;
		textureRect.x /= tex.width;
		textureRect.width /= tex.width;
		textureRect.y /= tex.height;
		textureRect.height /= tex.height;
		Graphics.DrawTexture (new Rect ((target.width - width) / 2, target.height * 1726f / 1920f + scale, width, scale), tex, textureRect, 0, 0, 0, 0);

		Rect rect = new Rect (target.width - doneStamp.width - 10.0f, 100.0f, doneStamp.width, doneStamp.height);
		Graphics.DrawTexture (rect, doneStamp);
		// Render the image
		// Copy the pixels from the RenderTexture to our final texture2d
		Texture2D image = new Texture2D (screenshot.width, screenshot.height, TextureFormat.RGB24, false);
		// ReadPixels copies from the active RenderTexture, so it has to come before the active
		// texture is restored.
		image.ReadPixels (target, 0, 0);

		string saveFileName = Path.Combine (Application.temporaryCachePath, "level" + DateTime.Now.ToString ("MMddyy_hhmmss") + ".png");
		File.WriteAllBytes (saveFileName, image.EncodeToPNG ());
		Destroy (image);

		// restore states
		GL.PopMatrix ();
		// Restores the previous target and returns the temporary texture to the pool.
		RenderTexture.active = defRenderTexture;
		RenderTexture.ReleaseTemporary (screenshot);

		return saveFileName;
	}
}
