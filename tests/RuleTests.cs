/*
 * Checks the board rules of Field directly, without the player process: reading a level, moves,
 * falls, erasing runs, undo and reset, and that every level file is won by replaying its hints
 * within its goal. Further tests save progress through GlobalLevelSelector and drive Program in
 * this process, running frames by hand. The tests share static state
 * (GlobalLevelSelector.LevelSelected, Application.persistentDataPath, Engine's lists, Console.Out
 * and UnityPurchasing.Approve), which is why the assembly turns off running them in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

public class RuleTests {
	/// <summary>A field loaded from a one-level city text; rows are written top to bottom.</summary>
	static Field Board (params string[] rows) {
		// Field.Load picks the level whose id is LevelSelected, so t1 is read even though t0 comes
		// first. Its hints are 0 1 up and 2 4 right.
		GlobalLevelSelector.LevelSelected = "t1";
		Field f = new Field ();
		f.Load (new TextAsset ("<city><level id=\"t0\" goal=\"9\"><row>111111</row></level><level id=\"t1\" goal=\"2\" tutorial=\"3\"><row>"
			+ string.Join ("</row><row>", rows) + "</row><hint row=\"0\" col=\"1\" up=\"true\"/><hint row=\"2\" col=\"4\" up=\"false\"/></level></city>"), 4);
		return f;
	}

	/// <summary>The bottom n rows, top first, as the level file writes them.</summary>
	static string Rows (Field f, int n) {
		List<string> rows = new List<string> ();
		// Row 0 is the bottom, so counting down from n - 1 gives the top row first. Rows(f, 2) on
		// the board 01.... over 10.2.. gives "01..../10.2..".
		for (int row = n - 1; row >= 0; row--) {
			string line = "";
			for (int col = 0; col < Field.Cols; col++) {
				line += f[row, col] == null ? "." : f[row, col].Type.ToString ();
			}
			rows.Add (line);
		}
		return string.Join ("/", rows);
	}

	static void Settle (Field f) {
		// Falls and erasures alternate until a pass changes nothing, because a fall can line up a
		// new run and an erasure can leave boxes hanging.
		while (f.FallBoxes ().Count + f.EraseGroups ().Count > 0) {
		}
	}

	[Fact]
	public void LevelIsReadFromItsCityText () {
		Field f = Board ("5.....", "012...");
		Assert.Equal ("....../1...../012...", Rows (f, 3));
		Assert.Equal (2, f.Goal);
		Assert.Equal (3, f.getTutorial ());
		Assert.True (f.getHint (0).Up);
		Assert.Equal ((2, 4, false), (f.getHint (1).Row, f.getHint (1).Col, f.getHint (1).Up));
		Assert.Null (f.getHint (2));
		Assert.Null (f[-1, 0]);
		Assert.Null (f[0, Field.Cols]);
	}

	[Fact]
	public void MoveSwapsSlidesAndRefusesOffTheGridOrUpIntoAnEmptyCell () {
		Field f = Board ("01....", "10.2..");
		Assert.True (f.Move (0, 0, 0, 1));
		Assert.Equal ("01..../01.2..", Rows (f, 2));
		Assert.Equal ((0, 1), (f[0, 1].Row, f[0, 1].Col));
		Assert.True (f.Move (0, 3, 0, -1));
		Assert.Equal ("01..../012...", Rows (f, 2));
		Assert.Equal (2, f[0, 2].Col);
		// These are refused: a move off the left edge, a move up into the empty cell 2 1, and a
		// move from the empty cell 1 3. Only the two moves made are on the stack.
		Assert.False (f.Move (0, 0, 0, -1));
		Assert.False (f.Move (1, 1, 1, 0));
		Assert.False (f.Move (1, 3, 0, 1));
		Assert.Equal ("01..../012...", Rows (f, 2));
		Assert.Equal (2, f.StackSize ());
	}

	[Fact]
	public void BoxesFallToTheLowestFreeCell () {
		Field f = Board ("1.....", "......", "2.0...");
		List<box> fallen = f.FallBoxes ();
		Assert.Equal ("....../1...../2.0...", Rows (f, 3));
		// The 1 in row 2 drops one row onto the 2 below it, and a second call finds nothing to
		// move.
		Assert.Equal (1, Assert.Single (fallen).Row);
		Assert.Empty (f.FallBoxes ());
	}

	[Fact]
	public void RunsOfThreeVanishTogetherAndShorterOnesStay () {
		Field f = Board ("1.....", "1..3..", "11122.");
		List<box> erased = f.EraseGroups ();
		// The column of three 1s and the row of three 1s share cell 0 0, so six places hold five
		// boxes, each listed once. The 3 left hanging does not fall during an erase.
		Assert.Equal (5, erased.Count);
		Assert.Equal (5, new HashSet<box> (erased).Count);
		Assert.Equal ("....../...3../...22.", Rows (f, 3));
		Assert.Equal (3, f.NumBoxes ());
	}

	[Fact]
	public void UndoAndResetPutBackEarlierLayouts () {
		Field f = Board ("0.....", "11.1..");
		// Sliding the right 1 into 0 2 makes 111, which vanishes, and the 0 then drops to 0 0.
		Assert.True (f.Move (0, 3, 0, -1));
		Settle (f);
		Assert.Equal ("....../0.....", Rows (f, 2));
		Assert.True (f.Move (0, 0, 0, 1));
		box moved = f[0, 1];
		Assert.Equal (new[] { moved }, f.Undo ());
		Assert.Equal ("....../0.....", Rows (f, 2));
		Assert.Null (f[0, 0].go);
		Assert.Equal (1, f.StackSize ());
		Assert.Single (f.Reset ());
		Assert.Equal ("0...../11.1..", Rows (f, 2));
		Assert.Equal (0, f.StackSize ());
	}

	[Fact]
	public void EveryLevelIsClearedByItsHintsWithinItsGoal () {
		HashSet<string> ids = new HashSet<string> ();
		foreach (string file in Directory.GetFiles (Path.Combine (AppContext.BaseDirectory, "Levels"), "*.xml")) {
			XmlDocument xml = new XmlDocument ();
			xml.Load (file);
			XmlNodeList levels = xml.GetElementsByTagName ("level");
			// Every level file holds 24 levels, and ids must be unique across all files: 96 in
			// four files.
			Assert.Equal (24, levels.Count);
			foreach (XmlElement level in levels) {
				Assert.True (ids.Add (level.GetAttribute ("id")));
				GlobalLevelSelector.LevelSelected = level.GetAttribute ("id");
				Field f = new Field ();
				f.Load (new TextAsset (File.ReadAllText (file)), 4);
				// Settled before the first hint, because a level may start with boxes that fall or
				// runs that vanish.
				Settle (f);
				int moves = 0;
				for (Field.Hint h; (h = f.getHint (moves)) != null; moves++) {
					// An up hint moves one row up (dRow 1), and any other hint moves one column
					// right.
					Assert.True (f.Move (h.Row, h.Col, h.Up ? 1 : 0, h.Up ? 0 : 1), file + " " + level.GetAttribute ("id"));
					Settle (f);
				}
				Assert.Equal (0, f.NumBoxes ());
				Assert.InRange (moves, 1, f.Goal);
			}
		}
		Assert.Equal (96, ids.Count);
	}

	/// <summary>Drops the layer GlobalLevelSelector has read, so that its next Load reads PlayerPrefs.</summary>
	static void ForgetLoadedLayer () {
		typeof (GlobalLevelSelector).GetField ("layer", BindingFlags.Static | BindingFlags.NonPublic).SetValue (null, null);
	}

	static string NewData () {
		// A fresh folder each time. PlayerPrefs reads its file again whenever this path changes.
		Application.persistentDataPath = Directory.CreateTempSubdirectory ().FullName;
		ForgetLoadedLayer ();
		return Application.persistentDataPath;
	}

	[Fact]
	public void ProgressSavedIsLoadedAfresh () {
		NewData ();
		PersistentLayer layer = GlobalLevelSelector.Load ();
		Assert.Same (layer, GlobalLevelSelector.Load ());
		layer.continents.Add (new PersistentLayer.Continent { Name = "eu", LastSolved = 7, HintsUsed = 2 });
		layer.hints.Add (new PersistentLayer.Hint { Level = "101", Hints = 2 });
		layer.hintsRemaining = 3;
		GlobalLevelSelector.Save ();
		ForgetLoadedLayer ();
		PersistentLayer again = GlobalLevelSelector.Load ();
		Assert.NotSame (layer, again);
		Assert.Equal (JsonUtility.ToJson (layer), JsonUtility.ToJson (again));
	}

	/// <summary>The city backgrounds' cross-fade, in this process to see it halfway through its second.</summary>
	[Fact]
	public void CityBackgroundsCrossFadeOverOneSecond () {
		Program.Start (NewData ());
		Program.Command ("click Europe");
		ScrollRectSnap_CS scroller = Engine.objects.Find (go => go.GetComponent<ScrollRectSnap_CS> () != null).GetComponent<ScrollRectSnap_CS> ();
		// Pixel 540 is world x 0 and pixel 0 is x -5.4, so this is a drag of half the screen width
		// to the left.
		Input.mousePosition = new Vector3 (540, 960, 0);
		scroller.StartDrag ();
		Input.mousePosition = new Vector3 (0, 960, 0);
		scroller.EndDrag ();
		// 30 frames of 1/60 s make 0.5 s, so the second background's alpha should be near half.
		for (int i = 0; i < 30; i++) {
			Engine.Frame ();
		}
		Assert.InRange (scroller.backgroundImage2.color.a, 0.4f, 0.6f);
	}

	/// <summary>Buying hints, in this process so that the test itself can switch the store to approve.</summary>
	[Fact]
	public void StoreDeclinesUnlessTheTestApproves () {
		StringWriter output = new StringWriter ();
		TextWriter console = Console.Out;
		Console.SetOut (output);
		try {
			Program.Start (NewData ());
			foreach (string c in new[] { "click Europe", "click L1-1", "click Hint", "click Buy5", "show" }) {
				Program.Command (c);
			}
			Assert.Contains ("text Status: FAIL: iphone.mtb.hints.5, reason PaymentDeclined", output.ToString ());
			Assert.Contains ("text NumHints: You have 5 hints", output.ToString ());
			// Five, fifteen and thirty hints on top of the 5 already held give 55.
			UnityPurchasing.Approve = true;
			foreach (string c in new[] { "click Buy5", "click Buy15", "click Buy30", "show" }) {
				Program.Command (c);
			}
			Assert.Contains ("text NumHints: You have 55 hints", output.ToString ());
			Assert.Equal (55, GlobalLevelSelector.Load ().hintsRemaining);
		} finally {
			// Reset so that later tests, which share these statics, start with declines and the
			// real console.
			UnityPurchasing.Approve = false;
			Console.SetOut (console);
		}
	}
}
