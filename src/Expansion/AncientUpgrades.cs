/*
 * Decides which survivor skills this mod upgrades with its scepter and shard items, and yields to
 * registered skills or an already installed scepter plugin when they cover the loadout. It also
 * holds three helpers: a ledger that adds and removes Engineer turret stock around stat
 * recalculation, a vector-drawn UI glyph, and a per-profile record of winning clears.
 * AncientUpgrades is filled by RegisterNative and ResolveLegacy. Supported, ExternalOwns, Count
 * and Explain then query it, resolving the body name through CatalogIndex. HeroClearHistory reads
 * each profile on a background task but merges and saves only from Update, so Update must be
 * called repeatedly for loads and saves to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace QualityOfRoR2.Expansion {
    /// <summary>Certifies and compares loadout-specific upgrades. External owners are preserved, not duplicated.</summary>
    internal static class AncientUpgrades {
        /// <summary>
        /// Body names eligible for upgrades; RegisterNative and ResolveLegacy fill it and Supported
        /// checks it.
        /// </summary>
        private static readonly HashSet<string> vanilla = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Only definitions added here pass Supported, so an eligible body whose slot holds some
        /// other SkillDef is still rejected.
        /// </summary>
        private static readonly HashSet<SkillDef> nativeSkills = new HashSet<SkillDef>();
        /// <summary>
        /// Set true only after the other plugin's replacer list was read to the end. While it is
        /// false and that plugin's item exists, ExternalOwns yields every body to it.
        /// </summary>
        private static bool legacyRegistryReady;
        internal static ItemDef LegacyScepter;
        /// <summary>
        /// One replacer entry copied out of the other plugin by reflection: the body and slot it
        /// targets and the definitions before and after replacement.
        /// </summary>
        private sealed class ExistingAdapter { internal string Body; internal SkillSlot Slot; internal SkillDef Original, Replacement; }
        private static readonly List<ExistingAdapter> legacyAdapters = new List<ExistingAdapter>();
        /// <summary>
        /// A null or empty body name is skipped but its definitions are still added; null
        /// definitions are ignored.
        /// </summary>
        internal static void RegisterNative(string body, IEnumerable<SkillDef> definitions) {
            if (!string.IsNullOrEmpty(body)) vanilla.Add(body);
            foreach (SkillDef definition in definitions) if (definition) nativeSkills.Add(definition);
        }
        internal static void ResolveLegacy() {
            // The hidden Heretic host owns Lunar Emotion's native armored sub-state.
            vanilla.Add("HereticBody");
            // Each content class's nested Survivors type is reflected so that every listed
            // survivor's body prefab name becomes eligible; a class without that nested type is
            // skipped.
            Type[] owners = { typeof(RoR2Content), typeof(RoR2.DLC1Content), typeof(RoR2.DLC2Content), typeof(RoR2.DLC3Content), typeof(RoR2.DLC4Content) };
            foreach (var owner in owners) {
                var survivors = owner.GetNestedType("Survivors", BindingFlags.Public);
                if (survivors == null) continue;
                foreach (var field in survivors.GetFields(BindingFlags.Public | BindingFlags.Static)) {
                    if (!(field.GetValue(null) is SurvivorDef survivor) || !survivor.bodyPrefab) continue;
                    vanilla.Add(survivor.bodyPrefab.name);
                }
            }
            if (!AncientContent.ExistingScepter) return;
            // The flag and list are reset before reading, so a repeated call cannot keep stale
            // adapters or a stale ready flag.
            legacyRegistryReady = false;
            legacyAdapters.Clear();
            try {
                // A missing plugin key makes the dictionary indexer throw, which lands in the
                // catch and leaves legacyRegistryReady false.
                var type = (BepInEx.Bootstrap.Chainloader.PluginInfos["com.DestroyedClone.AncientScepter"].Instance).GetType().Assembly.GetType("AncientScepter.AncientScepterItem");
                var instance = type?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null);
                LegacyScepter = type?.GetProperty("ItemDef", BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance) as ItemDef;
                var replacers = type?.GetField("scepterReplacers", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance) as System.Collections.IEnumerable;
                // If the replacer field cannot be read, this returns early with the flag still
                // false, so ExternalOwns keeps yielding to that plugin.
                if (replacers == null) return;
                foreach (var replacer in replacers) {
                    var replacerType = replacer.GetType();
                    legacyAdapters.Add(new ExistingAdapter {
                        Body = replacerType.GetField("bodyName")?.GetValue(replacer) as string,
                        Slot = (SkillSlot)(replacerType.GetField("slotIndex")?.GetValue(replacer) ?? SkillSlot.None),
                        Original = replacerType.GetField("trgtDef")?.GetValue(replacer) as SkillDef,
                        Replacement = replacerType.GetField("replDef")?.GetValue(replacer) as SkillDef
                    });
                }
                legacyRegistryReady = true;
            } catch (Exception e) {
                // Only the exception type name is logged. Adapters read before the failure stay in
                // the list, but the ready flag stays false.
                Debug.LogWarning("[QualityOfRoR2] Scepter registry interop unavailable; existing upgrades left untouched: " + e.GetType().Name);
            }
        }
        /// <summary>
        /// Either this mod's scepter or the other plugin's item counts; a null item gives false.
        /// </summary>
        internal static bool IsScepter(ItemDef item) => item && (item == AncientContent.Scepter || item == LegacyScepter);
        internal static BodyIndex CatalogIndex(CharacterBody body) {
            if (!body) return BodyIndex.None;
            // Only trust an explicitly assigned index (for example during cross-mod reload). Converted clones
            // initialize bodyIndex before BodyCatalog has indexed the new prefab; use the canonical name then.
            if (body.bodyIndex != BodyIndex.None && body.master) return body.bodyIndex;
            // The active clone is temporarily named after its original body while Start initializes it. Use the
            // original name to read the existing catalog skill table without mutating skeleton or collections.
            var index = BodyCatalog.FindBodyIndex(AncientPowerRules.CanonicalBody(body.gameObject.name));
            // If the canonical name is not in the catalog, this falls back to the index the body
            // already carries, which may be None.
            return index == BodyIndex.None ? body.bodyIndex : index;
        }
        internal static string BodyName(CharacterBody body) {
            if (!body) return "";
            var index = CatalogIndex(body);
            // A body with no catalog entry yields its canonical GameObject name instead of a
            // catalog name.
            return index == BodyIndex.None ? AncientPowerRules.CanonicalBody(body.gameObject.name) : BodyCatalog.GetBodyName(index);
        }
        internal static SkillSlot Slot(string body, bool shard) {
            // Captain, Loader and Toolbot put the scepter on Utility and the shard on Secondary.
            // Every other body uses Special for the scepter and Utility for the shard.
            bool vertical = body == "CaptainBody" || body == "LoaderBody" || body == "ToolbotBody";
            return shard ? (vertical ? SkillSlot.Secondary : SkillSlot.Utility) : (vertical ? SkillSlot.Utility : SkillSlot.Special);
        }
        internal static GenericSkill Skill(CharacterBody body, bool shard) {
            if (!body) return null;
            var locator = body.skillLocator ? body.skillLocator : body.GetComponent<SkillLocator>();
            if (!locator) return null;
            // Slot never yields Primary; the default arm covers Special.
            switch (Slot(BodyName(body), shard)) {
                case SkillSlot.Secondary: return locator.secondary;
                case SkillSlot.Utility: return locator.utility;
                default: return locator.special;
            }
        }
        internal static bool Supported(CharacterBody body, GenericSkill skill, bool shard, SkillDef planned = null) {
            // A planned definition lets callers test a loadout variant before it is equipped,
            // instead of the slot's current definition.
            var def = planned ? planned : Definition(skill);
            // Every condition must hold: an eligible body, a power defined for that body and item
            // kind, a skill whose activation state is set and is not Idle, and a definition
            // registered as native.
            return body && vanilla.Contains(BodyName(body)) && AncientPowers.Find(BodyName(body), shard) != null && skill && def && def.activationState.stateType != null
                && def.activationState.stateType != typeof(Idle) && nativeSkills.Contains(def);
        }
        internal static SkillDef PlannedDefinition(CharacterBody prefab, bool shard) {
            var skill = Skill(prefab, shard);
            var localUser = LocalUserManager.GetFirstLocalUser();
            // Without a local user profile, the slot's current or first-variant definition is
            // used.
            if (!skill || localUser?.userProfile == null) return Definition(skill);
            // Applications register before survivor selection, so the chosen loadout variant
            // may differ from the default skill table's base state.
            var index = CatalogIndex(prefab);
            if (index == BodyIndex.None) return Definition(skill);
            var skills = BodyCatalog.GetBodyPrefabSkillSlots(index);
            if (skills == null) return Definition(skill);
            // The skill's position in the catalog's prefab slot array is the index the loadout
            // uses, so the skill must be that exact GenericSkill instance.
            int slot = Array.IndexOf(skills, skill);
            var family = skill.skillFamily;
            if (slot < 0 || !family) return Definition(skill);
            uint variant = localUser.userProfile.loadout.bodyLoadoutManager.GetSkillVariant(index, slot);
            // An out-of-range stored variant falls back to the current definition; for example,
            // variant 3 on a family of 2 variants.
            if (variant >= family.variants.Length) return Definition(skill);
            return family.variants[variant].skillDef;
        }
        internal static SkillDef Definition(GenericSkill skill) {
            if (!skill) return null;
            // Uses the assigned definition, then the family's first variant, and returns null for
            // a missing or empty family.
            if (skill.skillDef) return skill.skillDef;
            var family = skill.skillFamily;
            return family && family.variants.Length > 0 ? family.variants[0].skillDef : null;
        }
        internal static bool ExternalOwns(CharacterBody body, SkillDef planned = null) {
            // Any match from RegisteredAncientSkills counts as external before the other plugin is
            // considered.
            if (RegisteredAncientSkills.HasMatch(body, false)) return true;
            if (!AncientContent.ExistingScepter || !body) return false;
            // Until the registry has been read, every body counts as owned by the other plugin, so
            // its upgrades are never replaced.
            if (!legacyRegistryReady) return true;
            string name = BodyName(body);
            foreach (var adapter in legacyAdapters) {
                if (adapter.Body != name) continue;
                var locator = body.skillLocator ? body.skillLocator : body.GetComponent<SkillLocator>();
                if (!locator) continue;
                var skill = adapter.Slot == SkillSlot.Primary ? locator.primary :
                    adapter.Slot == SkillSlot.Secondary ? locator.secondary :
                    adapter.Slot == SkillSlot.Utility ? locator.utility : locator.special;
                var skillDef = planned ? planned : Definition(skill);
                // A definition matches if it is either the adapter's original or its replacement,
                // so a slot that has already been swapped is still recognized.
                if (skillDef && (skillDef == adapter.Original || skillDef == adapter.Replacement)) return true;
            }
            return false;
        }
        internal static int Count(CharacterBody body, bool shard) {
            if (!body || !body.inventory) return 0;
            // When the other plugin is present, the scepter count comes from its item, otherwise
            // from this mod's. A null or unindexed item yields 0.
            var item = shard ? AncientContent.Shard : AncientContent.ExistingScepter ? LegacyScepter : AncientContent.Scepter;
            return item && item.itemIndex != ItemIndex.None ? body.inventory.GetItemCountEffective(item.itemIndex) : 0;
        }
        internal static string Explain(ItemDef item, CharacterBody body, int stacks, bool planned = false) {
            bool shard = item == AncientContent.Shard;
            // Any item other than the shard or a scepter explains nothing.
            if (!shard && !IsScepter(item)) return "";
            // For the scepter, the registered skills' own explanation takes precedence; null means
            // they had no match.
            if (!shard) { string registered = RegisteredAncientSkills.Explain(body, stacks, planned); if (registered != null) return registered; }
            var def = planned ? PlannedDefinition(body, shard) : Definition(Skill(body, shard));
            // The other plugin's ownership is reported before support is checked, with a separate
            // message while its registry is not ready.
            if (!shard && ExternalOwns(body, def)) return legacyRegistryReady ? "StandaloneAncientScepter supplies this loadout's upgrade; QoR does not replace it."
                : "StandaloneAncientScepter registry not available yet.";
            var skill = Skill(body, shard);
            if (!Supported(body, skill, shard, def)) return shard ? "no shard upgrade found" : "no scepter upgrade found";
            var power = AncientPowers.Find(BodyName(body), shard);
            string text = power.Explain(stacks, shard);
            // Salvage and TurretRelay append stack-dependent quantities computed by
            // AncientPowerRules.
            if (power.Power == AncientPower.Salvage) text += "\n" + AncientText.Quantities("Salvage: " + AncientPowerRules.SalvageDrops(stacks) + " total temporary drops.");
            if (power.Power == AncientPower.TurretRelay) text += "\n" + AncientText.Quantities("Turret deployment capacity: +" + AncientPowerRules.ExtraTurrets(stacks) + ".");
            // The result is prefixed with the localized name of the definition that was checked,
            // as "name - text".
            return Language.GetString(def.skillNameToken) + " - " + text;
        }
    }
    /// <summary>Removes only this mod's temporary bonus before stats are recalculated.</summary>
    internal sealed class AncientBodyLedger : MonoBehaviour {
        /// <summary>
        /// Remembers which skill received bonus stock and how much, so exactly that amount can be
        /// taken back.
        /// </summary>
        private GenericSkill turret; private int extra;
        internal void BeforeStats() {
            // Subtracts only this ledger's share, clamped at zero, and leaves stock that other
            // sources added.
            if (turret && extra > 0) turret.SetBonusStockFromBody(Math.Max(0, turret.bonusStockFromBody - extra));
            turret = null; extra = 0;
        }
        internal void AfterStats(CharacterBody body, bool enabled) {
            // Applies only when enabled, only to EngiBody, and only when no external owner
            // supplies the upgrade.
            if (!enabled || AncientUpgrades.BodyName(body) != "EngiBody" || AncientUpgrades.ExternalOwns(body)) return;
            var skill = AncientUpgrades.Skill(body, false);
            if (!AncientUpgrades.Supported(body, skill, false)) return;
            // The extra count derives from the effective scepter stack count. When it is zero,
            // turret stays null and BeforeStats does nothing.
            extra = AncientPowerRules.ExtraTurrets(AncientUpgrades.Count(body, false));
            if (extra <= 0) return;
            // Each AfterStats needs a BeforeStats before the next one; otherwise the bonus would
            // be added again on every recalculation.
            turret = skill; turret.SetBonusStockFromBody(turret.bonusStockFromBody + extra);
        }
        /// <summary>
        /// Takes the bonus back when the component is destroyed.
        /// </summary>
        private void OnDestroy() => BeforeStats();
    }
    /// <summary>Mask/load/back drawn from vector paths rather than a bundled font character.</summary>
    internal sealed class HeroActionGlyph : UnityEngine.UI.MaskableGraphic {
        internal bool Load;
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh) {
            // The mesh is rebuilt from scratch on each call, in fractions of the current rect.
            mesh.Clear();
            var b = rectTransform.rect;
            // Maps 0..1 fractions into rect space; for example, (.5, .5) is the rect's centre.
            Vector2 P(float x, float y) => new Vector2(b.xMin + x * b.width, b.yMin + y * b.height);
            void Line(float x, float y, float xx, float yy) {
                // Each segment becomes a quad offset 1.65 units to either side along its normal,
                // so strokes are about 3.3 units wide whatever the rect size.
                var a = P(x, y); var c = P(xx, yy); var n = new Vector2(-(c - a).y, (c - a).x).normalized * 1.65f; int i = mesh.currentVertCount;
                mesh.AddVert(a + n, color, Vector4.zero); mesh.AddVert(c + n, color, Vector4.zero); mesh.AddVert(c - n, color, Vector4.zero); mesh.AddVert(a - n, color, Vector4.zero);
                // Two triangles that share vertex i fill the quad.
                mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
            }
            // Load draws nine segments that join into a closed outline. Otherwise, three segments
            // form an arrow pointing left.
            if (Load) { Line(.14f, .22f, .14f, .78f); Line(.14f, .78f, .4f, .78f); Line(.4f, .78f, .5f, .65f); Line(.5f, .65f, .84f, .65f); Line(.84f, .65f, .84f, .52f); Line(.14f, .22f, .76f, .22f); Line(.76f, .22f, .92f, .52f); Line(.92f, .52f, .3f, .52f); Line(.3f, .52f, .14f, .22f); }
            else { Line(.8f, .5f, .2f, .5f); Line(.2f, .5f, .46f, .78f); Line(.2f, .5f, .46f, .22f); }
        }
    }
    /// <summary>Tracks each local profile's distinct clears so every hero's shard can unlock independently.</summary>
    internal static class HeroClearHistory {
        private sealed class Profile {
            internal string Path;
            /// <summary>
            /// Background read started by Get; Update merges it into Keys once it completes.
            /// </summary>
            internal Task<Loaded> Reading;
            /// <summary>
            /// Protected blocks saving, so a file that failed to read is not overwritten. Dirty
            /// marks keys that have not been saved yet.
            /// </summary>
            internal bool Loaded, Protected, Dirty;
            internal readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
            internal Task Saving = Task.CompletedTask;
            /// <summary>
            /// Incremented when loading finishes and on each new key, so callers can detect
            /// changes.
            /// </summary>
            internal int Revision;
        }
        private sealed class Loaded { internal readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal); internal bool Protected; internal string Warning; }
        private static readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);
        /// <summary>
        /// Profiles are keyed by the profile's file name; a user without one gets null.
        /// </summary>
        private static Profile Get(LocalUser user) {
            string identity = user?.userProfile?.fileName;
            if (string.IsNullOrEmpty(identity)) return null;
            if (profiles.TryGetValue(identity, out Profile value)) return value;
            // The winning ending names and a map from difficulty choice name to name token are
            // built here, before Task.Run, and handed to the background load.
            var wins = new HashSet<string>(Enumerable.Range(0, GameEndingCatalog.endingCount).Select(i => GameEndingCatalog.GetGameEndingDef((GameEndingIndex)i)).Where(e => e && e.isWin).Select(e => e.cachedName), StringComparer.Ordinal);
            var choices = new Dictionary<string, string>(StringComparer.Ordinal);
            var rule = RuleCatalog.FindRuleDef("Difficulty");
            if (rule != null) foreach (var choice in rule.choices) { var d = DifficultyCatalog.GetDifficultyDef(choice.difficultyIndex); if (d != null) choices[choice.globalName] = d.nameToken; }
            string path = System.IO.Path.Combine(SelectionStore.ProfileDirectory(identity), "HeroClears.xml");
            string history = System.IO.Path.Combine(UnityEngine.Application.dataPath, "RunReports", "History");
            value = new Profile { Path = path };
            // The profile is stored before the read finishes, so repeated calls return the same
            // profile while it loads.
            profiles.Add(identity, value);
            value.Reading = Task.Run(() => Load(path, history, identity, wins, choices));
            return value;
        }
        private static Loaded Load(string path, string history, string identity, ISet<string> wins, IDictionary<string, string> choices) {
            var loaded = new Loaded();
            if (System.IO.File.Exists(path)) {
                // If the saved file cannot be read, Protected is set and the .bak copy is tried; a
                // failure there is swallowed.
                try { loaded.Keys.UnionWith(HeroClearRecords.ReadSaved(path)); }
                catch (Exception e) { loaded.Protected = true; loaded.Warning = e.Message; try { if (System.IO.File.Exists(path + ".bak")) loaded.Keys.UnionWith(HeroClearRecords.ReadSaved(path + ".bak")); } catch { } }
            }
            try {
                if (System.IO.Directory.Exists(history))
                    foreach (string file in System.IO.Directory.EnumerateFiles(history, "*.xml")) {
                        // Run reports are merged into the same key set; a malformed or unreadable
                        // report is skipped.
                        try { loaded.Keys.UnionWith(HeroClearRecords.FromReport(HeroClearRecords.Read(file).Root, identity, wins, choices)); }
                        catch (System.Xml.XmlException) { } catch (System.IO.IOException) { }
                    }
            } catch (Exception e) { loaded.Warning = "Hero history import: " + e.Message; }
            return loaded;
        }
        /// <summary>
        /// Also starts loading for a profile seen for the first time, through Get.
        /// </summary>
        internal static int Revision(LocalUser user) => Get(user)?.Revision ?? 0;
        internal static DifficultyDef[] ForHero(LocalUser user, string body) {
            var profile = Get(user);
            if (profile == null || !HeroClearRecords.Valid(body)) return Array.Empty<DifficultyDef>();
            var values = new List<DifficultyDef>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Indices 0 through 10, plus every index from the Difficulty rule's choices, are
            // tried. The seen set deduplicates by name token, so a difficulty listed twice is
            // added once.
            foreach (DifficultyIndex index in Enumerable.Range(0, 11).Select(i => (DifficultyIndex)i).Concat(RuleCatalog.FindRuleDef("Difficulty")?.choices.Select(c => c.difficultyIndex) ?? Enumerable.Empty<DifficultyIndex>())) {
                var difficulty = DifficultyCatalog.GetDifficultyDef(index);
                if (difficulty != null && seen.Add(difficulty.nameToken) && profile.Keys.Contains(HeroClearRecords.Key(body, difficulty.nameToken))) values.Add(difficulty);
            }
            // Sorted by scaling value, with ties broken by ordinal name token.
            return values.OrderBy(d => d.scalingValue).ThenBy(d => d.nameToken, StringComparer.Ordinal).ToArray();
        }
        internal static void Record(Run run, RunReport report) {
            try {
                // Only winning runs count, and InfiniteTowerRun runs never do.
                if (!run || report == null || !report.gameEnding || !report.gameEnding.isWin || run is InfiniteTowerRun) return;
                var difficulty = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
                if (difficulty == null) return;
                foreach (var user in LocalUserManager.readOnlyLocalUsersList) {
                    var player = report.FindPlayerInfo(user);
                    var profile = Get(user);
                    if (player == null || profile == null) continue;
                    // The original body index is credited when it is set, otherwise the current
                    // one.
                    var prefab = BodyCatalog.GetBodyPrefab(player.originalBodyIndex != BodyIndex.None ? player.originalBodyIndex : player.bodyIndex);
                    // Only a key not already present bumps Revision and marks the profile dirty.
                    if (prefab && profile.Keys.Add(HeroClearRecords.Key(prefab.name, difficulty.nameToken))) { profile.Revision++; profile.Dirty = true; }
                }
            } catch (Exception e) { UnityEngine.Debug.LogWarning("[QualityOfRoR2] Could not record hero completion: " + e.Message); }
        }
        internal static void Update() {
            foreach (var profile in profiles.Values) {
                // Merges each finished read once, reports failed saves, and starts at most one
                // save per profile at a time.
                if (!profile.Loaded && profile.Reading.IsCompleted) {
                    profile.Loaded = true;
                    // A faulted read leaves the keys recorded so far and blocks saving for this
                    // profile.
                    if (profile.Reading.IsFaulted) { profile.Protected = true; UnityEngine.Debug.LogWarning("[QualityOfRoR2] Could not read hero completion history; original file preserved."); }
                    else {
                        // Keys recorded during loading are kept through the union. The profile
                        // becomes dirty whenever any key exists, so merged history is written
                        // back.
                        var loaded = profile.Reading.Result; profile.Keys.UnionWith(loaded.Keys); profile.Protected = loaded.Protected; profile.Revision++; profile.Dirty = profile.Keys.Count > 0;
                        if (loaded.Warning != null) UnityEngine.Debug.LogWarning("[QualityOfRoR2] " + loaded.Warning);
                    }
                }
                // A failed save is logged and cleared. Dirty was already reset, so those keys are
                // not written again until another change.
                if (profile.Saving.IsFaulted) { UnityEngine.Debug.LogWarning("[QualityOfRoR2] Could not save hero completions: " + profile.Saving.Exception?.GetBaseException().Message); profile.Saving = Task.CompletedTask; }
                if (profile.Loaded && profile.Dirty && !profile.Protected && profile.Saving.IsCompleted) {
                    // The background save gets a snapshot array rather than the live set, since
                    // Record may add keys while it runs.
                    var snapshot = profile.Keys.ToArray(); string path = profile.Path; profile.Dirty = false;
                    profile.Saving = Task.Run(() => HeroClearRecords.Save(path, snapshot));
                }
            }
        }
    }
}
