// Stand-in for the game: CharacterBody (a live character: stats, buffs and timed buffs, links to its master,
// health, team, skills and inputs, and the body events).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum BodyHandlingOption { }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags { Drone = 1 }
        [Serializable] public class TimedBuff { public BuffIndex buffIndex; public float timer; }
        [Serializable] public struct HandlingConfig { public BodyHandlingOption option; public bool value; }
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal, onBodyInventoryChangedGlobal;
        public event Action<GenericSkill> onSkillActivatedServer;

        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public HandlingConfig[] handlingConfigs = new HandlingConfig[0];
        public float baseMaxHealth = 100, baseDamage = 12;
        public HurtBox mainHurtBox;
        public List<TimedBuff> timedBuffs = new List<TimedBuff>();
        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        GameObject _masterObject;
        bool statsDirty;

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public CharacterMaster master => _masterObject ? _masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => master ? master.inventory : null;
        public GameObject masterObject
        {
            get => _masterObject;
            set { if (inventory) inventory.onInventoryChanged -= OnInventoryChanged; _masterObject = value; if (inventory) inventory.onInventoryChanged += OnInventoryChanged; MarkAllStatsDirty(); }
        }
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool IsDrone => (bodyFlags & BodyFlags.Drone) != 0;
        /// <summary>
        /// Both positions are the transform's position in this stub; the game takes the core
        /// position from the body's core transform and lowers the foot position by half the
        /// character motor's capsule height.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>() ?? gameObject.AddComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>() ?? gameObject.AddComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>() ?? gameObject.AddComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            if (!mainHurtBox) mainHurtBox = GetComponentInChildren<HurtBox>() ?? gameObject.AddComponent<HurtBox>();
            maxHealth = baseMaxHealth; damage = baseDamage; healthComponent.health = maxHealth;
        }
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void OnDestroy() { if (inventory) inventory.onInventoryChanged -= OnInventoryChanged; }
        void Start() { RecalculateStats(); onBodyStartGlobal?.Invoke(this); }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i]; timed.timer -= Time.fixedDeltaTime;
                if (timed.timer <= 0) { timedBuffs.RemoveAt(i); RemoveBuff(timed.buffIndex); }
            }
            // The body's main state runs the skills whose buttons are held.
            if (skillLocator)
            {
                if (inputBank.skill1.down && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
                if (inputBank.skill2.down && skillLocator.secondary) skillLocator.secondary.ExecuteIfReady();
                if (inputBank.skill3.down && skillLocator.utility) skillLocator.utility.ExecuteIfReady();
                if (inputBank.skill4.down && skillLocator.special) skillLocator.special.ExecuteIfReady();
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;
        public void RecalculateStats() => global::On.RoR2.CharacterBody.RecalculateStatsChain(self => self.RecalculateStatsPlain())(this);
        // Stats come from the base values (item stat effects are not modelled); health keeps its missing amount.
        void RecalculateStatsPlain()
        {
            statsDirty = false;
            float before = maxHealth; maxHealth = baseMaxHealth; damage = baseDamage;
            if (healthComponent.alive) healthComponent.health = Mathf.Min(healthComponent.health + Mathf.Max(0, maxHealth - before), maxHealth);
        }

        void OnInventoryChanged() { MarkAllStatsDirty(); onBodyInventoryChangedGlobal?.Invoke(this); }
        internal void OnSkillActivated(GenericSkill skill) { if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill); }
        public bool CheckHandlingConfig(BodyHandlingOption option, bool fallback)
        {
            foreach (var config in handlingConfigs) if (config.option == option) return config.value;
            return fallback;
        }

        public int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out int count) ? count : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        /// <summary>
        /// This stub adds and removes buffs with no server check; in the game AddBuff only acts
        /// when NetworkServer.active and warns otherwise.
        /// </summary>
        public void AddBuff(BuffIndex index)
        {
            if (index == BuffIndex.None) return;
            var def = BuffCatalog.GetBuffDef(index);
            buffs[index] = def && !def.canStack ? 1 : GetBuffCount(index) + 1; MarkAllStatsDirty();
        }
        public void RemoveBuff(BuffIndex index) { if (GetBuffCount(index) > 0) { buffs[index]--; MarkAllStatsDirty(); } }
        // A buff that cannot stack keeps one timer, extended to the longer duration.
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def || def.buffIndex == BuffIndex.None) return;
            var current = def.canStack ? null : timedBuffs.Find(t => t.buffIndex == def.buffIndex);
            if (current != null) { if (duration > current.timer) current.timer = duration; return; }
            timedBuffs.Add(new TimedBuff { buffIndex = def.buffIndex, timer = duration });
            AddBuff(def.buffIndex);
        }
    }
}
