/*
 * Xunit checks of how the plugin changes damage, compared by the health a creature loses:
 * lightning on wet creatures, physical damage soaked by ice until it shatters, thaws or melts, and
 * fire eating armour as Path of Valheiman corrosion or as weakness. Creatures come from World's
 * helpers, and Frame steps the clock past cooldowns and durations. Stats set on Progress.Current
 * are put back in finally blocks because that object is shared by every later test. Settings are
 * changed only for the callback given to With.
 */
using System.Linq;
using ElementalEffects;
using PassiveTree;
using Xunit;
using static World;

public class DamageTests
{
  [Fact]
  public void LightningOnWetCreatureAddsBonusAndArcsWithCooldownAndWetEffectStat()
  {
    var p = Spot();
    // 500 health keeps the target alive through hits costing 60 + 40 + 70 = 170; with 100 it would
    // reach 0 after two, and RPC_Damage ignores a dead creature.
    var target = Creature(p, 500f, wet: true);
    var near = Creature(p.Off(3f, 0f), wet: true);
    // 60 is the 40 lightning plus a 20 wet bonus; the wet creature 3 m away takes a 20 arc and
    // drops to 80.
    Assert.Equal(60f, Lost(target, Hit(new() { m_lightning = 40f })), 3);
    Assert.Equal(80f, near.GetHealth(), 3);
    Assert.Equal(1, Logged($"[effect] vfx_lightning_hit(Clone) at {near.GetCenterPoint():F1}"));
    Assert.Equal(1, Logged($"[effect] vfx_lightning_hit(Clone) at {target.GetCenterPoint():F1}"));
    // within the cooldown: no bonus, no arc
    Assert.Equal(40f, Lost(target, Hit(new() { m_lightning = 40f })), 3);
    Assert.Equal(80f, near.GetHealth(), 3);
    Progress.Current.Stats.Set(Stat.WetEffectPct, Subjects.None, 0.5f);
    try
    {
      Frame(0.5f);
      // 70 = 40 + 30: the 20 bonus grows by half with WetEffectPct 0.5.
      Assert.Equal(70f, Lost(target, Hit(new() { m_lightning = 40f })), 3);
    }
    finally { Progress.Current.Stats.Set(Stat.WetEffectPct, Subjects.None, 0f); }
  }

  [Fact]
  public void ArcsReachTheNearestWetEnemiesInReachAndDoNotChain()
  {
    With("Electro", "ArcTargets", 1, () =>
    {
      var p = Spot();
      var target = Creature(p, wet: true);
      var farther = Creature(p.Off(4f, 0f), wet: true);
      var nearest = Creature(p.Off(0f, 2f), wet: true);
      target.Damage(Hit(new() { m_lightning = 40f }));
      // farther is √20 ≈ 4.5 m from nearest, inside the 6 m reach, so its full 100 also shows the
      // arc went no further.
      Assert.Equal(new[] { 100f, 80f }, new[] { farther.GetHealth(), nearest.GetHealth() });
    });
    var q = Spot();
    var inWater = Creature(q);
    // inWater is not marked wet: being in water alone is enough for the hit to arc.
    inWater.m_inWater = true;
    var swimmer = Creature(q.Off(10f, 0f));
    swimmer.m_swimming = true;
    var wetOutOfReach = Creature(q.Off(0f, 10f), wet: true);
    var tamed = Creature(q.Off(-3f, 0f), wet: true);
    tamed.m_tamed = true;
    var wetNear = Creature(q.Off(0f, -3f), wet: true);
    inWater.Damage(Hit(new() { m_lightning = 40f }));
    // through water 12 m, else 6; tamed spared; the arc on a wet creature sets off no shock of its own
    Assert.Equal(new[] { 80f, 100f, 100f, 80f },
      new[] { swimmer, wetOutOfReach, tamed, wetNear }.Select(c => c.GetHealth()));
  }

  [Fact]
  public void FrozenCreatureSoaksPhysicalDamageUntilTheIceShatters()
  {
    var c = Creature(Spot());
    FrostFreeze.Freeze(c, 4f);
    Assert.Equal(0f, Lost(c, Hit(new() { m_slash = 20f })));
    // 40 soaked passes the ice's 30: it lands as frost, with 8% of max health as the bonus
    Assert.Equal(48f, Lost(c, Hit(new() { m_slash = 20f })), 3);
    Assert.False(Frozen(c));
  }

