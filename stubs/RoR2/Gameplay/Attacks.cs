// Stand-in for the game: attacks and targeting (BulletAttack, BullseyeSearch, LayerIndex). With no physics world,
// bullets and searches test the bodies' main hurt boxes as points, each hurt box counting as a 1-unit sphere.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 12 };
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }
        public struct FireArgs { }
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxDistance = 200, damage = 1, procCoefficient = 1, radius;
        public bool isCrit, smartCollision;
        public uint bulletCount = 1;
        /// <summary>
        /// falloffModel is never read in this stub, so damage does not fall off with distance as it
        /// does in the game for DefaultBullet.
        /// </summary>
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask hitMask, stopperMask;
        public DamageTypeCombo damageType;
        public void Fire() => Fire(default);
        public void Fire(FireArgs args) => global::On.RoR2.BulletAttack.Fire_FireArgsChain((self, a) => self.FirePlain(a))(this, args);
        // Each bullet strikes the nearest living hurt box of another team along its ray.
        void FirePlain(FireArgs args)
        {
            var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            Vector3 direction = aimVector.normalized;
            for (uint i = 0; i < bulletCount; i++)
            {
                HurtBox hit = null; float nearest = maxDistance;
                foreach (var body in CharacterBody.readOnlyInstancesList)
                {
                    if (!body.mainHurtBox || !body.healthComponent.alive || body == ownerBody || ownerBody && body.teamComponent.teamIndex == ownerBody.teamComponent.teamIndex) continue;
                    Vector3 to = body.mainHurtBox.transform.position - origin; float along = Vector3.Dot(to, direction);
                    if (along < 0 || along > nearest || (to - direction * along).magnitude > radius + 1) continue;
                    nearest = along; hit = body.mainHurtBox;
                }
                if (hit) hit.healthComponent.TakeDamage(new DamageInfo { attacker = owner, inflictor = weapon, position = hit.transform.position, damage = damage, crit = isCrit, procCoefficient = procCoefficient, damageType = damageType });
            }
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { Distance = 1 }
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180;
        public TeamMask teamMaskFilter;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true, filterByDistinctEntity;
        List<HurtBox> candidates = new List<HurtBox>();
        // Living bodies of the masked teams within the distance and angle limits, nearest first. Nothing blocks sight.
        public void RefreshCandidates()
        {
            candidates = CharacterBody.readOnlyInstancesList.Where(b => b.mainHurtBox && b.healthComponent.alive && teamMaskFilter.HasTeam(b.teamComponent.teamIndex))
                .Select(b => b.mainHurtBox).Where(h =>
                {
                    Vector3 to = h.transform.position - searchOrigin; float distance = to.magnitude;
                    return distance >= minDistanceFilter && distance <= maxDistanceFilter && (distance == 0 || Vector3.Dot(searchDirection.normalized, to / distance) >= Mathf.Cos(maxAngleFilter * Mathf.Deg2Rad) - 1e-5f);
                }).ToList();
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(h => (h.transform.position - searchOrigin).sqrMagnitude).ToList();
        }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);
        public void GetResults(List<HurtBox> results) => results.AddRange(candidates);
    }
}
