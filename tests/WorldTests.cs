/*
 * Xunit checks of the plugin's effects on the world: frost shots and swings cooling lava painted
 * into a Heightmap mask and freezing deep water into IceSheets, fire projectiles counted as fuel,
 * who may be frozen and when frost piles up to a freeze, and where cinders may spawn. OnHit and
 * DoMeleeAttack are empty in the stubs, so whatever a hit or swing changes comes from the plugin's
 * patches on them. Shared state changed for a step, such as ground height, a modifier, a stat or
 * rain, is put back in finally.
 */
using System;
using System.Linq;
using ElementalEffects;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Xunit;
using static World;
using Modifier = HitData.DamageModifier;

public class WorldTests
{
  /// <summary>
  /// The object is named like a spawned clone so Utils.GetPrefabName gives back name, the form
  /// FireFuel's list and the log use; a null owner means the local player.
  /// </summary>
  private static Projectile Shot(HitData.DamageTypes damage, Character owner = null, string name = "bow_projectile",
    Vector3 at = default)
  {
    var go = new GameObject(name + "(Clone)");
    go.transform.position = at;
    go.AddComponent<ZNetView>();
    var shot = go.AddComponent<Projectile>();
    shot.Setup(owner ?? LocalPlayer, default, new HitData { m_damage = damage });
    return shot;
  }

  // a 50-frost shot (the player's unless an owner is given) hitting the point
  private static void FrostShot(Vector3 at, Character owner = null, bool water = false) =>
    Shot(new() { m_frost = 50f }, owner, at: at).OnHit(null, at, water);

  // a heightmap centred on the spot, lava (1) everywhere
  private static Heightmap Lava(Vector3 at)
  {
    var go = new GameObject("Heightmap");
    go.transform.position = at;
    var hm = go.AddComponent<Heightmap>();
    for (int x = 0; x <= hm.m_width; x++)
      for (int z = 0; z <= hm.m_width; z++) hm.m_paintMask.SetPixel(x, z, new Color(0f, 0f, 0f, 1f));
    return hm;
  }

  private static void Swing(Character by)
  {
    new Attack { m_character = by, m_weapon = FrostWeapon }.DoMeleeAttack();
  }

  /// <summary>
  /// SeeFuel is a Harmony prefix on OnHit, installed under the id "tests" and never removed; it
  /// records whether the projectile's prefab name is in FireFuel._projectiles while the hit runs.
  /// </summary>
  private static bool fuelDuringHit;
  private static void SeeFuel(Projectile __instance) =>
    fuelDuringHit = FireFuel._projectiles.Contains(Utils.GetPrefabName(__instance.gameObject));

  [Fact]
  public void ProjectileShotWithFrostGetsFrostShard()
  {
    Assert.NotNull(Shot(new() { m_frost = 5f }).GetComponent<FrostShard>());
    Assert.Null(Shot(new() { m_pierce = 5f }).GetComponent<FrostShard>());
  }

