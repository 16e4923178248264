// Stand-in for the game: HealthComponent (health, barrier, healing, damage that can kill and is reported on the server) and HurtBox.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0;
        public float fullHealth => body ? body.maxHealth : 0;
        public float combinedHealthFraction => fullHealth > 0 ? health / fullHealth : 0;
        void Awake() => body = GetComponent<CharacterBody>();
        public void AddBarrier(float value) { if (alive && value > 0) barrier = Mathf.Min(barrier + value, fullHealth); }
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0) return 0;
            float before = health; health = Mathf.Min(fullHealth, health + amount); return health - before;
        }
        // Immune bodies reject damage. A crit doubles it; barrier soaks it first. On the server each hit is reported.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            if (body && body.HasBuff(RoR2Content.Buffs.Immune)) damageInfo.rejected = true;
            if (damageInfo.rejected) return;
            float amount = damageInfo.crit ? damageInfo.damage * 2 : damageInfo.damage, soaked = Mathf.Min(barrier, amount);
            barrier -= soaked; health = Mathf.Max(0, health - (amount - soaked));
            if (!alive && body && body.master) body.master.OnBodyDeath(body);
            if (NetworkServer.active) GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, amount));
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
    }
}
