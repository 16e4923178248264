namespace QualityOfRoR2.Expansion;

/// <summary>
/// Every bonus power. Roster entries come first, scepter then shard per survivor; the rest are
/// named only by the runtime and its rules.
/// </summary>
internal enum AncientPower {
    BreachRound, FlashTrail, FallingArrows, BlinkVolley, Execution, Ambush, Siege, ClusterFan, TurretRelay, RepairWard,
    ThermalShock, FrostGarden, ExposeBlade, BladeTrail, VineLink, RootWell, Gravity, MagneticHook, PlagueFan, PoisonTrail,
    TaserChain, Prism, MineEcho, VoidMagazine, VoidWake, SoulBond, SpiritWake, FullCourse, OilTrail, Faultline, StoneTrail,
    DroneSalvo, DroneGuard, Salvage, Vacuum, SoulReaping, SoulEdge, Bulwark, ShieldGuard, Crosscut,
    Sanctuary, VoidCommunion, Cooking, SoulHarvest, Fortress, BlinkEcho, PowderTrail, SoulTrail, Storm, Ricochet, BloodGarden
}
