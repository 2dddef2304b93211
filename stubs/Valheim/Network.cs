// Stand-in for the game's network objects: one peer that owns everything it makes. A ZDO keeps
// longs by hashed key; network time moves with Time.time.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
  // the same value in every run, unlike string.GetHashCode (FNV-1a)
  public static int GetStableHashCode(this string s)
  {
    // Valheim's own GetStableHashCode uses a different formula, so hashes here do not match the
    // game's.
    uint h = 2166136261;
    foreach (char c in s) h = (h ^ c) * 16777619;
    return (int)h;
  }
}

public struct ZDOID
{
  public long UserID;
  public uint ID;
  public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
  public bool IsNone() => UserID == 0L && ID == 0u;
}

public class ZDO
{
  public ZDOID m_uid;
  public bool m_owned = true;
  private readonly Dictionary<int, long> longs = new();
  public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
  public void Set(int hash, long value) => longs[hash] = value;
}

public class ZNetView : MonoBehaviour
{
  private static uint s_nextID;
  private ZDO m_zdo;

  private void Awake() => m_zdo = new ZDO { m_uid = new ZDOID(1L, ++s_nextID) };
  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => m_zdo.m_owned;
  public ZDO GetZDO() => m_zdo;
  public void ClaimOwnership() => m_zdo.m_owned = true;
}

public class ZNet
{
  public static ZNet instance;
  public ZNet() { instance = this; }
  public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
}

public class ZNetScene
{
  public static ZNetScene instance;
  public readonly List<GameObject> m_prefabs = new();
  public ZNetScene() { instance = this; }
}

public class ObjectDB
{
  public static ObjectDB instance;
  public readonly List<GameObject> m_items = new();
  public ObjectDB() { instance = this; }
}

public static class Utils
{
  public static string GetPrefabName(GameObject go)
  {
    int clone = go.name.IndexOf("(Clone)");
    return clone < 0 ? go.name : go.name[..clone];
  }
}
