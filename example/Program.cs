// The start: does the host's part and no more. As BepInEx it loads the plugins; as the game it
// makes a small world, runs frames until the plugin has linked, then lands the player's lightning
// hit on one of two wet creatures standing a few metres apart.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ElementalEffects;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

// BepInEx: the config folder, Path of Valheiman's assembly (with the player's progress), then
// Elemental Effects and this plugin on one object; Unity runs each Awake as it is added
Paths.ConfigPath = Directory.CreateTempSubdirectory("elementalbridge-").FullName;
Progress.Current = new Progress();
var bepinex = new GameObject("BepInEx_Manager");
bepinex.AddComponent<ElementalEffectsPlugin>();
bepinex.AddComponent<ElementalBridge.Plugin>();
string cfg = Path.Combine(Paths.ConfigPath, "elementalbridge.cfg");
Console.WriteLine($"{File.ReadLines(cfg).Count(l => l.Contains(" = "))} settings saved to {cfg}");
Console.WriteLine("Patched: " + string.Join(", ",
  Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}")));

// the game: network, world, prefabs, items, the local player and two wet creatures
new ZNet();
new WorldGenerator();
new ZoneSystem();
var scene = new ZNetScene();
GameObject Prefab(string name, HitData.DamageTypes damage)
{
  var go = new GameObject(name);
  go.AddComponent<Projectile>().m_damage = damage;
  return go;
}
scene.m_prefabs.Add(Prefab("staff_iceshard_projectile", new HitData.DamageTypes { m_frost = 25f }));
scene.m_prefabs.Add(Prefab("staff_fireball_projectile", new HitData.DamageTypes { m_fire = 40f }));
var bolt = Prefab("staff_lightning_projectile", new HitData.DamageTypes { m_lightning = 40f });
bolt.GetComponent<Projectile>().m_hitEffects = new EffectList
{
  m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_lightning_hit") } }
};
scene.m_prefabs.Add(bolt);
var bow = new GameObject("BowFrost").AddComponent<ItemDrop>();
bow.m_itemData.m_shared.m_name = "Frost bow";
bow.m_itemData.m_shared.m_damages.m_frost = 30f;
bow.m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = Prefab("bow_projectile", default) };
new ObjectDB().m_items.Add(bow.gameObject);

var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
Character Wet(string name, Vector3 at)
{
  var go = new GameObject(name);
  go.transform.position = at;
  var c = go.AddComponent<Character>();
  c.GetSEMan().m_effects.Add(SEMan.s_statusEffectWet);
  return c;
}
var target = Wet("Neck", new Vector3(0f, 0f, 8f));
var other = Wet("Neck", new Vector3(3f, 0f, 10f));

// frames until the plugin has linked (it fills Elemental Effects' fire projectile names)
while (FireFuel._projectiles.Count == 0 && Time.time < 10f)
{
  Time.time += 0.02f;
  Time.realtimeSinceStartup += 0.02f;
  bepinex.SendMessage("Update");
}

var hit = new HitData { m_point = target.GetCenterPoint() };
hit.m_damage.m_lightning = 40f;
hit.SetAttacker(player);
Console.WriteLine($"Before: target {target.GetHealth():0}, other {other.GetHealth():0}; the player's hit: 40 lightning");
target.Damage(hit);
Console.WriteLine($"After: target {target.GetHealth():0}, other {other.GetHealth():0}");
