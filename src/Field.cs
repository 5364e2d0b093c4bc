using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// The board of one level, Rows x Cols cells with row 0 at the bottom, read from a city file. Each
/// accepted move keeps the layout before it for Undo; Reset goes back to the level's start.
/// </summary>
public class Field {
	public const int Rows = 9;
	public const int Cols = 6;

	/// <summary>Swap (Row, Col) with its upper neighbour when Up, else with its right one.</summary>
	public class Hint {
		public int Row;
		public int Col;
		public bool Up;
	}

	private box[,] cells = new box[Rows, Cols];
	private int[,] start = Empty ();
	private List<int[,]> stack = new List<int[,]> ();
	private List<Hint> hints = new List<Hint> ();
	private int tutorial;

	public int Goal { get; private set; }

	public box this [int row, int col] {
		get { return Inside (row, col) ? cells [row, col] : null; }
	}

	private static bool Inside (int row, int col) {
		return row >= 0 && row < Rows && col >= 0 && col < Cols;
	}

	private static int[,] Empty () {
		int[,] layout = new int[Rows, Cols];
		for (int row = 0; row < Rows; row++) {
			for (int col = 0; col < Cols; col++) {
				layout [row, col] = -1;
			}
		}
		return layout;
	}

	/// <summary>
	/// Reads the level GlobalLevelSelector.LevelSelected: its rows are written top to bottom, '.'
	/// empty and a digit the box type, taken modulo kinds.
	/// </summary>
	public void Load (TextAsset city, int kinds) {
		XmlDocument xml = new XmlDocument ();
		xml.LoadXml (city.text);
		foreach (XmlElement level in xml.GetElementsByTagName ("level")) {
			if (level.GetAttribute ("id") != GlobalLevelSelector.LevelSelected) {
				continue;
			}
			Goal = int.Parse (level.GetAttribute ("goal"));
			int.TryParse (level.GetAttribute ("tutorial"), out tutorial);
			XmlNodeList rows = level.GetElementsByTagName ("row");
			for (int i = 0; i < rows.Count; i++) {
				string line = rows [i].InnerText.Trim ();
				for (int col = 0; col < Cols && col < line.Length; col++) {
					if (char.IsDigit (line [col])) {
						start [rows.Count - 1 - i, col] = (line [col] - '0') % kinds;
					}
				}
			}
			foreach (XmlElement h in level.GetElementsByTagName ("hint")) {
				hints.Add (new Hint { Row = int.Parse (h.GetAttribute ("row")), Col = int.Parse (h.GetAttribute ("col")), Up = h.GetAttribute ("up") == "true" });
			}
		}
		Place (start);
	}

	/// <summary>
	/// Swaps the box at (row, col) with the cell dr, dc away, or slides it there when that cell is
	/// empty; from an empty cell, the box on the other side comes the other way. A target off the
	/// grid, or a slide up into an empty cell, is refused.
	/// </summary>
	public bool Move (int row, int col, int dr, int dc) {
		if (this [row, col] == null) {
			row += dr;
			col += dc;
			dr = -dr;
			dc = -dc;
		}
		box b = this [row, col];
		box other = this [row + dr, col + dc];
		if (b == null || !Inside (row + dr, col + dc) || (other == null && dr > 0)) {
			return false;
		}
		stack.Add (Layout ());
		cells [row, col] = other;
		cells [row + dr, col + dc] = b;
		b.Row = row + dr;
		b.Col = col + dc;
		if (other != null) {
			other.Row = row;
			other.Col = col;
		}
		return true;
	}

	public List<box> FallBoxes () {
		List<box> moved = new List<box> ();
		for (int col = 0; col < Cols; col++) {
			int free = 0;
			for (int row = 0; row < Rows; row++) {
				box b = cells [row, col];
				if (b != null) {
					if (row != free) {
						cells [free, col] = b;
						cells [row, col] = null;
						b.Row = free;
						moved.Add (b);
					}
					free++;
				}
			}
		}
		return moved;
	}

	/// <summary>Removes every row or column run of three or more boxes of one type, all at once.</summary>
	public List<box> EraseGroups () {
		bool[,] hit = new bool[Rows, Cols];
		for (int row = 0; row < Rows; row++) {
			for (int col = 0; col < Cols; col++) {
				MarkRun (hit, row, col, 0, 1);
				MarkRun (hit, row, col, 1, 0);
			}
		}
		List<box> erased = new List<box> ();
		for (int row = 0; row < Rows; row++) {
			for (int col = 0; col < Cols; col++) {
				if (hit [row, col]) {
					erased.Add (cells [row, col]);
					cells [row, col] = null;
				}
			}
		}
		return erased;
	}

	private void MarkRun (bool[,] hit, int row, int col, int dr, int dc) {
		box b = cells [row, col];
		if (b == null) {
			return;
		}
		int n = 1;
		while (this [row + n * dr, col + n * dc] != null && this [row + n * dr, col + n * dc].Type == b.Type) {
			n++;
		}
		for (int i = 0; n >= 3 && i < n; i++) {
			hit [row + i * dr, col + i * dc] = true;
		}
	}

	public int NumBoxes () {
		return Boxes ().Count;
	}

	public int StackSize () {
		return stack.Count;
	}

	/// <summary>Puts back the layout before the last move; returns the boxes it replaced.</summary>
	public List<box> Undo () {
		int[,] layout = stack [stack.Count - 1];
		stack.RemoveAt (stack.Count - 1);
		return Place (layout);
	}

	/// <summary>Puts back the level's start and forgets every move; returns the boxes it replaced.</summary>
	public List<box> Reset () {
		stack.Clear ();
		return Place (start);
	}

	public int getTutorial () {
		return tutorial;
	}

	public Hint getHint (int n) {
		return n >= 0 && n < hints.Count ? hints [n] : null;
	}

	private List<box> Boxes () {
		List<box> all = new List<box> ();
		foreach (box b in cells) {
			if (b != null) {
				all.Add (b);
			}
		}
		return all;
	}

	private int[,] Layout () {
		int[,] layout = Empty ();
		foreach (box b in Boxes ()) {
			layout [b.Row, b.Col] = b.Type;
		}
		return layout;
	}

	private List<box> Place (int[,] layout) {
		List<box> old = Boxes ();
		for (int row = 0; row < Rows; row++) {
			for (int col = 0; col < Cols; col++) {
				cells [row, col] = layout [row, col] < 0 ? null : new box (layout [row, col], row, col);
			}
		}
		return old;
	}
}
