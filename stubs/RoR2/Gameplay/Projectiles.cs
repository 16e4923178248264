// Stand-in for the game: projectiles (ProjectileManager fires a projectile by instantiating its prefab with the owner's
// team and the damage given; ProjectileController, ProjectileDamage) and orbs (OrbManager: an orb deals its damage on arrival).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    /// <summary>
    /// FireProjectile goes through the hook chain to a plain version. That version clones the
    /// prefab, gives its TeamFilter the owner body's team (or None), writes the damage and any type
    /// override into ProjectileDamage, and spawns it. OrbManager sets each orb's arrival from the
    /// duration Begin computes, distance over speed, so an orb 30 units away at speed 60 lands
    /// after 0.5 s.
    /// </summary>
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileController : MonoBehaviour
    {
        public TeamFilter teamFilter { get; private set; }
        void Awake() => teamFilter = GetComponent<TeamFilter>() ?? gameObject.AddComponent<TeamFilter>();
        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public DamageTypeCombo damageType;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => global::On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfoChain((self, info) => self.FireProjectilePlain(info))(this, fireProjectileInfo);
        void FireProjectilePlain(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            projectile.SetActive(true);
            var controller = projectile.GetComponent<ProjectileController>();
            var ownerBody = info.owner ? info.owner.GetComponent<CharacterBody>() : null;
            if (controller) { controller.teamFilter.teamIndex = ownerBody ? ownerBody.teamComponent.teamIndex : TeamIndex.None; }
            var damage = projectile.GetComponent<ProjectileDamage>();
            if (damage) { damage.damage = info.damage; if (info.damageTypeOverride is DamageTypeCombo type) damage.damageType = type; }
            NetworkServer.Spawn(projectile);
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    // Flies at its speed from the origin to the target and hurts it there.
    public class GenericDamageOrb : Orb
    {
        public GameObject attacker;
        public TeamIndex teamIndex;
        public float damageValue, procCoefficient = 1, speed = 60;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public override void Begin() => duration = target ? Vector3.Distance(origin, target.transform.position) / speed : 0;
        public override void OnArrival()
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive) return;
            var info = new DamageInfo { attacker = attacker, inflictor = attacker, position = target.transform.position, damage = damageValue, crit = isCrit, procCoefficient = procCoefficient, damageType = damageType };
            target.healthComponent.TakeDamage(info);
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
        }
    }
    public class HuntressArrowOrb : GenericDamageOrb { }
    public class MicroMissileOrb : GenericDamageOrb { }

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }
        readonly List<(Orb orb, float arrival)> travelling = new List<(Orb, float)>();
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public void AddOrb(Orb orb) { orb.Begin(); travelling.Add((orb, Time.fixedTime + orb.duration)); }
        void FixedUpdate()
        {
            foreach (var item in travelling.ToArray()) if (Time.fixedTime >= item.arrival) { travelling.Remove(item); item.orb.OnArrival(); }
        }
    }
}
