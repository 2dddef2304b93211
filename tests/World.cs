// Loads the plugins once, as the example does (with an old settings file present), and holds the
// small world every test plays in. Harmony patches are process-wide, so tests run one at a time;
// each test takes spots of its own, far from the others'.
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using ElementalBridge;
using ElementalEffects;
using PassiveTree;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
  public static readonly StringWriter Log = new();
  public static readonly GameObject Manager = new("BepInEx_Manager");
  public static readonly Plugin Bridge;
  public static readonly Player LocalPlayer;
  public static readonly GameObject FrostPrefab, FirePrefab;
  public static readonly ItemDrop.ItemData FrostWeapon = new();
  private static float lastX;

  static World()
  {
    Console.SetOut(Log);
    Paths.ConfigPath = Directory.CreateTempSubdirectory("elementalbridge-tests-").FullName;
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "gallebex.elementalbridge.cfg"), "[Frost]\nIceLifeDeepNorth = 2\n");
    Progress.Current = new Progress();
    Manager.AddComponent<ElementalEffectsPlugin>();
    Bridge = Manager.AddComponent<Plugin>();
    new ZNet();
    new WorldGenerator();
    new ZoneSystem();
    var scene = new ZNetScene();
    FrostPrefab = new GameObject("staff_iceshard_projectile");
    FrostPrefab.AddComponent<Projectile>().m_damage.m_frost = 20f;
    FirePrefab = new GameObject("staff_fireball_projectile");
    FirePrefab.AddComponent<Projectile>().m_damage.m_fire = 30f;
    var bolt = new GameObject("staff_lightning_projectile");
    var boltProjectile = bolt.AddComponent<Projectile>();
    boltProjectile.m_damage.m_lightning = 40f;
    boltProjectile.m_hitEffects = new EffectList
    {
      m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_lightning_hit") } }
    };
    scene.m_prefabs.AddRange(new[] { FrostPrefab, FirePrefab, bolt });
    var bow = new GameObject("BowFrost").AddComponent<ItemDrop>();
    bow.m_itemData = FrostWeapon;
    FrostWeapon.m_shared.m_damages.m_frost = 30f;
    new ObjectDB().m_items.Add(bow.gameObject);
    LocalPlayer = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    Frame();
  }

  public static void Frame(float seconds = 0.02f)
  {
    Time.time += seconds;
    Time.realtimeSinceStartup += seconds;
    Manager.SendMessage("Update");
  }

  // a spot of this test's own: 500 m east of the last one, at the given z (biome)
  public static Vector3 Spot(float z = 0f) => new(lastX += 500f, 30f, z);

  public static Vector3 Off(this Vector3 p, float x, float z) => new(p.x + x, p.y, p.z + z);

  public static Character Creature(Vector3 at, float health = 100f, bool wet = false, string name = "Boar")
  {
    var go = new GameObject(name + "(Clone)");
    go.transform.position = at;
    var c = go.AddComponent<Character>();
    c.m_health = c.m_maxHealth = health;
    if (wet) c.GetSEMan().m_effects.Add(SEMan.s_statusEffectWet);
    return c;
  }

  public static HitData Hit(HitData.DamageTypes damage, Character attacker = null)
  {
    var hit = new HitData { m_damage = damage };
    hit.SetAttacker(attacker ?? LocalPlayer);
    return hit;
  }

  public static float Lost(Character c, HitData hit)
  {
    float before = c.GetHealth();
    c.Damage(hit);
    return before - c.GetHealth();
  }

  // runs the test body with a setting changed, then puts the setting back
  public static void With<T>(string section, string key, T value, Action body)
  {
    var entry = Bridge.Config.Bind(section, key, value, "");
    T old = entry.Value;
    entry.Value = value;
    try { body(); }
    finally { entry.Value = old; }
  }

  public static int Logged(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;

  public static long FrozenUntil(Character c) =>
    c.GetComponent<ZNetView>().GetZDO().GetLong("ee_frozenUntil".GetStableHashCode());

  public static bool Frozen(Character c) => FrozenUntil(c) > ZNet.instance.GetTime().Ticks;
}
