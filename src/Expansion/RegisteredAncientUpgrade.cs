/*
 * Per-body component that applies registered upgrades as Upgrade-priority skill overrides while
 * the body holds the items, and scales their cooldowns by item count. Reconcile runs on Refresh
 * and every 0.25 s. It compares the wanted upgrade for each slot with the applied map and changes
 * only the slots that differ. AfterStats multiplies each upgraded slot's cooldownScale and records
 * the factor; BeforeStats divides it back out, so factors do not compound across recalculations.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace QualityOfRoR2.Expansion;

internal sealed class RegisteredAncientUpgrade : MonoBehaviour {
    CharacterBody body;
    readonly System.Collections.Generic.Dictionary<GenericSkill, SkillDef> applied = [];
    readonly System.Collections.Generic.Dictionary<GenericSkill, float> scales = [];
    bool changing;
    float nextUpdate;
    internal static void Refresh(CharacterBody body) {
        // Only player-controlled bodies with a registry entry get the component.
        if (!body || !body.isPlayerControlled || !RegisteredAncientSkills.HasBody(body)) return;
        var component = body.GetComponent<RegisteredAncientUpgrade>();
        if (!component) component = body.gameObject.AddComponent<RegisteredAncientUpgrade>();
        component.Reconcile();
    }
    void Awake() => body = GetComponent<CharacterBody>();
    void Update() { if (Time.unscaledTime < nextUpdate) return; nextUpdate = Time.unscaledTime + 0.25f; Reconcile(); }
    internal void BeforeStats() {
        // Undoes the factor AfterStats recorded; zero or negative factors are skipped.
        foreach (var item in scales) if (item.Key && item.Value > 0f) item.Key.cooldownScale /= item.Value;
        scales.Clear();
    }
    internal void AfterStats() {
        int count = AncientUpgrades.Count(body, false);
        if (!AncientRuntime.Enabled || count <= 0) return;
        // Only slots still using the applied upgrade are scaled. For example, a factor of 0.8
        // turns a cooldownScale of 1.0 into 0.8, and BeforeStats restores 1.0.
        foreach (var item in applied) if (item.Key && item.Key.skillDef == item.Value) { float scale = AncientPowerRules.AdapterCooldown(count); item.Key.cooldownScale *= scale; scales[item.Key] = scale; }
    }
    void Reconcile() {
        // The changing flag blocks reentry while overrides are being changed.
        if (changing || !body) return;
        changing = true;
        try {
            // A false value removes all overrides. That happens when the runtime is disabled, an
            // external scepter mod is loaded, or the body holds none of the items.
            bool wanted = AncientRuntime.Enabled && !AncientContent.ExistingScepter && AncientUpgrades.Count(body, false) > 0;
            bool changed = false;
            for (int i = 0; i < 4; i++) {
                var slot = (SkillSlot)i;
                var skill = RegisteredAncientSkills.At(body, slot);
                if (!skill) continue;
                var upgrade = wanted ? RegisteredAncientSkills.Match(body, skill, slot, false)?.Upgrade : null;
                applied.TryGetValue(skill, out var old);
                if (old == upgrade) continue;
                if (old) skill.UnsetSkillOverride(this, old, GenericSkill.SkillOverridePriority.Upgrade);
                applied.Remove(skill);
                if (upgrade) { skill.SetSkillOverride(this, upgrade, GenericSkill.SkillOverridePriority.Upgrade); applied[skill] = upgrade; }
                changed = true;
            }
            // Marks stats dirty so the cooldown factor is reapplied to the new overrides.
            if (changed) body.MarkAllStatsDirty();
        } finally { changing = false; }
    }
    void OnDestroy() {
        BeforeStats();
        // Cooldown factors are removed first, then every applied override is unset.
        foreach (var item in applied) if (item.Key) item.Key.UnsetSkillOverride(this, item.Value, GenericSkill.SkillOverridePriority.Upgrade);
        applied.Clear();
        if (body) body.MarkAllStatsDirty();
    }
}
