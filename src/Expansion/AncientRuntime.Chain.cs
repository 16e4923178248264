using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace QualityOfRoR2.Expansion
{
    internal sealed partial class AncientRuntime
    {
        /// <summary>
        /// Arcs from the hit to up to bounces other enemies. Each hop goes to the nearest live
        /// enemy within 18 units of the last one struck that the chain has not struck yet; the
        /// victim counts as struck. Hurt never crits, so a crit doubles the arc damage instead.
        /// Example: TaserChain at 140% hits 3 others, each stunned by Stun1s.
        /// </summary>
        private void Chain(Vector3 position, HealthComponent victim, float damage, int bounces, DamageTypeCombo damageType = default, bool crit = false)
        {
            HashSet<HealthComponent> struck = new HashSet<HealthComponent> { victim };
            for (int bounce = 0; bounce < bounces; bounce++)
            {
                // The pick ends the walk over hits before Hurt, which may lead to another search.
                Targets(position, 18f); HurtBox next = null;
                foreach (HurtBox target in hits) if (target && target.healthComponent && target.healthComponent.alive && !struck.Contains(target.healthComponent)) { next = target; break; }
                if (!next) return; struck.Add(next.healthComponent);
                AncientEffects.Beam(body, position, next.transform.position); position = next.transform.position;
                Hurt(next, crit ? damage * 2f : damage, damageType, Vector3.zero);
            }
        }
    }
}
