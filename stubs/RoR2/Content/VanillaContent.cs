// Stand-in for the game's own content provider: the tiers, items, buffs, survivors and bodies, skills, scenes, modes and endings the plug-in names.
using System;
using System.Collections;
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    // Activation state of the vanilla skills the stand-in gives no own state: it returns the machine to Idle after a short while.
    internal sealed class VanillaSkillState : EntityState
    {
        public static float procCoefficient = 1f, duration = 0.3f;
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= duration) outer.SetNextState(new Idle()); }
    }

    internal sealed class VanillaContent : IContentPackProvider
    {
        internal static readonly string[] Artifacts = { "Command", "Sacrifice" };
        static readonly string[] Items = { "Syringe:0:Soldier's Syringe", "CritGlasses:0:Lens-Maker's Glasses", "Hoof:0:Paul's Goat Hoof", "FlatHealth:0:Bison Steak", "HealWhileSafe:0:Cautious Slug", "Regen:0:Regen",
            "ArmorPlate:0:Repulsion Armor Plate", "PersonalShield:0:Personal Shield Generator", "SprintBonus:0:Energy Drink", "SecondarySkillMagazine:0:Backup Magazine", "AttackSpeedAndMoveSpeed:0:Mocha",
            "SprintArmor:1:Rose Buckler", "Feather:1:Hopoo Feather", "SprintOutOfCombat:1:Red Whip", "IncreaseHealing:2:Rejuvenation Rack", "Knurl:4:Titanic Knurl", "Pearl:4:Pearl" };
        static readonly string[] Buffs = { "Immune", "Slow50", "Entangle", "MercExpose", "CookingOiled" };
        // Body|display name|primary;secondary;utility;special — a skill is Name or Name=state type, variants split by ','.
        static readonly string[] Bodies = {
            "Commando|Commando|Primary;Secondary;Slide;Special", "Huntress|Huntress|Primary;Secondary;Blink;Special", "Bandit2|Bandit|Primary;Secondary;Smoke Bomb;Revolver",
            "Toolbot|MUL-T|Primary;Blast Canister=EntityStates.Toolbot.AimStunDrone;Transport;Special", "Engi|Engineer|Primary;Secondary;Utility;Turret", "Mage|Artificer|Primary;Secondary;Snapfreeze;Flamethrower",
            "Merc|Mercenary|Primary;Secondary;Utility;Special", "Treebot|REX|Primary;Secondary;Utility;Special", "Loader|Loader|Primary;Grapple;Punch;Special",
            "Croco|Acrid|Primary;Secondary;Leap;Epidemic=EntityStates.Croco.FireDiseaseProjectile", "Captain|Captain|Primary;Power Tazer;Orbital Strike;Special",
            "Railgunner|Railgunner|Primary;Secondary;Utility;Supercharge,Cryocharge", "VoidSurvivor|Void Fiend|Primary;Secondary;Trespass;Special", "Seeker|Seeker|Primary;Secondary;Utility;Special",
            "Chef|CHEF|Primary;Secondary;Utility;Special", "FalseSon|False Son|Primary;Secondary;Utility;Special", "DroneTech|Drone Tech|Primary;Secondary;Utility;Special",
            "Drifter|Drifter|Primary;Secondary;Utility;Salvage=EntityStates.Drifter.Salvage,Tinker=EntityStates.Drifter.CastTinker", "Acolyte|Acolyte|Primary;Secondary;Utility;Special",
            "Enforcer2|Enforcer|Primary;Secondary;Utility;Special", "-Heretic|Heretic|Primary;Secondary;Shadowfade;Special",
            "-EngiTurret|Engineer Turret|Primary", "-EngiWalkerTurret|Mobile Turret|Primary", "-Turret1|Gunner Turret|Primary" };
        static readonly string[] Scenes = { "title:0:o", "lobby:0:o", "golemplains:1", "blackbeach:1", "bazaar:1", "outro:2" };
        static readonly string[] Effects = { "HippoRezEffect", "TracerBarrage", "TracerBarrage2", "CommandoStickyGrenadeExplosion", "OmniImpactVFXHuntress", "ImpactHuntressArrowRain", "Bandit2KillEffect", "Bandit2ResetEffect",
            "CryoCanisterExplosionSecondary", "ImpactToolbotDashLarge", "OmniExplosionVFXToolbotQuick", "BubbleShieldEndEffect", "ImpactEngiTurret", "MageLightningBombExplosion", "FirePillarEffect", "MercExposeConsumeEffect",
            "ImpactMercSwing", "TreebotShockwavePullEffect", "TreebotPlantShockwaveEffect", "ImpactLoaderFistSmall", "CrocoLeapExplosion", "CrocoDiseaseImpactEffect", "CaptainBodyArmorBlockEffect", "CaptainAirstrikeMuzzleEffect",
            "RailgunnerMineExplosion", "ImpactRailgun", "VoidBlinkMuzzleflashCorrupted", "VoidSurvivorCorruptDiskExplosion", "VoidSurvivorCorruptionDamageEffect", "PalmBlastChargedOmniImpactVFX", "UnseenHandImpactVFX",
            "YesChefInitialExplosionFrost", "YesChefInitialExplosion", "FalseSonDashExplosion", "FalseSonMeteorGroundImpact", "DroneBlinkInEffect", "BombardmentOrbImpactEffect", "DrifterTornadoImpactVFX",
            "DrifterJunkCubeExplosionVFX", "QuickStrikeSwingEffect", "SacrificeKillEffect", "AcoSoulImpactVFX" };
        static readonly string[] SlotNames = { "Primary", "Secondary", "Utility", "Special" };

        readonly ContentPack pack = new ContentPack();
        Transform prefabs;
        public string identifier => "RoR2.BaseContent";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;
            var host = new GameObject("VanillaPrefabs"); UnityEngine.Object.DontDestroyOnLoad(host); host.SetActive(false); prefabs = host.transform;
            var tiers = new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Lunar, ItemTier.Boss }.Select(t => Asset<ItemTierDef>(t + "Def", d => d.tier = t)).ToArray();
            pack.itemTierDefs.Add(tiers);
            pack.itemDefs.Add(Items.Select(s => s.Split(':')).Select(p => Asset<ItemDef>(p[0], d =>
            {
                string key = "ITEM_" + p[0].ToUpperInvariant();
                // Pickup and description strings are placeholders made from the display name,
                // unlike the game's written item text.
                d.nameToken = Text(key + "_NAME", p[2]); d.pickupToken = Text(key + "_PICKUP", p[2] + " pickup text.");
                d.descriptionToken = Text(key + "_DESC", p[2] + " full description."); d.loreToken = key + "_LORE";
                typeof(ItemDef).GetField("_itemTierDef", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(d, tiers[int.Parse(p[1])]);
            })).ToArray());
            pack.buffDefs.Add(Buffs.Select(n => Asset<BuffDef>(n, d => { })).ToArray());
            pack.effectDefs.Add(Effects.Select(n => { var e = new EffectDef(Prefab(n)); e.prefab.AddComponent<EffectComponent>().applyScale = true; LegacyResourcesAPI.Register("Prefabs/Effects/" + n, e.prefab); return e; }).ToArray());
            foreach (string line in Bodies) Body(line);
            pack.sceneDefs.Add(Scenes.Select(s => s.Split(':')).Select(p => Asset<SceneDef>(p[0], d =>
            { d.cachedName = p[0]; d.sceneType = (SceneType)int.Parse(p[1]); d.isOfflineScene = p.Length > 2; })).ToArray());
            pack.gameEndingDefs.Add(new[] { Asset<GameEndingDef>("MainEnding", d => { d.cachedName = d.name; d.isWin = true; }), Asset<GameEndingDef>("StandardLoss", d => d.cachedName = d.name) });
            pack.gameModePrefabs.Add(new[] { Mode<Run>("ClassicRun"), Mode<EclipseRun>("EclipseRun"), Mode<WeeklyRun>("WeeklyRun"), Mode<InfiniteTowerRun>("InfiniteTowerRun") });
            for (var d = DifficultyIndex.Easy; d < DifficultyIndex.Count; d++) { var def = DifficultyCatalog.GetDifficultyDef(d); Text(def.nameToken, d.ToString()); Text(def.descriptionToken, d + " difficulty."); }
            foreach (string a in Artifacts) { string t = Text("ARTIFACT_" + a.ToUpperInvariant() + "_NAME", "Artifact of " + a); Text(t + "_ON", "Enabled"); Text(t + "_OFF", "Disabled"); }
            args.ReportProgress(1f); yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }

        static string Text(string token, string text) { Language.currentLanguage.SetStringByToken(token, text); return token; }
        static T Asset<T>(string name, Action<T> setup) where T : ScriptableObject { var a = ScriptableObject.CreateInstance<T>(); a.name = name; setup(a); return a; }
        GameObject Prefab(string name) { var g = new GameObject(name); g.transform.SetParent(prefabs, false); return g; }
        GameObject Mode<T>(string name) where T : Run { var g = Prefab(name); g.AddComponent<T>(); return g; }

        void Body(string line)
        {
            var parts = line.Split('|');
            bool survivor = !parts[0].StartsWith("-");
            string name = parts[0].TrimStart('-'), bodyName = name + "Body", key = name.ToUpperInvariant() + "_BODY";
            var prefab = Prefab(bodyName);
            prefab.AddComponent<CharacterBody>();
            var locator = prefab.AddComponent<SkillLocator>();
            prefab.AddComponent<HealthComponent>(); prefab.AddComponent<TeamComponent>(); prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<EntityStateMachine>().customName = "Body";
            prefab.AddComponent<EntityStateMachine>().customName = "Weapon";
            var slots = parts[2].Split(';');
            for (int i = 0; i < slots.Length; i++)
            {
                var family = Asset<SkillFamily>(bodyName + SlotNames[i] + "Family", f => { });
                family.variants = slots[i].Split(',').Select(v => new SkillFamily.Variant { skillDef = Skill(bodyName, key, v, i) }).ToArray();
                var skill = prefab.AddComponent<GenericSkill>(); skill.skillName = SlotNames[i];
                skill.skillFamily = family;
                if (i == 0) locator.primary = skill; else if (i == 1) locator.secondary = skill; else if (i == 2) locator.utility = skill; else locator.special = skill;
            }
            pack.bodyPrefabs.Add(new[] { prefab });
            if (survivor) pack.survivorDefs.Add(new[] { Asset<SurvivorDef>(name, d => { d.cachedName = name; d.bodyPrefab = prefab; d.displayNameToken = Text(key + "_NAME", parts[1]); d.descriptionToken = Text(key + "_DESCRIPTION", parts[1] + " description."); d.desiredSortPosition = pack.survivorDefs.Count; }) });
        }

        SkillDef Skill(string bodyName, string key, string spec, int slot)
        {
            var p = spec.Split('=');
            string label = p[0], compact = label.Replace(" ", "").Replace("-", "");
            var state = p.Length > 1 ? typeof(EntityState).Assembly.GetType(p[1]) : null;
            var def = Asset<SkillDef>(bodyName + compact, d =>
            {
                d.skillName = compact; d.skillNameToken = Text(key + "_" + compact.ToUpperInvariant() + "_NAME", label);
                d.skillDescriptionToken = Text(key + "_" + compact.ToUpperInvariant() + "_DESCRIPTION", label + " skill.");
                d.activationState = new SerializableEntityStateType(state ?? typeof(VanillaSkillState));
                d.activationStateMachineName = slot == 2 ? "Body" : "Weapon";
                // Recharge times are fixed by slot (0, 4, 8 and 12 seconds for slots 0 to 3),
                // unlike the game, where each skill has its own value.
                d.baseRechargeInterval = new[] { 0f, 4f, 8f, 12f }[slot]; d.baseMaxStock = bodyName == "EngiBody" && slot == 3 ? 2 : 1;
                d.stockToConsume = d.requiredStock = slot == 0 ? 0 : 1; d.cancelSprintingOnActivation = slot != 2;
            });
            pack.skillDefs.Add(new[] { def });
            return def;
        }
    }
}
