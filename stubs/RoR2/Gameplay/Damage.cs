// Stand-in for the game: damage data (DamageType, DamageSource, DamageTypeCombo, DamageInfo, DamageReport, ProcChainMask),
// the global damage events, and damage over time (DotController).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// DamageReport derives the victim and attacker bodies from a DamageInfo, and counts a hit as
    /// friendly fire only between two different bodies on the same team. GlobalEventManager passes
    /// reports on to its static event. InflictDot first evicts that attacker's oldest stacks of the
    /// same kind until the cap has room, then adds a stack worth a quarter of the attacker's damage
    /// times the multiplier. That amount is dealt on every 0.25-second tick: damage 12 with
    /// multiplier 1 gives 3 per tick.
    /// </summary>
    [Flags] public enum DamageType : uint { Generic = 0, SlowOnHit = 1 << 0, Stun1s = 1 << 1, ClayGoo = 1 << 2, DoT = 1 << 3 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    [Serializable] public struct DamageTypeCombo
    {
        public DamageSource damageSource;
        /// <summary>
        /// The damageType argument is dropped here, so a combo keeps only its source, while the
        /// game's DamageTypeCombo also stores the damage type; the DoT type set by DotController
        /// therefore does not reach the DamageInfo.
        /// </summary>
        public DamageTypeCombo(DamageType damageType, DamageSource damageSource) { this.damageSource = damageSource; }
        public bool IsDamageSourceSkillBased => (damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageSource.NoneSpecified);
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly float damageDealt;
        public readonly bool isFriendlyFire;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            isFriendlyFire = attackerBody && victimBody && attackerBody != victimBody && attackerBody.teamComponent.teamIndex == victimBody.teamComponent.teamIndex;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        // Item procs on hit are not modelled: the stand-in has no item effects.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public HurtBox hitHurtBox;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        public uint? maxStacksFromAttacker;
    }

    // Each stack deals its share every 0.25 s, as a DoT hit without procs, until its time runs out.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { Burn, Poison, SuperBleed, Fracture }
        public class DotStack { public DotIndex dotIndex; public GameObject attackerObject; public float timer, damage; }
        public readonly List<DotStack> dotStackList = new List<DotStack>();
        float tick;
        public static void InflictDot(ref InflictDotInfo info)
        {
            if (!info.victimObject || info.duration <= 0) return;
            var victim = info.victimObject.GetComponent<HealthComponent>();
            if (!victim || !victim.alive) return;
            var controller = info.victimObject.GetComponent<DotController>() ?? info.victimObject.AddComponent<DotController>();
            var attacker = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            var list = controller.dotStackList; var attackerObject = info.attackerObject; var index = info.dotIndex;
            if (info.maxStacksFromAttacker is uint max)
                while (list.FindAll(s => s.attackerObject == attackerObject && s.dotIndex == index).Count >= max)
                    list.Remove(list.Find(s => s.attackerObject == attackerObject && s.dotIndex == index));
            list.Add(new DotStack { dotIndex = index, attackerObject = attackerObject, timer = info.duration, damage = (attacker ? attacker.damage : 0) * info.damageMultiplier * 0.25f });
        }
        void FixedUpdate()
        {
            var victim = GetComponent<HealthComponent>();
            tick += Time.fixedDeltaTime;
            while (tick >= 0.25f && dotStackList.Count > 0)
            {
                tick -= 0.25f;
                foreach (var stack in dotStackList.ToArray())
                {
                    stack.timer -= 0.25f;
                    if (victim && victim.alive && stack.damage > 0) victim.TakeDamage(new DamageInfo { attacker = stack.attackerObject, damage = stack.damage, procCoefficient = 0, damageType = DamageType.DoT, position = transform.position });
                    if (stack.timer <= 0) dotStackList.Remove(stack);
                }
            }
            if (dotStackList.Count == 0) tick = 0;
        }
    }
}
