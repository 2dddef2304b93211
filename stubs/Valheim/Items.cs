// Stand-in for the game's weapons, attacks, projectiles and effects. Projectile.OnHit,
// Projectile.Setup and Attack.DoMeleeAttack do only what the plugin's patches need around them;
// an effect is "shown" by a console line, since there is no renderer.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
  public class ItemData
  {
    public class SharedData
    {
      public string m_name;
      public HitData.DamageTypes m_damages;
      public Attack m_attack, m_secondaryAttack;
    }

    public SharedData m_shared = new();
    public HitData.DamageTypes GetDamage() => m_shared.m_damages;
  }

  public ItemData m_itemData = new();
}

public class Attack
{
  public GameObject m_attackProjectile;
  public float m_attackRange = 2f, m_attackHeight = 1f;
  public Character m_character;
  public ItemDrop.ItemData m_weapon;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void DoMeleeAttack() { }
}

public class Projectile : MonoBehaviour
{
  public HitData.DamageTypes m_damage;
  public GameObject m_spawnOnHit;
  public EffectList m_hitEffects;
  private Character m_owner;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Setup(Character owner, Vector3 velocity, HitData hitData)
  {
    // The velocity is ignored here; the game's Setup stores it and the projectile flies with it.
    m_owner = owner;
    if (hitData != null) m_damage = hitData.m_damage;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void OnHit(Collider collider, Vector3 hitPoint, bool water) { }
}

public class EffectList
{
  public class EffectData
  {
    public GameObject m_prefab;
  }

  public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

  public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant)
  {
    var made = new GameObject[m_effectPrefabs.Length];
    for (int i = 0; i < made.Length; i++)
    {
      made[i] = new GameObject(m_effectPrefabs[i].m_prefab.name + "(Clone)");
      made[i].transform.position = basePos;
      Console.WriteLine($"[effect] {made[i].name} at {basePos:F1}");
    }
    return made;
  }
}

public class Piece : MonoBehaviour
{
  public long m_creator;
  public long GetCreator() => m_creator;
}