  [Fact]
  public void ArcsLandedInsideTheBreakingHitLeaveItsReleaseInPlace()
  {
    var p = Spot();
    var c = Creature(p, wet: true);
    var near = Creature(p.Off(2f, 0f), wet: true);
    FrostFreeze.Freeze(c, 30f);
    Assert.Equal(0f, Lost(c, Hit(new() { m_slash = 20f })));
    // 40 released and the 8 bonus, with 10 lightning and its 5 wet-shock bonus
    Assert.Equal(63f, Lost(c, Hit(new() { m_lightning = 10f, m_slash = 20f })), 3);
    Assert.False(Frozen(c));
    // near loses 5, half the 10 lightning, just as the 40 hit gave a 20 arc in the first test.
    Assert.Equal(95f, near.GetHealth(), 3);
  }

  [Fact]
  public void FireThawCarriesTheReleaseAndANewFreezeStartsANewSoak()
  {
    var c = Creature(Spot());
    FrostFreeze.Freeze(c, 4f);
    Assert.Equal(0f, Lost(c, Hit(new() { m_slash = 10f })));
    // Fire thaws the ice: 15 is the 10 released plus the 5 fire, with no 8% bonus.
    Assert.Equal(15f, Lost(c, Hit(new() { m_fire = 5f })), 3);
    var d = Creature(Spot());
    FrostFreeze.Freeze(d, 4f);
    Assert.Equal(0f, Lost(d, Hit(new() { m_slash = 20f })));
    Frame(1f);
    FrostFreeze.Freeze(d, 4f);
    Assert.Equal(0f, Lost(d, Hit(new() { m_slash = 20f })));
    // 43 = 20 + 15 soaked under the new freeze, past 30, plus the 8 bonus; the 20 soaked before
    // the refreeze is no part of this release.
    Assert.Equal(43f, Lost(d, Hit(new() { m_slash = 15f })), 3);
  }

  [Fact]
  public void IceThatMeltsByItselfReleasesTheSoakedDamage()
  {
    var c = Creature(Spot());
    FrostFreeze.Freeze(c, 1f);
    Assert.Equal(0f, Lost(c, Hit(new() { m_blunt = 20f })));
    Frame(0.5f);
    Assert.Equal(100f, c.GetHealth());
    // At 1.5 s the 1 s ice has melted and the held 20 lands, with no bonus.
    Frame(1f);
    Assert.Equal(80f, c.GetHealth(), 3);
  }

  [Fact]
  public void FireHitsEatArmourAsCorrosionOrAsWeakness()
  {
    var c = Creature(Spot(), 1000f);
    c.Damage(Hit(new() { m_fire = 10f }));
    Assert.Equal(0.1f, PassiveTree.Corrosion.On(c), 3);
    With("Fire", "UsePathOfValheimanCorrosion", false, () =>
    {
      var d = Creature(Spot(), 1000f);
      d.Damage(Hit(new() { m_fire = 10f }));
      // Weakness instead: 100 slash costs 105, 5% more.
      Assert.Equal(105f, Lost(d, Hit(new() { m_slash = 100f })), 3);
    });
  }

  [Fact]
  public void WeaknessStacksOncePerCooldownUpToItsCapAndExpires()
  {
    With("Fire", "UsePathOfValheimanCorrosion", false, () =>
    {
      var c = Creature(Spot(), 5000f);
      // Three hits at one moment, the third from another creature, add a single stack.
      c.Damage(Hit(new() { m_fire = 10f }));
      c.Damage(Hit(new() { m_fire = 10f }));
      c.Damage(Hit(new() { m_fire = 10f }, Creature(Spot())));
      Assert.Equal(105f, Lost(c, Hit(new() { m_slash = 100f })), 3);
      // Eight more hits 0.6 s apart would make nine 5% stacks, 45%; 130 shows weakness stops at
      // 30%.
      for (int i = 0; i < 8; i++) { Frame(0.6f); c.Damage(Hit(new() { m_fire = 10f })); }
      Assert.Equal(130f, Lost(c, Hit(new() { m_slash = 100f })), 3);
      Frame(9f);
      Assert.Equal(100f, Lost(c, Hit(new() { m_slash = 100f })), 3);
    });
  }

  [Fact]
  public void CorrosionGrowsWithAilmentStatsAndStopsAtItsCap()
  {
    var c = Creature(Spot(), 1000f);
    // AilmentBuildPct 1 doubles one hit's corrosion from 0.1 to 0.2.
    Progress.Current.Stats.Set(Stat.AilmentBuildPct, Subjects.None, 1f);
    try
    {
      c.Damage(Hit(new() { m_fire = 10f }));
      Assert.Equal(0.2f, PassiveTree.Corrosion.On(c), 3);
      // Four hits would reach 0.8; corrosion stops at 0.5.
      for (int i = 0; i < 3; i++) { Frame(0.6f); c.Damage(Hit(new() { m_fire = 10f })); }
      Assert.Equal(0.5f, PassiveTree.Corrosion.On(c), 3);
    }
    finally { Progress.Current.Stats.Set(Stat.AilmentBuildPct, Subjects.None, 0f); }
  }
}
