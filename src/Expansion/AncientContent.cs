/*
 * Builds two items, a tier-3 scepter and a tier-2 shard, and registers them in a content pack once
 * earlier content packs expose those item tiers. It also spawns per-character visual effects for
 * them. AncientContent takes the tier defs from its peers' previousContentPack, gives each item a
 * generated cube model and an embedded PNG icon, fills the shared Text dictionary with display
 * strings keyed by token, and copies its pack to the output. PrepareScepter can create the scepter
 * ItemDef early, and Item later fills in that same object. AncientEffects maps a body name to an
 * effect name, caches the resolved effect index, and limits each body to six effects per second.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace QualityOfRoR2.Expansion;

internal sealed class AncientContent : IContentPackProvider {
    /// <summary>
    /// Shard is assigned only after both tiers were found, so a non-null Shard makes later
    /// GenerateContentPackAsync calls skip item creation. Scepter may exist earlier through
    /// PrepareScepter.
    /// </summary>
    internal static ItemDef Scepter, Shard;
    /// <summary>
    /// Maps item tokens to their English text; Item writes the name, pickup, description and lore
    /// entries for each item it builds.
    /// </summary>
    internal static readonly Dictionary<string, string> Text = [];
    /// <summary>
    /// Inactive, scene-persistent parent of the generated pickup models. It is created on the first
    /// Model call and also passed to AncientPulseVisual.Create.
    /// </summary>
    static Transform assets;
    readonly ContentPack pack = new();
    public string identifier => "belnelin.qualityofror2.ancient";
    /// <summary>
    /// True only when the plugin with that GUID is loaded and its instance is not of the named
    /// bridge type. When true, the scepter is hidden and left out of the pack, and Reconcile
    /// applies no registered upgrades.
    /// </summary>
    internal static bool ExistingScepter => BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.DestroyedClone.AncientScepter", out var plugin)
        && plugin.Instance && plugin.Instance.GetType().FullName != "Belnelin.Compatibility.AncientScepterApiBridge";
    /// <summary>
    /// Creates the scepter ItemDef ahead of content loading and does nothing if one exists. Item
    /// later reuses this object, so references taken here stay valid.
    /// </summary>
    internal static void PrepareScepter() {
        if (Scepter) return;
        Scepter = ScriptableObject.CreateInstance<ItemDef>();
        Scepter.name = "QoRAncientScepter";
        Scepter.nameToken = "QoRAncientScepter_NAME";
        Scepter.pickupToken = "QoRAncientScepter_PICKUP";
        Scepter.descriptionToken = "QoRAncientScepter_DESC";
        Scepter.loreToken = "QoRAncientScepter_LORE";
    }
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
        // Writes the provider's identifier into the pack through reflection on the public instance
        // property.
        typeof(ContentPack).GetProperty("identifier", BindingFlags.Instance | BindingFlags.Public).SetValue(pack, identifier);
        args.ReportProgress(1f); yield break;
    }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
        if (!Shard) {
            ItemTierDef tier3 = null, tier2 = null;
            // Looks through every valid peer pack; if several define the same tier, the last one
            // seen is kept.
            foreach (var info in args.peerLoadInfos) if (info.previousContentPack.isValid) foreach (var tier in info.previousContentPack.itemTierDefs) { if (tier && tier.tier == ItemTier.Tier3) tier3 = tier; if (tier && tier.tier == ItemTier.Tier2) tier2 = tier; }
            // Without both tiers nothing is built on this pass; the exception is thrown only once
            // retriesRemaining reaches zero.
            if (tier3 && tier2) {
                Scepter = Item("QoRAncientScepter", "Ancient Scepter", tier3, false, new Color(0.97f, 0.73f, 0.25f));
                Shard = Item("QoRAncientShard", "Ancient Shard", tier2, true, new Color(0.33f, 0.92f, 0.75f));
                if (ExistingScepter) Scepter.hidden = true;
                // Items and text are built even when AncientActive is false, but only then are
                // defs added to the pack. With an external scepter mod present, only the shard is
                // registered.
                if (QualityPlugin.Instance.AncientActive) { pack.itemDefs.Add(ExistingScepter ? [Shard] : [Scepter, Shard]); pack.effectDefs.Add([new(AncientPulseVisual.Create(assets))]); }
            } else if (args.retriesRemaining == 0) throw new System.InvalidOperationException("QoR ancient item tiers missing from native content packs.");
        }
        // Runs on every call, even after the items exist. Each valid peer pack's items are
        // recorded against its provider assembly. Packs from the game's own assembly also register
        // each survivor's body prefab name with that pack's skill defs.
        foreach (var info in args.peerLoadInfos) if (info.previousContentPack.isValid) { ItemOrigins.Observe(info.previousContentPack, info.contentPackProvider.GetType().Assembly); if (info.contentPackProvider.GetType().Assembly == typeof(ContentManager).Assembly) foreach (var survivor in info.previousContentPack.survivorDefs) if (survivor && survivor.bodyPrefab) AncientUpgrades.RegisterNative(survivor.bodyPrefab.name, info.previousContentPack.skillDefs); }
        // If the defs were not added above, the output receives an empty pack.
        ContentPack.Copy(pack, args.output);
        args.ReportProgress(1f);
        yield break;
    }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) {
        args.ReportProgress(1f); yield break;
    }
    static ItemDef Item(string key, string title, ItemTierDef tier, bool shard, Color color) {
        // The scepter call reuses the ItemDef from PrepareScepter when one exists; the shard
        // always gets a new instance.
        var item = !shard && Scepter ? Scepter : ScriptableObject.CreateInstance<ItemDef>();
        item.name = key; item.nameToken = key + "_NAME"; item.pickupToken = key + "_PICKUP"; item.descriptionToken = key + "_DESC"; item.loreToken = key + "_LORE";
        // Assigns the tier def object found in the peer packs by writing the private _itemTierDef
        // field through reflection.
        typeof(ItemDef).GetField("_itemTierDef", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(item, tier);
        item.canRemove = true;
        item.tags = [ItemTag.Utility, ItemTag.OnKillEffect];
        item.pickupModelPrefab = Model(key, shard, color);
        item.pickupIconSprite = Icon(shard, color);
        Text[item.nameToken] = title;
        Text[item.pickupToken] = shard ? "Transform a vanilla utility ability. Extra shards strengthen its unique effect." : "Transform a vanilla special ability. Extra scepters strengthen its unique effect.";
        // The per-copy percentages here (+20 shard, +35 scepter) are the same figures
        // AncientPowerSpec.Explain prints.
        Text[item.descriptionToken] = "Adds a <style=cIsUtility>survivor-specific ability transformation</style>: ricochets, lasting fields, spectral attacks, coordinated drone fire and more. Extra copies strengthen the upgrade <style=cStack>(+" + (shard ? 20 : 35) + "% effect strength per extra copy)</style>. Captain, Loader and MUL-T use utility for Scepter and secondary for Shard. Hover this item with a survivor selected to see its exact upgrade. Unsupported modded skills receive no upgrade. Registered character-mod Scepter upgrades take priority and use that mod's skill effects.";
        Text[item.loreToken] = "An ancient tool, tuned to the survivor carrying it.";
        return item;
    }
    static GameObject Model(string key, bool shard, Color color) {
        // The host is created once and made inactive, so the models under it stay inactive in the
        // scene. DontDestroyOnLoad keeps them across scene loads.
        if (!assets) { var host = new GameObject("QoR Ancient item assets"); Object.DontDestroyOnLoad(host); host.SetActive(false); assets = host.transform; }
        var model = new GameObject(key + "PickupModel"); model.transform.SetParent(assets, false);
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube); primitive.transform.SetParent(model.transform, false);
        // Copies the cube's shared material before tinting it, so the default primitive material
        // is not recoloured for every cube.
        var material = new Material(primitive.GetComponent<Renderer>().sharedMaterial); material.color = color;
        // A shard is one tall 0.3×0.65×0.3 block at the origin. A scepter is a 0.3 cube raised
        // 0.35 with a thin cylinder 0.1 below the origin as its shaft.
        primitive.transform.localScale = shard ? new(0.3f, 0.65f, 0.3f) : new(0.3f, 0.3f, 0.3f);
        primitive.transform.localRotation = Quaternion.Euler(0f, 45f, 45f);
        primitive.transform.localPosition = shard ? Vector3.zero : Vector3.up * 0.35f;
        // Removes the collider so the display model takes no part in physics.
        primitive.GetComponent<Renderer>().sharedMaterial = material; Object.Destroy(primitive.GetComponent<Collider>());
        if (!shard) {
            var blade = GameObject.CreatePrimitive(PrimitiveType.Cylinder); blade.transform.SetParent(model.transform, false);
            blade.transform.localScale = new(0.07f, 0.35f, 0.07f); blade.transform.localPosition = Vector3.down * 0.1f;
            blade.GetComponent<Renderer>().sharedMaterial = material; Object.Destroy(blade.GetComponent<Collider>());
        }
        return model;
    }
    static Sprite Icon(bool shard, Color color) {
        string name = shard ? "ancient-shard.png" : "ancient-scepter.png";
        using var stream = typeof(AncientContent).Assembly.GetManifestResourceStream("QualityOfRoR2.Items." + name) ?? throw new System.InvalidOperationException("Missing ancient icon resource: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2×2 size is only a starting size: LoadImage resizes the texture to the PNG. Passing
        // true makes the pixel data non-readable after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(memory.ToArray(), true)) throw new System.InvalidOperationException("Invalid ancient icon: " + name);
        texture.name = name;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // Pixels-per-unit equals the width, so the sprite is one world unit wide with its pivot
        // centred.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
    }
}

internal static class AncientEffects {
    /// <summary>
    /// Keyed by the joined name list. Misses are cached as Invalid too, so a failed lookup is not
    /// repeated.
    /// </summary>
    static readonly Dictionary<string, RoR2.EffectIndex> cache = [];
    /// <summary>
    /// Rate-limit windows keyed by the body's Unity instance ID.
    /// </summary>
    static readonly Dictionary<int, Budget> budgets = [];
    static float cleanup;
    /// <summary>
    /// Returns the first name that resolves, in argument order. For example, Find("TracerBarrage",
    /// "TracerBarrage2") uses the second name only when the first is not in the catalog.
    /// </summary>
    static RoR2.EffectIndex Find(params string[] names) {
        string key = string.Join("|", names);
        if (cache.TryGetValue(key, out var value)) return value;
        foreach (string name in names) { value = RoR2.EffectCatalog.FindEffectIndex(name); if (value != RoR2.EffectIndex.Invalid) { cache[key] = value; return value; } }
        cache[key] = RoR2.EffectIndex.Invalid; return RoR2.EffectIndex.Invalid;
    }
    /// <summary>
    /// Allows at most six effects per body per one-second window of unscaled time. For example, if
    /// the first call comes at t=10.0, calls 1–6 before 11.0 pass and the seventh is refused; the
    /// next call at or after 11.0 opens a new window. Every 30 s all budgets are cleared, which
    /// drops entries for dead bodies.
    /// </summary>
    static bool CanShow(RoR2.CharacterBody body) {
        if (!body) return false;
        float now = Time.unscaledTime;
        if (now > cleanup) { budgets.Clear(); cleanup = now + 30f; }
        int key = body.GetInstanceID();
        if (!budgets.TryGetValue(key, out var budget)) budgets[key] = budget = new();
        if (now >= budget.Until) { budget.Until = now + 1f; budget.Used = 0; }
        return budget.Used++ < 6;
    }
    internal static void Beam(RoR2.CharacterBody body, Vector3 from, Vector3 to) {
        if (!CanShow(body)) return;
        var effect = Find("TracerBarrage", "TracerBarrage2");
        // The tracer runs from start to origin; the final true networks the spawn.
        if (effect != RoR2.EffectIndex.Invalid) RoR2.EffectManager.SpawnEffect(effect, new() { start = from, origin = to, scale = 1f }, true);
    }
    internal static void Show(RoR2.CharacterBody body, AncientPower power, Vector3 position, float radius, bool shard = false) {
        if (!CanShow(body)) return;
        // Unknown bodies resolve to Invalid and show nothing. The shard flag picks a different
        // effect name for most bodies.
        var effect = AncientUpgrades.BodyName(body) switch {
            "CommandoBody" => Find("CommandoStickyGrenadeExplosion"),
            "HuntressBody" => Find(shard ? "OmniImpactVFXHuntress" : "ImpactHuntressArrowRain"),
            "Bandit2Body" => Find("Bandit2KillEffect", "Bandit2ResetEffect"),
            "ToolbotBody" => Find(shard ? "CryoCanisterExplosionSecondary" : "ImpactToolbotDashLarge", "OmniExplosionVFXToolbotQuick"),
            "EngiBody" => Find(shard ? "BubbleShieldEndEffect" : "ImpactEngiTurret"),
            "MageBody" => Find(shard ? "MageLightningBombExplosion" : "FirePillarEffect", "MageLightningBombExplosion"),
            "MercBody" => Find("MercExposeConsumeEffect", "ImpactMercSwing"),
            "TreebotBody" => Find(shard ? "TreebotShockwavePullEffect" : "TreebotPlantShockwaveEffect"),
            "LoaderBody" => Find("ImpactLoaderFistSmall"),
            "CrocoBody" => Find("CrocoLeapExplosion", "CrocoDiseaseImpactEffect"),
            "CaptainBody" => Find(shard ? "CaptainBodyArmorBlockEffect" : "CaptainAirstrikeMuzzleEffect"),
            "RailgunnerBody" => Find("RailgunnerMineExplosion", "ImpactRailgun"),
            "HereticBody" or "VoidSurvivorBody" => Find(shard ? "VoidBlinkMuzzleflashCorrupted" : "VoidSurvivorCorruptDiskExplosion", "VoidSurvivorCorruptionDamageEffect"),
            "SeekerBody" => Find("PalmBlastChargedOmniImpactVFX", "UnseenHandImpactVFX"),
            "ChefBody" => Find(shard ? "YesChefInitialExplosionFrost" : "YesChefInitialExplosion"),
            "FalseSonBody" => Find(shard ? "FalseSonDashExplosion" : "FalseSonMeteorGroundImpact"),
            "DroneTechBody" => Find(shard ? "DroneBlinkInEffect" : "BombardmentOrbImpactEffect"),
            "DrifterBody" => Find(shard ? "DrifterTornadoImpactVFX" : "DrifterJunkCubeExplosionVFX"),
            "AcolyteBody" => Find(shard ? "QuickStrikeSwingEffect" : "SacrificeKillEffect", "AcoSoulImpactVFX"),
            "Enforcer2Body" => Find("CaptainBodyArmorBlockEffect"),
            _ => RoR2.EffectIndex.Invalid,
        };
        // Scale is radius/6 clamped to 0.4–2. For example, radius 3 gives 0.5, radius 1 gives 0.4
        // and radius 18 gives 2.
        if (effect != RoR2.EffectIndex.Invalid) RoR2.EffectManager.SpawnEffect(effect, new() { origin = position, scale = Mathf.Clamp(radius / 6f, 0.4f, 2f) }, true);
    }
    /// <summary>
    /// Until is the end of the current window; Used counts calls in it, refused ones included.
    /// </summary>
    sealed class Budget { internal float Until; internal int Used; }
}
