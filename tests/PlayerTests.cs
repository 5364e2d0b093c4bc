/*
 * End-to-end checks of the game: each test prepares a data folder with Data, feeds typed commands
 * to a separate player process through Play, and asserts on the text each command printed. The
 * output is cut at each prompt, so a test picks a command's output by its position, counting from
 * the end with s[^n] when Solve adds an unknown number of swipes. Open prefixes the two clicks
 * that reach a level. Solve works out a level's winning swipes in this process by replaying its
 * hints on a Field. Runs that share one folder show that settings and progress survive a restart
 * of the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>What a user does in the game, each run through the player as the user types it.</summary>
public class PlayerTests {
	/// <summary>A data folder, with the default continent solved up to lastSolved when given.</summary>
	static string Data (int lastSolved = -1, int hints = 5, string prefs = "", params PersistentLayer.Hint[] used) {
		string dir = Directory.CreateTempSubdirectory ().FullName;
		// Without lastSolved no prefs.txt is written, so hints and prefs are ignored and the
		// player starts as on a first run. Otherwise the continent "eu" gets lastSolved as its
		// count of solved levels, and prefs is appended as further key-tab-value lines after the
		// persistentLayer line.
		if (lastSolved >= 0) {
			PersistentLayer layer = new PersistentLayer { hintsRemaining = hints };
			layer.continents.Add (new PersistentLayer.Continent { Name = "eu", LastSolved = lastSolved });
			layer.hints.AddRange (used);
			File.WriteAllText (Path.Combine (dir, "prefs.txt"), "persistentLayer\t" + JsonUtility.ToJson (layer) + "\n" + prefs);
		}
		return dir;
	}

	/// <summary>Runs the player on the commands; element i is what command i printed, 0 the start.</summary>
	static string[] Play (string data, params string[] commands) {
		ProcessStartInfo start = new ProcessStartInfo ("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
		start.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "player.dll"));
		start.ArgumentList.Add ("--data");
		start.ArgumentList.Add (data);
		using Process p = Process.Start (start);
		// Closing input lets the player reach the end of its commands and exit. Reading all output
		// before WaitForExit keeps a full output pipe from stalling both processes.
		p.StandardInput.Write (string.Join ("\n", commands) + "\n");
		p.StandardInput.Close ();
		string output = p.StandardOutput.ReadToEnd ();
		p.WaitForExit ();
		// Engine logs any exception it catches in a behaviour or coroutine as "Exception: ..." and
		// carries on, so this check is what fails a test on one.
		Assert.DoesNotContain ("Exception", output);
		return output.Split ("\n> ");
	}

	/// <summary>The swipes a user makes to follow a level's hints, dragging the box of each pair.</summary>
	static string[] Solve (string city, string id) {
		GlobalLevelSelector.LevelSelected = id;
		Field f = new Field ();
		f.Load (new TextAsset (File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "Levels", city + ".xml"))), 4);
		List<string> swipes = new List<string> ();
		for (Field.Hint h; (h = f.getHint (swipes.Count)) != null;) {
			// A hint names the lower or left cell of its pair. When that cell is empty, the user
			// drags the other box back instead: L1-1's hint 0 2 right is played as swipe 0 3 left.
			swipes.Add (f[h.Row, h.Col] != null ? $"swipe {h.Row} {h.Col} {(h.Up ? "up" : "right")}" : h.Up ? $"swipe {h.Row + 1} {h.Col} down" : $"swipe {h.Row} {h.Col + 1} left");
			f.Move (h.Row, h.Col, h.Up ? 1 : 0, h.Up ? 0 : 1);
			// Empty body: it repeats until a pass neither drops nor erases a box, so the next hint
			// sees a settled board.
			while (f.FallBoxes ().Count + f.EraseGroups ().Count > 0) {
			}
		}
		return swipes.ToArray ();
	}

	static string[] Open (string level, params string[] then) {
		// Commands 1 and 2 are these clicks, so the first command given for the level prints to
		// s[3]. L1-1 is city 1, level 1, whose level id is "101".
		return new[] { "click Europe", "click " + level }.Concat (then).ToArray ();
	}

	[Fact]
	public void ContinentScreenWelcomesAndRecountsHintsUsed () {
		string[] s = Play (Data (), "show", "click Europe", "show");
		Assert.Contains ("text TopText: Welcome!", s[1]);
		Assert.Contains ("button Europe \"Europe\"\n", s[1]);
		Assert.StartsWith ("show\nscene 1", s[3]);
		// Hints used on levels 101 and 205 total 2 + 1 = 3, which a start with no commands saves
		// as the continent's HintsUsed.
		string data = Data (5, 5, "", new PersistentLayer.Hint { Level = "101", Hints = 2 }, new PersistentLayer.Hint { Level = "205", Hints = 1 });
		Play (data);
		Assert.Contains ("\"HintsUsed\":3", File.ReadAllText (Path.Combine (data, "prefs.txt")));
	}

	[Fact]
	public void ContinentRewardComesOnceAfterTheLastCity () {
		// 95 solved leaves L4-24, level 424 and the last of the 96, as the current level.
		string data = Data (95);
		string[] s = Play (data, Open ("L4-24", Solve ("Oslo", "424")).Concat (new[] { "click Done", "click OK", "show", "click Share", "click OK", "show" }).ToArray ());
		string reward = s[^4];
		Assert.Contains ("scene 0", reward);
		Assert.Contains ("text TopText: Congrats!", reward);
		Assert.Contains ("overlay RewardPanel", reward);
		Assert.Contains ("text ContinentName: Europe", reward);
		Assert.Contains ("NativeShare I completed Europe!", s[^3]);
		Assert.DoesNotContain ("RewardPanel", s[^1]);
		Assert.Contains ("button Europe", s[^1]);
		// A second start shows no reward again. From the 5 hints Data gives, the saved count ends
		// at 6.
		s = Play (data, "show");
		Assert.DoesNotContain ("RewardPanel", s[1]);
		Assert.Contains ("\"hintsRemaining\":6", File.ReadAllText (Path.Combine (data, "prefs.txt")));
	}

	[Fact]
	public void CitySelectShowsProgressAndSwipesBetweenCities () {
		// 30 solved is all 24 of Lisbon plus 6 of Prague, so L2-7 is current and L2-8 locked. drag
		// -600 moves on to Vienna.
		string[] s = Play (Data (30), "click Europe", "show", "drag -600", "show", "key escape", "show");
		Assert.Contains ("text CityName: Prague", s[2]);
		Assert.Contains ("button L2-6 \"6\" (solved)", s[2]);
		Assert.Contains ("button L2-7 \"7\" (current)", s[2]);
		Assert.Contains ("button L2-8 \"\" (locked)", s[2]);
		Assert.Contains ("text CityName: Vienna", s[4]);
		Assert.StartsWith ("show\nscene 0", s[6]);
	}

	[Fact]
	public void PlayingALevelWinsWithinTheGoalOnly () {
		// Level 101 allows one move. swipe 0 0 right spends it without clearing the board, so only
		// after Again does swipe 0 3 left win and bring up Done.
		string[] s = Play (Data (), Open ("L1-1", "show", "swipe 0 0 right", "show", "swipe 0 3 left", "show", "click Again", "swipe 0 3 left", "show", "click Done", "show"));
		Assert.Contains ("text Moves: Moves 1 of 1", s[3]);
		Assert.Contains ("...1..\n11.1..", s[3]);
		Assert.Contains ("text Moves: Out of moves", s[5]);
		Assert.Contains ("button Again", s[7]);
		Assert.DoesNotContain ("button Done", s[7]);
		Assert.Contains ("button Done", s[10]);
		Assert.Contains ("Analytics solved_101", s[9]);
		Assert.Contains ("text Level: Level 02", s[12]);
	}

	[Fact]
	public void UndoTakesBackTheLastMove () {
		string[] s = Play (Data (), Open ("L1-1", "swipe 0 3 right", "show", "click Undo", "show"));
		Assert.Contains ("......\n11.11.", s[4]);
		Assert.Contains ("overlay UndoTutorial", s[4]);
		Assert.Contains ("...1..\n11.1..", s[6]);
		Assert.Contains ("text Moves: Moves 1 of 1", s[6]);
	}

	[Fact]
	public void TwoQuickTapsOnAnEmptyCellRestart () {
		// Cell 5 5 is empty on this board. Two taps there put back the starting layout and the
		// move count.
		string[] s = Play (Data (), Open ("L1-1", "swipe 0 3 right", "tap 5 5", "tap 5 5", "show"));
		Assert.Contains ("...1..\n11.1..", s[6]);
		Assert.Contains ("text Moves: Moves 1 of 1", s[6]);
	}

	[Fact]
	public void HintDialogSpendsAHintAndShowsTheArrow () {
		string[] s = Play (Data (), Open ("L1-1", "show", "click Hint", "show", "click Use", "show", "click Hint", "show"));
		Assert.Contains ("overlay Tutorial1", s[3]);
		Assert.Contains ("text NumHints: You have 5 hints", s[5]);
		Assert.Contains ("text ActiveHints: 0 hints active", s[5]);
		Assert.Contains ("text VideoStatus: Use existing hints first", s[5]);
		Assert.Contains ("Analytics usedHint_101 remain=4", s[6]);
		// The arrow marks the hint's own cell, 0 2 right, not the box that the user drags.
		Assert.Contains ("overlay HintArrow: 0 2 right", s[7]);
		Assert.DoesNotContain ("HintDialog", s[7]);
		Assert.Contains ("text NumHints: You have 4 hints", s[9]);
		Assert.Contains ("text ActiveHints: 1 hints active", s[9]);
	}

	[Fact]
	public void LastLevelOfACityRewardsAndOpensTheNextCity () {
		string[] s = Play (Data (23), Open ("L1-24", Solve ("Lisbon", "124")).Concat (new[] { "click Done", "show", "click Share", "click OK", "show" }).ToArray ());
		Assert.Contains ("AudioSource plays horn", s[^5]);
		Assert.Contains ("overlay Reward", s[^4]);
		Assert.Contains ("text ContinentName: Lisbon", s[^4]);
		Assert.Matches ("NativeShare I completed Lisbon! .*city\\d+_\\d+\\.png", s[^3]);
		Assert.Contains ("text CityName: Prague", s[^1]);
		Assert.Contains ("button L2-1 \"1\" (current)", s[^1]);
	}

	[Fact]
	public void RewardedVideoGivesAHintAndAWaitThatGrows () {
		// With zero hints and one reward already collected, the video gives reward number 2. s[3]
		// opens the hint dialog.
		string[] s = Play (Data (0, 0, "rewardsCollected\t1\n"), Open ("L1-1", "click Hint", "show", "click Video", "show"));
		Assert.Contains ("text VideoStatus: Watch a full video ad", s[4]);
		Assert.Contains ("Analytics rewardGiven num=2", s[5]);
		Assert.Contains ("text NumHints: You have 1 hints", s[6]);
		// The wait until the next video reads as days, hours, minutes and seconds, 1 or 2 days
		// here.
		Assert.Matches ("text VideoStatus: [12]d \\d+h \\d+m \\d+s", s[6]);
	}

	[Fact]
	public void SolvedLevelIsSharedAsAPicture () {
		string[] s = Play (Data (), Open ("L1-1", "swipe 0 3 left", "click Share"));
		string path = Regex.Match (s[4], "NativeShare I solved Lisbon 1! (\\S+\\.png)").Groups[1].Value;
		byte[] png = File.ReadAllBytes (path);
		// The first bytes are the PNG signature. Bytes 16 to 24 are the width and height fields of
		// the image header, each four bytes big-endian.
		Assert.Equal (new byte[] { 137, 80, 78, 71 }, png[..4]);
		Assert.Equal (new byte[] { 0, 0, 4, 56, 0, 0, 7, 128 }, png[16..24]);
	}

	[Fact]
	public void SettingsSwitchMusicAndSoundsAcrossStarts () {
		string data = Data ();
		string[] s = Play (data, "click Sounds", "click Music", "show", "click Europe", "click L1-1", "swipe 0 3 left");
		Assert.Contains ("AudioSource stops music", s[2]);
		Assert.Contains ("button Sounds \"Off\" (red)", s[3]);
		Assert.DoesNotContain ("AudioSource plays", s[6]);
		s = Play (data, "show", "click Sounds", "click Europe", "click L1-1", "swipe 0 3 left");
		Assert.DoesNotContain ("AudioSource plays music", s[0]);
		Assert.Contains ("button Music \"Off\" (red)", s[1]);
		Assert.Contains ("AudioSource plays moved", s[5]);
	}

	[Fact]
	public void ResetAllLevelsStartsOver () {
		string[] s = Play (Data (10), "click ResetAllLevels", "click Europe", "show");
		Assert.Contains ("button L1-1 \"1\" (current)", s[3]);
		Assert.Contains ("button L1-2 \"\" (locked)", s[3]);
	}

	[Fact]
	public void HintButtonBlinksAfterManyUndosUnlessTheReminderIsOff () {
		string[] undos = Enumerable.Repeat (new[] { "swipe 0 3 right", "click Undo" }, 16).SelectMany (c => c).ToArray ();
		string[] s = Play (Data (), Open ("L1-1", undos.Append ("show").ToArray ()));
		Assert.Contains ("button Hint \"Hint\" blinking", s[^1]);
		s = Play (Data (), Open ("L1-1", new[] { "click Hint", "toggle DontRemind", "show", "click Close" }.Concat (undos).Append ("show").ToArray ()));
		Assert.Contains ("toggle DontRemind: on", s[5]);
		// The newline right after the label means no "blinking" follows it.
		Assert.Contains ("button Hint \"Hint\"\n", s[^1]);
	}

	[Fact]
	public void ProgressAndHintsPersistAcrossStarts () {
		string data = Data ();
		Play (data, Open ("L1-1", "click Hint", "click Use", "swipe 0 3 left"));
		// A second start on the same folder reads back the level won and the hint spent in the
		// first run.
		string[] s = Play (data, "click Europe", "show", "click L1-2", "click Hint", "show");
		Assert.Contains ("button L1-1 \"1\" (solved)", s[2]);
		Assert.Contains ("button L1-2 \"2\" (current)", s[2]);
		Assert.Contains ("text NumHints: You have 4 hints", s[5]);
	}
}
