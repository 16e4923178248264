// Stand-in for the game's catalogs: indices and name lookups built from the loaded content packs.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    internal static class Catalogs
    {
        internal static void Build(ReadOnlyContentPack[] packs)
        {
            T[] All<T>(Func<ReadOnlyContentPack, IEnumerable<T>> pick) => packs.SelectMany(pick).Where(x => x != null).Distinct().ToArray();
            ItemCatalog.Set(All(p => p.itemDefs));
            BuffCatalog.Set(All(p => p.buffDefs));
            EffectCatalog.Set(All(p => p.effectDefs));
            BodyCatalog.Set(All(p => p.bodyPrefabs));
            SurvivorCatalog.Set(All(p => p.survivorDefs));
            SceneCatalog.Set(All(p => p.sceneDefs));
            GameEndingCatalog.Set(All(p => p.gameEndingDefs));
            GameModeCatalog.Set(All(p => p.gameModePrefabs));
            PickupCatalog.Set();
            RuleCatalog.Set();
            ContentReferences.Fill();
        }
    }

    public static class ItemCatalog
    {
        static ItemDef[] defs = Array.Empty<ItemDef>();
        internal static void Set(ItemDef[] all) { defs = all; for (int i = 0; i < all.Length; i++) all[i].itemIndex = (ItemIndex)i; }
        public static int itemCount => defs.Length;
        public static ItemDef[] allItemDefs => defs;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Length).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => global::On.RoR2.ItemCatalog.FindItemIndexChain(FindItemIndexPlain)(name);
        static ItemIndex FindItemIndexPlain(string name) => Array.FindIndex(defs, d => d && d.name == name) is int i && i >= 0 ? (ItemIndex)i : ItemIndex.None;
    }

    public static class BuffCatalog
    {
        static BuffDef[] defs = Array.Empty<BuffDef>();
        internal static void Set(BuffDef[] all) { defs = all; for (int i = 0; i < all.Length; i++) all[i].buffIndex = (BuffIndex)i; }
        public static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => Array.FindIndex(defs, d => d && d.name == name) is int i && i >= 0 ? (BuffIndex)i : BuffIndex.None;
    }

    public static class EffectCatalog
    {
        static EffectDef[] defs = Array.Empty<EffectDef>();
        internal static void Set(EffectDef[] all) => defs = all;
        public static EffectDef GetEffectDef(EffectIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static EffectIndex FindEffectIndex(string name) => (EffectIndex)Array.FindIndex(defs, d => d.prefabName == name);
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = Array.Empty<GameObject>();
        internal static void Set(GameObject[] all)
        {
            prefabs = all;
            for (int i = 0; i < all.Length; i++) { var body = all[i].GetComponent<CharacterBody>(); if (body) body.bodyIndex = (BodyIndex)i; }
        }
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)Array.FindIndex(prefabs, p => p && p.name == name);
        public static BodyIndex FindBodyIndex(GameObject body) => body && body.GetComponent<CharacterBody>() is CharacterBody b ? b.bodyIndex : BodyIndex.None;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index) => GetBodyPrefab(index)?.GetComponent<CharacterBody>();
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex index) => GetBodyPrefab(index)?.GetComponents<GenericSkill>();
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = Array.Empty<SurvivorDef>();
        internal static void Set(SurvivorDef[] all) => defs = all;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs.OrderBy(d => d.desiredSortPosition);
        public static SurvivorDef FindSurvivorDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class SceneCatalog
    {
        static SceneDef[] defs = Array.Empty<SceneDef>();
        internal static void Set(SceneDef[] all) => defs = all;
        public static IEnumerable<SceneDef> allSceneDefs => defs;
    }

    public static class GameEndingCatalog
    {
        static GameEndingDef[] defs = Array.Empty<GameEndingDef>();
        internal static void Set(GameEndingDef[] all) => defs = all;
        public static int endingCount => defs.Length;
        public static GameEndingDef GetGameEndingDef(GameEndingIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static GameEndingDef FindGameEndingDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class GameModeCatalog
    {
        static GameObject[] prefabs = Array.Empty<GameObject>();
        internal static void Set(GameObject[] all) => prefabs = all;
        static GameObject Prefab(GameModeIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
        public static Run GetGameModePrefabComponent(GameModeIndex index) => Prefab(index)?.GetComponent<Run>();
        public static string GetGameModeName(GameModeIndex index) => Prefab(index)?.name;
        public static GameModeIndex FindGameModeIndex(string name) => (GameModeIndex)Array.FindIndex(prefabs, p => p && p.name == name);
    }

    public static class PickupCatalog
    {
        static PickupDef[] defs = Array.Empty<PickupDef>();
        /// <summary>
        /// Only items become pickups, one per item at the same position. The game's pickup catalog
        /// also lists equipment and other pickups, so there a pickup index need not match its item
        /// index.
        /// </summary>
        internal static void Set() => defs = ItemCatalog.allItemDefs.Select((d, i) => new PickupDef { pickupIndex = new PickupIndex(i), itemIndex = d.itemIndex, iconSprite = d.pickupIconSprite }).ToArray();
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Length ? defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex index) => defs.FirstOrDefault(d => d.itemIndex == index && index != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
    }

    public static class DifficultyCatalog
    {
        /// <summary>
        /// Every difficulty gets Color.white here, while the game gives each difficulty its own
        /// colour.
        /// </summary>
        static readonly DifficultyDef[] defs = Enum.GetNames(typeof(DifficultyIndex)).Where(n => n != "Invalid" && n != "Count").Select((n, i) =>
            new DifficultyDef(i < 3 ? i + 1 : 3, "DIFFICULTY_" + n.ToUpperInvariant() + "_NAME", "DIFFICULTY_" + n.ToUpperInvariant() + "_DESCRIPTION", Color.white)).ToArray();
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    public static class RuleCatalog
    {
        static RuleDef[] rules = Array.Empty<RuleDef>();
        static RuleChoiceDef[] choices = Array.Empty<RuleChoiceDef>();
        static RuleCategoryDef[] categories = Array.Empty<RuleCategoryDef>();
        /// <summary>
        /// Only one difficulty rule and one on/off rule per listed artifact are built. The game's
        /// rule catalog also holds item, equipment and other rules.
        /// </summary>
        internal static void Set()
        {
            var difficulty = new RuleCategoryDef();
            var artifacts = new RuleCategoryDef();
            var rule = new RuleDef("Difficulty");
            for (var d = DifficultyIndex.Easy; d < DifficultyIndex.Count; d++)
            {
                var c = rule.AddChoice(d.ToString(), DifficultyCatalog.GetDifficultyDef(d).nameToken, DifficultyCatalog.GetDifficultyDef(d).descriptionToken);
                c.difficultyIndex = d; c.excludeByDefault = d >= DifficultyIndex.Eclipse1;
            }
            rule.defaultChoiceIndex = (int)DifficultyIndex.Normal;
            difficulty.children.Add(rule);
            foreach (string name in VanillaContent.Artifacts)
            {
                var a = new RuleDef("Artifacts." + name);
                string token = "ARTIFACT_" + name.ToUpperInvariant() + "_NAME";
                a.AddChoice("On", token, token + "_ON"); a.AddChoice("Off", token, token + "_OFF");
                a.defaultChoiceIndex = 1; artifacts.children.Add(a);
            }
            categories = new[] { difficulty, artifacts };
            rules = categories.SelectMany(c => c.children).ToArray();
            for (int i = 0; i < rules.Length; i++) rules[i].globalIndex = i;
            choices = rules.SelectMany(r => r.choices).ToArray();
            for (int i = 0; i < choices.Length; i++) choices[i].globalIndex = i;
        }
        public static int ruleCount => rules.Length;
        public static int choiceCount => choices.Length;
        public static IEnumerable<RuleCategoryDef> allCategoryDefs => categories;
        public static RuleDef GetRuleDef(int index) => index >= 0 && index < rules.Length ? rules[index] : null;
        public static RuleChoiceDef GetChoiceDef(int index) => index >= 0 && index < choices.Length ? choices[index] : null;
        public static RuleDef FindRuleDef(string name) => rules.FirstOrDefault(r => r.globalName == name);
        public static RuleChoiceDef FindChoiceDef(string name) => choices.FirstOrDefault(c => c.globalName == name);
    }
}
