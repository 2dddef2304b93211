// Stand-in for the Path of Valheiman plugin: the local player's stats, stored per stat and
// subjects, and the corrosion on creatures (a share of armour ignored while it lasts).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public enum Stat { AilmentBuildPct, WetEffectPct, DamagePct }
public enum Subject { Frost, Corrosion, VsFrozen }

public class Subjects
{
  public static readonly Subjects None = new(Array.Empty<Subject>(), false);
  private readonly Subject[] subjects;
  private readonly bool slotted;

  private Subjects(Subject[] subjects, bool slotted)
  {
    this.subjects = subjects;
    this.slotted = slotted;
  }

  public static Subjects Of(Subject[] subjects) => new(subjects, false);
  public Subjects Slotted() => new(subjects, true);
  public override string ToString() => (slotted ? "slotted " : "") + string.Join(",", subjects);
}

public class StatSet
{
  private readonly Dictionary<string, float> values = new();
  public float Get(Stat stat, Subjects subjects) => values.TryGetValue($"{stat} {subjects}", out float v) ? v : 0f;
  public void Set(Stat stat, Subjects subjects, float value) => values[$"{stat} {subjects}"] = value;
}

public class Progress
{
  public static Progress Current { get; set; }
  public StatSet Stats = new();
}

public static class Corrosion
{
  public static float Seconds = 6f;
  private static readonly Dictionary<Character, (float share, float until)> on = new();

  public static float On(Character c) => on.TryGetValue(c, out var v) && Time.time < v.until ? v.share : 0f;
  public static void Break(Character c, float share, float seconds) => on[c] = (share, Time.time + seconds);
  public static float Duration(StatSet stats) => Seconds;
}
