using UnityEngine;

/// <summary>
/// One box on the board: its prefab index, its cell (row 0 at the bottom) and the object shown.
/// </summary>
public class box {
	public int Type;
	public int Row;
	public int Col;
	public GameObject go;

	public box (int type, int row, int col) {
		Type = type;
		Row = row;
		Col = col;
	}
}
