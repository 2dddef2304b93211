/*
 * Xunit checks of what loading the plugin has already left behind when these tests run: the saved
 * settings file, the methods patched under the Harmony id "elementalbridge", settings carried over
 * from an older file and the projectile prefabs linked at load, each also seen in the log.
 */
using System.IO;
using System.Linq;
using ElementalEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static World;

public class LoadTests
{
  [Fact]
  public void LoadSavesEverySettingAndPatchesTheGame()
  {
    string cfg = File.ReadAllText(Bridge.Config.ConfigFilePath);
    // Save writes one "Key = Value" line per bound entry, so this counts the settings bound at
    // load.
    Assert.Equal(75, cfg.Split('\n').Count(l => l.Contains(" = ")));
    Assert.Contains("ArcTargets = 4", cfg);
    Assert.Contains("IceSoaks = Blunt, Slash, Pierce", cfg);
    // Filtering by owner leaves out the "tests" prefix WorldTests puts on Projectile.OnHit; OnHit
    // stays listed because the plugin patches it as well.
    var patched = Harmony.GetAllPatchedMethods()
      .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("elementalbridge"))
      .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
    Assert.Equal(new[] { "Attack.DoMeleeAttack", "Character.AddFrostDamage", "Character.Damage",
      "Character.RPC_Damage", "CinderSpawner.CanSpawnCinder", "FrostFreeze.CanFreeze", "IceSheet.SetEnd",
      "Projectile.OnHit", "Projectile.Setup" }, patched);
    Assert.Equal(1, Logged("ElementalBridge loaded."));
  }

  [Fact]
  public void OldSettingsFileIsCarriedOverAndUsed()
  {
    Assert.Equal(1, Logged("Settings carried over from gallebex.elementalbridge.cfg."));
    Assert.Contains("IceLifeDeepNorth = 2", File.ReadAllText(Bridge.Config.ConfigFilePath));
    FrostIce.FreezeAt(Spot(7000f));
    // The sheet lasts twice IceSeconds, so the carried-over 2 is the value in use.
    Assert.Equal(FrostIce.IceSeconds * 2f, IceSheet.s_sheets[^1].m_end - Time.time, 3);
  }

  [Fact]
  public void LinkHooksFrostAndFireProjectilesIntoElementalEffects()
  {
    Assert.Equal(1, Logged("Path of Valheiman found"));
    Assert.NotNull(FrostPrefab.GetComponent<FrostShard>());
    Assert.Null(FirePrefab.GetComponent<FrostShard>());
    Assert.Contains("staff_fireball_projectile", FireFuel._projectiles);
    Assert.DoesNotContain("staff_iceshard_projectile", FireFuel._projectiles);
    Assert.Equal(1, Logged("+1 frost projectiles freeze water (staff_iceshard_projectile)"));
  }
}
