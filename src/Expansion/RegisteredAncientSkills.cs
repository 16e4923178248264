/*
 * Keeps a registry of skill replacements supplied for a body, each keyed either by the original
 * SkillDef or by slot and variant index. It works out which replacement fits a body's live or
 * planned loadout. Register adds or replaces an entry, increments Epoch, and refreshes live bodies
 * with that name. Match compares a slot's selected skill against the entries, and Explain builds
 * tooltip text from the matches. RegisteredAncientUpgrade uses At and Match to apply the
 * overrides.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace QualityOfRoR2.Expansion;

internal static class RegisteredAncientSkills {
    readonly static System.Collections.Generic.List<Entry> entries = [];
    internal static int Epoch { get; private set; }
    internal static bool Register(SkillDef upgrade, string bodyName, SkillSlot slot, int variant, SkillDef original) {
        // An upgrade and a non-blank body are required. Without an original, the slot must be 0–3
        // and the variant non-negative; with an original, slot and variant are not checked.
        if (!upgrade || string.IsNullOrWhiteSpace(bodyName) || (!original && (((int)slot) is < 0 or > 3 || variant < 0))) return false;
        bodyName = AncientPowerRules.CanonicalBody(bodyName);
        // A repeat of the same key replaces the upgrade instead of adding a second entry. The key
        // is the body plus either the same original, or the same slot and variant for slot-keyed
        // entries.
        var existing = entries.Find(e => e.Body == bodyName && (original ? e.Original == original : !e.Original && e.Slot == slot && e.Variant == variant));
        if (existing != null) {
            existing.Upgrade = upgrade;
            // Epoch counts every successful registration, replacements included.
            Epoch++;
            return true;
        }
        entries.Add(new Entry { Body = bodyName, Slot = slot, Variant = variant, Original = original, Upgrade = upgrade });
        Epoch++;
        Debug.Log("[QualityOfRoR2] Registered character-mod Scepter upgrade: " + bodyName + " / " + upgrade.name);
        // Only new entries refresh live bodies here. A replaced upgrade reaches existing
        // components through their periodic Reconcile.
        foreach (var body in CharacterBody.readOnlyInstancesList) if (AncientUpgrades.BodyName(body) == bodyName) RegisteredAncientUpgrade.Refresh(body);
        return true;
    }
    internal static GenericSkill At(CharacterBody body, SkillSlot slot) {
        var locator = body ? (body.skillLocator ? body.skillLocator : body.GetComponent<SkillLocator>()) : null;
        if (!locator) return null;
        // Any slot other than utility, secondary or primary maps to special.
        return slot switch { SkillSlot.Utility => locator.utility, SkillSlot.Secondary => locator.secondary, SkillSlot.Primary => locator.primary, _ => locator.special };
    }
    internal static SkillDef Selected(CharacterBody body, GenericSkill skill, bool planned) {
        if (!skill) return null;
        // For the live loadout, baseSkill is used when set; otherwise the first local user's saved
        // variant for this slot is read.
        if (!planned && skill.baseSkill) return skill.baseSkill;
        var family = skill.skillFamily;
        if (!family) return AncientUpgrades.Definition(skill);
        var index = AncientUpgrades.CatalogIndex(body);
        var slots = BodyCatalog.GetBodyPrefabSkillSlots(index);
        var user = LocalUserManager.GetFirstLocalUser()?.userProfile;
        int slot = slots == null ? -1 : System.Array.IndexOf(slots, skill);
        // If there is no local user or the skill is not found in the catalog's slot list, variant
        // 0 is used. An out-of-range variant falls back to Definition.
        uint variant = user != null && slot >= 0 ? user.loadout.bodyLoadoutManager.GetSkillVariant(index, slot) : 0;
        return variant < (uint)family.variants.Length ? family.variants[(int)variant].skillDef : AncientUpgrades.Definition(skill);
    }
    internal static Entry Match(CharacterBody body, GenericSkill skill, SkillSlot slot, bool planned) {
        if (!body || !skill) return null;
        string name = AncientUpgrades.BodyName(body);
        SkillDef selected = Selected(body, skill, planned);
        // Entries are checked in registration order and the first match wins.
        foreach (var entry in entries) if (entry.Body == name && entry.Upgrade) {
            if (entry.Original) { if (entry.Original == selected) return entry; continue; }
            if (entry.Slot != slot) continue;
            var family = skill.skillFamily;
            // A slot-keyed entry matches only when the family variant at its index is the selected
            // skill.
            if (family && entry.Variant < family.variants.Length && family.variants[entry.Variant].skillDef == selected) return entry;
        }
        return null;
    }
    internal static bool HasBody(CharacterBody body) => body && entries.Exists(e => e.Body == AncientUpgrades.BodyName(body));
    internal static bool HasMatch(CharacterBody body, bool planned) {
        for (int i = 0; i < 4; i++) if (Match(body, At(body, (SkillSlot)i), (SkillSlot)i, planned) != null) return true;
        return false;
    }
    internal static string Explain(CharacterBody body, int stacks, bool planned) {
        var parts = new System.Collections.Generic.List<string>();
        for (int i = 0; i < 4; i++) {
            var slot = (SkillSlot)i;
            var skill = At(body, slot);
            var entry = Match(body, skill, slot, planned);
            if (entry == null) continue;
            var selected = Selected(body, skill, planned);
            string description = Language.GetString(entry.Upgrade.skillDescriptionToken);
            parts.Add(Language.GetString(selected.skillNameToken) + " - " + Language.GetString(entry.Upgrade.skillNameToken) + "\n" + description);
        }
        if (parts.Count == 0) return null;
        // One copy gets the fixed sentence; more copies show AdapterCooldown(stacks) as a
        // percentage of the upgraded cooldown.
        var suffix = stacks > 1
            ? "Additional-copy recharge: <style=cIsDamage>" + (AncientPowerRules.AdapterCooldown(stacks) * 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%</style> of the upgraded cooldown."
            : "First copy enables the full upgrade. Additional copies improve its recharge; the character mod may also scale its own effects.";
        return string.Join("\n\n", parts) + "\n\nCharacter-mod upgrade, applied by QoR. " + suffix;
    }
    internal sealed class Entry { internal string Body; internal SkillSlot Slot; internal int Variant; internal SkillDef Original; internal SkillDef Upgrade; }
}
