/*
 * Maps a survivor body name to exactly two ancient power specs: the scepter power at index 0 and
 * the shard power at index 1. Find is the only lookup path. It returns null for an unlisted body
 * and never builds specs on demand. The table only carries identity and display text. The scaling
 * rules live in AncientPowerRules, and how each AncientPower is triggered is decided there by
 * OnCast and IsFan, not here.
 */
using System.Collections.Generic;

namespace QualityOfRoR2.Expansion {
  /// <summary>
  /// Static roster built once when the class is first touched. Nothing in it changes after
  /// initialization.
  /// </summary>
  internal static class AncientPowers {
    /// <summary>
    /// Short factory that keeps each roster entry on one line. It adds nothing beyond calling the
    /// AncientPowerSpec constructor.
    /// </summary>
    static AncientPowerSpec P(AncientPower p, string title, string detail) {
      return new AncientPowerSpec(p, title, detail);
    }
    /// <summary>
    /// Keys use ordinal comparison, so they are case-sensitive and must match the body name
    /// exactly. A name that still carries the "(Clone)" suffix will not match;
    /// AncientPowerRules.CanonicalBody strips it. Every entry holds two specs in scepter-then-shard
    /// order, and Find relies on that for index 1. Some AncientPower values appear under more than
    /// one body with different titles and text. Siege is listed for ToolbotBody and CaptainBody,
    /// and VoidWake for VoidSurvivorBody and HereticBody. The numbers in the detail strings are
    /// plain text and are never read by code. For example, the 12-drop and +4 turret caps here
    /// mirror SalvageDrops and ExtraTurrets, so the text must be edited by hand whenever those
    /// rules change.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, AncientPowerSpec[]> Roster =
      new Dictionary<string, AncientPowerSpec[]>(System.StringComparer.Ordinal) {
        ["CommandoBody"] = new AncientPowerSpec[] { P(AncientPower.BreachRound, "Breach Protocol", "Special hits fire a piercing follow-up through your aim line for 60% of the triggering hit. Pierces enemies up to 50m; one shot every 0.3s."), P(AncientPower.FlashTrail, "Flashstep", "Roll/Slide drops 3 delayed flash charges along your path. Each bursts for 120% damage and stuns in 4m.") },
        ["HuntressBody"] = new AncientPowerSpec[] { P(AncientPower.FallingArrows, "Moonfall", "Special hits call a volley of 3 seeking arrows from above, distributing them across enemies within 12m. Each arrow deals 160% damage; one volley every 0.8s."), P(AncientPower.BlinkVolley, "Parting Gift", "Blink immediately releases up to 3 seeking arrows toward different enemies within 35m. Each deals 180% damage; the native blink movement stays unchanged.") },
        ["Bandit2Body"] = new AncientPowerSpec[] { P(AncientPower.Execution, "Dead or Alive", "Revolver hits against enemies at or below 25% health deal a 300% damage execution strike. A revolver kill grants 8% maximum-health barrier; native revolver on-kill behavior is preserved. One trigger every 0.35s."), P(AncientPower.Ambush, "Dirty Tricks", "Smoke Bomb arms your next damaging hit within 5s: 300% bonus damage and 3s of native hemorrhage. It is consumed once, instead of repeating smoke explosions.") },
        ["ToolbotBody"] = new AncientPowerSpec[] { P(AncientPower.Siege, "Wrecking Crew", "Transport impacts create 3 delayed concussive blasts, each dealing 200% damage in 6m. One sequence per second."), P(AncientPower.ClusterFan, "Scrap Canister", "Blast Canister fires 2 additional native canisters in a fan at 45% damage each; extra copies strengthen the additional canisters.") },
        ["EngiBody"] = new AncientPowerSpec[] { P(AncientPower.TurretRelay, "Arc Network", "Each turret's fourth hit arcs to 2 nearby enemies for 180% damage. Gain +1 turret stock and deployment capacity per copy, capped at +4; arc damage keeps scaling."), P(AncientPower.RepairWard, "Field Workshop", "Utility activation creates a 12m repair ward at your position for 4s. Four pulses each heal allies for 2% maximum health and damage enemies for 100%.") },
        ["MageBody"] = new AncientPowerSpec[] { P(AncientPower.ThermalShock, "Thermal Shock", "Special hits prime an enemy for 4s and slow it. A second special hit detonates the primer for 300% damage and native freeze. One reaction every 0.6s."), P(AncientPower.FrostGarden, "Glacial Lattice", "Snapfreeze creates a second 8m frost zone at the aimed surface. Four pulses each deal 100% damage and freeze. One zone per second.") },
        ["MercBody"] = new AncientPowerSpec[] { P(AncientPower.ExposeBlade, "Judgment Cut", "Special hits mark enemies with Expose for 4s. A second special hit on your marked enemy adds a 250% damage finisher. One reaction every 0.8s."), P(AncientPower.BladeTrail, "Severing Wake", "Utility dashes leave 3 spectral cuts along your path, each dealing 140% damage and exposing enemies in 4m.") },
        ["TreebotBody"] = new AncientPowerSpec[] { P(AncientPower.VineLink, "Symbiosis", "Special hits root their victim for 2s and tether it to you for 6s. Your further hits against that victim heal you for 2% maximum health, at most once every 0.6s. One tether at a time."), P(AncientPower.RootWell, "Grasping Roots", "Utility activation creates an 8m root well ahead of you. Four pulses pull and root enemies, dealing 80% damage each.") },
        ["LoaderBody"] = new AncientPowerSpec[] { P(AncientPower.Gravity, "Singularity Knuckle", "Utility punches create a 10m gravity well at impact. Four pulses pull enemies inward and deal 160% damage each. One well per second."), P(AncientPower.MagneticHook, "Magnetic Anchor", "Grapple casts create a 7m magnetic well at the aimed surface (up to 35m). Three pulses pull nearby enemies for 90% damage each; your own grapple movement stays native.") },
        ["CrocoBody"] = new AncientPowerSpec[] { P(AncientPower.PlagueFan, "Pandemic", "Epidemic launches 2 extra native disease projectiles in a fan at 50% damage each. Extra copies strengthen the extra infections."), P(AncientPower.PoisonTrail, "Caustic Footprints", "Leap leaves 4 lingering venom bursts along your flight. Each deals 130% damage and applies native poison in 5m.") },
        ["CaptainBody"] = new AncientPowerSpec[] { P(AncientPower.Siege, "Orbital Crossfire", "Orbital strike hits call 4 delayed satellite blasts in a cross around the impact. Each deals 250% damage in 6m; one sequence per second."), P(AncientPower.TaserChain, "Circuit Breaker", "Power Tazer hits arc to 3 other enemies within 18m for 140% damage, stunning them. One chain every 0.5s.") },
        ["RailgunnerBody"] = new AncientPowerSpec[] { P(AncientPower.Prism, "Prismatic Payload", "Supercharge/Cryocharge shots split into 2 additional piercing rays at +/-6 degrees, each dealing 40% of the shot's damage. Cryo/weak-point behavior remains native."), P(AncientPower.MineEcho, "Aftershock Mine", "Utility activation leaves 3 delayed concussion echoes at the cast position. Each deals 150% damage and knocks enemies upward in 7m.") },
        ["VoidSurvivorBody"] = new AncientPowerSpec[] { P(AncientPower.VoidMagazine, "Rift Magazine", "Special activation empowers the next 4 primary hits within 10s. Each applies native Collapse and grants 2% maximum-health barrier. One empowered hit every 0.25s; native health and corruption costs remain."), P(AncientPower.VoidWake, "Event Horizon", "Trespass leaves a gravity echo at departure and arrival. Each deals 180% damage and pulls enemies within 7m.") },
        ["SeekerBody"] = new AncientPowerSpec[] { P(AncientPower.SoulBond, "Soul Bond", "Special activation links the lowest-health ally within 30m for 6s, or yourself when alone. Your hits heal the linked ally for 30% of damage dealt, capped at 5% of its maximum health every 0.5s. The link breaks beyond 40m; no free revive."), P(AncientPower.SpiritWake, "Soul Tether", "Utility movement leaves 3 spirit echoes. Each pulls enemies within 6m for 100% damage and heals nearby allies for 2% maximum health.") },
        ["ChefBody"] = new AncientPowerSpec[] { P(AncientPower.FullCourse, "Four Course Service", "Special activation prepares 4 follow-up hits within 10s: sear burns, sauce oils, tenderize stuns, and dessert heals you for 8% maximum health. Bonus damage rises from 120% to 300%; one course every 0.35s."), P(AncientPower.OilTrail, "Hot Skillet", "Utility movement leaves 4 burning oil patches along your path. Each deals 110% damage and oils enemies within 5m.") },
        ["FalseSonBody"] = new AncientPowerSpec[] { P(AncientPower.Faultline, "Solar Fault", "Special hits open a line of 4 delayed fissures beyond the victim. Each erupts for 200% damage in 5m, knocking enemies upward. One sequence per second."), P(AncientPower.StoneTrail, "Stone Sentinels", "Utility movement leaves 3 stone echoes. Each erupts for 150% damage, slowing and knocking up enemies in 5m.") },
        ["DroneTechBody"] = new AncientPowerSpec[] { P(AncientPower.DroneSalvo, "Coordinated Barrage", "Special commands open a 4s crossfire window. Up to 4 owned nearby drones fire an extra seeking 160% damage missile each second. Requires an enemy within 35m; no extra drones are spawned."), P(AncientPower.DroneGuard, "Escort Formation", "Utility activation creates 3 protective pulses along your route. Each gives nearby allies 4% maximum-health barrier and intercepts up to 12 enemy projectiles within 7m.") },
        ["DrifterBody"] = new AncientPowerSpec[] { P(AncientPower.Salvage, "Loaded Bag", "Salvage drops 2 extra native temporary items per copy, capped at 12 total drops. Tinker additionally grants 1 temporary common item per copy, capped at 4. Both abilities spill 3 shrapnel bursts for 150% damage in 8m; their damage keeps scaling after the drop caps."), P(AncientPower.Vacuum, "Vacuum Chamber", "Utility activation forms an 8m chamber ahead of you. Four pulses pull enemies together and deal 100% damage. Native bag contents and recycle choices stay intact.") },
        ["AcolyteBody"] = new AncientPowerSpec[] { P(AncientPower.SoulReaping, "Reaper Covenant", "Special activation opens a 6s harvest window. Your hits mark up to 16 victims for 6s. When a marked victim dies, gain 8% maximum-health barrier and launch a seeking soul missile for 200% damage toward an enemy within 25m. At most 2 souls per second; healing restrictions remain."), P(AncientPower.SoulEdge, "Soulglass Edge", "Utility activation empowers your next 3 hits within 4s. Each adds a 130% damage soul cut and grants 3% maximum-health barrier, at most once every 0.3s.") },
        ["Enforcer2Body"] = new AncientPowerSpec[] { P(AncientPower.Bulwark, "Return to Sender", "Special activation raises a directional guard for 4s. It intercepts up to 12 hostile projectiles within 10m in front of you. Each interception group returns a 160% damage seeking counter-shot; checks occur every 0.4s."), P(AncientPower.ShieldGuard, "Phalanx", "Utility activation deploys 3 projectile-interception pulses along your route. Each removes up to 12 hostile projectiles within 7m and grants nearby allies 4% maximum-health barrier.") },
        ["HereticBody"] = new AncientPowerSpec[] { P(AncientPower.Crosscut, "Ruinous Echo", "Special hits cause 3 delayed ruin echoes, each dealing 160% damage within 4m. One sequence every 0.8s."), P(AncientPower.VoidWake, "Vanishing Wake", "Shadowfade leaves a gravity echo at departure and arrival, each dealing 180% damage and pulling enemies within 7m.") }
      };
    /// <summary>
    /// The body's scepter spec, or its shard spec (the second) when shard is set. Null for a body
    /// the roster does not list.
    /// </summary>
    internal static AncientPowerSpec Find(string body, bool shard) {
      // The shard flag picks index 1, otherwise index 0. A null body throws from
      // Dictionary.TryGetValue rather than returning null.
      return Roster.TryGetValue(body, out var specs) ? specs[shard ? 1 : 0] : null;
    }
  }
}
