using System; using System.Collections.Generic; using System.Linq; using System.Reflection;
using BepInEx.Bootstrap; using RoR2; using RoR2.ContentManagement; using UnityEngine;

namespace QualityOfRoR2.Expansion {
    /// <summary>
    /// Maps each ItemDef to the display name of the mod that supplies it. Observe records
    /// content-pack identifier to assembly as packs are seen. Build, run lazily by the first Name
    /// call, labels items from loaded content packs, then from R2API-managed packs through
    /// reflection when present, then marks every item found in the base-game and DLC content
    /// containers as Vanilla. Later passes overwrite earlier labels, and each failure category logs
    /// only the first warning.
    /// </summary>
    internal static class ItemOrigins {
        static readonly Dictionary<string, Assembly> providers = new Dictionary<string, Assembly>(StringComparer.Ordinal);
        static readonly Dictionary<ItemDef, string> names = new Dictionary<ItemDef, string>();
        static bool built, warned;
        internal static void Observe(ReadOnlyContentPack pack, Assembly assembly) {
            if (pack.isValid && !string.IsNullOrEmpty(pack.identifier)) providers[pack.identifier] = assembly;
        }
        /// <summary>
        /// Resolution order: the game's own ContentManager assembly is Vanilla, then a plugin whose
        /// GUID or name equals the identifier, then a plugin whose instance type lives in the
        /// assembly, then the identifier itself, then "Unknown mod".
        /// </summary>
        static string PluginName(Assembly assembly, string identifier) {
            if (assembly == typeof(ContentManager).Assembly) return "Vanilla";
            var plugins = Chainloader.PluginInfos.Values;
            var exact = plugins.FirstOrDefault(p => p.Metadata.GUID == identifier || p.Metadata.Name == identifier);
            if (exact != null) return exact.Metadata.Name;
            if (assembly != null) {
                var owner = plugins.FirstOrDefault(p => p.Instance && p.Instance.GetType().Assembly == assembly);
                if (owner != null) return owner.Metadata.Name;
            }
            return !string.IsNullOrWhiteSpace(identifier) ? identifier : "Unknown mod";
        }
        static void Add(ReadOnlyContentPack pack, string name) {
            foreach (var item in pack.itemDefs) if (item) names[item] = name;
        }
        internal static void Build() {
            // built is set before any work, so a Build that throws is not retried on every Name
            // call.
            built = true; names.Clear();
            try {
                foreach (var pack in ContentManager.allLoadedContentPacks) if (pack.isValid) {
                    // A null identifier becomes "" for the lookup; an unobserved pack leaves
                    // provider null, which skips the assembly match.
                    Assembly provider; string id = pack.identifier ?? "";
                    providers.TryGetValue(id, out provider); Add(pack, PluginName(provider, id));
                }
                // Separate try so a reflection failure here still lets the Vanilla pass below run.
                try {
                    // Passing false makes GetType return null when R2API is not loaded, so the
                    // block quietly does nothing.
                    var api = Type.GetType("R2API.ContentManagement.R2APIContentManager, R2API.ContentManagement", false);
                    var packs = api?.GetProperty("ManagedContentPacks", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
                    if (packs != null) foreach (var wrapped in packs) {
                        var type = wrapped.GetType();
                        var assembly = type.GetProperty("TiedAssembly", BindingFlags.Public | BindingFlags.Instance)?.GetValue(wrapped) as Assembly;
                        var value = type.GetProperty("ContentPack", BindingFlags.Public | BindingFlags.Instance)?.GetValue(wrapped);
                        if (value is ReadOnlyContentPack pack && pack.isValid) Add(pack, PluginName(assembly, pack.identifier));
                    }
                } catch (Exception e) { if (!warned) { warned = true; Debug.LogWarning("[QualityOfRoR2] Optional item-source metadata unavailable: " + e.GetType().Name); } }
                // Runs last, so these items end up labelled Vanilla even if a pack above gave them
                // another name.
                foreach (var containerType in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) }) {
                    var items = containerType.GetNestedType("Items", BindingFlags.Public); if (items == null) continue;
                    foreach (var field in items.GetFields(BindingFlags.Static | BindingFlags.Public))
                        if (field.GetValue(null) is ItemDef item && item) names[item] = "Vanilla";
                }
            } catch (Exception e) { if (!warned) { warned = true; Debug.LogWarning("[QualityOfRoR2] Item-source catalog incomplete: " + e.GetType().Name); } }
        }
        /// <summary>
        /// Null or unrecorded items read "Unknown mod".
        /// </summary>
        internal static string Name(ItemDef item) {
            if (!built) Build();
            return item && names.TryGetValue(item, out var value) ? value : "Unknown mod";
        }
    }
}
