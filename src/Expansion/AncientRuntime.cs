/*
 * Runs server-side power effects for character bodies whose skill upgrades map to an ancient
 * power: player bodies through Attach, and engineer turrets for the relay. Skill activations
 * arrive through onSkillActivatedServer into Activated, and hits the body deals arrive through the
 * static OnDamage. Both check Available for the regular slot and the shard slot, then queue timed
 * area pulses, arm a time-limited empower window, or apply an immediate on-hit effect. FixedUpdate
 * drains the pulse queue through Emit and, through TickTransformations, expires windows and
 * reaction marks. Cooldowns, windows and marks use Time.fixedTime and live on each component, so
 * each body keeps its own state.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace QualityOfRoR2.Expansion
{
    internal sealed partial class AncientRuntime : MonoBehaviour
    {
        /// <summary>
        /// One queued area effect. Position is where the next emission lands, Step is added after
        /// each emission, Left counts the emissions still to come and Next is the fixed time of the
        /// next one. Follow re-centres the pulse on the body, and Plant spawns a delayed child
        /// pulse instead of emitting.
        /// </summary>
        private sealed class Pulse
        {
            internal AncientPower Power; internal Vector3 Position, Step;
            /// <summary>
            /// Damage multiplies the owner's base damage, while Heal and Barrier are fractions of
            /// each ally's max health; Strength scales all three.
            /// </summary>
            internal float Next, Interval, Radius, Damage, Heal, Barrier, Strength;
            internal int Left; internal bool Follow, Shard, Plant;
            internal DamageType Flags;
        }
        /// <summary>
        /// A time-limited empowered state armed by a cast. It lapses at Until or when its Left
        /// charges run out. Next spaces its procs, Step advances staged effects, and Ally holds the
        /// bonded health component for SoulBond.
        /// </summary>
        private sealed class Empower { internal float Until, Strength, Next; internal int Left, Step; internal bool Shard; internal HealthComponent Ally; }
        /// <summary>
        /// Pending pulses, capped at 12 by Add; anything queued past the cap is dropped.
        /// </summary>
        private readonly List<Pulse> pulses = new List<Pulse>(12);
        /// <summary>
        /// The next fixed time at which each power may fire again, shared between the cast and hit
        /// triggers of the same power.
        /// </summary>
        private readonly Dictionary<AncientPower, float> cooldowns = new Dictionary<AncientPower, float>();
        /// <summary>
        /// The search and the hits buffer are shared by every Targets call, and each call clears
        /// and refills hits.
        /// </summary>
        private CharacterBody body; private readonly BullseyeSearch search = new BullseyeSearch(); private readonly List<HurtBox> hits = new List<HurtBox>(32);
        private readonly Dictionary<AncientPower, Empower> empowers = new Dictionary<AncientPower, Empower>();
        /// <summary>
        /// Victims marked by ThermalShock, ExposeBlade or SoulReaping, mapped to the fixed time
        /// their mark expires; new marks stop at 16 entries.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> reactionMarks = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// cookingUntil ends the window opened by casting Cooking; turretHits counts an engineer
        /// turret's qualifying hits so that every fourth can relay.
        /// </summary>
        private float cookingUntil; private int turretHits; private bool subscribed;
        /// <summary>
        /// The VineLink target and its expiry, plus spacing times for vine heals, reaping payouts
        /// and the throttled transformation tick.
        /// </summary>
        private HealthComponent vineTarget; private float vineUntil, nextVine, nextSoul, nextReactionTick;
        /// <summary>
        /// True only while the plugin instance exists, is active and enabled, and reports the
        /// ancient feature as active.
        /// </summary>
        internal static bool Enabled => QualityPlugin.Instance && QualityPlugin.Instance.isActiveAndEnabled && QualityPlugin.Instance.AncientActive;
        /// <summary>
        /// Adds the component only on the server, only to player-controlled bodies that have a
        /// regular-slot power spec, and never twice.
        /// </summary>
        internal static void Attach(CharacterBody body)
        {
            if (!Enabled || !NetworkServer.active || !body || !body.isPlayerControlled || AncientPowers.Find(AncientUpgrades.BodyName(body), false) == null) return;
            if (!body.GetComponent<AncientRuntime>()) body.gameObject.AddComponent<AncientRuntime>();
        }
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // The skill hook is added only on the server; subscribed records this so OnDestroy
            // unhooks only what was hooked.
            if (body && NetworkServer.active) { body.onSkillActivatedServer += Activated; subscribed = true; }
        }
        private void OnDestroy() { if (subscribed && body) body.onSkillActivatedServer -= Activated; }
        /// <summary>
        /// Per-power cooldown gate. It returns false while the stored time is still ahead;
        /// otherwise it stamps the next allowed time and returns true. For example, Ready(p, 2) at
        /// time 10 passes and blocks until 12, and a blocked call does not extend the wait.
        /// </summary>
        private bool Ready(AncientPower power, float seconds)
        {
            if (cooldowns.TryGetValue(power, out float next) && Time.fixedTime < next) return false;
            cooldowns[power] = Time.fixedTime + seconds; return true;
        }
        /// <summary>
        /// Resolves the power for one slot, with the shard flag picking the second slot. It fails
        /// when the feature is off, the body has no upgrades for that slot, an external owner holds
        /// the regular slot, the slot's skill is unsupported, or no spec exists for the body name.
        /// spec and count are meaningful only when it returns true.
        /// </summary>
        internal static bool Available(CharacterBody body, bool shard, out AncientPowerSpec spec, out int count)
        {
            spec = null; count = 0;
            if (!Enabled || !body) return false;
            count = AncientUpgrades.Count(body, shard); if (count <= 0) return false;
            if (!shard && AncientUpgrades.ExternalOwns(body)) return false;
            if (!AncientUpgrades.Supported(body, AncientUpgrades.Skill(body, shard), shard)) return false;
            spec = AncientPowers.Find(AncientUpgrades.BodyName(body), shard); return spec != null;
        }
        private void Activated(GenericSkill skill)
        {
            if (!Enabled || !NetworkServer.active || !body || !skill) return;
            // Slot 0 is the regular upgrade and slot 1 the shard upgrade; each slot is checked on
            // its own against the activated skill.
            for (int slot = 0; slot < 2; slot++)
            {
                bool shard = slot == 1; if (skill != AncientUpgrades.Skill(body, shard) || !Available(body, shard, out AncientPowerSpec spec, out int count)) continue;
                // Skills whose definition consumes no stock are skipped, so those activations
                // trigger no power.
                if (skill.skillDef && skill.skillDef.stockToConsume <= 0) continue;
                AncientPower power = spec.Power;
                if (power == AncientPower.Salvage)
                {
                    string activationState = skill.skillDef.activationState.stateType?.FullName ?? "";
                    // Salvage has a 2 second cooldown and queues a non-following pulse at the
                    // body; its strength is computed with the shard flag forced off.
                    if (!Ready(power, 2f)) continue; Add(power, body.corePosition, 8f, 1.5f, 3, .35f, AncientPowerRules.Strength(count, false), false);
                    // Only when the activation state is CastTinker. It grants up to min(4, count)
                    // temporary tier-1 items, each drawn from the run's treasure RNG; a pickup
                    // with no item index is skipped.
                    if (activationState.EndsWith(".CastTinker", StringComparison.Ordinal) && Run.instance && body.inventory)
                    {
                        List<PickupIndex> pool = Run.instance.availableTier1DropList;
                        // An empty tier-1 list grants nothing instead of indexing an empty pool.
                        if (pool.Count > 0) for (int grant = 0; grant < Math.Min(4, count); grant++)
                            {
                                PickupDef pickup = PickupCatalog.GetPickupDef(pool[Run.instance.treasureRng.RangeInt(0, pool.Count)]);
                                if (pickup != null && pickup.itemIndex != ItemIndex.None) body.inventory.GiveItemTemp(pickup.itemIndex, 1f);
                            }
                    }
                }
                else if (!AncientPowerRules.OnCast(power)) continue;
                else
                {
                // SoulHarvest and Fortress use a 4 second cooldown and every other cast power 1
                // second; a blocked cast does nothing for this activation.
                if (!Ready(power, power == AncientPower.SoulHarvest || power == AncientPower.Fortress ? 4f : 1f)) continue;
                // Casting Cooking only opens a 10 second window; OnDamage fires the burst later,
                // on the next skill hit.
                if (power == AncientPower.Cooking) { cookingUntil = Time.fixedTime + 10f; continue; }
                    float s = AncientPowerRules.Strength(count, shard);
                    // Powers that arm an empower window or fire instantly are handled by
                    // ActivateTransformation and never queue pulses.
                    if (ActivateTransformation(power, shard, s)) continue;
                    // Each Add call passes radius, damage multiplier, emission count and interval
                    // in that order. For example, Sanctuary emits 4 times, 1 second apart, in a 12
                    // unit radius at 1.4 times base damage, healing allies 3% of max health times
                    // strength.
                    switch (power)
                    {
                        case AncientPower.Sanctuary: Add(power, body.corePosition, 12f, 1.4f, 4, 1f, s, shard, heal: .03f, flags: DamageType.SlowOnHit); break;
                        case AncientPower.VoidCommunion: Add(power, body.corePosition, 12f, 1.2f, 4, 1f, s, shard, heal: .02f, barrier: .02f); break;
                        // DroneSalvo's radius only sizes the effect; its emissions go through
                        // DroneCrossfire, which uses its own range and damage.
                        case AncientPower.DroneSalvo: Add(power, body.corePosition, 35f, 1.6f, 4, 1f, s, shard, true); break;
                        case AncientPower.SoulHarvest: Add(power, body.corePosition, 9f, 1.8f, 4, 1f, s, shard, true); break;
                        case AncientPower.Fortress: Add(power, body.corePosition, 10f, 1.6f, 4, 1f, s, shard, barrier: .02f, flags: DamageType.SlowOnHit); break;
                        case AncientPower.FlashTrail: Add(power, body.corePosition, 4f, 1.2f, 3, .35f, s, shard, true, delay: .35f, flags: DamageType.Stun1s); break;
                        case AncientPower.BlinkEcho: case AncientPower.VoidWake:
                            // Echo powers queue two one-shot pulses: one fixed at the cast point
                            // after 0.2 seconds, and one that follows the body after 0.7 seconds.
                            Add(power, body.corePosition, power == AncientPower.BlinkEcho ? 6 : 7, 1.8f, 1, 1f, s, shard, delay: .2f, flags: DamageType.SlowOnHit);
                            Add(power, body.corePosition, power == AncientPower.BlinkEcho ? 6 : 7, 1.8f, 1, 1f, s, shard, true, delay: .7f, flags: DamageType.SlowOnHit);
                            break;
                        // PowderTrail plants: each of its 3 emissions drops a one-shot pulse at
                        // the body's position that goes off a second later.
                        case AncientPower.PowderTrail: Add(power, body.corePosition, 5f, 1.8f, 3, .35f, s, shard, true, plant: true); break;
                        case AncientPower.RepairWard: Add(power, body.corePosition, 12f, 1f, 4, 1f, s, shard, heal: .02f); break;
                        // Aimed powers land where the aim ray hits world geometry, or at the ray's
                        // full length when nothing is hit.
                        case AncientPower.FrostGarden: Add(power, AimPoint(30f), 8f, 1f, 4, .6f, s, shard, delay: .4f, flags: DamageType.ClayGoo); break;
                        case AncientPower.BladeTrail: Add(power, body.corePosition, 4f, 1.4f, 3, .3f, s, shard, true, delay: .25f); break;
                        case AncientPower.RootWell: Add(power, AimPoint(12f), 8f, .8f, 4, .6f, s, shard); break;
                        case AncientPower.MagneticHook: Add(power, AimPoint(35f), 7f, .9f, 3, .5f, s, shard, delay: .3f); break;
                        case AncientPower.PoisonTrail: Add(power, body.corePosition, 5f, 1.3f, 4, .5f, s, shard, true, delay: .5f); break;
                        case AncientPower.MineEcho: Add(power, body.corePosition, 7f, 1.5f, 3, .6f, s, shard, delay: .6f); break;
                        // The positional .02 here is the heal fraction.
                        case AncientPower.SpiritWake: Add(power, body.corePosition, 6f, 1f, 3, .6f, s, shard, true, .02f, delay: .5f); break;
                        case AncientPower.OilTrail: Add(power, body.corePosition, 5f, 1.1f, 4, .45f, s, shard, true, delay: .3f); break;
                        case AncientPower.StoneTrail: Add(power, body.corePosition, 5f, 1.5f, 3, .35f, s, shard, true, delay: .3f, flags: DamageType.SlowOnHit); break;
                        // Guard powers deal no damage (multiplier 0); their emissions only
                        // intercept projectiles and add barrier.
                        case AncientPower.DroneGuard: case AncientPower.ShieldGuard: Add(power, body.corePosition, 7f, 0, 3, .6f, s, shard, true, barrier: .04f); break;
                        case AncientPower.Vacuum: Add(power, AimPoint(12f), 8f, 1f, 4, .6f, s, shard); break;
                        case AncientPower.SoulTrail: Add(power, body.corePosition, 5f, 1.3f, 3, .35f, s, shard, true, delay: .3f); break;
                    }
                }
            }
        }
        private Vector3 AimPoint(float distance)
        {
            // Without an input bank the body's core is used as the aim point.
            InputBankTest input = body.inputBank; if (!input) return body.corePosition;
            Ray ray = new Ray(input.aimOrigin, input.aimDirection);
            // Trigger colliders are ignored, and only the world layer stops the ray.
            return Physics.Raycast(ray, out RaycastHit hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : ray.GetPoint(distance);
        }
        /// <summary>
        /// Queues a pulse whose first emission comes delay seconds from now, with later emissions
        /// spaced by interval. When 12 pulses are already pending, the request is silently dropped.
        /// </summary>
        private void Add(AncientPower power, Vector3 position, float radius, float damage, int count, float interval, float strength, bool shard, bool follow = false, float heal = 0, float barrier = 0, float delay = 0, DamageType flags = 0, Vector3 step = default, bool plant = false)
        {
            if (pulses.Count >= 12) return;
            pulses.Add(new Pulse { Power = power, Position = position, Step = step, Next = Time.fixedTime + delay, Interval = interval, Radius = radius, Damage = damage, Left = count, Strength = strength, Follow = follow, Heal = heal, Barrier = barrier, Flags = flags, Shard = shard, Plant = plant });
        }
        private void FixedUpdate()
        {
            // Off the server, when the feature is disabled, or once the body is dead, all pending
            // pulses are discarded, not paused.
            if (!NetworkServer.active || !Enabled || !body || !body.healthComponent || !body.healthComponent.alive) { pulses.Clear(); return; }
            // At most 4 pulses emit per physics tick. Pulses not yet due do not count toward that
            // cap, and pulses beyond it wait for a later tick.
            TickTransformations(); int emitted = 0;
            // Walking backwards lets RemoveAt drop the current pulse safely. A child pulse
            // appended by a plant lands past the current index, so the loop does not reach it
            // until the next tick.
            for (int i = pulses.Count - 1; i >= 0 && emitted < 4; i--)
            {
                // A pulse is cancelled once its slot loses its upgrades, or, for a regular-slot
                // pulse, once an external owner takes over.
                Pulse pulse = pulses[i]; if (AncientUpgrades.Count(body, pulse.Shard) <= 0 || (!pulse.Shard && AncientUpgrades.ExternalOwns(body))) { pulses.RemoveAt(i); continue; }
                if (Time.fixedTime < pulse.Next) continue; emitted++;
                if (pulse.Follow) pulse.Position = body.corePosition;
                // Plant pulses never emit themselves. Each due tick queues a one-shot child at the
                // current position with a 1 second delay, and that child emits normally because
                // its Plant flag is unset.
                if (pulse.Plant) Add(pulse.Power, pulse.Position, pulse.Radius, pulse.Damage, 1, 1f, pulse.Strength, pulse.Shard, delay: 1f);
                else Emit(pulse);
                // Step moves fixed pulses along a line; Faultline, for example, advances 4 units
                // per emission. Step is added after the emission, so the first one lands at the
                // start point.
                pulse.Position += pulse.Step;
                // The pulse is removed after its last emission. Otherwise its next time is counted
                // from this tick, so a late tick delays every later emission.
                if (--pulse.Left <= 0) pulses.RemoveAt(i); else pulse.Next = Time.fixedTime + pulse.Interval;
            }
        }
        /// <summary>
        /// Fills the shared hits buffer with enemies within radius of position, nearest first and
        /// in line of sight, one hurt box per entity. It excludes the body itself and keeps at most
        /// 32.
        /// </summary>
        private void Targets(Vector3 position, float radius)
        {
            // An angle filter of 180 around an upward direction makes the search cover the whole
            // sphere.
            hits.Clear(); search.searchOrigin = position; search.searchDirection = Vector3.up; search.maxAngleFilter = 180; search.minDistanceFilter = 0; search.maxDistanceFilter = radius;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex); search.sortMode = BullseyeSearch.SortMode.Distance; search.filterByLoS = true; search.filterByDistinctEntity = true;
            search.RefreshCandidates(); search.FilterOutGameObject(body.gameObject); search.GetResults(hits);
            if (hits.Count > 32) hits.RemoveRange(32, hits.Count - 32);
        }
        /// <summary>
        /// Powers whose hits drag victims toward the pulse centre and slow them.
        /// </summary>
        private static bool Pulls(AncientPower power) => power == AncientPower.Gravity || power == AncientPower.RootWell || power == AncientPower.MagneticHook || power == AncientPower.VoidWake || power == AncientPower.SpiritWake || power == AncientPower.Vacuum;
        /// <summary>
        /// Applies one emission. It shows the effect, then either hands off to DroneCrossfire or
        /// damages every enemy from Targets, adding per-power debuffs and damage over time, and
        /// finally heals or shields allies in the radius. Damage per target is pulse.Damage times
        /// body.damage times Strength; for example 1.4 × 12 × 1.5 gives 25.2.
        /// </summary>
        private void Emit(Pulse pulse)
        {
            AncientEffects.Show(body, pulse.Power, pulse.Position, pulse.Radius, pulse.Shard);
            if (pulse.Power == AncientPower.DroneSalvo) { DroneCrossfire(pulse); return; }
            if (pulse.Power == AncientPower.DroneGuard || pulse.Power == AncientPower.ShieldGuard) Intercept(pulse.Position, pulse.Radius);
            if (pulse.Damage > 0)
            {
                Targets(pulse.Position, pulse.Radius); int hit = 0;
                // Iterates a copy, so no Targets call made while damage resolves can change this
                // loop. hit counts the targets processed, for the barrier below.
                foreach (HurtBox target in hits.ToArray())
                {
                    if (!target || !target.healthComponent || !target.healthComponent.alive || hit++ >= 32) continue;
                    CharacterBody victimBody = target.healthComponent.body;
                    // The pull force is 900 toward the centre; MineEcho, Faultline and StoneTrail
                    // add 800 upward on top of any pull.
                    Vector3 push = Pulls(pulse.Power) ? (pulse.Position - target.transform.position).normalized * 900 : Vector3.zero;
                    if (pulse.Power == AncientPower.MineEcho || pulse.Power == AncientPower.Faultline || pulse.Power == AncientPower.StoneTrail) push += Vector3.up * 800;
                    Hurt(target, pulse.Damage * body.damage * pulse.Strength, pulse.Flags, push);
                    if (victimBody)
                    {
                        if (Pulls(pulse.Power)) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow50, 1f);
                        if (pulse.Power == AncientPower.RootWell || pulse.Power == AncientPower.BloodGarden) victimBody.AddTimedBuff(RoR2Content.Buffs.Entangle, 1f);
                        if (pulse.Power == AncientPower.BladeTrail || (pulse.Power == AncientPower.Crosscut && AncientUpgrades.BodyName(body) == "MercBody")) victimBody.AddTimedBuff(RoR2Content.Buffs.MercExpose, 3);
                        if (pulse.Power == AncientPower.PoisonTrail) Dot(victimBody, target, DotController.DotIndex.Poison, 3, pulse.Strength);
                        SkillDef primaryDef = AncientUpgrades.Definition(AncientUpgrades.Skill(body, false));
                        // Storm burns for MageBody only when the primary skill's definition name
                        // contains Flamethrower, ignoring case.
                        bool flamethrower = primaryDef && (primaryDef.name ?? "").IndexOf("Flamethrower", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (pulse.Power == AncientPower.Cooking || pulse.Power == AncientPower.PowderTrail || pulse.Power == AncientPower.OilTrail || (pulse.Power == AncientPower.Storm && AncientUpgrades.BodyName(body) == "MageBody" && flamethrower)) Dot(victimBody, target, DotController.DotIndex.Burn, 2, pulse.Strength);
                        if (pulse.Power == AncientPower.Cooking || pulse.Power == AncientPower.OilTrail) victimBody.AddTimedBuff(DLC2Content.Buffs.CookingOiled, 3);
                    }
                }
                // Soul powers give the caster barrier of 1% max health per hit target times
                // strength, capped at 10%. For example, 5 hits at strength 1.2 gives 6%.
                if (pulse.Power == AncientPower.SoulHarvest || pulse.Power == AncientPower.SoulTrail)
                    if (body.healthComponent) body.healthComponent.AddBarrier(body.maxHealth * Mathf.Min(.1f, .01f * Math.Min(hit, 32) * pulse.Strength));
            }
            if (pulse.Heal > 0 || pulse.Barrier > 0)
            {
                // Heal and barrier go to every living team member whose core lies within the
                // radius, the caster included, each capped at 25% of that member's max health.
                foreach (TeamComponent member in TeamComponent.GetTeamMembers(body.teamComponent.teamIndex))
                {
                    CharacterBody ally = member ? member.body : null; HealthComponent health = ally ? ally.healthComponent : null;
                    if (!health || !health.alive || (ally.corePosition - pulse.Position).sqrMagnitude > pulse.Radius * pulse.Radius) continue;
                    if (pulse.Heal > 0) health.Heal(ally.maxHealth * Mathf.Min(.25f, pulse.Heal * pulse.Strength), default, true);
                    if (pulse.Barrier > 0) health.AddBarrier(ally.maxHealth * Mathf.Min(.25f, pulse.Barrier * pulse.Strength));
                }
            }
        }
        /// <summary>
        /// Applies damage over time scaled by strength, with at most 3 stacks from this attacker.
        /// </summary>
        private void Dot(CharacterBody victim, HurtBox hurt, DotController.DotIndex index, float duration, float strength)
        {
            InflictDotInfo dot = new InflictDotInfo { victimObject = victim.gameObject, attackerObject = body.gameObject, hitHurtBox = hurt, dotIndex = index, duration = duration, damageMultiplier = strength, maxStacksFromAttacker = 3 };
            DotController.InflictDot(ref dot);
        }
        /// <summary>
        /// Bare DamageType flags are widened to DamageTypeCombo before the damage is dealt.
        /// </summary>
        private void Hurt(HurtBox target, float damage, DamageType flags, Vector3 force) => Hurt(target, damage, (DamageTypeCombo)flags, force);
        /// <summary>
        /// Deals non-crit damage with proc coefficient 0 as this body, then reports the hit to the
        /// global event manager so on-hit handlers see it. Dead or missing targets are ignored.
        /// </summary>
        private void Hurt(HurtBox target, float damage, DamageTypeCombo flags, Vector3 force)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive) return;
            DamageInfo info = new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, position = target.transform.position, damage = damage, procCoefficient = 0, crit = false, force = force, damageType = flags };
            target.healthComponent.TakeDamage(info);
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
        }
        /// <summary>
        /// From each minion owned by this body's master and within 40 units (1600 squared), fires a
        /// missile orb at the enemy nearest that minion within 35 units, for 1.6 times base damage
        /// times strength. Minions without a target are skipped, and at most 4 fire per emission.
        /// </summary>
        private void DroneCrossfire(Pulse pulse)
        {
            int fired = 0;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(body.teamComponent.teamIndex))
            {
                CharacterBody drone = member ? member.body : null;
                if (!drone || drone == body || !drone.master || !drone.master.minionOwnership || drone.master.minionOwnership.ownerMaster != body.master || (drone.corePosition - body.corePosition).sqrMagnitude > 1600) continue;
                Targets(drone.corePosition, 35f); HurtBox target = hits.Count > 0 ? hits[0] : null;
                if (!target) continue;
                Arrow(target, drone.corePosition, body.damage * 1.6f * pulse.Strength, true);
                if (++fired >= 4) return;
            }
        }
        /// <summary>
        /// Destroys networked enemy projectiles within the radius, walking the tracked list from
        /// its end and stopping after 12 are destroyed or 128 inspected.
        /// </summary>
        private void Intercept(Vector3 position, float radius)
        {
            var projectiles = InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>(); int destroyed = 0;
            for (int i = projectiles.Count - 1, inspected = 0; i >= 0 && destroyed < 12 && inspected < 128; i--)
            {
                // Guards the index in case destroying projectiles shrinks the tracked list during
                // the loop.
                if (i >= projectiles.Count) continue;
                RoR2.Projectile.ProjectileController projectile = projectiles[i]; inspected++;
                if (!projectile || !projectile.teamFilter || !TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(projectile.teamFilter.teamIndex) || (projectile.transform.position - position).sqrMagnitude > radius * radius || !projectile.GetComponent<NetworkIdentity>()) continue;
                NetworkServer.Destroy(projectile.gameObject); destroyed++;
            }
        }
        /// <summary>
        /// Static damage hook for hits by any attacker. It ignores friendly fire and hits that
        /// AncientPowerRules.CanProc rejects, and routes engineer turret hits to the owner's
        /// TurretRelay. Other hits run ReactToHit and then, for each slot, the on-hit power whose
        /// skill slot matches the hit's damage source.
        /// </summary>
        internal static void OnDamage(DamageReport report)
        {
            if (!Enabled || !NetworkServer.active || report == null || !report.attackerBody || report.isFriendlyFire || !AncientPowerRules.CanProc(report.damageInfo.procCoefficient, report.damageInfo.rejected, report.damageDealt)) return;
            CharacterBody attacker = report.attackerBody;
            // Turret hits never reach the slot logic: any turret with an owner returns here, and
            // it relays only when the owner's regular slot is TurretRelay.
            if (AncientUpgrades.BodyName(attacker) == "EngiTurretBody" || AncientUpgrades.BodyName(attacker) == "EngiWalkerTurretBody")
            {
                if (attacker.master && attacker.master.minionOwnership)
                {
                    if (Available(attacker.master.minionOwnership.ownerMaster?.GetBody(), false, out AncientPowerSpec relaySpec, out int relayCount) && relaySpec.Power == AncientPower.TurretRelay)
                    {
                        AncientRuntime turretRuntime = attacker.GetComponent<AncientRuntime>();
                        if (!turretRuntime) turretRuntime = attacker.gameObject.AddComponent<AncientRuntime>();
                        // Every fourth turret hit chains, subject to a 0.3 second cooldown; both
                        // the counter and the cooldown live on the turret's own component. A
                        // fourth hit blocked by the cooldown waits until the eighth.
                        if (++turretRuntime.turretHits % 4 == 0 && turretRuntime.Ready(AncientPower.TurretRelay, .3f))
                            turretRuntime.Chain(report.damageInfo.position, report.victim, attacker.damage * 1.8f * AncientPowerRules.Strength(relayCount), 2);
                    }
                    return;
                }
            }
            // Attackers without the component get one through Attach, which still requires a
            // player-controlled body with a power spec; any other attacker stops here.
            AncientRuntime runtime = attacker.GetComponent<AncientRuntime>(); if (!runtime) { Attach(attacker); runtime = attacker.GetComponent<AncientRuntime>(); } if (!runtime) return;
            // Empower windows, vine heals and reaping marks react to every qualifying hit, before
            // any slot check.
            runtime.ReactToHit(report);
            for (int slot = 0; slot < 2; slot++)
            {
                bool shard = slot == 1; if (!Available(attacker, shard, out AncientPowerSpec spec, out int count)) continue;
                // The damage source each slot must match. The shard slot expects Secondary when
                // its skill slot is Secondary and Utility otherwise; the regular slot expects
                // Utility when its skill slot is Utility and Special otherwise.
                DamageSource source = shard ? (AncientUpgrades.Slot(AncientUpgrades.BodyName(attacker), true) == SkillSlot.Secondary ? DamageSource.Secondary : DamageSource.Utility) : (AncientUpgrades.Slot(AncientUpgrades.BodyName(attacker), false) == SkillSlot.Utility ? DamageSource.Utility : DamageSource.Special);
                // While the Cooking window is open, any skill-based hit qualifies whatever its
                // source.
                bool cooking = spec.Power == AncientPower.Cooking && runtime.cookingUntil > Time.fixedTime && report.damageInfo.damageType.IsDamageSourceSkillBased;
                if (!cooking && report.damageInfo.damageType.damageSource != source) continue;
                float strength = AncientPowerRules.Strength(count, shard); Vector3 position = report.damageInfo.position;
                // TransformHit claims on-hit transformations and powers whose work is done
                // elsewhere; the switch runs only when it declines.
                if (runtime.TransformHit(spec.Power, report, shard, strength)) continue; switch (spec.Power)
                {
                    // Ricochet carries the hit's damage type and crit. Bandit2Body passes 65% of
                    // the hit's damage and 3, where other bodies pass 45% and 2.
                    case AncientPower.Ricochet: if (!runtime.Ready(spec.Power, .2f)) continue; runtime.Chain(position, report.victim, report.damageInfo.damage * (AncientUpgrades.BodyName(attacker) == "Bandit2Body" ? .65f : .45f) * strength, AncientUpgrades.BodyName(attacker) == "Bandit2Body" ? 3 : 2, report.damageInfo.damageType, report.damageInfo.crit); break;
                    case AncientPower.TaserChain: if (!runtime.Ready(spec.Power, .5f)) continue; runtime.Chain(position, report.victim, attacker.damage * 1.4f * strength, 3, DamageType.Stun1s); break;
                    case AncientPower.Storm: if (!runtime.Ready(spec.Power, 2f)) continue; runtime.Add(spec.Power, position, 8, 1, 6, .5f, strength, shard, flags: DamageType.SlowOnHit); break;
                    case AncientPower.BloodGarden: if (!runtime.Ready(spec.Power, 2f)) continue; runtime.Add(spec.Power, position, 8, 1, 6, .5f, strength, shard, heal: .02f); break;
                    case AncientPower.Gravity: if (!runtime.Ready(spec.Power, 1f)) continue; runtime.Add(spec.Power, position, 10, 1.6f, 4, .4f, strength, shard); break;
                    case AncientPower.Crosscut: if (!runtime.Ready(spec.Power, .8f)) continue; runtime.Add(spec.Power, position, 4, 1.6f, 3, .16f, strength, shard, delay: .15f); break;
                    case AncientPower.Siege:
                        if (!runtime.Ready(spec.Power, 1f)) continue;
                        // CaptainBody gets four one-shot pulses placed 5 units out at 90 degree
                        // steps and fired 0.2 seconds apart; other bodies get one stunning pulse
                        // that emits 3 times.
                        if (AncientUpgrades.BodyName(attacker) == "CaptainBody") for (int i = 0; i < 4; i++) runtime.Add(spec.Power, position + Quaternion.Euler(0, i * 90, 0) * Vector3.forward * 5, 6, 2.5f, 1, 1, strength, shard, delay: .3f + i * .2f);
                        else runtime.Add(spec.Power, position, 6, 2, 3, .3f, strength, shard, flags: DamageType.Stun1s); break;
                    case AncientPower.Faultline:
                        if (!runtime.Ready(spec.Power, 1)) continue;
                        // The line runs horizontally away from the attacker through the hit point;
                        // 4 emissions spaced 4 units apart reach 12 units beyond it.
                        Vector3 direction = position - attacker.corePosition; direction.y = 0; direction.Normalize();
                        runtime.Add(spec.Power, position, 5, 2, 4, .25f, strength, shard, delay: .2f, step: direction * 4); break;
                    case AncientPower.Cooking:
                        // Cooking fires once per window, because clearing cookingUntil closes the
                        // window.
                        if (cooking) { runtime.cookingUntil = 0; runtime.Add(spec.Power, position, 9, 1.2f, 6, .5f, strength, shard); }
                        break;
                }
            }
        }
        /// <summary>
        /// The victim's main hurt box, or null when it has no body.
        /// </summary>
        private static HurtBox Main(HealthComponent victim) => victim && victim.body ? victim.body.mainHurtBox : null;
        /// <summary>
        /// Arming replaces any existing window for the power, which resets its Next and Step.
        /// </summary>
        private void Arm(AncientPower power, bool shard, float strength, float duration, int charges) => empowers[power] = new Empower { Until = Time.fixedTime + duration, Left = charges, Strength = strength, Shard = shard };
        /// <summary>
        /// Returns an active window. It deletes the window when it has expired, has no charges
        /// left, or its power is no longer the power of its slot.
        /// </summary>
        private bool Window(AncientPower power, out Empower window)
        {
            if (!empowers.TryGetValue(power, out window)) return false;
            if (Time.fixedTime >= window.Until || window.Left <= 0 || !Available(body, window.Shard, out AncientPowerSpec spec, out _) || spec.Power != power) { empowers.Remove(power); return false; }
            return true;
        }
        /// <summary>
        /// Sends a homing orb, a missile or an arrow, from origin with proc coefficient 0 and no
        /// crit; it does nothing without a live target or an orb manager.
        /// </summary>
        private void Arrow(HurtBox target, Vector3 origin, float damage, bool missile = false)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive || !OrbManager.instance) return;
            GenericDamageOrb orb = missile ? new MicroMissileOrb() : new HuntressArrowOrb();
            orb.origin = origin; orb.target = target; orb.attacker = body.gameObject; orb.teamIndex = body.teamComponent.teamIndex;
            orb.damageValue = damage; orb.procCoefficient = 0; orb.isCrit = false; OrbManager.instance.AddOrb(orb);
        }
        /// <summary>
        /// Runs cast-time effects for transformation powers and returns true when the power is one
        /// of them, so Activated queues no pulses. Windows and charges: Ambush 5 seconds with 1,
        /// VoidMagazine and FullCourse 10 with 4, SoulEdge 4 with 3, Bulwark 4 with 12, and
        /// SoulReaping and SoulBond 6 with 100.
        /// </summary>
        private bool ActivateTransformation(AncientPower power, bool shard, float strength)
        {
            switch (power)
            {
                case AncientPower.BlinkVolley:
                    // BlinkVolley fires one arrow at each of the 3 nearest visible enemies within
                    // 35 units, or fewer when fewer are found.
                    Targets(body.corePosition, 35f); HurtBox[] lockedTargets = hits.ToArray();
                    for (int shot = 0; shot < Math.Min(3, lockedTargets.Length); shot++) Arrow(lockedTargets[shot], body.corePosition, body.damage * 1.8f * strength);
                    return true;
                case AncientPower.Ambush: Arm(power, shard, strength, 5, 1); return true;
                case AncientPower.VoidMagazine: Arm(power, shard, strength, 10, 4); return true;
                case AncientPower.FullCourse: Arm(power, shard, strength, 10, 4); return true;
                case AncientPower.SoulEdge: Arm(power, shard, strength, 4, 3); return true;
                case AncientPower.SoulReaping: Arm(power, shard, strength, 6, 100); return true;
                case AncientPower.Bulwark: Arm(power, shard, strength, 4, 12); return true;
                case AncientPower.SoulBond:
                    // The bond starts on the caster at fraction 1, so any living ally within 30
                    // units at or below that fraction takes over. On a tie the later ally wins.
                    Arm(power, shard, strength, 6, 100); HealthComponent bonded = body.healthComponent; float fraction = 1f;
                    foreach (TeamComponent candidate in TeamComponent.GetTeamMembers(body.teamComponent.teamIndex))
                    {
                        CharacterBody ally = candidate ? candidate.body : null; HealthComponent health = ally ? ally.healthComponent : null;
                        if (health && health.alive && ally != body && (ally.corePosition - body.corePosition).sqrMagnitude <= 900 && health.combinedHealthFraction <= fraction) { fraction = health.combinedHealthFraction; bonded = health; }
                    }
                    empowers[power].Ally = bonded; AncientEffects.Show(body, power, bonded.body ? bonded.body.corePosition : body.corePosition, 6, shard); return true;
                default: return false;
            }
        }
        /// <summary>
        /// Applies every armed window to one hit, and several windows can fire on the same hit.
        /// Windows with spacing use Next to ignore hits that come too soon.
        /// </summary>
        private void ReactToHit(DamageReport report)
        {
            HealthComponent victim = report.victim; if (!victim) return; float now = Time.fixedTime;
            // Ambush spends its single charge on the first qualifying hit, dealing 3 times base
            // damage plus a 3 second super bleed.
            if (Window(AncientPower.Ambush, out Empower ambush)) { ambush.Left--; Hurt(Main(victim), body.damage * 3f * ambush.Strength, DamageType.Generic, Vector3.zero); if (report.victimBody) Dot(report.victimBody, Main(victim), DotController.DotIndex.SuperBleed, 3, ambush.Strength); AncientEffects.Show(body, AncientPower.Ambush, report.damageInfo.position, 5, true); }
            // VoidMagazine reacts only to Primary-source hits, at most every 0.25 seconds. It adds
            // fracture and barrier of 2% max health times strength, capped at 10%.
            if (report.damageInfo.damageType.damageSource == DamageSource.Primary && Window(AncientPower.VoidMagazine, out Empower magazine) && now >= magazine.Next) { magazine.Left--; magazine.Next = now + .25f; if (report.victimBody) Dot(report.victimBody, Main(victim), DotController.DotIndex.Fracture, 3, magazine.Strength); body.healthComponent.AddBarrier(body.maxHealth * Mathf.Min(.1f, .02f * magazine.Strength)); AncientEffects.Show(body, AncientPower.VoidMagazine, report.damageInfo.position, 5); }
            if (Window(AncientPower.FullCourse, out Empower eat) && now >= eat.Next)
            {
                // Step cycles the four FullCourse charges through stages 0 to 3, at 1.2, 1.8, 2.4
                // and 3.0 times base damage. Stage 0 burns, stage 1 slows and oils, stage 2 stuns,
                // and stage 3 heals 8% max health times strength, capped at 25%.
                eat.Left--; eat.Next = now + .35f; int stage = eat.Step++; DamageType food = stage == 2 ? DamageType.Stun1s : stage == 1 ? DamageType.SlowOnHit : DamageType.Generic;
                Hurt(Main(victim), body.damage * (1.2f + .6f * stage) * eat.Strength, food, Vector3.zero);
                if (report.victimBody) { if (stage == 0) Dot(report.victimBody, Main(victim), DotController.DotIndex.Burn, 3, eat.Strength); if (stage == 1) report.victimBody.AddTimedBuff(DLC2Content.Buffs.CookingOiled, 4); }
                if (stage == 3) body.healthComponent.Heal(body.maxHealth * Mathf.Min(.25f, .08f * eat.Strength), default, true);
                AncientEffects.Show(body, AncientPower.FullCourse, report.damageInfo.position, 6, stage == 1);
            }
            // SoulEdge spends one of its 3 charges at most every 0.3 seconds, adding 1.3 times
            // base damage and barrier of 3% max health times strength, capped at 15%.
            if (Window(AncientPower.SoulEdge, out Empower edge) && now >= edge.Next)
            { edge.Left--; edge.Next = now + .3f; Hurt(Main(victim), body.damage * 1.3f * edge.Strength, DamageType.Generic, Vector3.zero); body.healthComponent.AddBarrier(body.maxHealth * Mathf.Min(.15f, .03f * edge.Strength)); AncientEffects.Show(body, AncientPower.SoulEdge, report.damageInfo.position, 5, true); }
            // SoulBond uses no charges. Every 0.5 seconds it heals the bond by 30% of the damage
            // dealt times strength, capped at 5% of the bond's full health, while the bond is
            // alive within 40 units. For example, 200 damage at strength 1 gives 60, which a bond
            // with 800 full health caps to 40.
            if (Window(AncientPower.SoulBond, out Empower bond) && now >= bond.Next && bond.Ally && bond.Ally.alive && bond.Ally.body && (bond.Ally.body.corePosition - body.corePosition).sqrMagnitude <= 1600)
            { bond.Next = now + .5f; bond.Ally.Heal(Mathf.Min(report.damageDealt * .3f * bond.Strength, bond.Ally.fullHealth * .05f), default, true); AncientEffects.Show(body, AncientPower.SoulBond, bond.Ally.body.corePosition, 4); }
            // Vine heals need the victim to be the current vine target inside its 6 second window
            // and the regular slot to still be VineLink; they come at most every 0.6 seconds.
            if (victim == vineTarget && now < vineUntil && now >= nextVine && Available(body, false, out AncientPowerSpec vineSpec, out int vineCount) && vineSpec.Power == AncientPower.VineLink)
            { nextVine = now + .6f; body.healthComponent.Heal(body.maxHealth * Mathf.Min(.15f, .02f * AncientPowerRules.Strength(vineCount)), default, true); AncientEffects.Show(body, AncientPower.VineLink, report.damageInfo.position, 4); }
            // SoulReaping marks or refreshes each victim for 6 seconds; TickTransformations pays
            // out once a marked victim dies.
            if (Window(AncientPower.SoulReaping, out Empower reaping)) { if (reactionMarks.Count < 16 || reactionMarks.ContainsKey(victim)) reactionMarks[victim] = now + 6; }
        }
        /// <summary>
        /// Handles on-hit powers that use no pulses. Returning true tells OnDamage the power is
        /// handled, even when a cooldown blocked it, so the generic switch never runs for these
        /// powers.
        /// </summary>
        private bool TransformHit(AncientPower power, DamageReport report, bool shard, float strength)
        {
            HealthComponent victim = report.victim; float now = Time.fixedTime;
            switch (power)
            {
                case AncientPower.BreachRound:
                    if (Ready(power, .3f))
                    {
                        // Normalizing a near-zero offset gives a zero vector, so a hit at the core
                        // falls back to the aim direction.
                        Vector3 direction = (report.damageInfo.position - body.corePosition).normalized; if (direction.sqrMagnitude < .5f) direction = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                        // Fires one 50 unit bullet along that line for 60% of the hit's damage,
                        // keeping its crit. It hits only precise entity colliders and is stopped
                        // by world geometry.
                        new BulletAttack { owner = body.gameObject, weapon = body.gameObject, origin = body.corePosition, aimVector = direction, maxDistance = 50, damage = report.damageInfo.damage * .6f * strength, isCrit = report.damageInfo.crit, procCoefficient = 0, radius = .5f, bulletCount = 1, falloffModel = BulletAttack.FalloffModel.None, hitMask = LayerIndex.entityPrecise.mask, stopperMask = LayerIndex.world.mask, smartCollision = true }.Fire();
                        AncientEffects.Beam(body, body.corePosition, body.corePosition + direction * 50);
                    }
                    return true;
                case AncientPower.Execution:
                    if (!victim || !Ready(power, .35f)) return true;
                    // The extra 3x hit lands only at or below 25% combined health. Barrier follows
                    // whenever the victim is dead after this, whichever hit killed it.
                    if (victim.alive && victim.combinedHealthFraction <= .25f) Hurt(Main(victim), body.damage * 3f * strength, report.damageInfo.damageType, Vector3.zero);
                    if (!victim.alive) { body.healthComponent.AddBarrier(body.maxHealth * Mathf.Min(.25f, .08f * strength)); AncientEffects.Show(body, power, report.damageInfo.position, 6); }
                    return true;
                case AncientPower.FallingArrows:
                    if (Ready(power, .8f))
                    {
                        Targets(report.damageInfo.position, 12f); HurtBox[] near = hits.ToArray();
                        // Three arrows drop from 12 units above, spread 120 degrees apart on a 3
                        // unit ring, and cycle through the nearby targets; with 2 targets, the
                        // first one gets two arrows.
                        if (near.Length > 0) for (int i = 0; i < 3; i++) Arrow(near[i % near.Length], report.damageInfo.position + Vector3.up * 12 + Quaternion.Euler(0, i * 120, 0) * Vector3.forward * 3, body.damage * 1.6f * strength);
                    }
                    return true;
                case AncientPower.ThermalShock: case AncientPower.ExposeBlade:
                    if (!victim || !victim.alive || !Ready(power, power == AncientPower.ThermalShock ? .6f : .8f)) return true;
                    // A live mark makes this hit a detonation that consumes it; otherwise the hit
                    // marks the victim for 4 seconds, unless 16 marks already exist. The mark
                    // table is shared with SoulReaping, so a reaping mark also counts here.
                    if (reactionMarks.TryGetValue(victim, out float expires) && expires > now)
                    {
                        reactionMarks.Remove(victim); Hurt(Main(victim), body.damage * (power == AncientPower.ThermalShock ? 3f : 2.5f) * strength, power == AncientPower.ThermalShock ? DamageType.ClayGoo : DamageType.Generic, Vector3.zero);
                        AncientEffects.Show(body, power, report.damageInfo.position, 6);
                    }
                    else if (reactionMarks.Count < 16)
                    {
                        reactionMarks[victim] = now + 4;
                        if (report.victimBody) report.victimBody.AddTimedBuff(power == AncientPower.ThermalShock ? RoR2Content.Buffs.Slow50 : RoR2Content.Buffs.MercExpose, 4);
                    }
                    return true;
                case AncientPower.VineLink:
                    // Every hit retargets the vine and renews its 6 second window; only the effect
                    // is rate-limited.
                    vineTarget = victim; vineUntil = now + 6; if (report.victimBody) report.victimBody.AddTimedBuff(RoR2Content.Buffs.Entangle, 2);
                    if (Ready(power, 1)) AncientEffects.Show(body, power, report.damageInfo.position, 6); return true;
                // These powers act through cast-time windows, so their hits are only claimed here.
                case AncientPower.VoidMagazine: case AncientPower.SoulBond: case AncientPower.FullCourse: case AncientPower.SoulReaping:
                case AncientPower.Ambush: case AncientPower.BlinkVolley: case AncientPower.SoulEdge: case AncientPower.Bulwark:
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Runs at most every 0.1 seconds while windows or marks exist. It drops finished windows,
        /// expires marks, pays out SoulReaping for dead marked victims, and then runs Bulwark's
        /// projectile block.
        /// </summary>
        private void TickTransformations()
        {
            if (empowers.Count == 0 && reactionMarks.Count == 0) return; float now = Time.fixedTime; if (now < nextReactionTick) return; nextReactionTick = now + .1f;
            // Snapshots let entries be removed while iterating.
            foreach (KeyValuePair<AncientPower, Empower> window in System.Linq.Enumerable.ToArray(empowers)) if (now >= window.Value.Until || window.Value.Left <= 0) empowers.Remove(window.Key);
            bool reaping = Available(body, false, out AncientPowerSpec reapingSpec, out int reapingCount) && reapingSpec.Power == AncientPower.SoulReaping;
            foreach (KeyValuePair<HealthComponent, float> mark in System.Linq.Enumerable.ToArray(reactionMarks))
            {
                if (mark.Value <= now || !mark.Key) { reactionMarks.Remove(mark.Key); continue; }
                // Dead marked victims pay out only while the regular slot is SoulReaping, at most
                // one every 0.5 seconds; the rest wait for later ticks or expire.
                if (!reaping || mark.Key.alive || now < nextSoul) continue;
                nextSoul = now + .5f; reactionMarks.Remove(mark.Key); float strength = AncientPowerRules.Strength(reapingCount);
                // Barrier is 8% max health times strength, capped at 25%, and the missile seeks
                // the enemy nearest the fallen victim within 25 units.
                body.healthComponent.AddBarrier(body.maxHealth * Mathf.Min(.25f, .08f * strength));
                Targets(mark.Key.body ? mark.Key.body.corePosition : body.corePosition, 25f);
                if (hits.Count > 0) Arrow(hits[0], body.corePosition, body.damage * 2 * strength, true);
                AncientEffects.Show(body, AncientPower.SoulReaping, body.corePosition, 5);
            }
            // Bulwark acts at most every 0.4 seconds while its window holds.
            if (!Window(AncientPower.Bulwark, out Empower bulwark) || now < bulwark.Next) return;
            bulwark.Next = now + .4f; var projectiles = InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>(); int destroyed = 0, inspected = 0;
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // Checks up to 128 tracked projectiles and destroys at most 4 per tick, each one
            // spending a window charge.
            for (int i = projectiles.Count - 1; i >= 0 && destroyed < 4 && inspected++ < 128; i--)
            {
                if (i >= projectiles.Count) continue; RoR2.Projectile.ProjectileController projectile = projectiles[i];
                if (!projectile || !projectile.teamFilter || !TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(projectile.teamFilter.teamIndex) || !projectile.GetComponent<NetworkIdentity>()) continue;
                Vector3 direction = projectile.transform.position - body.corePosition;
                // Only projectiles within 10 units and in front of the aim, at a dot product of at
                // least 0.35, are blocked.
                if (direction.sqrMagnitude > 100 || Vector3.Dot(direction.normalized, aim) < .35f) continue;
                NetworkServer.Destroy(projectile.gameObject); destroyed++;
                if (--bulwark.Left <= 0) break;
            }
            // Any block fires one missile at the nearest enemy within 35 units.
            if (destroyed <= 0) return; Targets(body.corePosition, 35f);
            if (hits.Count > 0) Arrow(hits[0], body.corePosition, body.damage * 1.6f * bulwark.Strength, true);
            AncientEffects.Show(body, AncientPower.Bulwark, body.corePosition + aim * 2, 4);
        }
    }
}
