/*
 * Links a Valheim BepInEx plugin to the Elemental Effects mod and, when present, the Path of
 * Valheiman mod, using Harmony patches and reflection. Awake binds the settings and patches the
 * damage, projectile, melee, ember, freeze and ice-life methods. Update polls melting ice and,
 * once the world and local player exist, links prefab sets and Path of Valheiman one time. Each
 * hit passes three prefixes on Character.RPC_Damage in a fixed order: ShatterSee, then DamagePre,
 * then ShatterAdd. They hand the shatter release along through the static pending fields, which
 * the wet-shock arcs save and restore around their nested damage calls. Per-creature state sits in
 * static dictionaries, each trimmed by its own sweep, and the ice soak and dry freeze act only
 * where this client owns the creature.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ElementalBridge;

/// <summary>
/// The soft dependency lets the plugin load without Elemental Effects; its hooks below are looked
/// up by name and skipped when they are not found.
/// </summary>
[BepInPlugin("elementalbridge", "ElementalBridge", "1.6.2")]
[BepInDependency("com.chase.elementaleffects", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Set in Awake; the static patch methods reach the settings through it and return early while it
  /// is null.
  /// </summary>
  private static Plugin inst;
  private Harmony harmony;
  /// <summary>
  /// Set once in Update when linking. Until then, and whenever Pov.Init fails, each Path of
  /// Valheiman scaling uses a factor of 1 and scorching uses the own damage boost.
  /// </summary>
  private static bool povPresent;
  /// <summary>
  /// Binding flags for finding this class's private static patch methods by name in Awake.
  /// </summary>
  private const BindingFlags NpS = BindingFlags.NonPublic | BindingFlags.Static;

  // damage types the bridge can fill
  public enum DmgType { Pure, Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
  /// <summary>
  /// Flags, so one setting can name several physical types; TakePhys, SumPhys and ScalePhys test
  /// each bit alone, e.g. Blunt | Pierce = 5 touches only m_blunt and m_pierce.
  /// </summary>
  [Flags]
  public enum PhysTypes { None = 0, Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16 }

  // marker values of hits created here: a nested damage call must not re-enter the wet-shock
  // patch when a wet target sits inside the arc radius
  private const float ChainMark = 0.000731f;
  /// <summary>
  /// Marks the release hit that IceMelt deals; ShatterSee skips hits carrying it, so a release
  /// never feeds an ice record. Both marks ride in m_skillRaiseAmount and are compared within 1e-7.
  /// </summary>
  private const float IceMark = 0.000733f;
  /// <summary>
  /// since is the freeze start from the ZDO, and it tells one freeze from the next. soaked is the
  /// damage soaked so far.
  /// </summary>
  private class Ice { public long since; public float soaked; public ZDOID attacker; public Character c; }
  /// <summary>
  /// value is the extra damage share of the own boost, until is the Time.time it ends.
  /// </summary>
  private class Scorch { public float value; public float until; }
  /// <summary>
  /// Last wet-shock time per creature, keyed by the Character object itself; drives the shock
  /// cooldown.
  /// </summary>
  private static readonly Dictionary<Character, float> shockedAt = new();
  /// <summary>
  /// Reused buffer of arc candidates, filled and sorted inside DamagePre.
  /// </summary>
  private static readonly List<Character> arcTargets = new();
  /// <summary>
  /// ZDO keys: ee_frozenUntil is compared with ZNet time in ticks to tell whether a creature is
  /// frozen, and ee_frozenSince tells one freeze from the next.
  /// </summary>
  private static readonly int ZFrozenUntil = "ee_frozenUntil".GetStableHashCode();
  private static readonly int ZFrozenSince = "ee_frozenSince".GetStableHashCode();
  /// <summary>
  /// Character's private network view, read for ownership checks and ZDO access.
  /// </summary>
  private static readonly FieldInfo fNView = AccessTools.Field(typeof(Character), "m_nview");
  /// <summary>
  /// Soak records of frozen creatures by ZDOID: added in ShatterSee, removed on break, fire thaw,
  /// melt or death.
  /// </summary>
  private static readonly Dictionary<ZDOID, Ice> ice = new();
  /// <summary>
  /// Own damage boost per creature, used when Path of Valheiman corrosion is not in use.
  /// </summary>
  private static readonly Dictionary<ZDOID, Scorch> scorched = new();
  /// <summary>
  /// Last scorch time per creature for the scorch cooldown; swept together with scorched.
  /// </summary>
  private static readonly Dictionary<ZDOID, float> scorchedAt = new();
  /// <summary>
  /// Private fields of Attack: the character swinging and the weapon, read in MeleePost.
  /// </summary>
  private static readonly FieldInfo fAttackChar = AccessTools.Field(typeof(Attack), "m_character");
  private static readonly FieldInfo fAttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
  /// <summary>
  /// Projectile's owner, read by CinderPost to tell player fire from other fire.
  /// </summary>
  private static readonly FieldInfo fProjOwner = AccessTools.Field(typeof(Projectile), "m_owner");
  /// <summary>
  /// Spots a player's fire reached, each with the Time.time until which fires near it may spread.
  /// </summary>
  private static readonly List<KeyValuePair<Vector3, float>> blaze = new();
  /// <summary>
  /// Post-thaw immunity end on the ZDO, in ZNet ticks like ee_frozenUntil.
  /// </summary>
  private static readonly int ZImmune = "ee_freezeImmune".GetStableHashCode();
  /// <summary>
  /// prefab|reason keys FrostWhy has logged; the set is never cleared, so each pair is written once
  /// while the game runs.
  /// </summary>
  private static readonly HashSet<string> whyLogged = new();
  /// <summary>
  /// sum is the frost counted in the current window, last the Time.time of the latest frost hit.
  /// </summary>
  private class Chill { public float sum; public float last; }
  private static readonly Dictionary<ZDOID, Chill> chill = new();   // Elemental Effects freezes wet creatures only;
                                                                    // this piles up frost damage on a dry one instead
  private static readonly Dictionary<long, float> recentCool = new();

  // configuration
  private ConfigEntry<bool> cfgFrostAll, cfgLava, cfgLavaPlayerOnly,
    cfgFrostRuntime, cfgFrostMelee, cfgFrostMeleeCreatures;
  private ConfigEntry<bool> cfgResistFreeze, cfgVeryResistFreeze, cfgFreezeWhy, cfgFireRuntime,
    cfgDryFreeze, cfgDryPov, cfgLavaMelee;
  private ConfigEntry<float> cfgDryPct, cfgDryWindow, cfgDrySeconds, cfgIceAshlands, cfgIceDeepNorth,
    cfgLavaMeleeRadius;
  private ConfigEntry<float> cfgLavaMask;
  private ConfigEntry<float> cfgLavaRadius, cfgLavaPerFrost, cfgLavaMin, cfgLavaMax, cfgLavaCooldown;
  private ConfigEntry<bool> cfgShatter, cfgIcePlayers, cfgIceFireRelease, cfgIceFireBonus,
    cfgIceMeltRelease, cfgIceMeltBonus, cfgIcePov;
  /// <summary>
  /// Physical types the ice takes out of hits; ShatterSee both sums and removes exactly these bits.
  /// </summary>
  private ConfigEntry<PhysTypes> cfgIceSoaks;
  private ConfigEntry<float> cfgIceHealthPct, cfgIceHealthMin, cfgIceReleaseMult, cfgShatterPct,
    cfgShatterBossPct;
  private ConfigEntry<DmgType> cfgIceReleaseType, cfgShatterType;
  private ConfigEntry<bool> cfgFireAll;
  private ConfigEntry<bool> cfgScorch, cfgScorchUsePov, cfgScorchPovScale, cfgScorchCreatures;
  private ConfigEntry<float> cfgScorchMinFire, cfgScorchPov, cfgScorchPovMax, cfgScorchOwn,
    cfgScorchOwnMax, cfgScorchSeconds, cfgScorchCooldown;
  private ConfigEntry<PhysTypes> cfgScorchOwnTypes;
  private ConfigEntry<bool> cfgPlayerIgnite;
  private ConfigEntry<float> cfgIgniteRadius, cfgIgniteSeconds;

  private ConfigEntry<bool> cfgShock, cfgShockPlayers, cfgShockWater, cfgShockFx, cfgShockPov;
  private ConfigEntry<float> cfgShockBonus, cfgShockChain, cfgShockRadius, cfgShockWaterRadius,
    cfgShockCooldown, cfgShockStagger;
  private ConfigEntry<int> cfgShockTargets;
  private ConfigEntry<DmgType> cfgShockBonusType, cfgShockArcType;

  /// <summary>
  /// Set on the first linking pass and never reset, so linking and Pov.Init run once per game
  /// start.
  /// </summary>
  private bool linked;
  /// <summary>
  /// Realtime of the next linking attempt, tried every 2 s until the world is ready.
  /// </summary>
  private float nextLink;
  /// <summary>
  /// Lightning hit effects found by FindArcFx; while null, DamagePre shows no effect.
  /// </summary>
  private static EffectList arcFx;

  // Path of Valheiman, by reflection: the player's stats and its corrosion
  private static class Pov
  {
    /// <summary>
    /// Resolved by Init. Callers only reach Stat, CorrosionOn and CorrosionBreak when povPresent is
    /// true, i.e. after Init succeeded.
    /// </summary>
    private static MethodInfo mCurrent, mGet, mOf, mSlotted, mOn, mBreak,
      mDuration;
    private static FieldInfo fStats;
    private static Type tStat, tSubject;
    /// <summary>
    /// Subjects.None, passed when a stat is read with no subject.
    /// </summary>
    private static object noneSubjects;

    /// <summary>
    /// Resolves the types by full name and members by name and parameter types; true only when each
    /// one was found, and any exception counts as not found.
    /// </summary>
    public static bool Init()
    {
      try
      {
        Type tProgress = AccessTools.TypeByName("PassiveTree.Progress");
        Type tStats = AccessTools.TypeByName("PassiveTree.StatSet");
        Type tSubjects = AccessTools.TypeByName("PassiveTree.Subjects");
        Type tCorrosion = AccessTools.TypeByName("PassiveTree.Corrosion");
        tStat = AccessTools.TypeByName("PassiveTree.Stat");
        tSubject = AccessTools.TypeByName("PassiveTree.Subject");
        if (tProgress == null || tStats == null || tSubjects == null || tCorrosion == null ||
            tStat == null || tSubject == null) return false;
        mCurrent = AccessTools.PropertyGetter(tProgress, "Current");
        fStats = AccessTools.Field(tProgress, "Stats");
        mGet = AccessTools.Method(tStats, "Get", new[] { tStat, tSubjects });
        mOf = AccessTools.Method(tSubjects, "Of", new[] { tSubject.MakeArrayType() });
        mSlotted = AccessTools.Method(tSubjects, "Slotted");
        mOn = AccessTools.Method(tCorrosion, "On", new[] { typeof(Character) });
        mBreak = AccessTools.Method(tCorrosion, "Break", new[] { typeof(Character), typeof(float), typeof(float) });
        mDuration = AccessTools.Method(tCorrosion, "Duration", new[] { tStats });
        var noneField = AccessTools.Field(tSubjects, "None");
        noneSubjects = noneField != null ? noneField.GetValue(null) : null;
        return mCurrent != null && fStats != null && mGet != null && mOf != null &&
               mSlotted != null && mOn != null && mBreak != null && mDuration != null && noneSubjects != null;
      }
      catch { return false; }
    }

    /// <summary>
    /// Reads Progress.Current and its Stats field; null when there is no current progress.
    /// </summary>
    private static object Stats()
    {
      object progress = mCurrent.Invoke(null, null);
      return progress != null ? fStats.GetValue(progress) : null;
    }

    // a stat of the player, unslotted, or slotted for one subject
    public static float Stat(string stat, string subject = null)
    {
      // Stat and subject are enum names parsed per call; any failure, an unknown name included,
      // yields 0, so callers' 1 + stat factors stay at 1. With a subject the value passed is
      // Subjects.Of([subject]).Slotted(); without one, None.
      try
      {
        object stats = Stats();
        if (stats == null) return 0f;
        object s = Enum.Parse(tStat, stat);
        object subj = noneSubjects;
        if (subject != null)
        {
          var one = Array.CreateInstance(tSubject, 1);
          one.SetValue(Enum.Parse(tSubject, subject), 0);
          subj = mSlotted.Invoke(mOf.Invoke(null, new object[] { one }), null);
        }
        return (float)mGet.Invoke(stats, new[] { s, subj });
      }
      catch { return 0f; }
    }

    /// <summary>
    /// Current corrosion share on the creature, 0 when the call fails.
    /// </summary>
    public static float CorrosionOn(Character c)
    {
      try { return (float)mOn.Invoke(null, new object[] { c }); }
      catch { return 0f; }
    }

    /// <summary>
    /// Passes share and the duration computed from the player's stats to Corrosion.Break;
    /// exceptions go to the caller, ScorchPre, which logs them.
    /// </summary>
    public static void CorrosionBreak(Character c, float share)
    {
      float duration = (float)mDuration.Invoke(null, new[] { Stats() });
      mBreak.Invoke(null, new object[] { c, share, duration });
    }
  }

  // terrain paint access for cooling lava
  private static readonly FieldInfo fTcPitch = AccessTools.Field(typeof(TerrainComp), "m_pitch");
  /// <summary>
  /// TerrainComp's paint mask, its per-cell modified flags and its initialized flag, plus the
  /// heightmap's original paint texture, all private and used by CoolLava.
  /// </summary>
  private static readonly FieldInfo fTcPaint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
  private static readonly FieldInfo fTcMod = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
  private static readonly FieldInfo fTcInit = AccessTools.Field(typeof(TerrainComp), "m_initialized");
  /// <summary>
  /// TerrainComp.Save(true), invoked after a heightmap was repainted.
  /// </summary>
  private static readonly MethodInfo mTcSave = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });
  private static readonly FieldInfo fHmPaint = AccessTools.Field(typeof(Heightmap), "m_paintMask");
  /// <summary>
  /// Reused list of the heightmaps CoolLava finds around a point.
  /// </summary>
  private static readonly List<Heightmap> hms = new();
  /// <summary>
  /// Elemental Effects' EndFreeze(Character, bool), resolved in Update; ShatterAdd calls it when
  /// ice breaks.
  /// </summary>
  private static MethodInfo mEndFreeze;
  /// <summary>
  /// Caps ShatterSee's warnings at three per game start.
  /// </summary>
  private static int shatterErrors;
  /// <summary>
  /// One pending slot shared by the first and last prefix of a single damage call; the arc hits
  /// that DamagePre lands between them leave it as they found it.
  /// </summary>
  private static HitData pendingHit;
  /// <summary>
  /// Release and bonus amounts for pendingHit. pendingEnd tells ShatterAdd to end the freeze: true
  /// when the ice breaks, false when a fire hit thaws it.
  /// </summary>
  private static float pendingRelease, pendingBonus;
  private static bool pendingEnd;
  // the hit being landed, whose attacker the dry freeze's stat scaling checks
  private static HitData landing;
  /// <summary>
  /// Time.time of IceMelt's next scan, 0.25 s apart.
  /// </summary>
  private float nextIceCheck;
  /// <summary>
  /// Elemental Effects' FrostShard type, added to frost projectiles; null turns SetupPost off.
  /// </summary>
  private static Type tShard;
  /// <summary>
  /// Elemental Effects' own set of fire-fuel projectile names; adding a name changes what that mod
  /// accepts.
  /// </summary>
  private static HashSet<string> fireSet;
  /// <summary>
  /// FrostIce.FreezeAt(Vector3), used by frost melee to put ice on water; null turns that off.
  /// </summary>
  private static MethodInfo mFreezeAt;
  /// <summary>
  /// Elemental Effects' own wet check, used only for a log reason in FrostWhy.
  /// </summary>
  private static MethodInfo mEEIsWet;
  /// <summary>
  /// Name OnHitPre added to fireSet for the running hit, removed in OnHitPost; null when nothing
  /// was added. Per thread, as the attribute makes it.
  /// </summary>
  [ThreadStatic] private static string tempFuel;
  /// <summary>
  /// FrostFreeze.CanFreeze: patched by CanFreezePost and also invoked by DryFreeze, so the dry
  /// freeze passes the same widened rule.
  /// </summary>
  private static MethodInfo mCanFreeze;
  private static MethodInfo mFreeze;
  /// <summary>
  /// Static fields of Elemental Effects' plugin; DryFreeze reads them as ConfigEntry&lt;float&gt;
  /// and uses 3 s when they are missing or of another type.
  /// </summary>
  private static FieldInfo eeFreezeSeconds, eeFreezeBossSeconds;

  // adds damage of one type to a hit; nothing for an empty amount
  private static void AddDamage(HitData hit, DmgType t, float v)
  {
    // Zero and negative amounts are dropped, so an unset bonus or release leaves the hit as it
    // was; Pure goes to m_damage.
    if (v <= 0f) return;
    switch (t)
    {
      case DmgType.Pure: hit.m_damage.m_damage += v; break;
      case DmgType.Blunt: hit.m_damage.m_blunt += v; break;
      case DmgType.Slash: hit.m_damage.m_slash += v; break;
      case DmgType.Pierce: hit.m_damage.m_pierce += v; break;
      case DmgType.Chop: hit.m_damage.m_chop += v; break;
      case DmgType.Pickaxe: hit.m_damage.m_pickaxe += v; break;
      case DmgType.Fire: hit.m_damage.m_fire += v; break;
      case DmgType.Frost: hit.m_damage.m_frost += v; break;
      case DmgType.Lightning: hit.m_damage.m_lightning += v; break;
      case DmgType.Poison: hit.m_damage.m_poison += v; break;
      case DmgType.Spirit: hit.m_damage.m_spirit += v; break;
    }
  }

  // takes the listed physical parts out of a hit and sums them
  private static float TakePhys(HitData hit, PhysTypes t)
  {
    // Returns the sum and zeroes each listed part so the hit lands without them; e.g. blunt 10 and
    // slash 20 with Blunt | Slash returns 30 and leaves both at 0.
    float v = 0f;
    if ((t & PhysTypes.Blunt) != 0) { v += hit.m_damage.m_blunt; hit.m_damage.m_blunt = 0f; }
    if ((t & PhysTypes.Slash) != 0) { v += hit.m_damage.m_slash; hit.m_damage.m_slash = 0f; }
    if ((t & PhysTypes.Pierce) != 0) { v += hit.m_damage.m_pierce; hit.m_damage.m_pierce = 0f; }
    if ((t & PhysTypes.Chop) != 0) { v += hit.m_damage.m_chop; hit.m_damage.m_chop = 0f; }
    if ((t & PhysTypes.Pickaxe) != 0) { v += hit.m_damage.m_pickaxe; hit.m_damage.m_pickaxe = 0f; }
    return v;
  }

  /// <summary>
  /// Same sum as TakePhys but leaves the hit unchanged; ShatterSee uses it to let hits with nothing
  /// to soak pass.
  /// </summary>
  private static float SumPhys(HitData hit, PhysTypes t)
  {
    float v = 0f;
    if ((t & PhysTypes.Blunt) != 0) v += hit.m_damage.m_blunt;
    if ((t & PhysTypes.Slash) != 0) v += hit.m_damage.m_slash;
    if ((t & PhysTypes.Pierce) != 0) v += hit.m_damage.m_pierce;
    if ((t & PhysTypes.Chop) != 0) v += hit.m_damage.m_chop;
    if ((t & PhysTypes.Pickaxe) != 0) v += hit.m_damage.m_pickaxe;
    return v;
  }

  // scales the listed parts of a hit (in place)
  private static void ScalePhys(HitData hit, PhysTypes t, float m)
  {
    // Multiplies each listed part by m; with m = 1.15 a slash of 40 becomes 46.
    if ((t & PhysTypes.Blunt) != 0) hit.m_damage.m_blunt *= m;
    if ((t & PhysTypes.Slash) != 0) hit.m_damage.m_slash *= m;
    if ((t & PhysTypes.Pierce) != 0) hit.m_damage.m_pierce *= m;
    if ((t & PhysTypes.Chop) != 0) hit.m_damage.m_chop *= m;
    if ((t & PhysTypes.Pickaxe) != 0) hit.m_damage.m_pickaxe *= m;
  }

  /// <summary>
  /// True when the hit's source is this client's player; Path of Valheiman stats are read for the
  /// local player, so only such hits get them.
  /// </summary>
  private static bool LocalAttacker(HitData hit)
  {
    var a = hit.GetAttacker();
    return a != null && a == Player.m_localPlayer;
  }

  /// <summary>
  /// Keyed by prefab name, so a projectile found through several items or prefabs is kept once;
  /// objects without a Projectile are ignored.
  /// </summary>
  private static void Collect(GameObject proj, Dictionary<string, GameObject> into)
  {
    if (proj == null || proj.GetComponent<Projectile>() == null) return;
    into[Utils.GetPrefabName(proj)] = proj;
  }

  /// <summary>
  /// Runs once from Update. Item attack projectiles count as frost or fire by the item's shared
  /// damage, scene prefabs by the projectile's own damage; a spawn-on-hit child is taken only for
  /// frost.
  /// </summary>
  private void LinkElementalEffects()
  {
    // prefab names that carry frost or fire damage, from weapons and from loose projectiles
    var frostNames = new Dictionary<string, GameObject>();
    var fireNames = new Dictionary<string, GameObject>();
    foreach (var item in ObjectDB.instance.m_items)
    {
      var drop = item != null ? item.GetComponent<ItemDrop>() : null;
      if (drop == null) continue;
      var sd = drop.m_itemData.m_shared;
      if (sd == null) continue;
      foreach (var atk in new[] { sd.m_attack, sd.m_secondaryAttack })
      {
        if (atk == null || atk.m_attackProjectile == null) continue;
        if (sd.m_damages.m_frost > 0f) Collect(atk.m_attackProjectile, frostNames);
        if (sd.m_damages.m_fire > 0f) Collect(atk.m_attackProjectile, fireNames);
      }
    }
    foreach (var prefab in ZNetScene.instance.m_prefabs)
    {
      var proj = prefab != null ? prefab.GetComponent<Projectile>() : null;
      if (proj == null) continue;
      if (proj.m_damage.m_frost > 0f) Collect(prefab, frostNames);
      if (proj.m_damage.m_fire > 0f) Collect(prefab, fireNames);
      if (proj.m_spawnOnHit != null)
      {
        var child = proj.m_spawnOnHit.GetComponent<Projectile>();
        if (child != null && proj.m_damage.m_frost > 0f) Collect(proj.m_spawnOnHit, frostNames);
      }
    }

    // hook them into Elemental Effects
    int frostHooked = 0, fireHooked = 0;
    // FrostShard goes onto the prefab itself, so each projectile spawned from it carries the
    // component; prefabs already carrying it are not counted.
    Type tFrostShard = AccessTools.TypeByName("ElementalEffects.FrostShard");
    if (cfgFrostAll.Value && tFrostShard != null)
      foreach (var prefab in frostNames.Values)
        if (prefab.GetComponent(tFrostShard) == null) { prefab.AddComponent(tFrostShard); frostHooked++; }
    // set.Add is false for names already there, so only newly added names are counted.
    var fFireSet = AccessTools.Field(AccessTools.TypeByName("ElementalEffects.FireFuel"), "_projectiles");
    var set = fFireSet != null ? fFireSet.GetValue(null) as HashSet<string> : null;
    if (cfgFireAll.Value && set != null)
      foreach (var name in fireNames.Keys)
        if (set.Add(name)) fireHooked++;
    // Each logged name list is cut to 30 names.
    Logger.LogInfo($"Elemental Effects {(tFrostShard != null ? "linked" : "not found")}: " +
      $"+{frostHooked} frost projectiles freeze water ({string.Join(", ", frostNames.Keys.Take(30))}" +
      $"{(frostNames.Count > 30 ? ", ..." : "")}), " +
      $"+{fireHooked} fire projectiles refuel fires ({string.Join(", ", fireNames.Keys.Take(30))}).");
  }

  /// <summary>
  /// Takes the hit effects of the first scene prefab whose projectile deals lightning and has at
  /// least one effect prefab, then stops looking.
  /// </summary>
  private void FindArcFx()
  {
    // the lightning hit effect, taken from an existing lightning projectile
    foreach (var prefab in ZNetScene.instance.m_prefabs)
    {
      var proj = prefab != null ? prefab.GetComponent<Projectile>() : null;
      if (proj == null || proj.m_damage.m_lightning <= 0f) continue;
      if (proj.m_hitEffects == null || proj.m_hitEffects.m_effectPrefabs == null ||
          proj.m_hitEffects.m_effectPrefabs.Length <= 0) continue;
      arcFx = proj.m_hitEffects;
      Logger.LogInfo($"Arc effect taken from {prefab.name}");
      return;
    }
  }

  /// <summary>
  /// Settings are bound before any patch is made, since the patches read them through inst.
  /// </summary>
  private void Awake()
  {
    // settings saved under earlier plugin ids are carried over when there is no settings file yet
    try
    {
      // Copies the first old settings file found, only when this plugin's own file doesn't exist
      // yet, and reloads so the Bind calls below see those values; a failure is only logged.
      if (!File.Exists(Config.ConfigFilePath))
        foreach (var old in new[] { "lantenix.elementalbridge.cfg", "gallebex.elementalbridge.cfg" })
        {
          string src = Path.Combine(Paths.ConfigPath, old);
          if (!File.Exists(src)) continue;
          File.Copy(src, Config.ConfigFilePath);
          Config.Reload();
          Logger.LogInfo($"Settings carried over from {old}.");
          break;
        }
    }
    catch (Exception e) { Logger.LogWarning($"Could not carry over old settings: {e.Message}"); }

    // Set before patching, so the patches' inst checks pass once they are hooked.
    inst = this;
    cfgFrostAll = Config.Bind("Frost", "AnyFrostProjectileFreezesWater", true,
      "Every projectile that deals frost damage (frost arrows, modded staffs and spells) freezes water " +
      "like the Staff of Frost in Elemental Effects.");
    cfgFrostRuntime = Config.Bind("Frost", "FrostDamageFreezesWater", true,
      "Any projectile that actually carries frost damage when shot freezes water: plain arrows from a " +
      "frost bow, frost arrows, enchanted (Epic Loot) weapons, staffs and spells whose frost comes from " +
      "the weapon. Judged by the shot's damage, not by the projectile's prefab.");
    cfgFrostMelee = Config.Bind("Frost", "FrostMeleeFreezesWater", true,
      "A melee swing with a weapon that deals frost damage freezes the water it strikes into an ice " +
      "sheet (Elemental Effects' ice).");
    cfgFrostMeleeCreatures = Config.Bind("Frost", "FrostMeleeCreaturesToo", false,
      "Creatures' frost melee attacks freeze water too (not only players').");
    cfgResistFreeze = Config.Bind("Frost", "FrostResistantCanFreeze", true,
      "Elemental Effects never freezes creatures that resist frost at all (slightly resistant, " +
      "resistant, very resistant). With this on, slightly resistant and resistant ones can be frozen too. " +
      "Immune never; bosses and players follow Elemental Effects' own settings.");
    cfgVeryResistFreeze = Config.Bind("Frost", "FrostVeryResistantCanFreeze", false,
      "Very resistant creatures can be frozen too.");
    cfgDryFreeze = Config.Bind("Frost", "DryFreeze", true,
      "Creatures that are not wet freeze too once enough frost damage piles up on them (Elemental " +
      "Effects only freezes wet ones, at once). The same rules apply: bosses, players and immunity as " +
      "Elemental Effects sets them, resistance as FrostResistantCanFreeze says.");
    cfgDryPct = Config.Bind("Frost", "DryFreezeHealthPct", 0.25f,
      "Frost damage (after resistances) needed within DryFreezeWindow, as a share of the creature's max health.");
    cfgDryWindow = Config.Bind("Frost", "DryFreezeWindow", 5f,
      "Seconds the frost damage counts for.");
    cfgDrySeconds = Config.Bind("Frost", "DryFreezeSecondsMultiplier", 1f,
      "Freeze time of a dry freeze, times Elemental Effects' freeze time.");
    cfgDryPov = Config.Bind("Frost", "DryFreezePathOfValheimanScaling", true,
      "Path of Valheiman's ailment build stats (general and for frost) make the frost count for more.");
    cfgIceAshlands = Config.Bind("Frost", "IceLifeAshlands", 0.25f,
      "Ice sheets in the Ashlands' hot water last this share of their normal time.");
    cfgIceDeepNorth = Config.Bind("Frost", "IceLifeDeepNorth", 1f,
      "Ice sheets in the Deep North last this share (more than 1 = longer).");
    cfgLavaMask = Config.Bind("Frost", "LavaMaskThreshold", 0.25f,
      "Ashlands ground counts as lava for cooling from this lava value up (0..1). The game itself burns " +
      "you only from 0.6 up, but lava glows from about 0.3, so the glowing edges are cooled too.");
    cfgLavaMelee = Config.Bind("Frost", "FrostMeleeCoolsLava", true,
      "A melee swing with a frost weapon cools the lava it strikes.");
    cfgLavaMeleeRadius = Config.Bind("Frost", "LavaMeleeRadius", 2f,
      "Base radius of lava cooled by a melee swing (metres); grows with the weapon's frost damage like projectiles.");
    cfgFreezeWhy = Config.Bind("Frost", "LogWhyNotFrozen", true,
      "When frost hits a creature out in the rain or wet but it doesn't freeze, write the reason to the " +
      "log once per creature type and reason.");
    cfgLava = Config.Bind("Frost", "FrostCoolsLava", true,
      "Frost projectiles hitting lava cool it into rock (permanent, like a terrain edit).");
    cfgLavaRadius = Config.Bind("Frost", "LavaRadius", 2.5f,
      "Base radius of cooled lava per hit (metres).");
    cfgLavaPerFrost = Config.Bind("Frost", "LavaRadiusPerFrost", 0.01f,
      "Extra radius (metres) per point of the projectile's frost damage.");
    cfgLavaMin = Config.Bind("Frost", "LavaRadiusMin", 1f,
      "Smallest cooled radius (metres).");
    cfgLavaMax = Config.Bind("Frost", "LavaRadiusMax", 6f,
      "Largest cooled radius (metres).");
    cfgLavaCooldown = Config.Bind("Frost", "LavaCooldownSeconds", 1f,
      "The same spot (about 1 m) is cooled at most once per this time.");
    cfgLavaPlayerOnly = Config.Bind("Frost", "LavaOnlyPlayerProjectiles", false,
      "Only projectiles shot by players cool lava (not creatures' frost attacks).");
    cfgShatter = Config.Bind("Frost", "IceSoaksAndShatters", true,
      "A creature frozen in Elemental Effects' ice: the ice soaks up damage of the types in IceSoaks " +
      "until the soaked damage exceeds the ice's health. Then it shatters: everything soaked (overkill " +
      "included) lands as IceReleaseType, plus ShatterPct of the creature's max health as " +
      "ShatterBonusType. Replaces Elemental Effects' instant x2 shatter.");
    cfgIceSoaks = Config.Bind("Frost", "IceSoaks", PhysTypes.Blunt | PhysTypes.Slash | PhysTypes.Pierce,
      "Damage types the ice soaks up (any combination).");
    cfgIceHealthPct = Config.Bind("Frost", "IceHealthPct", 0.3f,
      "Health of the ice, as a share of the frozen creature's max health.");
    cfgIceHealthMin = Config.Bind("Frost", "IceHealthMin", 1f,
      "Health of the ice at least (flat).");
    cfgIceReleaseType = Config.Bind("Frost", "IceReleaseType", DmgType.Frost,
      "Damage type the soaked damage lands as. Pure ignores armor and resistances.");
    cfgIceReleaseMult = Config.Bind("Frost", "IceReleaseMultiplier", 1f,
      "Multiplier on the soaked damage when it lands.");
    cfgShatterPct = Config.Bind("Frost", "ShatterPct", 0.08f,
      "Extra damage when the ice shatters, as a share of the creature's max health.");
    cfgShatterBossPct = Config.Bind("Frost", "ShatterBossPct", 0.02f,
      "Same for bosses (only if Elemental Effects is set to freeze bosses).");
    cfgShatterType = Config.Bind("Frost", "ShatterBonusType", DmgType.Pure,
      "Damage type of the shatter bonus. Pure ignores armor and resistances, so the share of max " +
      "health is exact.");
    cfgIcePov = Config.Bind("Frost", "ShatterPathOfValheimanScaling", true,
      "Path of Valheiman's damage vs frozen raises the shatter bonus.");
    cfgIceFireRelease = Config.Bind("Frost", "FireThawReleases", true,
      "Fire thaws the ice (Elemental Effects); the soaked damage lands with that hit. Off = it is lost.");
    cfgIceFireBonus = Config.Bind("Frost", "FireThawGetsBonus", false,
      "Thawing by fire also deals the shatter bonus.");
    cfgIceMeltRelease = Config.Bind("Frost", "MeltReleases", true,
      "Ice that melts on its own lets the soaked damage go. Off = it is lost.");
    cfgIceMeltBonus = Config.Bind("Frost", "MeltGetsBonus", false,
      "Melting on its own also deals the shatter bonus.");
    cfgIcePlayers = Config.Bind("Frost", "IceOnPlayers", false,
      "The ice soaks damage on frozen players too (only if Elemental Effects freezes players).");
    cfgFireAll = Config.Bind("Fire", "AnyFireProjectileRefuels", true,
      "Every projectile that deals fire damage refuels and relights fires like the Staff of Embers in " +
      "Elemental Effects.");
    cfgFireRuntime = Config.Bind("Fire", "FireDamageRefuels", true,
      "Any projectile that actually carries fire damage when it hits (fire arrows, fire-enchanted " +
      "bows, spells) refuels and relights fires. Judged by the shot's damage, not by the projectile's prefab.");
    cfgPlayerIgnite = Config.Bind("Fire", "PlayerFireIgnitesEverywhere", true,
      "Outside the Ashlands the game throws no embers (so nothing catches fire) unless the world's " +
      "Fire modifier is on. With this, a player's fire projectiles (fire staff, fire arrows...) throw " +
      "embers anywhere and set dry wooden buildings, trees and logs alight, and the fire they start " +
      "keeps spreading like in the Ashlands. Hearths, campfires, torches and other built fires and " +
      "creatures' fire still only spread where the game allows it. Rain and wet pieces still stop it.");
    cfgIgniteRadius = Config.Bind("Fire", "PlayerFireSpreadRadius", 10f,
      "A fire counts as started by a player if it burns within this distance (metres) of a player's " +
      "fire hit or of a fire already counted so.");
    cfgIgniteSeconds = Config.Bind("Fire", "PlayerFireSpreadSeconds", 90f,
      "How long such a spot keeps letting fires around it spread (seconds); every fire that spreads from " +
      "it renews it for its own spot.");
    cfgScorch = Config.Bind("Fire", "FireEatsArmor", true,
      "Fire hits on creatures eat their armor: Path of Valheiman's corrosion (each later hit ignores " +
      "that share of armor) or, without it, an own weakness (more damage taken of WeaknessTypes).");
    cfgScorchUsePov = Config.Bind("Fire", "UsePathOfValheimanCorrosion", true,
      "With Path of Valheiman installed, feed its corrosion. Off = use the own weakness even then.");
    cfgScorchPovScale = Config.Bind("Fire", "CorrosionPathOfValheimanScaling", true,
      "Path of Valheiman's ailment build stats raise the corrosion per hit (its duration and effect " +
      "stats always apply to its corrosion).");
    cfgScorchPov = Config.Bind("Fire", "CorrosionPerHit", 0.1f,
      "Path of Valheiman: corrosion added per fire hit (1 = whole armor).");
    cfgScorchPovMax = Config.Bind("Fire", "CorrosionMax", 0.5f,
      "Path of Valheiman: fire alone builds corrosion up to this (crushing hits can still take it to full).");
    cfgScorchOwn = Config.Bind("Fire", "WeaknessPerHit", 0.05f,
      "Own weakness: extra damage taken per fire hit.");
    cfgScorchOwnMax = Config.Bind("Fire", "WeaknessMax", 0.3f,
      "Own weakness: extra damage taken at most.");
    cfgScorchSeconds = Config.Bind("Fire", "WeaknessSeconds", 8f,
      "Own weakness: how long it lasts after the last fire hit.");
    cfgScorchOwnTypes = Config.Bind("Fire", "WeaknessTypes",
      PhysTypes.Blunt | PhysTypes.Slash | PhysTypes.Pierce,
      "Own weakness: damage types that are increased.");
    cfgScorchMinFire = Config.Bind("Fire", "MinFireDamage", 0f,
      "A hit needs more fire damage than this to scorch.");
    cfgScorchCooldown = Config.Bind("Fire", "CooldownSeconds", 0.5f,
      "A creature is scorched at most once per this time (so area fire doesn't stack instantly).");
    cfgScorchCreatures = Config.Bind("Fire", "CreaturesScorchToo", false,
      "Fire hits from creatures (tamed or not) scorch as well, not only the player's.");
    cfgShock = Config.Bind("Electro", "WetShock", true,
      "Lightning damage on a wet creature deals extra damage and arcs to other wet creatures nearby.");
    cfgShockWater = Config.Bind("Electro", "WaterCountsAsWet", true,
      "Standing in water or swimming counts as wet (not only the wet status).");
    cfgShockBonus = Config.Bind("Electro", "BonusDamage", 0.5f,
      "Extra damage on the wet target, as a share of the hit's lightning damage.");
    cfgShockBonusType = Config.Bind("Electro", "BonusDamageType", DmgType.Lightning,
      "Damage type of the extra damage.");
    cfgShockChain = Config.Bind("Electro", "ArcDamage", 0.5f,
      "Damage of each arc, as a share of the hit's lightning damage.");
    cfgShockArcType = Config.Bind("Electro", "ArcDamageType", DmgType.Lightning,
      "Damage type of the arcs.");
    cfgShockTargets = Config.Bind("Electro", "ArcTargets", 4,
      "How many other wet creatures an arc can reach.");
    cfgShockRadius = Config.Bind("Electro", "ArcRadius", 6f,
      "Arc reach to wet creatures (metres).");
    cfgShockWaterRadius = Config.Bind("Electro", "WaterRadius", 12f,
      "Arc reach through water, when both are in the water (metres).");
    cfgShockStagger = Config.Bind("Electro", "ArcStagger", 0.5f,
      "Stagger multiplier of the arcs.");
    cfgShockCooldown = Config.Bind("Electro", "CooldownSeconds", 0.4f,
      "A creature is shocked at most once per this time (so area spells don't multiply).");
    cfgShockPlayers = Config.Bind("Electro", "ArcHitsPlayers", false,
      "Arcs also hit players (and tamed creatures).");
    cfgShockFx = Config.Bind("Electro", "ArcEffects", true,
      "Show the lightning hit effect on shocked creatures.");
    cfgShockPov = Config.Bind("Electro", "PathOfValheimanScaling", true,
      "Path of Valheiman's wet effect stat raises the extra damage.");

    // The three RPC_Damage prefixes run by priority: ShatterSee first, DamagePre at normal
    // priority, ShatterAdd last. The soak sees the raw hit, the wet-shock bonus is added next, and
    // the release comes after both.
    harmony = new Harmony("elementalbridge");
    harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
      prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(DamagePre), NpS)));
    harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
      prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(ShatterSee), NpS)) { priority = Priority.First });
    harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
      prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(ShatterAdd), NpS)) { priority = Priority.Last });
    // ScorchPre patches Character.Damage, the call that starts a hit, unlike the RPC_Damage
    // prefixes above.
    harmony.Patch(AccessTools.Method(typeof(Character), "Damage"),
      prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(ScorchPre), NpS)) { priority = Priority.HigherThanNormal });
    // OnHitPre runs ahead of other OnHit prefixes so its temporary fire name is in the set during
    // the hit; OnHitPost takes it out and handles lava.
    harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
      prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(OnHitPre), NpS)) { priority = Priority.First },
      postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(OnHitPost), NpS)));
    harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
      postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(SetupPost), NpS)));
    harmony.Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
      postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(MeleePost), NpS)));
    harmony.Patch(AccessTools.Method(typeof(Character), "AddFrostDamage"),
      postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(FrostWhy), NpS)) { priority = Priority.Last });

    // a player's fire throws embers outside the Ashlands too
    var pCinder = AccessTools.Method(typeof(CinderSpawner), "CanSpawnCinder",
      new[] { typeof(Transform), typeof(Heightmap.Biome).MakeByRefType() });
    // Looked up with the exact (Transform, ref Biome) signature; when it isn't found, the ember
    // patch is skipped and a warning logged.
    if (pCinder != null)
      harmony.Patch(pCinder,
      postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(CinderPost), NpS)));
    else Logger.LogWarning("CinderSpawner.CanSpawnCinder not found: player fire stays as the game has it.");

    // Elemental Effects refuses creatures that resist frost: CanFreeze is opened for them here
    // (players, bosses and immunity keep their no); its wet check and freeze are used as well
    var tFrostFreeze = AccessTools.TypeByName("ElementalEffects.FrostFreeze");
    // Each Elemental Effects member is optional: without CanFreeze or Freeze the dry freeze is
    // off, without IsWet only one log reason is lost.
    if (tFrostFreeze != null)
    {
      mCanFreeze = AccessTools.Method(tFrostFreeze, "CanFreeze", new[] { typeof(Character) });
      if (mCanFreeze != null)
        harmony.Patch(mCanFreeze,
        postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(CanFreezePost), NpS)));
      mEEIsWet = AccessTools.Method(tFrostFreeze, "IsWet", new[] { typeof(Character) });
      mFreeze = AccessTools.Method(tFrostFreeze, "Freeze", new[] { typeof(Character), typeof(float) });
    }
    var tMain = AccessTools.TypeByName("ElementalEffects.ElementalEffectsPlugin");
    if (tMain != null)
    {
      eeFreezeSeconds = AccessTools.Field(tMain, "FreezeSeconds");
      eeFreezeBossSeconds = AccessTools.Field(tMain, "FreezeBossSeconds");
    }

    // ice life by place: the time SetEnd is given is scaled by where the ice sits
    var tIceSheet = AccessTools.TypeByName("ElementalEffects.IceSheet");
    // Without IceSheet.SetEnd the ice-life settings have no effect.
    if (tIceSheet != null)
    {
      var mSetEnd = AccessTools.Method(tIceSheet, "SetEnd", new[] { typeof(float) });
      if (mSetEnd != null)
        harmony.Patch(mSetEnd,
          prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(IceLifePre), NpS)));
    }
    // Without FrostIce.FreezeAt, frost melee freezes no water.
    var tFrostIce = AccessTools.TypeByName("ElementalEffects.FrostIce");
    if (tFrostIce != null)
      mFreezeAt = AccessTools.Method(tFrostIce, "FreezeAt", new[] { typeof(Vector3) });
    tShard = AccessTools.TypeByName("ElementalEffects.FrostShard");
    // the projectile names Elemental Effects refuels fires with
    var fFireSet = AccessTools.Field(AccessTools.TypeByName("ElementalEffects.FireFuel"), "_projectiles");
    // Without this set, OnHitPre adds no temporary fire names.
    fireSet = fFireSet != null ? fFireSet.GetValue(null) as HashSet<string> : null;

    Logger.LogInfo("ElementalBridge loaded.");
  }

  /// <summary>
  /// IceMelt runs each frame and throttles itself. The rest retries every 2 s of real time until
  /// ObjectDB has items and a local player exists, then runs once.
  /// </summary>
  private void Update()
  {
    IceMelt();
    if (linked || Time.realtimeSinceStartup < nextLink) return;
    nextLink = Time.realtimeSinceStartup + 2f;
    if (ZNetScene.instance == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0 ||
        Player.m_localPlayer == null) return;
    linked = true;
    // povPresent stays false until this line, so hits before linking get no Path of Valheiman
    // scaling.
    povPresent = Pov.Init();
    Logger.LogInfo(povPresent
      ? "Path of Valheiman found: its stats scale the reactions, fire feeds its corrosion."
      : "Path of Valheiman not found: own reactions only.");
    try { LinkElementalEffects(); } catch (Exception e) { Logger.LogError($"Linking Elemental Effects failed: {e}"); }
    // A failure here only leaves arcFx null.
    try { FindArcFx(); } catch { }
    mEndFreeze = AccessTools.Method(AccessTools.TypeByName("ElementalEffects.FrostFreeze"),
      "EndFreeze", new[] { typeof(Character), typeof(bool) });
  }

  /// <summary>
  /// True in water or while swimming.
  /// </summary>
  private static bool InWaterish(Character c) => c.InWater() || c.IsSwimming();

  // wet status, or (if set) standing in water or swimming
  private static bool IsWet(Character c)
  {
    // Null is never wet; with WaterCountsAsWet on, water counts before the wet status effect is
    // checked.
    if (c == null) return false;
    if (inst.cfgShockWater.Value && InWaterish(c)) return true;
    var se = c.GetSEMan();
    return se != null && se.HaveStatusEffect(SEMan.s_statusEffectWet);
  }

  // ---- wet shock: lightning on a wet creature deals extra damage and arcs to wet creatures near it ----
  private static void DamagePre(Character __instance, HitData hit)
  {
    try
    {
      // Runs where the struck creature receives the hit, for lightning above 0. The lightning read
      // before any bonus is the base for bonus and arcs: 40 lightning with BonusDamage 0.5 adds
      // 20, and each arc deals 40 × 0.5 = 20.
      if (inst == null || !inst.cfgShock.Value || hit == null || __instance == null || __instance.IsDead()) return;
      float source = hit.m_damage.m_lightning;
      if (source <= 0f) return;
      // The arc hits below carry ChainMark. Returning here, before arcTargets is cleared, also keeps a
      // nested call from emptying the shared list while the arc loop is still reading it.
      if (Mathf.Abs(hit.m_skillRaiseAmount - ChainMark) < 1e-7f) return;   // its own arc hits: no chain reaction
      if (!IsWet(__instance)) return;
      float now = Time.time;
      // The cooldown is per creature: a second lightning hit within CooldownSeconds (0.4 s by
      // default) gets neither bonus nor arcs.
      if (shockedAt.TryGetValue(__instance, out float last) && now - last < inst.cfgShockCooldown.Value) return;
      shockedAt[__instance] = now;
      if (shockedAt.Count > 500)                     // drop entries whose creature is gone or that are old
      {
        // Unity's == null is true for destroyed creatures, so their keys go along with those older
        // than 5 s.
        var dead = shockedAt.Where(kv => kv.Key == null || now - kv.Value > 5f).Select(kv => kv.Key).ToList();
        foreach (var k in dead) shockedAt.Remove(k);
      }

      // the local attacker's wet effect stat raises the extra damage
      Character attacker = hit.GetAttacker();
      // A wet effect stat of 0.2 gives a factor of 1.2, turning the 20 above into 24; the factor
      // never drops below 0.1.
      float pov = povPresent && inst.cfgShockPov.Value && LocalAttacker(hit)
        ? Mathf.Max(0.1f, 1f + Pov.Stat("WetEffectPct"))
        : 1f;
      AddDamage(hit, inst.cfgShockBonusType.Value, source * inst.cfgShockBonus.Value * pov);

      // arcs to other wet creatures near this one (both in water: the wider radius)
      bool wasInWater = InWaterish(__instance);
      Vector3 center = __instance.GetCenterPoint();
      arcTargets.Clear();
      // With arc damage or target count at 0, the list stays empty and only the bonus lands.
      if (inst.cfgShockChain.Value > 0f && inst.cfgShockTargets.Value > 0)
        foreach (var c in Character.GetAllCharacters())
        {
          // Skips the struck creature, the hit's source, the dead and creatures that aren't wet.
          if (c == null || c == __instance || c == attacker || c.IsDead() || !IsWet(c)) continue;
          if (!inst.cfgShockPlayers.Value && (c.IsPlayer() || c.IsTamed())) continue;
          // With ArcHitsPlayers off, only the source's enemies are reached; hits without a source
          // only pass the player and tamed filter.
          if (attacker != null && !BaseAI.IsEnemy(attacker, c) && !inst.cfgShockPlayers.Value) continue;
          // The water radius applies only when both creatures are in water: a creature 10 m away
          // is reached through water at 12 m but not by the 6 m arc radius.
          float reach = wasInWater && InWaterish(c) ? inst.cfgShockWaterRadius.Value : inst.cfgShockRadius.Value;
          if ((c.GetCenterPoint() - center).sqrMagnitude > reach * reach) continue;
          arcTargets.Add(c);
        }
      // Nearest first, so the cap below keeps the closest targets.
      arcTargets.Sort((a, b) => (a.GetCenterPoint() - center).sqrMagnitude
        .CompareTo((b.GetCenterPoint() - center).sqrMagnitude));

      // A negative ArcTargets counts as 0.
      int n = Mathf.Min(arcTargets.Count, Mathf.Max(0, inst.cfgShockTargets.Value));
      for (int i = 0; i < n; i++)
      {
        Character c = arcTargets[i];
        // Arcs push nothing, can't be dodged or blocked, and carry the original source when the
        // hit has one.
        var arc = new HitData();
        AddDamage(arc, inst.cfgShockArcType.Value, source * inst.cfgShockChain.Value);
        arc.m_point = c.GetCenterPoint();
        arc.m_dir = (c.GetCenterPoint() - center).normalized;
        arc.m_pushForce = 0f;
        arc.m_staggerMultiplier = inst.cfgShockStagger.Value;
        arc.m_dodgeable = false;
        arc.m_blockable = false;
        arc.m_ranged = true;
        arc.m_skillRaiseAmount = ChainMark;     // marked: no chain reaction from an arc hit either
        if (attacker != null) arc.SetAttacker(attacker);
        // Damage goes back through the patched damage path. ChainMark stops the wet shock from
        // running again there; the shatter prefixes run for the arc too, so this hit's pending
        // parts are put back after it.
        var pending = (pendingHit, pendingRelease, pendingBonus, pendingEnd);
        c.Damage(arc);
        (pendingHit, pendingRelease, pendingBonus, pendingEnd) = pending;
        if (arcFx != null && inst.cfgShockFx.Value)
          arcFx.Create(c.GetCenterPoint(), Quaternion.identity, null, 1f, -1);
      }
      // One more effect on the struck creature itself.
      if (arcFx != null && inst.cfgShockFx.Value)
        arcFx.Create(center, Quaternion.identity, null, 1f, -1);
    }
    catch (Exception e) { if (inst != null) inst.Logger.LogWarning($"Wet shock: {e.Message}"); }
  }

  // Elemental Effects keeps the freeze on the creature's ZDO; only its owner handles it here
  private static ZNetView NView(Character c) =>
    fNView.GetValue(c) as ZNetView;
  /// <summary>
  /// True only on the creature's owner while ee_frozenUntil lies ahead of ZNet time. zdo is set
  /// whenever the ownership checks pass, frozen or not, which IceMelt uses to tell thawed-here from
  /// not-owned.
  /// </summary>
  private static bool OwnedFrozen(Character c, out ZDO zdo)
  {
    zdo = null;
    var nview = NView(c);
    if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return false;
    zdo = nview.GetZDO();
    return zdo.GetLong(ZFrozenUntil, 0) > ZNet.instance.GetTime().Ticks;
  }

  // the ice breaking: the damage it soaked up lands as the release, plus a share of max health
  private static float ShatterBonus(Character c, bool povScale)
  {
    // Max health 200 at ShatterPct 0.08 gives 16; a Path of Valheiman damage vs frozen stat of 0.5
    // raises it to 24. Only povScale hits are scaled, and a negative share gives 0.
    float pct = c.IsBoss() ? inst.cfgShatterBossPct.Value : inst.cfgShatterPct.Value;
    if (povScale && povPresent && inst.cfgIcePov.Value)
      pct *= Mathf.Max(0.1f, 1f + Pov.Stat("DamagePct", "VsFrozen"));
    return c.GetMaxHealth() * Mathf.Max(0f, pct);
  }

  // first prefix of a hit on a frozen creature: the ice soaks the listed damage types. The hit
  // that breaks the ice, or a fire hit that thaws it, carries the soaked damage (added in ShatterAdd)
  private static void ShatterSee(Character __instance, HitData hit)
  {
    // Cleared on every hit, so a pending release can only reach ShatterAdd within this same call.
    pendingHit = null;
    // Also noted on every hit: the game's frost call that follows carries no attacker.
    landing = hit;
    try
    {
      if (inst == null || !inst.cfgShatter.Value || hit == null || __instance == null || __instance.IsDead()) return;
      if (__instance.IsPlayer() && !inst.cfgIcePlayers.Value) return;
      if (Mathf.Abs(hit.m_skillRaiseAmount - IceMark) < 1e-7f) return;  // the release/bonus of the break itself
      // Only the owner soaks; elsewhere the hit passes untouched.
      if (!OwnedFrozen(__instance, out var zdo)) return;
      ZDOID id = __instance.GetZDOID();
      // A different since means a new freeze, so the old soaked total is dropped and counting
      // starts from 0.
      long since = zdo.GetLong(ZFrozenSince, 0);
      if (!ice.TryGetValue(id, out Ice data) || data.since != since)
        ice[id] = data = new Ice { since = since, c = __instance };

      // Fire ends the record whether or not anything is released, and a fire hit soaks nothing;
      // pendingEnd stays false, so no EndFreeze call follows.
      if (hit.m_damage.m_fire > 0f)
      {
        // the ice melts: the soaked damage comes back with this hit, the share with or without it
        if (inst.cfgIceFireRelease.Value && data.soaked > 0f)
        {
          pendingHit = hit;
          pendingRelease = data.soaked * inst.cfgIceReleaseMult.Value;
          pendingEnd = false;
          pendingBonus = inst.cfgIceFireBonus.Value ? ShatterBonus(__instance, LocalAttacker(hit)) : 0f;
        }
        ice.Remove(id);
        return;
      }
      // Hits with none of the listed types, e.g. a pure frost hit, pass untouched and leave the
      // record as it was.
      float phys = SumPhys(hit, inst.cfgIceSoaks.Value);
      if (phys <= 0f) return;
      // The listed parts are taken out, so the creature takes none of them while the ice holds.
      data.soaked += TakePhys(hit, inst.cfgIceSoaks.Value);
      data.c = __instance;
      if (!hit.m_attacker.IsNone()) data.attacker = hit.m_attacker;
      // Ice health is max health 200 × IceHealthPct 0.3 = 60, at least IceHealthMin. Soaking 25,
      // 25 and 20 breaks it on the third hit with 70 soaked, overkill included, all of which lands
      // as the release.
      float limit = Mathf.Max(inst.cfgIceHealthMin.Value, __instance.GetMaxHealth() * inst.cfgIceHealthPct.Value);
      if (data.soaked < limit) return;
      pendingHit = hit;
      pendingRelease = data.soaked * inst.cfgIceReleaseMult.Value;
      pendingBonus = ShatterBonus(__instance, LocalAttacker(hit));
      pendingEnd = true;
      ice.Remove(id);
    }
    catch (Exception e)
    {
      // Only the first three errors per game start are logged, with the full exception.
      if (inst != null && shatterErrors++ < 3) inst.Logger.LogWarning($"Shatter: {e}");
    }
  }

  // last prefix: the release and bonus of the hit that sets the shatter off
  // (pendingHit is set only there, so no other hit of the creature can reach the pending parts)
  private static void ShatterAdd(Character __instance, HitData hit)
  {
    // Only the hit ShatterSee marked gets the extra; arc hits nested in DamagePre have pendingHit
    // put back after them, so they never match.
    if (hit == null || hit != pendingHit) return;
    pendingHit = null;
    // On a break, Elemental Effects' EndFreeze runs before the damage is added; a failure there is
    // ignored.
    if (pendingEnd)
      try { mEndFreeze?.Invoke(null, new object[] { __instance, true }); } catch { }
    // Release and bonus land on this hit as their configured types; zero amounts add nothing.
    AddDamage(hit, inst.cfgIceReleaseType.Value, pendingRelease);
    AddDamage(hit, inst.cfgShatterType.Value, pendingBonus);
  }

  // ---- ice that melts on its own (no hit): the record dies when Elemental Effects lets go ----
  private void IceMelt()
  {
    // Scans at most every 0.25 s and only while records exist.
    if (ice.Count == 0 || Time.time < nextIceCheck) return;
    nextIceCheck = Time.time + 0.25f;
    List<ZDOID> gone = null;
    foreach (KeyValuePair<ZDOID, Ice> kv in ice)
    {
      Character c = kv.Value.c;
      if (c == null || c.IsDead()) { (gone ??= new List<ZDOID>()).Add(kv.Key); continue; }
      // Still frozen by the same freeze: kept. Otherwise the record is dropped whether or not
      // damage follows.
      if (OwnedFrozen(c, out var zdo) && zdo.GetLong(ZFrozenSince, 0) == kv.Value.since) continue;
      (gone ??= new List<ZDOID>()).Add(kv.Key);
      // zdo is null when this client no longer owns the creature, and then no release is dealt
      // here. A creature frozen again has a new since, so its old soak is released.
      if (!cfgIceMeltRelease.Value || kv.Value.soaked <= 0f || zdo == null) continue;
      var hit = new HitData();
      AddDamage(hit, cfgIceReleaseType.Value, kv.Value.soaked * cfgIceReleaseMult.Value);
      if (cfgIceMeltBonus.Value) AddDamage(hit, cfgShatterType.Value, ShatterBonus(c, false));
      hit.m_point = c.GetCenterPoint();
      hit.m_dir = Vector3.down;
      hit.m_pushForce = 0f;
      hit.m_dodgeable = false;
      hit.m_blockable = false;
      // IceMark keeps ShatterSee from soaking this hit; the stored source is set on it.
      hit.m_skillRaiseAmount = IceMark;
      hit.m_attacker = kv.Value.attacker;
      try { c.Damage(hit); } catch { }
    }
    // Removed after the loop, since a dictionary can't be changed while it is being enumerated.
    if (gone != null) foreach (var k in gone) ice.Remove(k);
  }

  // fire hits eat armour: Path of Valheiman's corrosion, or an own weakness that raises the
  // listed physical damage of later hits
  private static void ScorchPre(Character __instance, HitData hit)
  {
    // Players are never scorched. Only hits from the local player count, or, with
    // CreaturesScorchToo, hits from non-player creatures.
    try
    {
      if (inst == null || !inst.cfgScorch.Value || hit == null || __instance == null ||
          __instance.IsDead() || __instance.IsPlayer()) return;
      Character attacker = hit.GetAttacker();
      if (attacker == null) return;
      if (attacker != Player.m_localPlayer && (!inst.cfgScorchCreatures.Value || attacker.IsPlayer())) return;
      ZDOID id = __instance.GetZDOID();
      if (id.IsNone()) return;
      bool pov = povPresent && inst.cfgScorchUsePov.Value;
      float now = Time.time;
      // An active boost raises the listed physical parts of any hit, fire or not, before the fire
      // check below; a boost of 0.15 turns 40 slash into 46.
      if (!pov && scorched.TryGetValue(id, out Scorch oldS) && now < oldS.until && oldS.value > 0f)
        ScalePhys(hit, inst.cfgScorchOwnTypes.Value, 1f + oldS.value);
      // Fire must be strictly above MinFireDamage; a negative setting counts as 0.
      if (hit.m_damage.m_fire <= Mathf.Max(0f, inst.cfgScorchMinFire.Value)) return;
      // The scorch cooldown is per creature ZDOID.
      if (scorchedAt.TryGetValue(id, out float lastAt) && now - lastAt < inst.cfgScorchCooldown.Value) return;
      scorchedAt[id] = now;
      // Past 300 entries, creatures not scorched for 30 s leave both maps.
      if (scorchedAt.Count > 300)
      {
        var dead = scorchedAt.Where(kv => now - kv.Value > 30f).Select(kv => kv.Key).ToList();
        foreach (var k in dead) { scorchedAt.Remove(k); scorched.Remove(k); }
      }
      if (pov)
      {
        float corrosion = Pov.CorrosionOn(__instance);
        float cap = Mathf.Clamp01(inst.cfgScorchPovMax.Value);
        // At or above the cap, corrosion is passed on unchanged, so fire alone never raises it
        // past CorrosionMax.
        if (corrosion >= cap) { Pov.CorrosionBreak(__instance, corrosion); return; }
        // Corrosion 0.3, CorrosionPerHit 0.1 and build stats adding 0.5 give 0.3 + 0.15 = 0.45,
        // under the 0.5 cap.
        float build = inst.cfgScorchPovScale.Value && attacker == Player.m_localPlayer
          ? Mathf.Max(0.1f, 1f + Pov.Stat("AilmentBuildPct") + Pov.Stat("AilmentBuildPct", "Corrosion"))
          : 1f;
        Pov.CorrosionBreak(__instance, Mathf.Min(cap, corrosion + inst.cfgScorchPov.Value * build));
      }
      else
      {
        // An expired boost starts over from 0; a live one grows by WeaknessPerHit up to
        // WeaknessMax. Its end moves to now + WeaknessSeconds, so three hits at 0.05 give 0.15
        // lasting 8 s from the last.
        if (!scorched.TryGetValue(id, out Scorch s) || now >= s.until)
          scorched[id] = s = new Scorch();
        s.value = Mathf.Min(inst.cfgScorchOwnMax.Value, s.value + inst.cfgScorchOwn.Value);
        s.until = now + inst.cfgScorchSeconds.Value;
      }
    }
    catch (Exception e)
    {
      if (inst != null) inst.Logger.LogWarning($"Scorch: {e.Message}");
    }
  }

  // a projectile that actually carries frost damage when shot gets the cold behaviour, whatever
  // its prefab is
  private static void SetupPost(Projectile __instance)
  {
    // Runs after Setup has given the shot its damage, so frost from the bow or an enchantment
    // counts; a projectile already carrying the component is left alone.
    try
    {
      if (inst == null || !inst.cfgFrostRuntime.Value || tShard == null || __instance == null) return;
      if (__instance.m_damage.m_frost <= 0f) return;
      if (__instance.GetComponent(tShard) == null)
        __instance.gameObject.AddComponent(tShard);
    }
    catch (Exception e) { if (inst != null) inst.Logger.LogWarning($"Frost shot: {e.Message}"); }
  }

  /// <summary>
  /// tempFuel is cleared first so a name left from an earlier hit can't be removed by this hit's
  /// OnHitPost.
  /// </summary>
  private static void OnHitPre(Projectile __instance)
  {
    // a fire projectile with damage whose prefab Elemental Effects doesn't know is added to its
    // set while the hit runs and taken out again in OnHitPost
    tempFuel = null;
    try
    {
      if (inst == null || !inst.cfgFireRuntime.Value || fireSet == null || __instance == null) return;
      if (__instance.m_damage.m_fire <= 0f) return;
      string prefab = Utils.GetPrefabName(__instance.gameObject);
      // Add is false for names already in the set, and those are never marked, so OnHitPost
      // removes only what this hit added.
      if (fireSet.Add(prefab)) tempFuel = prefab;
    }
    catch { }
  }

  // a melee swing with a frost weapon freezes the water it strikes and cools the lava in front
  private static void MeleePost(Attack __instance)
  {
    // Runs after each melee attack on the client carrying it out; creatures' swings count only
    // with FrostMeleeCreaturesToo and only where this client owns that creature.
    try
    {
      if (inst == null || (!inst.cfgFrostMelee.Value && !inst.cfgLavaMelee.Value)) return;
      Character c = fAttackChar.GetValue(__instance) as Character;
      ItemDrop.ItemData weapon = fAttackWeapon.GetValue(__instance) as ItemDrop.ItemData;
      if (c == null || weapon == null) return;
      if (c != Player.m_localPlayer && (!inst.cfgFrostMeleeCreatures.Value || c.IsPlayer() || !c.IsOwner())) return;
      // Frost comes from the weapon's current damage, enchantments included as GetDamage reports
      // them.
      float frost = weapon.GetDamage().m_frost;
      if (frost <= 0f)
      {
        // no frost in the weapon's damage: note it for the local player in the Ashlands
        var p = c.transform.position;
        if (c == Player.m_localPlayer && WorldGenerator.IsAshlands(p.x, p.z))
          LavaNote($"swing with {weapon.m_shared.m_name}: no frost in its damage (total " +
            $"{weapon.GetDamage().GetTotalDamage():0}, blunt {weapon.GetDamage().m_blunt:0}, " +
            $"spirit {weapon.GetDamage().m_spirit:0})");
        return;
      }
      // Reach is the attack range clamped to 1.5..6 m. Lava tips are tried from the reach inward
      // in 0.5 m steps; range 2.5 tries 2.5, 2.0, 1.5, 1.0 and 0.5, and the first lava tip is
      // cooled.
      Transform t = c.transform;
      // the swing reaches roughly the weapon's range ahead
      float range = Mathf.Clamp(__instance.m_attackRange, 1.5f, 6f);
      // the first tip (starting at the reach) with lava takes the cooling
      if (inst.cfgLavaMelee.Value && ZoneSystem.instance != null)
        for (float d = range; d >= 0.5f; d -= 0.5f)
        {
          Vector3 tip = t.position + t.forward * d;
          if (!LavaHere(tip))
          {
            // The no-lava note is written only after the last tip fails, and only in the Ashlands.
            if (d - 0.5f < 0.5f && WorldGenerator.IsAshlands(t.position.x, t.position.z))
              LavaNote($"frost swing: no lava within {range:0.0} m in front" + LavaWhy(t.position + t.forward * range));
            continue;
          }
          // Radius is LavaMeleeRadius 2 plus 0.01 per frost point: 60 frost gives 2.6 m, kept
          // within LavaRadiusMin and LavaRadiusMax.
          CoolLava(tip, Mathf.Clamp(inst.cfgLavaMeleeRadius.Value + frost * inst.cfgLavaPerFrost.Value,
            inst.cfgLavaMin.Value, inst.cfgLavaMax.Value));
          break;
        }
      // Water is searched from the reach inward in 0.75 m steps down to 1 m; range 2.5 tries 2.5,
      // 1.75 and 1.0.
      if (!inst.cfgFrostMelee.Value || mFreezeAt == null) return;
      // search water in front of the swing, from its reach inward
      for (float d = range; d >= 1f; d -= 0.75f)
      {
        Vector3 tip = t.position + t.forward * d;
        float level = Floating.GetLiquidLevel(tip, 0f, LiquidType.Water);
        // Water counts when a level was found and the ground lies at least 0.4 m below it; a level
        // of -1000 or less is taken as no water.
        if (level <= -1000f || ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(tip) > level - 0.4f) continue;
        // Skips water more than range + 1.5 m above or below the swing height.
        if (Mathf.Abs(level - (t.position.y + __instance.m_attackHeight)) > range + 1.5f) continue;
        // The ice is placed at the water surface, only at the first tip that passes.
        tip.y = level;
        mFreezeAt.Invoke(null, new object[] { tip });
        break;
      }
    }
    catch (Exception e) { if (inst != null) inst.Logger.LogWarning($"Frost melee: {e.Message}"); }
  }

  // the game throws embers only where it allows: a player's fire projectile throws them anywhere,
  // and a fire near a spot a player's fire reached may spread too (renewing that spot)
  private static void CinderPost(Transform transform, ref bool __result)
  {
    // Acts only where the game said no. A player-owned projectile with fire or pure damage may
    // throw embers and marks its spot; other sources may throw embers only near a live mark, which
    // renews a mark at their own spot.
    try
    {
      if (__result || inst == null || !inst.cfgPlayerIgnite.Value || transform == null) return;
      float now = Time.time;
      var proj = transform.GetComponentInParent<Projectile>();
      if (proj != null)
      {
        var owner = fProjOwner != null ? fProjOwner.GetValue(proj) as Character : null;
        if (owner == null || !owner.IsPlayer()) return;
        if (proj.m_damage.m_fire <= 0f && proj.m_damage.m_damage <= 0f) return;
        __result = true;
        Blaze(transform.position, now);
        return;
      }
      var z = transform.GetComponentInParent<ZNetView>();
      var piece = z != null ? z.GetComponent<Piece>() : null;
      if (piece != null && piece.GetCreator() != 0L) return;    // built pieces keep the game's rule
      Vector3 p = transform.position;
      float r2 = inst.cfgIgniteRadius.Value * inst.cfgIgniteRadius.Value;
      // Walks backwards so expired marks can be removed in place; r2 is the squared radius, 100
      // for the default 10 m.
      for (int i = blaze.Count - 1; i >= 0; i--)
      {
        if (blaze[i].Value < now) { blaze.RemoveAt(i); continue; }
        if ((blaze[i].Key - p).sqrMagnitude <= r2)
        {
          __result = true;
          Blaze(p, now);
          return;
        }
      }
    }
    catch { }
  }

  /// <summary>
  /// A mark within 1 m of p is renewed instead of adding another; past 400 marks the oldest-added
  /// one is removed.
  /// </summary>
  private static void Blaze(Vector3 p, float now)
  {
    for (int i = 0; i < blaze.Count; i++)
      if ((blaze[i].Key - p).sqrMagnitude < 1f)
      {
        blaze[i] = new KeyValuePair<Vector3, float>(blaze[i].Key, now + inst.cfgIgniteSeconds.Value);
        return;
      }
    if (blaze.Count > 400) blaze.RemoveAt(0);
    blaze.Add(new KeyValuePair<Vector3, float>(p, now + inst.cfgIgniteSeconds.Value));
  }

  /// <summary>
  /// Only turns a no into a yes, never for players, bosses, the dead or frost-immune creatures.
  /// Resistant and slightly resistant pass with FrostResistantCanFreeze; very resistant also needs
  /// FrostVeryResistantCanFreeze, since &amp;&amp; binds before ||. Creatures without frost
  /// resistance keep Elemental Effects' no.
  /// </summary>
  private static void CanFreezePost(Character c, ref bool __result)
  {
    try
    {
      if (__result || inst == null || !inst.cfgResistFreeze.Value || c == null || c.IsDead() ||
          c.GetHealth() <= 0f || c.IsPlayer() || c.IsBoss()) return;
      var fMod = c.GetDamageModifiers().m_frost;
      bool res = fMod == HitData.DamageModifier.Resistant || fMod == HitData.DamageModifier.SlightlyResistant ||
        fMod == HitData.DamageModifier.VeryResistant && inst.cfgVeryResistFreeze.Value;
      if (!res) return;
      ZNetView nv = NView(c);
      if (nv == null || !nv.IsValid() || ZNet.instance == null) return;
      long now = ZNet.instance.GetTime().Ticks;
      ZDO zdo = nv.GetZDO();
      // keep Elemental Effects' refusals: still frozen, or immune after thawing
      if (zdo.GetLong(ZFrozenUntil, 0) > now || zdo.GetLong(ZImmune, 0) > now) return;
      __result = true;
    }
    catch { }
  }

  /// <summary>
  /// Called from FrostWhy on the owner with the frost amount given to AddFrostDamage. Max health
  /// 200 at DryFreezeHealthPct 0.25 needs 50: hits of 20, 20 and 15, each within 5 s of the one
  /// before, reach 55 and freeze it.
  /// </summary>
  private static bool DryFreeze(Character c, float damage)
  {
    if (!inst.cfgDryFreeze.Value || mCanFreeze == null || mFreeze == null) return false;
    ZDOID id = c.GetZDOID();
    float now = Time.time;
    if (!chill.TryGetValue(id, out Chill ch)) chill[id] = ch = new Chill();
    // The window runs from the latest hit, so a longer gap clears the pile before the new hit
    // counts.
    if (now - ch.last > inst.cfgDryWindow.Value) ch.sum = 0f;   // the pile-up starts over
    ch.last = now;
    // The stats read are the local player's, so only the local player's frost is scaled.
    float pov = povPresent && inst.cfgDryPov.Value && landing != null && LocalAttacker(landing)
      ? Mathf.Max(0.1f, 1f + Pov.Stat("AilmentBuildPct") + Pov.Stat("AilmentBuildPct", "Frost"))
      : 1f;
    // Build stats of 0.2 and 0.1 for frost make each point count 1.3, so 20 frost adds 26.
    ch.sum += damage * pov;
    // the pile-up list can grow through creatures that wander off: sweep old entries
    if (chill.Count > 300)
    {
      var dead = chill.Where(kv => now - kv.Value.last > 30f).Select(kv => kv.Key).ToList();
      foreach (var k in dead) chill.Remove(k);
    }
    // A threshold share below 0.001 is raised to 0.001.
    if (ch.sum < c.GetMaxHealth() * Mathf.Max(0.001f, inst.cfgDryPct.Value)) return false;
    // CanFreeze, with CanFreezePost applied, keeps Elemental Effects' rules for bosses, players,
    // immunity and the widened resistance.
    if (!(bool)mCanFreeze.Invoke(null, new object[] { c })) return false;
    // Freeze time is Elemental Effects' setting, or 3 s when unreadable, times
    // DryFreezeSecondsMultiplier; 0 or less means no freeze, and the pile is kept.
    float seconds = 3f;
    var fSec = c.IsBoss() ? eeFreezeBossSeconds : eeFreezeSeconds;
    if (fSec != null && fSec.GetValue(null) is ConfigEntry<float> cfg) seconds = cfg.Value;
    seconds *= inst.cfgDrySeconds.Value;
    if (seconds <= 0f) return false;
    mFreeze.Invoke(null, new object[] { c, seconds });
    // The pile is dropped only after a freeze was started.
    chill.Remove(id);
    return true;
  }

  // ice lasts a set share of its time in the Ashlands and in the Deep North
  private static void IceLifePre(Component __instance, ref float seconds)
  {
    // Scales the time before SetEnd uses it, by the biome at the ice sheet: 60 s in the Ashlands
    // at 0.25 becomes 15 s. Other biomes are untouched, and negative shares count as 0.
    try
    {
      if (inst == null || __instance == null || WorldGenerator.instance == null) return;
      var pos = __instance.transform.position;
      var biome = WorldGenerator.instance.GetBiome(pos);
      if (biome == Heightmap.Biome.AshLands)
        seconds *= Mathf.Max(0f, inst.cfgIceAshlands.Value);
      else if (biome == Heightmap.Biome.DeepNorth)
        seconds *= Mathf.Max(0f, inst.cfgIceDeepNorth.Value);
    }
    catch { }
  }

  // frost damage on a creature: the dry pile-up freeze, and for one out in the rain (or wet) that
  // doesn't freeze, the condition that blocked it, once per creature type and reason, in the log
  private static void FrostWhy(Character __instance, float damage)
  {
    // Runs last after the game's AddFrostDamage, damage being the frost passed to it. Only the
    // owner acts; a creature already frozen drops its pile, so frost taken while frozen doesn't
    // count toward the next dry freeze.
    try
    {
      if (inst == null || damage <= 0f || __instance == null || __instance.IsPlayer() || __instance.IsDead())
        return;
      ZNetView nv = NView(__instance);
      if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
      ZDO zdo = nv.GetZDO();
      long now = ZNet.instance.GetTime().Ticks;
      if (zdo.GetLong(ZFrozenUntil, 0) > now) { chill.Remove(__instance.GetZDOID()); return; }
      if (DryFreeze(__instance, damage)) return;   // frozen now by the pile-up: nothing to explain
      // only explained when wet or raining, where Elemental Effects would freeze
      var se = __instance.GetSEMan();
      bool wet = se != null && se.HaveStatusEffect(SEMan.s_statusEffectWet);
      // Reasons are worked out only with the wet status or wet weather.
      if (!wet && !EnvMan.IsWet()) return;
      string reason;
      // Reasons are tried in order: boss, thaw immunity, any frost resistance or immunity, then
      // Elemental Effects' wet check failing in rain; the first that applies is logged, else
      // unknown.
      if (__instance.IsBoss()) reason = "boss (Elemental Effects' FreezeBosses)";
      else if (zdo.GetLong(ZImmune, 0) > now) reason = "immune for a while after the last thaw (Elemental Effects' ImmunitySeconds)";
      else
      {
        var fMod = __instance.GetDamageModifiers().m_frost;
        if (fMod is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant
            or HitData.DamageModifier.SlightlyResistant or HitData.DamageModifier.Immune)
          reason = $"frost {fMod}";
        else if (!wet && mEEIsWet != null && !(bool)mEEIsWet.Invoke(null, new object[] { __instance }))
          reason = "rain doesn't reach it (something above it within 60 m: tree, roof, rock)";
        else
          reason = "unknown";
      }
      // The dry pile-up above runs even when this logging is off.
      if (!inst.cfgFreezeWhy.Value) return;
      string key = Utils.GetPrefabName(__instance.gameObject) + "|" + reason;
      if (!whyLogged.Add(key)) return;
      inst.Logger.LogInfo($"Not frozen: {Utils.GetPrefabName(__instance.gameObject)} - {reason}");
    }
    catch { }
  }

  /// <summary>
  /// The temporary fire name comes out first, before any early return, so it never outlives this
  /// hit.
  /// </summary>
  private static void OnHitPost(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
  {
    if (tempFuel != null && fireSet != null)
    {
      fireSet.Remove(tempFuel);
      tempFuel = null;
    }
    try
    {
      // Water hits, frost-free shots and shots not owned here cool nothing.
      if (inst == null || !inst.cfgLava.Value || water || __instance == null) return;
      float frost = __instance.m_damage.m_frost;
      if (frost <= 0f) return;
      var nv = __instance.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;  // only the projectile's owner cools
      if (inst.cfgLavaPlayerOnly.Value)
      {
        // Reads the same owner field that CinderPost reads through fProjOwner.
        var owner = Traverse.Create(__instance).Field("m_owner").GetValue<Character>();
        if (owner == null || !owner.IsPlayer()) return;
      }
      if (ZoneSystem.instance == null) return;
      if (!LavaHere(hitPoint))
      {
        if (WorldGenerator.IsAshlands(hitPoint.x, hitPoint.z))
          LavaNote($"frost shot hit {Utils.GetPrefabName(__instance.gameObject)} at {hitPoint:F1}: not lava there" +
            LavaWhy(hitPoint));
        return;
      }
      // debounce the same spot
      long key = ((long)Mathf.RoundToInt(hitPoint.x) << 32) ^ (uint)Mathf.RoundToInt(hitPoint.z);
      // The key packs rounded x into the high 32 bits and rounded z, as uint, into the low ones: a
      // hit at x 10.4, z -2.6 becomes cells 10 and -3. The same cell cools at most once per
      // LavaCooldownSeconds.
      if (recentCool.TryGetValue(key, out float t) && Time.time - t < inst.cfgLavaCooldown.Value) return;
      recentCool[key] = Time.time;
      if (recentCool.Count > 200) recentCool.Clear();
      // LavaRadius 2.5 + 80 frost × 0.01 = 3.3 m, kept within 1 and 6 by default.
      float radius = Mathf.Clamp(inst.cfgLavaRadius.Value + frost * inst.cfgLavaPerFrost.Value,
        inst.cfgLavaMin.Value, inst.cfgLavaMax.Value);
      CoolLava(hitPoint, radius);
    }
    catch (Exception e) { if (inst != null) inst.Logger.LogWarning($"Lava cooling: {e.Message}"); }
  }

  /// <summary>
  /// Time.time before which further lava notes are dropped.
  /// </summary>
  private static float nextLavaNote;
  /// <summary>
  /// At most one note every 2 s; notes in between are dropped.
  /// </summary>
  private static void LavaNote(string m)
  {
    if (inst == null || Time.time < nextLavaNote) return;
    nextLavaNote = Time.time + 2f;
    inst.Logger.LogInfo(m);
  }

  /// <summary>
  /// Lava needs the Ashlands by world position and by the heightmap's biome, and a vegetation mask
  /// at or above LavaMaskThreshold (0.25 by default).
  /// </summary>
  private static bool LavaHere(Vector3 p)
  {
    if (!WorldGenerator.IsAshlands(p.x, p.z)) return false;
    Heightmap hm = Heightmap.FindHeightmap(p);
    if (hm == null) return false;
    if (hm.GetBiome(p) != Heightmap.Biome.AshLands) return false;
    return hm.GetVegetationMask(p) >= inst.cfgLavaMask.Value;
  }

  /// <summary>
  /// Text for notes: biome and mask at p, or why they couldn't be read.
  /// </summary>
  private static string LavaWhy(Vector3 p)
  {
    try
    {
      var hm = Heightmap.FindHeightmap(p);
      return hm == null ? " (no heightmap)" : $" (biome {hm.GetBiome(p)}, lava mask {hm.GetVegetationMask(p):0.00})";
    }
    catch (Exception e) { return " (" + e.Message + ")"; }
  }

  // repaints the lava mask of every heightmap overlapping the radius; each heightmap holds its own
  // piece of the mask, so the cells are changed by their own coordinates. The terrain modifier is
  // claimed and saved, which networks the edit.
  private static string coolNote = "";
  private static void CoolLava(Vector3 p, float r)
  {
    // hms gets each heightmap within r of p.
    hms.Clear();
    Heightmap.FindHeightmap(p, r, hms);
    int changed = 0;
    coolNote = "";
    foreach (var hm in hms)
    {
      if (hm == null) continue;
      // A heightmap that can't be repainted adds its reason to coolNote and is skipped.
      var comp = hm.GetAndCreateTerrainCompiler();
      if (comp == null) { coolNote += ", no terrain modifier"; continue; }
      var nv = comp.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid()) { coolNote += ", modifier not networked yet"; continue; }
      // Ownership is claimed when missing, and the heightmap is still repainted in this call.
      if (!nv.IsOwner()) { nv.ClaimOwnership(); coolNote += ", took ownership"; }
      if (!(bool)fTcInit.GetValue(comp)) { coolNote += ", modifier not initialized yet"; continue; }
      int pitch = (int)fTcPitch.GetValue(comp);
      var paint = fTcPaint.GetValue(comp) as Color[];
      var modified = fTcMod.GetValue(comp) as bool[];
      var orig = fHmPaint.GetValue(hm) as Texture2D;
      if (paint == null || modified == null || orig == null)
      { coolNote += $", no paint data ({paint == null}/{modified == null}/{orig == null})"; continue; }
      int width = hm.m_width;
      float scale = hm.m_scale;
      // Cell (x, z) lies at the heightmap's position plus (x - half, z - half) × scale; width 64
      // gives half 32, so at scale 1 cell 0 is 32 m toward negative x and z.
      int half = (width + 1) / 2;
      Vector3 hmPos = hm.transform.position;
      hm.WorldToVertexMask(p, out int cx, out int cz);
      // Cells searched on each side: r / scale rounded up plus one, so r 3.3 at scale 1 gives 5.
      // The loops include index width, the last vertex row.
      int range = Mathf.CeilToInt(r / scale) + 1;
      bool any = false;
      for (int z = Mathf.Max(0, cz - range); z <= Mathf.Min(width, cz + range); z++)
        for (int x = Mathf.Max(0, cx - range); x <= Mathf.Min(width, cx + range); x++)
        {
          float wx = hmPos.x + (x - half) * scale;
          float wz = hmPos.z + (z - half) * scale;
          float dist = Mathf.Sqrt((wx - p.x) * (wx - p.x) + (wz - p.z) * (wz - p.z));
          if (dist > r) continue;
          int index = z * pitch + x;          // paint mask cell
          if (index < 0 || index >= paint.Length) continue;
          // Cells already modified start from their stored paint, others from the heightmap's
          // original texture.
          Color c = modified[index] ? paint[index] : orig.GetPixel(x, z);
          // a soft edge in the outer fifth of the radius
          float minA = dist > r * 0.8f ? Mathf.Lerp(0f, 0.55f, (dist - r * 0.8f) / (r * 0.2f)) : 0f;
          if (c.a <= minA) continue;
          c.a = minA;
          paint[index] = c;
          modified[index] = true;
          any = true;
        }
      if (!any) { coolNote += ", nothing above the threshold in " + hm.name; continue; }
      // Saves and pokes only heightmaps where a cell changed; grass is reset once over the area
      // when any did.
      mTcSave.Invoke(comp, new object[] { true });
      hm.Poke(true, true);
      changed++;
    }
    if (changed > 0 && ClutterSystem.instance != null)
      ClutterSystem.instance.ResetGrass(p, r);
    // Logs each cooling with the skip reasons gathered and the lava value now read at the centre.
    if (inst != null)
      inst.Logger.LogInfo($"Lava cooling at {p:F1} r {r:0.0}: {hms.Count} heightmaps, {changed} changed" +
        $"{coolNote}; lava value there now: {LavaWhy(p)} (the ground redraws a frame later)");
  }
}