  [Fact]
  public void FireProjectileIsFuelWhileItsHitRunsOnly()
  {
    new Harmony("tests").Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
      prefix: new HarmonyMethod(typeof(WorldTests), nameof(SeeFuel)));
    var arrow = Shot(new() { m_fire = 10f }, name: "arrow_fire");
    // arrow_fire was not linked at load, so it is fuel only during its own hit and is gone from
    // the list after.
    arrow.OnHit(null, default, false);
    Assert.True(fuelDuringHit);
    Assert.DoesNotContain("arrow_fire", FireFuel._projectiles);
    Shot(new() { m_fire = 10f }, name: "staff_fireball_projectile").OnHit(null, default, false);
    Assert.Contains("staff_fireball_projectile", FireFuel._projectiles);
  }

  [Fact]
  public void FrostShotOnLavaCoolsItAndSavesTheEdit()
  {
    var p = Spot(-7000f);
    var hm = Lava(p);
    FrostShot(p);
    Assert.Equal(0f, hm.GetVegetationMask(p));
    Assert.Equal(1, hm.GetAndCreateTerrainCompiler().m_saves);
    Assert.Equal(1, Logged($"Lava cooling at {p:F1} r 3.0: 1 heightmaps, 1 changed; lava value there now:  " +
      "(biome AshLands, lava mask 0.00)"));
  }

  [Fact]
  public void CoolingStaysInItsRadiusWithASoftEdgeNeverRaisesAndCrossesHeightmaps()
  {
    var p = Spot(-7000f);
    var hm = Lava(p);
    var next = Lava(p.Off(64f, 0f));
    // Pixel (34, 34) is the sample read at p.Off(2, 2), two past the centre pixel 32 that the
    // no-lava test reads at p.
    hm.m_paintMask.SetPixel(34, 34, new Color(0f, 0f, 0f, 0.2f));
    // The points checked lie 2.24, 2.83, 3 and 3.16 m out: the first is cooled to 0, the second
    // sits at 0.2 past 2.4 m and keeps it, so cooling never raises, the third is held at 0.55, and
    // the last, outside the radius, keeps 1.
    FrostShot(p);
    // radius 3: the outer fifth keeps up to 0.55
    Assert.Equal(new[] { 0f, 0.2f, 0.55f, 1f }, new[] { p.Off(2f, 1f), p.Off(2f, 2f), p.Off(3f, 0f), p.Off(3f, 1f) }
      .Select(v => MathF.Round(hm.GetVegetationMask(v), 3)));
    // x = 32 is the edge shared with the heightmap 64 m over, so the cooling reaches into both.
    FrostShot(p.Off(32f, 0f));
    Assert.Equal(0f, hm.GetVegetationMask(p.Off(31f, 0f)));
    Assert.Equal(0f, next.GetVegetationMask(p.Off(33f, 0f)));
    Assert.Equal(1, Logged($"Lava cooling at {p.Off(32f, 0f):F1} r 3.0: 2 heightmaps, 2 changed"));
  }

  [Fact]
  public void LavaIsNotCooledByWaterHitsCreatureShotsWhenPlayersOnlyOrTheSameSpotWithinCooldown()
  {
    var p = Spot(-7000f);
    var hm = Lava(p);
    // Neither a shot that hit water nor, with player projectiles only, a creature's shot cools:
    // the mask stays 1.
    FrostShot(p, water: true);
    With("Frost", "LavaOnlyPlayerProjectiles", true, () =>
      FrostShot(p, Creature(Spot())));
    Assert.Equal(1f, hm.GetVegetationMask(p));
    // With threshold 0 a spot already cooled to 0 still counts as lava, so only the cooldown stops
    // the second shot; the third, 1.1 s later, cools again, two logs in all.
    With("Frost", "LavaMaskThreshold", 0f, () =>
    {
      for (int i = 0; i < 2; i++) FrostShot(p);
      Frame(1.1f);
      FrostShot(p);
    });
    Assert.Equal(2, Logged($"Lava cooling at {p:F1}"));
  }

  [Fact]
  public void FrostShotOnAshlandsGroundWithoutLavaLogsWhyNot()
  {
    var p = Spot(-7000f);
    Lava(p).m_paintMask.SetPixel(32, 32, new Color(0f, 0f, 0f, 0.1f));
    // The centre pixel is painted 0.1, too little to count as lava, and the logged reason names
    // the shot's prefab.
    Frame(2.1f);
    FrostShot(p);
    Assert.Equal(1, Logged($"hit bow_projectile at {p:F1}: not lava there (biome AshLands, lava mask 0.10)"));
  }

  [Fact]
  public void FrostSwingCoolsLavaAndFreezesDeepWaterInFront()
  {
    var p = Spot(-7000f);
    var hm = Lava(p);
    var tip = p.Off(0f, 2f);
    LocalPlayer.transform.position = p;
    // Ground at 28 makes the water at the tip, 2 m ahead along a Transform's default forward (0,
    // 0, 1) and Attack's 2 m reach, deep enough to freeze.
    ZoneSystem.instance.m_groundHeight = 28f;
    try { Swing(LocalPlayer); }
    finally { ZoneSystem.instance.m_groundHeight = 30f; }
    Assert.Equal(0f, hm.GetVegetationMask(tip));
    Assert.Equal(tip.ToString(), IceSheet.s_sheets[^1].transform.position.ToString());
  }

  [Fact]
  public void SwingsFreezeNoShallowWaterAndCreaturesSwingsDoNothing()
  {
    var p = Spot(-7000f);
    var hm = Lava(p);
    int sheets = IceSheet.s_sheets.Count;
    var troll = Creature(p);
    ZoneSystem.instance.m_groundHeight = 28f;
    // This finally sets 29.8, not 30: it is the shallow ground the player's swing below must not
    // freeze; the next finally restores 30.
    try { Swing(troll); }
    finally { ZoneSystem.instance.m_groundHeight = 29.8f; }
    Assert.Equal(1f, hm.GetVegetationMask(p.Off(0f, 2f)));
    LocalPlayer.transform.position = p.Off(10f, 0f);
    try { Swing(LocalPlayer); }
    finally { ZoneSystem.instance.m_groundHeight = 30f; }
    Assert.Equal(sheets, IceSheet.s_sheets.Count);
  }

  private static Character Resisting(Modifier frost)
  {
    var c = Creature(Spot());
    c.m_damageModifiers.m_frost = frost;
    return c;
  }

  [Fact]
  public void ResistantCreaturesCanBeFrozenTheVeryResistantOnlyWhenSet()
  {
    Assert.True(FrostFreeze.CanFreeze(Resisting(Modifier.SlightlyResistant)));
    Assert.True(FrostFreeze.CanFreeze(Resisting(Modifier.Resistant)));
    Assert.False(FrostFreeze.CanFreeze(Resisting(Modifier.VeryResistant)));
    With("Frost", "FrostVeryResistantCanFreeze", true, () =>
      Assert.True(FrostFreeze.CanFreeze(Resisting(Modifier.VeryResistant))));
  }

  [Fact]
  public void ImmuneBossesPlayersFrozenAndThawedCreaturesKeepTheNo()
  {
    // Each of these has the Resistant modifier, which alone allows a freeze, so the refusal comes
    // from being a boss, already frozen, thawed or the player.
    var boss = Resisting(Modifier.Resistant);
    boss.m_boss = true;
    var frozen = Resisting(Modifier.Resistant);
    FrostFreeze.Freeze(frozen, 4f);
    var thawed = Resisting(Modifier.Resistant);
    FrostFreeze.Freeze(thawed, 4f);
    FrostFreeze.EndFreeze(thawed, true);
    LocalPlayer.m_damageModifiers.m_frost = Modifier.Resistant;
    try
    {
      Assert.All(new[] { Resisting(Modifier.Immune), boss, frozen, thawed, LocalPlayer },
        c => Assert.False(FrostFreeze.CanFreeze(c)));
    }
    finally { LocalPlayer.m_damageModifiers.m_frost = Modifier.Normal; }
  }

  [Fact]
  public void FrostPilingUpOnADryCreatureFreezesIt()
  {
    var c = Creature(Spot());
    c.Damage(Hit(new() { m_frost = 10f }));
    c.Damage(Hit(new() { m_frost = 10f }));
    Assert.False(Frozen(c));
    // The third 10 frost, at 30, freezes the dry creature for 4 s; no time passes, so ZNet time,
    // reckoned from Time.time, gives the exact tick count.
    c.Damage(Hit(new() { m_frost = 10f }));
    Assert.Equal(TimeSpan.FromSeconds(4).Ticks, FrozenUntil(c) - ZNet.instance.GetTime().Ticks);
  }

  [Fact]
  public void PileUpStartsOverAfterItsWindowAndAilmentStatsMakeFrostCountMore()
  {
    var c = Creature(Spot());
    c.Damage(Hit(new() { m_frost = 20f }));
    // Frame(6) ends the pile-up window; otherwise 20 + 20 = 40 would pass the 30 that froze in the
    // test above.
    Frame(6f);
    c.Damage(Hit(new() { m_frost = 20f }));
    Assert.False(Frozen(c));
    // The stat is stored under the slotted Frost subject, a StatSet key apart from Subjects.None.
    var frost = Subjects.Of(new[] { Subject.Frost }).Slotted();
    Progress.Current.Stats.Set(Stat.AilmentBuildPct, frost, 0.5f);
    try { c.Damage(Hit(new() { m_frost = 20f })); }
    finally { Progress.Current.Stats.Set(Stat.AilmentBuildPct, frost, 0f); }
    Assert.True(Frozen(c));
  }

  [Fact]
  public void WetCreatureThatDoesNotFreezeLogsTheReasonOncePerPrefabAndReason()
  {
    for (int i = 0; i < 2; i++)
    {
      // Two trolls of one prefab name, hit twice each, log their reason once.
      var troll = Creature(Spot(), 1000f, wet: true, name: "TrollWhy");
      troll.m_damageModifiers.m_frost = Modifier.VeryResistant;
      troll.Damage(Hit(new() { m_frost = 5f }));
      troll.Damage(Hit(new() { m_frost = 5f }));
    }
    Assert.Equal(1, Logged("Not frozen: TrollWhy - frost VeryResistant"));
    var boss = Creature(Spot(), 1000f, name: "TrollWhy");
    boss.m_boss = true;
    boss.Damage(Hit(new() { m_frost = 5f }));
    // One 5 frost on a dry boss leads to no freeze check, so nothing is logged.
    Assert.Equal(0, Logged("Not frozen: TrollWhy - boss"));
    // Rain is on for one hit only; with it the boss is judged and the FreezeBosses setting named
    // as the reason.
    EnvMan.s_raining = true;
    try { boss.Damage(Hit(new() { m_frost = 5f })); }
    finally { EnvMan.s_raining = false; }
    Assert.Equal(1, Logged("Not frozen: TrollWhy - boss (Elemental Effects' FreezeBosses)"));
  }

  [Fact]
  public void IceLastsItsShareOfTimeInTheAshlandsAndAllOfItElsewhere()
  {
    FrostIce.FreezeAt(Spot(-7000f));
    Assert.Equal(FrostIce.IceSeconds * 0.25f, IceSheet.s_sheets[^1].m_end - Time.time, 3);
    FrostIce.FreezeAt(Spot());
    Assert.Equal(FrostIce.IceSeconds, IceSheet.s_sheets[^1].m_end - Time.time, 3);
  }

  [Fact]
  public void PlayersFireThrowsEmbersOutsideTheAshlandsAndUnbuiltFiresNearItSpread()
  {
    var p = Spot();
    var biome = Heightmap.Biome.None;
    // The plugin's patch on CanSpawnCinder decides the answers below; biome is passed by reference
    // as the method needs.
    bool Embers(Transform t) => CinderSpawner.CanSpawnCinder(t, ref biome);
    Transform Fire(Vector3 at, long creator)
    {
      var go = new GameObject("fire_pit");
      go.transform.position = at;
      go.AddComponent<ZNetView>();
      go.AddComponent<Piece>().m_creator = creator;
      return go.transform;
    }
    // A fire shot throws embers only when the player owns it.
    Assert.False(Embers(Shot(new() { m_fire = 10f }, Creature(Spot()), at: p).transform));
    Assert.True(Embers(Shot(new() { m_fire = 10f }, at: p).transform));
    // A fire with a creator, one that was built, gives no embers even 6 m away; an unbuilt one at
    // 8 m does, and one at 19 m, beyond the reach of the player's fire at p, does not.
    Assert.False(Embers(Fire(p.Off(6f, 0f), 42L)));
    Assert.True(Embers(Fire(p.Off(8f, 0f), 0L)));
    Assert.False(Embers(Fire(p.Off(19f, 0f), 0L)));
    // After 91 s the player's fire no longer lets even a fire 3 m away spread.
    Frame(91f);
    Assert.False(Embers(Fire(p.Off(3f, 0f), 0L)));
  }
}
