// Stand-in for the Elemental Effects plugin: its freeze kept on the creature's ZDO, its water ice,
// its frost-shard component, its set of fire projectile names and its freeze time settings.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ElementalEffects;

[BepInPlugin("com.chase.elementaleffects", "Elemental Effects", "1.0.0")]
public class ElementalEffectsPlugin : BaseUnityPlugin
{
  public static ConfigEntry<float> FreezeSeconds, FreezeBossSeconds;

  private void Awake()
  {
    FreezeSeconds = Config.Bind("Frost", "FreezeSeconds", 4f, "How long a creature stays frozen.");
    FreezeBossSeconds = Config.Bind("Frost", "FreezeBossSeconds", 2f, "How long a boss stays frozen.");
  }
}

// the freeze: start and end (network-time ticks) and the immunity after a thaw, on the ZDO
public static class FrostFreeze
{
  public static float ImmunitySeconds = 10f;
  private static readonly int ZFrozenSince = "ee_frozenSince".GetStableHashCode();
  private static readonly int ZFrozenUntil = "ee_frozenUntil".GetStableHashCode();
  private static readonly int ZImmune = "ee_freezeImmune".GetStableHashCode();

  private static long Now => ZNet.instance.GetTime().Ticks;
  private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool CanFreeze(Character c)
  {
    if (c == null || c.IsDead() || c.IsPlayer() || c.IsBoss()) return false;
    ZDO zdo = Zdo(c);
    if (zdo.GetLong(ZFrozenUntil) > Now || zdo.GetLong(ZImmune) > Now) return false;
    return c.GetDamageModifiers().m_frost == HitData.DamageModifier.Normal;
  }

  public static bool IsWet(Character c) =>
    c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet) || EnvMan.IsWet();

  public static void Freeze(Character c, float seconds)
  {
    ZDO zdo = Zdo(c);
    zdo.Set(ZFrozenSince, Now);
    zdo.Set(ZFrozenUntil, Now + TimeSpan.FromSeconds(seconds).Ticks);
  }

  public static void EndFreeze(Character c, bool shattered)
  {
    ZDO zdo = Zdo(c);
    zdo.Set(ZFrozenUntil, 0L);
    zdo.Set(ZImmune, Now + TimeSpan.FromSeconds(ImmunitySeconds).Ticks);
  }
}

public static class FrostIce
{
  public static float IceSeconds = 60f;

  public static void FreezeAt(Vector3 point)
  {
    var go = new GameObject("IceSheet");
    go.transform.position = point;
    go.AddComponent<IceSheet>().SetEnd(IceSeconds);
  }
}

public class IceSheet : MonoBehaviour
{
  public static readonly List<IceSheet> s_sheets = new();
  public float m_end;

  private void Awake() => s_sheets.Add(this);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetEnd(float seconds) => m_end = Time.time + seconds;
}

// on a projectile: its hit freezes water
public class FrostShard : MonoBehaviour { }

// projectiles whose hit refuels and relights fires, by prefab name
public static class FireFuel
{
  public static readonly HashSet<string> _projectiles = new();
}
