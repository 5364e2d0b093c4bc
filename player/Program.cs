// The start: a console program that does the engine's part and no more. It builds the three
// scenes from the game's components with their inspector fields set (blank placeholder art), runs
// frames of 1/60 s, turns typed commands into input and button presses, and prints the screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Program {
	/// <summary>
	/// Each name picks Levels/&lt;name&gt;.xml beside the program; the four cities line up with the
	/// four city panels and the four background and front sprites made in Start.
	/// </summary>
	static readonly string[] CityNames = { "Lisbon", "Prague", "Vienna", "Oslo" };
	static TextAsset[] cities;
	static Sprite[] backgrounds, fronts;
	/// <summary>
	/// Every object made by Overlay; Print reports only these by name, and hintArrow separately
	/// with its cell.
	/// </summary>
	static List<GameObject> overlays = new List<GameObject> ();
	static GameObject hintArrow;

	public static void Main (string[] args) {
		// Only '--data PATH' as the first two arguments changes the folder; anything else falls
		// back to .box-puzzle in the user's home.
		string data = args.Length > 1 && args[0] == "--data" ? args[1] : Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".box-puzzle");
		Run (Console.In, data);
	}

	public static void Run (TextReader input, string data) {
		Start (data);
		string line;
		while ((line = input.ReadLine ()) != null) {
			Command (line);
		}
	}

	/// <summary>Loads scene 0 with PlayerPrefs in data.</summary>
	public static void Start (string data) {
		// Set before any scene is built, so whatever the components save or read while loading
		// lands under data.
		Application.persistentDataPath = data;
		Application.temporaryCachePath = Path.Combine (data, "cache");
		Directory.CreateDirectory (Application.temporaryCachePath);
		// Read once at start; a missing city file throws here and nothing loads. Each asset is
		// named after its city.
		cities = Array.ConvertAll (CityNames, c => new TextAsset (File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "Levels", c + ".xml"))) { name = c });
		backgrounds = Sprites ("background", 4);
		fronts = Sprites ("front", 4);
		Engine.scenes[0] = ContinentScene;
		Engine.scenes[1] = CityScene;
		Engine.scenes[2] = LevelScene;
		Engine.Load (0);
		// At least two frames before the first command, and longer while the scene still loads.
		Settle (2);
	}

	public static void Command (string line) {
		string[] w = line.Trim ().Split (' ', StringSplitOptions.RemoveEmptyEntries);
		if (w.Length == 0) {
			return;
		}
		Console.WriteLine ("> " + line.Trim ());
		switch (w[0]) {
		case "show":
			Show ();
			break;
		case "click":
			Click (string.Join (" ", w, 1, w.Length - 1));
			break;
		case "swipe":
			// Any word but left, right or up means down; too few words throw
			// IndexOutOfRangeException.
			Vector3 dir = w[3] == "left" ? new Vector3 (-1, 0, 0) : w[3] == "right" ? new Vector3 (1, 0, 0) : w[3] == "up" ? new Vector3 (0, 1, 0) : new Vector3 (0, -1, 0);
			Press (int.Parse (w[1]), int.Parse (w[2]), dir);
			break;
		case "tap":
			Press (int.Parse (w[1]), int.Parse (w[2]), new Vector3 ());
			break;
		case "drag":
			Drag (float.Parse (w[1]));
			break;
		case "toggle":
			// An unknown or inactive toggle is skipped, but a frame still runs.
			Toggle t = Named<Toggle> (w[1]);
			if (t != null) {
				t.isOn = !t.isOn;
			}
			Settle (1);
			break;
		case "key":
			Input.keyDown = KeyCode.Escape;
			Settle (2);
			break;
		case "wait":
			// The bound is seconds times 60 and fractions round up: 'wait 0.5' runs 30 frames,
			// 'wait 0.51' runs 31, 'wait 0.01' runs one (0 < 0.6).
			for (int i = 0; i < float.Parse (w[1]) * 60; i++) {
				Engine.Frame ();
			}
			break;
		default:
			Console.WriteLine ("commands: show, click NAME, swipe ROW COL left|right|up|down, tap ROW COL, drag DX, toggle NAME, key escape, wait SECONDS");
			break;
		}
	}

	/// <summary>Runs at least min frames, then on while a scene loads or the board moves.</summary>
	static void Settle (int min) {
		// The 3600 cap is 60 s of frames, so a board that never settles cannot hang the run; with
		// nothing loading and the board idle, Settle(2) runs exactly two frames.
		for (int i = 0; i < 3600 && (i < min || Engine.Busy || Moving ()); i++) {
			Engine.Frame ();
		}
	}

	static bool Moving () {
		LevelGameController game = Find<LevelGameController> ();
		// gameState is private and read by reflection; its text is compared, so None and EndOfGame
		// count as idle, and so does having no active board.
		string state = game == null ? "None" : Get (game, "gameState").ToString ();
		return state != "None" && state != "EndOfGame";
	}

	static void Click (string name) {
		Button button = Named<Button> (name);
		// Named already skips inactive objects; a disabled button is refused too, and no frame
		// runs.
		if (button == null || !button.interactable) {
			Console.WriteLine ("no active button " + name);
			return;
		}
		// Invokes listeners directly, in the order added, e.g. help.Use before game.Hint on the
		// Use button.
		button.onClick.Invoke ();
		Settle (2);
	}

	/// <summary>A touch on a cell of the board, held and moved one box size in dir, then lifted.</summary>
	static void Press (int row, int col, Vector3 dir) {
		LevelGameController game = Find<LevelGameController> ();
		if (game == null) {
			Console.WriteLine ("no board");
			return;
		}
		// GetPosition is private; the cast unboxes its result, so it must return a Vector2, which
		// then widens to Vector3 for the camera.
		Vector3 at = Camera.main.WorldToScreenPoint ((Vector2)Call (game, "GetPosition", row, col));
		Input.mousePosition = at;
		Input.mouseDown = Input.mouseHeld = true;
		// Frame one sees the press on the cell; frame two sees the pointer moved while still held;
		// the release is seen in the frames Settle runs.
		Engine.Frame ();
		Input.mousePosition = at + new Vector3 (dir.x * 155, dir.y * 155, 0);
		Engine.Frame ();
		Input.mouseHeld = false;
		Settle (1);
	}

	/// <summary>A quick horizontal swipe of the scroller, moving its panel as a scroll view would.</summary>
	static void Drag (float dx) {
		ScrollRectSnap_CS scroller = Find<ScrollRectSnap_CS> ();
		Input.mousePosition = new Vector3 (540, 960, 0);
		scroller.StartDrag ();
		// Six frames, each moving pointer and panel by a sixth of dx: drag -1080 shifts the panel
		// 180 px per frame, one page in total.
		for (int i = 1; i <= 6; i++) {
			Input.mousePosition = new Vector3 (540 + dx * i / 6, 960, 0);
			scroller.panel.anchoredPosition += new Vector2 (dx / 6, 0);
			Engine.Frame ();
		}
		scroller.EndDrag ();
		// At least 60 frames, one second, so the snap after release can play out.
		Settle (60);
	}

	static void Show () {
		Console.WriteLine ("scene " + Engine.scene);
		// Only roots start a walk; Print recurses into children, so each active object is printed
		// once.
		foreach (GameObject go in Engine.objects.ToArray ()) {
			if (go.transform.parent == null) {
				Print (go);
			}
		}
		LevelGameController game = Find<LevelGameController> ();
		if (game != null) {
			Field field = (Field)Get (game, "field");
			Console.WriteLine ("board:");
			// Top row first, so the printout reads like the screen with row 0 at the bottom; '.'
			// is empty, a digit the box Type.
			for (int row = Field.Rows - 1; row >= 0; row--) {
				string line = "";
				for (int col = 0; col < Field.Cols; col++) {
					line += field[row, col] == null ? "." : field[row, col].Type.ToString ();
				}
				Console.WriteLine (line);
			}
		}
	}

	static void Print (GameObject go) {
		// An inactive object hides its whole subtree, since children are printed only from here.
		if (!go.activeSelf) {
			return;
		}
		Button button = go.GetComponent<Button> ();
		Text text = go.GetComponent<Text> ();
		Toggle toggle = go.GetComponent<Toggle> ();
		Transform parent = go.transform.parent;
		if (button != null) {
			Text label = go.GetComponentInChildren<Text> ();
			Animator blink = go.GetComponent<Animator> ();
			Console.WriteLine ("button " + go.name + (label == null ? "" : " \"" + label.text + "\"") + (button.image.sprite == null ? "" : " (" + button.image.sprite.name + ")")
				+ (button.interactable ? "" : " disabled") + (blink != null && blink.enabled ? " blinking" : ""));
		} else if (text != null && (parent == null || parent.GetComponent<Button> () == null)) {
			Console.WriteLine ("text " + go.name + ": " + text.text);
		} else if (toggle != null) {
			Console.WriteLine ("toggle " + go.name + ": " + (toggle.isOn ? "on" : "off"));
		} else if (go == hintArrow) {
			LevelGameController game = Find<LevelGameController> ();
			// A rotated arrow is an Up hint; the arrow sits half a box past the hinted cell, above
			// it or to its right, so half a box is taken off to find that cell.
			bool up = go.transform.localRotation.angle != 0;
			Vector3 cell = go.transform.position - (up ? new Vector3 (0, game.BoxSize.y / 2, 0) : new Vector3 (game.BoxSize.x / 2, 0, 0));
			Console.WriteLine ("overlay HintArrow: " + Call (game, "GetRow", cell) + " " + Call (game, "GetCol", cell) + (up ? " up" : " right"));
		} else if (overlays.Contains (go)) {
			Console.WriteLine ("overlay " + go.name);
		}
		for (int i = 0; i < go.transform.childCount; i++) {
			Print (go.transform.GetChild (i).gameObject);
		}
	}

	/// <summary>
	/// Returns the first active match in Engine.objects order.
	/// </summary>
	static T Find<T> () where T : Component {
		foreach (GameObject go in Engine.objects) {
			T c = go.GetComponent<T> ();
			if (c != null && go.activeInHierarchy) {
				return c;
			}
		}
		return null;
	}

	/// <summary>The last active one whose name or path ends with name: the one drawn on top.</summary>
	static T Named<T> (string name) where T : Component {
		T found = null;
		foreach (GameObject go in Engine.objects) {
			string path = go.name;
			for (Transform p = go.transform.parent; p != null; p = p.parent) {
				path = p.gameObject.name + "/" + path;
			}
			// A name matches the full path or a tail after a slash, so 'OK' never matches 'NotOK'.
			// In scene 2 both Done/Share and GameObject/Share match 'Share'; the later one wins,
			// and a longer path picks one.
			if (go.GetComponent<T> () != null && go.activeInHierarchy && (path == name || path.EndsWith ("/" + name))) {
				found = go.GetComponent<T> ();
			}
		}
		return found;
	}

	static object Call (object o, string method, params object[] args) {
		// Only non-public instance methods are searched, so a public method of that name is not
		// found.
		return o.GetType ().GetMethod (method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke (o, args);
	}

	static object Get (object o, string field) {
		// Likewise only non-public instance fields.
		return o.GetType ().GetField (field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue (o);
	}

	static GameObject Go (string name, GameObject parent = null, bool active = true) {
		GameObject go = new GameObject (name);
		go.transform.SetParent (parent?.transform);
		go.SetActive (active);
		return go;
	}

	static Text Label (string name, GameObject parent, string text = "", bool active = true) {
		Text t = Go (name, parent, active).AddComponent<Text> ();
		t.text = text;
		return t;
	}

	static Button Btn (string name, GameObject parent, UnityAction click = null, string label = "", bool active = true) {
		GameObject go = Go (name, parent, active);
		// Every button gets an Image and a child named Text, made even when the label is empty, so
		// Print always finds a label.
		go.AddComponent<Image> ();
		Button b = go.AddComponent<Button> ();
		if (click != null) {
			b.onClick.AddListener (click);
		}
		Label ("Text", go, label);
		return b;
	}

	static GameObject Overlay (string name, GameObject parent) {
		// Overlays start hidden and are listed so Print reports them by name once the game shows
		// them.
		GameObject go = Go (name, parent, false);
		overlays.Add (go);
		return go;
	}

	static Sprite Blank (string name) {
		// Placeholder art: a 100x100 texture; only the name shows, e.g. '(locked)' after a button.
		return new Sprite { name = name, texture = new Texture2D (100, 100), textureRect = new Rect (0, 0, 100, 100) };
	}

	static Sprite[] Sprites (string name, int n) {
		Sprite[] sprites = new Sprite[n];
		for (int i = 0; i < n; i++) {
			sprites[i] = Blank (name + (i + 1));
		}
		return sprites;
	}

	/// <summary>A snapping scroller whose panel holds n pages, 1080 px apart.</summary>
	static ScrollRectSnap_CS Scroller (GameObject go, GameObject[] pages) {
		ScrollRectSnap_CS snap = go.AddComponent<ScrollRectSnap_CS> ();
		snap.backgroundImage1 = Go ("Background1", go).AddComponent<Image> ();
		snap.backgroundImage2 = Go ("Background2", go).AddComponent<Image> ();
		snap.center = (RectTransform)Go ("Center", go).transform;
		snap.panel = (RectTransform)Go ("Panel", go).transform;
		snap.bttn = pages;
		snap.Dots = new GameObject[pages.Length];
		for (int i = 0; i < pages.Length; i++) {
			pages[i].transform.SetParent (snap.panel);
			// Page i sits at x = i * 1080 inside the panel: the third page at 2160.
			pages[i].transform.localPosition = new Vector3 (i * 1080, 0, 0);
			// Dots hang on the scroller, not the panel, so they stay put while pages move.
			snap.Dots[i] = Go ("Dot" + (i + 1), go);
			snap.Dots[i].AddComponent<Image> ();
		}
		snap.panelSwitch = new SwitchEvent ();
		return snap;
	}

	static AudioClip Clip (string name) {
		return new AudioClip { name = name };
	}

	static void ContinentScene () {
		// Built only in scene 0; AudioController keeps its first instance across loads, and a copy
		// built on a later visit destroys itself in Awake.
		AudioController audio = Go ("Audio").AddComponent<AudioController> ();
		audio.music = audio.gameObject.AddComponent<AudioSource> ();
		audio.music.clip = Clip ("music");
		audio.sounds = audio.gameObject.AddComponent<AudioSource> ();
		audio.erased = Clip ("erased");
		audio.moved = Clip ("moved");
		audio.horn = Clip ("horn");
		Go ("Store").AddComponent<PurchaseController> ();

		Text top = Label ("TopText", null);
		Button europe = Btn ("Europe", null, null, "Europe");
		ContinentSelectButton continent = europe.gameObject.AddComponent<ContinentSelectButton> ();
		continent.Continent = "eu";
		continent.FullName = "Europe";
		continent.CityAssets = cities;
		continent.CityBackgrounds = backgrounds;
		continent.CityFronts = fronts;
		europe.onClick.AddListener (continent.Select);
		GameObject scroller = Go ("Continents");
		ScrollRectSnap_CS snap = Scroller (scroller, new GameObject[] { europe.gameObject, Label ("End", null, "More continents soon").gameObject });
		snap.backgrounds = Sprites ("continent", 2);
		SelectLastContinent select = scroller.AddComponent<SelectLastContinent> ();
		select.topText = top;
		select.RewardPanel = Overlay ("RewardPanel", null);
		GameObject inner = Go ("GameObject", select.RewardPanel);
		Label ("ContinentName", Go ("Name", inner));
		ShareButton share = Btn ("Share", inner, null, "Share").gameObject.AddComponent<ShareButton> ();
		share.GetComponent<Button> ().onClick.AddListener (share.doShareContinent);
		// Scene 0's OK calls continentRewardAccepted; the OK in scene 2's reward gets no listener
		// here.
		Btn ("OK", inner, select.continentRewardAccepted, "OK");

		SettingsMenuController settings = Go ("Settings").AddComponent<SettingsMenuController> ();
		settings.toggleMusic = Btn ("Music", settings.gameObject);
		settings.toggleSounds = Btn ("Sounds", settings.gameObject);
		settings.greenButton = Blank ("green");
		settings.redButton = Blank ("red");
		Btn ("ResetAllLevels", settings.gameObject, settings.gameObject.AddComponent<ResetAllLevels> ().Reset, "Reset all levels");
	}

	static void CityScene () {
		GameObject root = Go ("Cities");
		GameObject[] panels = new GameObject[4];
		for (int i = 0; i < 4; i++) {
			panels[i] = Go ("City" + (i + 1));
			Label ("Name", panels[i]);
			GameObject grid = Go ("Levels", panels[i]);
			for (int j = 1; j <= 24; j++) {
				// 24 buttons per city, named L<city>-<n>: 'click L2-5' presses the fifth button of
				// city 2.
				Btn ("L" + (i + 1) + "-" + j, grid).gameObject.AddComponent<LevelSelectButton> ();
			}
		}
		ScrollRectSnap_CS snap = Scroller (root, panels);
		snap.backgrounds = backgrounds;
		LevelsGameController levels = root.AddComponent<LevelsGameController> ();
		levels.DefaultCities = cities;
		levels.DefaultId = "eu";
		levels.CityPanels = Array.ConvertAll (panels, p => p.transform);
		levels.ButtonImages = new Sprite[] { Blank ("solved"), Blank ("current"), Blank ("locked") };
		Text banner = Label ("CityName", root);
		banner.gameObject.AddComponent<Animator> ().clipEvent.AddListener (levels.NameSwitch);
		levels.CityName = banner.gameObject;
		snap.panelSwitch.AddListener (levels.PanelSwitch);
		Btn ("Back", root, levels.Back, "Back");
	}

	static void LevelScene () {
		GameObject root = Go ("Game");
		LevelGameController game = root.AddComponent<LevelGameController> ();
		game.DefaultContinentId = "eu";
		game.DefaultContinent = cities;
		game.DefaultBackgrounds = backgrounds;
		game.boxGap = 0.1f;
		game.backgroundImage = Go ("Background", root).AddComponent<Image> ();
		game.defaultPanel = Blank ("panel");
		game.panels = new SpriteRenderer[3];
		for (int i = 0; i < 3; i++) {
			game.panels[i] = Go ("Panel" + (i + 1), root).AddComponent<SpriteRenderer> ();
		}
		game.boxes = new GameObject[4];
		for (int i = 0; i < 4; i++) {
			// One prefab per box Type 0 to 3, each shown with a blank sprite named box0 to box3.
			game.boxes[i] = Engine.Prefab (new GameObject ("Box" + i));
			game.boxes[i].AddComponent<SpriteRenderer> ().sprite = Blank ("box" + i);
		}
		game.eraseParticles = Engine.Prefab (new GameObject ("Erase"));
		game.doneStamp = new Texture2D (200, 200);
		game.turnCounts = Sprites ("moves", 5);
		game.appearancePosition = AnimationCurve.Linear (0, 0, 1, 1);
		game.outOfMoves = new Color (1, 0.3f, 0.3f, 1);
		game.levelText = Label ("Level", root);
		game.turnsCount = Label ("Moves", root);
		// Also kept in hintArrow so Print can turn its place back into a cell.
		game.hintObject = hintArrow = Go ("HintArrow", root, false);
		game.tutorialObjects = new GameObject[5];
		string[] tutorials = { "Tutorial1", "Tutorial2", "Tutorial3", "UndoTutorial", "HintTutorial" };
		for (int i = 0; i < 5; i++) {
			game.tutorialObjects[i] = Overlay (tutorials[i], root);
		}

		Btn ("Undo", root, game.Undo, "Undo");
		Btn ("Restart", root, game.Again, "Restart");
		// The listener added below opens the dialog; the Animator starts off, so Print shows
		// 'blinking' only after the game enables it.
		Button hint = Btn ("Hint", root, null, "Hint");
		game.hintButtonAnimator = hint.gameObject.AddComponent<Animator> ();
		game.hintButtonAnimator.enabled = false;
		Btn ("Back", root, game.Back, "Back");
		// Done and Again start hidden; Share sits inside Done, so it shows with it and can be
		// named Done/Share.
		game.doneButton = Btn ("Done", root, game.Done, "Done", false);
		ShareButton share = Btn ("Share", game.doneButton.gameObject, null, "Share").gameObject.AddComponent<ShareButton> ();
		share.controller = game;
		share.GetComponent<Button> ().onClick.AddListener (share.doShare);
		game.againButton = Btn ("Again", root, game.Again, "Again", false);

		GameObject dialog = Overlay ("HintDialog", root);
		hint.onClick.AddListener (() => dialog.SetActive (true));
		HintAndHelpController help = dialog.AddComponent<HintAndHelpController> ();
		help.NumHints = Label ("NumHints", dialog);
		help.ActiveHints = Label ("ActiveHints", dialog);
		help.StatusText = Label ("Status", dialog);
		help.UseHints = Btn ("Use", dialog, help.Use, "Use");
		// Added after help.Use, so the dialog's handler runs before the board's hint.
		help.UseHints.onClick.AddListener (game.Hint);
		help.Prices = new Text[3];
		int[] counts = { 5, 15, 30 };
		for (int i = 0; i < 3; i++) {
			// A copy per pass: each lambda keeps its own count, 5, 15 or 30, where capturing the
			// loop variable would leave 3 in all.
			int n = counts[i];
			Btn ("Buy" + n, dialog, () => help.Buy (n), "Buy " + n);
			help.Prices[i] = Label ("Price" + n, dialog);
		}
		help.Get1 = Btn ("Video", dialog, help.Show, "Free hint");
		help.Get1Price = Label ("VideoStatus", dialog);
		help.hintTutorial = Overlay ("HintDialogTutorial", dialog);
		Btn ("Close", dialog, () => dialog.SetActive (false), "Close");
		GameObject remind = Go ("DontRemind", dialog);
		// The checkbox component and its Toggle share one object, reached by 'toggle DontRemind'.
		remind.AddComponent<Toggle> ().onValueChanged.AddListener (remind.AddComponent<HintReminderCheckbox> ().enableHintReminder);

		game.rewardAnimation = Overlay ("Reward", root);
		GameObject inner = Go ("GameObject", game.rewardAnimation);
		Label ("ContinentName", Go ("Name", inner));
		Btn ("OK", inner, null, "OK");
		share = Btn ("Share", inner, null, "Share").gameObject.AddComponent<ShareButton> ();
		share.controller = game;
		share.GetComponent<Button> ().onClick.AddListener (share.doShareScreenshot);
		// The hint dialog and the reward are the objects listed in blockInputIfActive.
		game.blockInputIfActive = new GameObject[] { dialog, game.rewardAnimation };
	}
}
