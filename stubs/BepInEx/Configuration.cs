// Stand-in for BepInEx's settings: a plain text file of [Section] headers and Key = Value lines.
// Bind reads a value already in the file, else the default, and saves the file; Reload reads it
// again. Binding a key a second time returns the entry bound first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
  public string ConfigFilePath { get; }
  private readonly Dictionary<(string, string), string> stored = new();
  private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

  public ConfigFile(string configPath)
  {
    ConfigFilePath = configPath;
    Read();
  }

  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
  {
    if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
    var entry = new ConfigEntry<T>(section, key, description, defaultValue);
    if (stored.TryGetValue((section, key), out string text)) entry.SetText(text);
    entries.Add((section, key), entry);
    Save();
    return entry;
  }

  public void Reload()
  {
    Read();
    foreach (var e in entries.Values)
      if (stored.TryGetValue((e.Section, e.Key), out string text)) e.SetText(text);
  }

  /// <summary>
  /// Keys read from the file but never bound are dropped by Save here; BepInEx writes them back as
  /// orphaned entries.
  /// </summary>
  public void Save()
  {
    var sb = new StringBuilder();
    foreach (var section in entries.Values.GroupBy(e => e.Section))
    {
      sb.Append('[').Append(section.Key).Append("]\n");
      foreach (var e in section)
        sb.Append("\n## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.GetText()).Append('\n');
      sb.Append('\n');
    }
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
    File.WriteAllText(ConfigFilePath, sb.ToString());
  }

  private void Read()
  {
    stored.Clear();
    if (!File.Exists(ConfigFilePath)) return;
    string section = "";
    foreach (string raw in File.ReadAllLines(ConfigFilePath))
    {
      string line = raw.Trim();
      if (line.Length == 0 || line.StartsWith('#')) continue;
      if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
      int eq = line.IndexOf('=');
      if (eq > 0) stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
    }
  }
}

public abstract class ConfigEntryBase
{
  public string Section { get; }
  public string Key { get; }
  public string Description { get; }
  protected ConfigEntryBase(string section, string key, string description)
  {
    Section = section;
    Key = key;
    Description = description;
  }
  public abstract string GetText();
  public abstract void SetText(string text);
}

public class ConfigEntry<T> : ConfigEntryBase
{
  /// <summary>
  /// Setting Value only stores it here; BepInEx raises SettingChanged and by default saves the
  /// file.
  /// </summary>
  public T Value { get; set; }

  public ConfigEntry(string section, string key, string description, T value) : base(section, key, description)
  {
    Value = value;
  }

  public override string GetText() => Convert.ToString(Value, CultureInfo.InvariantCulture);
  /// <summary>
  /// A value that does not parse throws here; BepInEx logs a warning and keeps the old value.
  /// </summary>
  public override void SetText(string text) =>
    Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text)
      : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
}
