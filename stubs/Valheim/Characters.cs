// Stand-in for the game's creatures and hits (global namespace): health, status, network id and
// the damage path the plugin patches. Damage reaches RPC_Damage at once with the same HitData;
// RPC_Damage passes the frost part to AddFrostDamage and takes the hit's total from health.
// Patch targets are kept from inlining, so that their patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
  public enum DamageModifier { Normal, SlightlyResistant, Resistant, VeryResistant, Immune }

  public struct DamageModifiers
  {
    public DamageModifier m_frost;
  }

  public struct DamageTypes
  {
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning,
      m_poison, m_spirit;

    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire +
      m_frost + m_lightning + m_poison + m_spirit;
  }

  public DamageTypes m_damage;
  public Vector3 m_point, m_dir;
  public float m_pushForce, m_staggerMultiplier = 1f, m_skillRaiseAmount;
  public bool m_dodgeable, m_blockable, m_ranged;
  public ZDOID m_attacker;

  public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : default;

  public Character GetAttacker() =>
    m_attacker.IsNone() ? null : Character.GetAllCharacters().Find(c => c.GetZDOID().Equals(m_attacker));
}

public class Character : MonoBehaviour
{
  public enum Faction { Players, Creatures }

  private static readonly List<Character> s_characters = new();
  private ZNetView m_nview;
  private SEMan m_seman;
  public float m_health = 100f, m_maxHealth = 100f;
  public Faction m_faction = Faction.Creatures;
  public bool m_boss, m_tamed, m_inWater, m_swimming;
  public HitData.DamageModifiers m_damageModifiers;

  private void Awake()
  {
    m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    m_seman = new SEMan();
    s_characters.Add(this);
  }

  public static List<Character> GetAllCharacters() => s_characters;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Damage(HitData hit) => RPC_Damage(0L, hit);

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void RPC_Damage(long sender, HitData hit)
  {
    if (IsDead()) return;
    if (hit.m_damage.m_frost > 0f) AddFrostDamage(hit.m_damage.m_frost);
    m_health -= hit.m_damage.GetTotalDamage();
  }

  // the game's chill of the hit; nothing here
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void AddFrostDamage(float damage) { }

  public bool IsDead() => m_health <= 0f;
  public float GetHealth() => m_health;
  public float GetMaxHealth() => m_maxHealth;
  public bool IsPlayer() => this is Player;
  public bool IsTamed() => m_tamed;
  public bool IsBoss() => m_boss;
  public bool InWater() => m_inWater;
  public bool IsSwimming() => m_swimming;
  public bool IsOwner() => m_nview.IsOwner();
  public SEMan GetSEMan() => m_seman;
  public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
  /// <summary>
  /// A fixed point one unit above position here; the game takes the centre of the creature's
  /// collider bounds.
  /// </summary>
  public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
  public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
}

public class Player : Character
{
  public static Player m_localPlayer;
  public Player() { m_faction = Faction.Players; }
}

public static class BaseAI
{
  /// <summary>
  /// Only factions are compared here, so a tamed creature still counts as a player's enemy; the
  /// game's check has more factions and spares the tamed.
  /// </summary>
  public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public class SEMan
{
  public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
  public readonly HashSet<int> m_effects = new();
  public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}
