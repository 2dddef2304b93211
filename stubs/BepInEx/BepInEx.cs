// Stand-in for the BepInEx mod loader: plugin attributes, the plugin base class, its settings file
// and its logger, as far as the plugins here use them. The host (example, tests) does the
// chainloader's part: it sets Paths.ConfigPath and adds the plugin components.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public string GUID { get; }
    public string Name { get; }
    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
      this.Name = Name;
    }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInDependency : Attribute
  {
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    // the host adds the plugins in their order
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
  }

  public static class Paths
  {
    public static string ConfigPath { get; set; } = "config";
  }

  // the settings file is <ConfigPath>/<GUID>.cfg; it is written at the first Bind
  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
      Logger = new ManualLogSource(info.Name);
    }
  }
}

namespace BepInEx.Logging
{
  // writes each line to the console
  public class ManualLogSource
  {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
  }
}
