/*
 * Pure stack-scaling and classification rules for the ancient powers. Stack counts are clamped
 * before any arithmetic, so large or negative counts give bounded results. CanonicalBody reduces a
 * spawned object's name to the body key that AncientPowers.Roster uses. CanProc screens hits
 * before a power reacts. IsFan and OnCast sort a power into the kind of trigger it needs.
 */
using System;

namespace QualityOfRoR2.Expansion {
  internal static class AncientPowerRules {
    /// <summary>
    /// Linear growth from 1 at one stack: each extra stack adds 0.35, or 0.2 for a shard. For
    /// example, 3 stacks give 1.7, or 1.4 with a shard. Zero or negative stacks give 0, and stacks
    /// above 10000 count as 10000.
    /// </summary>
    internal static float Strength(int stacks, bool shard = false) {
      return stacks <= 0 ? 0f : 1f + (shard ? .2f : .35f) * (Math.Min(stacks, 10000) - 1);
    }
    /// <summary>
    /// Cooldown multiplier that shrinks hyperbolically. For example, 3 stacks give 1/(1+0.4) ≈
    /// 0.714. One stack or fewer leaves the cooldown unchanged at 1.
    /// </summary>
    internal static float AdapterCooldown(int stacks) {
      return stacks <= 1 ? 1f : 1f / (1f + .2f * (Math.Min(stacks, 10000) - 1));
    }

    internal static int ExtraTurrets(int stacks) {
      return stacks <= 0 ? 0 : Math.Min(stacks, 4);
    }

    /// <summary>
    /// The arithmetic is done in long, so doubling a huge stack count cannot overflow. Each stack
    /// adds 2 drops to a base of 4, capped at 12. For example, 3 stacks give 10, and 4 or more give
    /// 12; negative stacks give 4.
    /// </summary>
    internal static int SalvageDrops(int stacks) {
      return 4 + (int)Math.Min(8L, Math.Max(0L, stacks) * 2L);
    }

    /// <summary>
    /// Removes one trailing "(Clone)", which is 7 characters, using an ordinal match. Null or empty
    /// input becomes "" instead of throwing.
    /// </summary>
    internal static string CanonicalBody(string name) {
      return string.IsNullOrEmpty(name) ? "" : !name.EndsWith("(Clone)", StringComparison.Ordinal) ? name : name.Substring(0, name.Length - 7);
    }

    /// <summary>
    /// A hit must have a positive proc coefficient, must not be rejected, and must have finite
    /// positive damage.
    /// </summary>
    internal static bool CanProc(float proc, bool rejected, float damage) {
      return proc > 0f && !rejected && damage > 0f && !float.IsNaN(damage) && !float.IsInfinity(damage);
    }

    internal static bool IsFan(AncientPower power) {
      return power == AncientPower.PlagueFan || power == AncientPower.ClusterFan;
    }

    /// <summary>
    /// Every power named in either case group returns true. Any power not listed, including the
    /// fans and the hit-triggered powers, falls to false.
    /// </summary>
    internal static bool OnCast(AncientPower power) {
      switch (power) {
        case AncientPower.VoidMagazine:
        case AncientPower.SoulBond:
        case AncientPower.FullCourse:
        case AncientPower.SoulReaping:
        case AncientPower.Ambush:
        case AncientPower.BlinkVolley:
        case AncientPower.SoulEdge:
        case AncientPower.Bulwark:
          return true;
        case AncientPower.Sanctuary:
        case AncientPower.VoidCommunion:
        case AncientPower.Cooking:
        case AncientPower.DroneSalvo:
        case AncientPower.SoulHarvest:
        case AncientPower.Fortress:
        case AncientPower.FlashTrail:
        case AncientPower.BlinkEcho:
        case AncientPower.PowderTrail:
        case AncientPower.RepairWard:
        case AncientPower.FrostGarden:
        case AncientPower.BladeTrail:
        case AncientPower.RootWell:
        case AncientPower.MagneticHook:
        case AncientPower.PoisonTrail:
        case AncientPower.MineEcho:
        case AncientPower.VoidWake:
        case AncientPower.SpiritWake:
        case AncientPower.OilTrail:
        case AncientPower.StoneTrail:
        case AncientPower.DroneGuard:
        case AncientPower.Vacuum:
        case AncientPower.SoulTrail:
        case AncientPower.ShieldGuard:
          return true;
        default:
          return false;
      }
    }
  }
}
