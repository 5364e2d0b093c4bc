/*
 * Serializable save data: one record per continent (progress, reward flag, hints used) and one per
 * level for hints taken, plus the hint balance, which starts at 5.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class PersistentLayer {

  [Serializable]
  public class Continent {
    public string Name;
    public int LastSolved;
    public bool Reward;
    public int HintsUsed;
  }

  [Serializable]
  public class Hint {
    public string Level;
    public int Hints;
  }

  public List<Continent> continents;
  public List<Hint> hints;
  public int hintsRemaining;

  public PersistentLayer() {
    continents = new List<Continent>();
    hints = new List<Hint>();
    hintsRemaining = 5;
  }
}
