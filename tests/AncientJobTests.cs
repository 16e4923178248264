/*
 * Drives the plugin's developer commands, its ancient scepter and shard items, and its
 * skill-upgrade and item-description code through a running game host. Each test calls Game.Start,
 * adds users or bodies, moves time forward with Host.Step or Host.FixedStep, and then checks
 * health, inventories, skill definitions or reply text. The helpers give every case fixed inputs.
 * Bodies spawn at known points, enemies start at 1000 health and every Hit deals 100, so each
 * expected number can be worked out by hand. Mod bodies outside the catalog and throwaway skill
 * definitions feed the registration tests.
 */
using System;
using System.Linq;
using System.Reflection;
using QualityOfRoR2.DebugCommands;
using QualityOfRoR2.Expansion;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace QualityOfRoR2.Tests
{
    public class AncientJobTests
    {
        /// <summary>
        /// This is the exact reply a refused developer command gives. The first test compares
        /// console and chat output against it word for word.
        /// </summary>
        private const string Refusal = "These developer commands are private to the owner's Steam account while hosting.";

        /// <summary>
        /// Makes a Player-team master with a player controller, spawns it on the network and then
        /// spawns its body. A prefab argument replaces the BodyCatalog lookup, so mod bodies that
        /// are not in the catalog can be used. One Host.Step runs before the body is returned.
        /// </summary>
        private static CharacterBody Player(string body, Vector3 at = default, GameObject prefab = null)
        {
            var master = new GameObject("M").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = prefab ? prefab : BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(body));
            NetworkServer.Spawn(master.gameObject);
            CharacterBody spawned = master.SpawnBody(at, Quaternion.identity);
            Host.Step();
            return spawned;
        }

        /// <summary>
        /// This body has no master and no network spawn: only a Monster-team CharacterBody at the
        /// given point, with a base maximum of 1000. Every health assertion below counts down from
        /// 1000.
        /// </summary>
        private static CharacterBody Enemy(Vector3 at)
        {
            var go = new GameObject("Enemy");
            go.transform.position = at;
            var body = go.AddComponent<CharacterBody>();
            body.teamComponent.teamIndex = TeamIndex.Monster;
            body.baseMaxHealth = 1000f;
            body.RecalculateStats();
            return body;
        }

        /// <summary>
        /// Every hit deals 100 damage. A test may pass proc 0 to test the proc check, and the
        /// source decides which skill slot the hit is credited to.
        /// </summary>
        private static void Hit(CharacterBody attacker, CharacterBody victim, DamageSource source, float proc = 1f)
            => victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 100f, procCoefficient = proc, position = victim.transform.position, damageType = new DamageTypeCombo(DamageType.Generic, source) });

        // A character-mod body outside the catalog, with the given skill families (Commando's where none is given).
        private static GameObject ModBody(string name, SkillFamily special = null)
        {
            var prefab = new GameObject(name);
            // Commando's four skill families are copied slot by slot. Only index 3, the special,
            // is swapped when a family is passed in. The Weapon and Body state machines are added
            // before the skills.
            prefab.SetActive(false);
            prefab.AddComponent<CharacterBody>();
            var locator = prefab.AddComponent<SkillLocator>();
            prefab.AddComponent<EntityStateMachine>().customName = "Weapon";
            prefab.AddComponent<EntityStateMachine>().customName = "Body";
            GenericSkill[] vanilla = BodyCatalog.GetBodyPrefabSkillSlots(BodyCatalog.FindBodyIndex("CommandoBody"));
            var skills = vanilla.Select((v, i) => { var s = prefab.AddComponent<GenericSkill>(); s.skillFamily = i == 3 && special ? special : v.skillFamily; return s; }).ToArray();
            (locator.primary, locator.secondary, locator.utility, locator.special) = (skills[0], skills[1], skills[2], skills[3]);
            return prefab;
        }

        /// <summary>
        /// The recharge defaults to 10 seconds. The cooldown check in the registered-upgrade test
        /// divides this figure by 1.4.
        /// </summary>
        private static SkillDef Upgrade(string name, float recharge = 10f)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.skillNameToken = name + "_NAME";
            def.skillDescriptionToken = name + "_DESC";
            def.baseRechargeInterval = recharge;
            def.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.EntityState));
            return def;
        }

        /// <summary>
        /// Calls the module's Execute directly, with no console in between, so the module's own
        /// replies show and not the console's refusal.
        /// </summary>
        private static string Exec(ICommandModule module, NetworkUser caller, params string[] args)
            => module.Execute(new CommandContext { Plugin = QualityPlugin.Instance, Caller = caller }, args);

        /// <summary>
        /// Every developer line, both spaced and underscore forms, is refused for the host, for a
        /// guest and with no caller. Three host steps later the run, stage and host money are
        /// unchanged, so no command ran.
        /// </summary>
        [Fact]
        public void DeveloperCommandsRefuseEveryUserThroughConsoleAndChat()
        {
            Game.Start();
            NetworkUser host = Game.Hosting("host");
            NetworkUser guest = NetworkManagerSystem.AddPlayer("Guest", 76561190000000002UL);
            Game.BeginRun();
            Run run = Run.instance;
            foreach (string line in new[] { "belnelin help", "belnelin gold 100", "belnelin_gold 100", "belnelin_blueportal", "belnelin_stage bazaar", "belnelin_restart" })
            {
                Assert.Equal(Refusal, RoR2.Console.Run(line, host));
                Assert.Equal(Refusal, RoR2.Console.Run(line, guest));
                Assert.Equal(Refusal, RoR2.Console.Run(line));
            }
            Host.Step(3);
            Assert.Same(run, Run.instance);
            Assert.Equal("golemplains", SceneInfo.instance.sceneDef.cachedName);
            Assert.Equal(0u, host.master.money);

            // Typing a command into the chat box logs only the refusal, prefixed with the plugin's
            // colored tag, and never the command text. The input field is then cleared and hidden.
            var chat = new GameObject("ChatBox").AddComponent<ChatBox>();
            chat.inputField = new GameObject("Input").AddComponent<TMP_InputField>();
            chat.inputField.text = "belnelin help";
            chat.SubmitChat();
            Assert.Equal(new[] { "<color=#B5E4D4>[Quality of RoR2]</color> " + Refusal }, Chat.readOnlyLog);
            Assert.Equal("", chat.inputField.text);
            Assert.False(chat.inputField.gameObject.activeSelf);
            // Ordinary chat still goes out, logged as the display name, a colon and the message.
            chat.inputField.text = "hello team";
            chat.SubmitChat();
            Assert.Equal("Host: hello team", Chat.readOnlyLog.Last());
        }

        /// <summary>
        /// Before BeginRun, the run-bound commands answer with a start-a-run message. The stage
        /// list needs no run: it lists every stage alphabetically and filters case-insensitively,
        /// so "B" keeps bazaar and blackbeach. Restart refuses any argument with its usage text.
        /// </summary>
        [Fact]
        public void CommandModulesAnswerActAndRefuseBehindTheCheck()
        {
            Game.Start();
            NetworkUser host = Game.Hosting("host");
            NetworkUser bob = NetworkManagerSystem.AddPlayer("Bob", 76561190000000002UL);
            NetworkUser bob2 = NetworkManagerSystem.AddPlayer("bob", 76561190000000003UL);
            const string noRun = "Start an active run first.";
            Assert.Equal(noRun, Exec(new GoldCommands(), host, "100"));
            Assert.Equal(noRun, Exec(new AncientGiftCommands(), host, "scepter"));
            Assert.Equal(noRun, Exec(new StageCommands(), host, "bazaar"));
            Assert.Equal("Start a run first.", Exec(new RestartCommands(), host));
            Assert.Equal("Usage: belnelin restart", Exec(new RestartCommands(), host, "now"));
            Assert.Equal("bazaar, blackbeach, golemplains, outro", Exec(new StageListCommands(), host));
            Assert.Equal("bazaar, blackbeach", Exec(new StageListCommands(), host, "B"));
            Assert.Equal("No matching stages.", Exec(new StageListCommands(), host, "zzz"));

            Game.BeginRun();
            // With no target, gold goes only to the caller, and "all" covers every player. Names
            // match case-insensitively, so "BOB" hits both Bob and bob and is refused as
            // ambiguous, while "#netId" picks exactly one player.
            Assert.Equal("Added up to 100 gold each to Host.", Exec(new GoldCommands(), host, "100"));
            Assert.Equal("Added up to 5 gold each to Host, Bob, bob.", Exec(new GoldCommands(), host, "5", "all"));
            Assert.Equal("Player name is ambiguous. Use #id from belnelin players.", Exec(new GoldCommands(), host, "5", "BOB"));
            Assert.Equal("Added up to 7 gold each to bob.", Exec(new GoldCommands(), host, "7", "#" + bob2.netId.Value));
            Assert.Equal("Player not found. Use belnelin players.", Exec(new GoldCommands(), host, "5", "Nobody"));
            // "1,000" is not taken as a number, so the usage text comes back.
            Assert.StartsWith("Usage: belnelin gold", Exec(new GoldCommands(), host, "1,000"));
            // Bob starts 10 below uint.MaxValue, and adding 1000 stops at uint.MaxValue instead of
            // wrapping, hence "up to" in the replies. The totals are host 100 + 5 = 105 and bob 5
            // + 7 = 12.
            bob.master.money = uint.MaxValue - 10;
            Exec(new GoldCommands(), bob, "1000");
            Assert.Equal((105u, uint.MaxValue, 12u), (host.master.money, bob.master.money, bob2.master.money));
            // The listing has one line per user: "#netId", the name, a middle dot and the gold
            // with thousands separators.
            Assert.Equal($"#{host.netId.Value} Host · 105 gold\n#{bob.netId.Value} Bob · {uint.MaxValue:N0} gold\n#{bob2.netId.Value} bob · 12 gold", Exec(new PlayerCommands(), host));

            // The count defaults to 1 and the target defaults to the caller, and item names match
            // case-insensitively. The ambiguous call, the 1001 count and the unknown "wand" give
            // nothing. So host holds 1 scepter and 3 shards, Bob 1 scepter and bob none.
            var gift = new AncientGiftCommands();
            Assert.Equal("Gave 1 Ancient Scepter each to Host.", Exec(gift, host, "scepter"));
            Assert.Equal("Gave 3 Ancient Shard each to Host, Bob, bob.", Exec(gift, host, "Shard", "3", "all"));
            Assert.Equal("Gave 1 Ancient Scepter each to Bob.", Exec(gift, host, "scepter", "#" + bob.netId.Value));
            Assert.Equal("Player name is ambiguous. Use #id from belnelin players.", Exec(gift, host, "scepter", "2", "bob"));
            Assert.StartsWith("Usage: belnelin gift", Exec(gift, host, "scepter", "1001"));
            Assert.StartsWith("Usage: belnelin gift", Exec(gift, host, "wand"));
            Assert.Equal((1, 3), (host.master.inventory.GetItemCount(AncientContent.Scepter), host.master.inventory.GetItemCount(AncientContent.Shard)));
            Assert.Equal((1, 0), (bob.master.inventory.GetItemCount(AncientContent.Scepter), bob2.master.inventory.GetItemCount(AncientContent.Scepter)));

            // Stage names match case-insensitively, and the current stage and non-playable ones
            // are refused. A move lands after two host steps. Once a scene exit has begun, both
            // stage moves and restarts answer with a wait message.
            var stage = new StageCommands();
            Assert.Equal("Already in golemplains.", Exec(stage, host, "GolemPlains"));
            Assert.Equal("Unknown or non-playable stage. Use belnelin stages.", Exec(stage, host, "lobby"));
            Assert.Equal("Moving the whole run to bazaar. No gold added.", Exec(stage, host, "bazaar"));
            Host.Step(2);
            Assert.Equal("bazaar", SceneInfo.instance.sceneDef.cachedName);
            new GameObject("Exit").AddComponent<SceneExitController>().Begin();
            Assert.Equal("Wait for the stage transition to finish.", Exec(stage, host, "blackbeach"));
            Assert.Equal("Wait for the stage transition to finish.", Exec(new RestartCommands(), host));
        }

        /// <summary>
        /// Both items are registered under QoR-prefixed names in their own content pack, as tier 3
        /// and tier 2. Their tokens resolve through Language, their icons are 64 pixels at 64 per
        /// unit, their pickup models have renderers, and the pulse effect is in the catalog. Two
        /// network mod entries carry fixed version strings.
        /// </summary>
        [Fact]
        public void AncientContentRegistersItemsTextEffectAndAlias()
        {
            Game.Start();
            ItemDef scepter = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("QoRAncientScepter"));
            ItemDef shard = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("QoRAncientShard"));
            Assert.Same(AncientContent.Scepter, scepter);
            Assert.Same(AncientContent.Shard, shard);
            Assert.Equal((ItemTier.Tier3, ItemTier.Tier2), (scepter.tier, shard.tier));
            Assert.Equal(("QoRAncientScepter_NAME", "QoRAncientShard_DESC"), (scepter.nameToken, shard.descriptionToken));
            Assert.Equal(("Ancient Scepter", "Ancient Shard"), (Language.GetString(scepter.nameToken), Language.GetString(shard.nameToken)));
            Assert.Contains("(+35% effect strength per extra copy)", Language.GetString(scepter.descriptionToken));
            Assert.Contains("(+20% effect strength per extra copy)", Language.GetString(shard.descriptionToken));
            Assert.StartsWith("Transform a vanilla utility ability.", Language.GetString(shard.pickupToken));
            foreach (ItemDef item in new[] { scepter, shard })
            {
                Assert.Equal((64f, 64f), (item.pickupIconSprite.rect.width, item.pickupIconSprite.pixelsPerUnit));
                Assert.NotEmpty(item.pickupModelPrefab.GetComponentsInChildren<Renderer>(true));
                Assert.False(item.hidden);
            }
            ReadOnlyContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "belnelin.qualityofror2.ancient");
            Assert.Equal(new[] { scepter, shard }, pack.itemDefs);
            Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndex("QoRAncientPulse"));
            Assert.Contains("belnelin.qualityofror2;1.4.0", NetworkModCompatibilityHelper.networkModList);
            Assert.Contains("belnelin.qualityofror2.ancientrules;2.0.1", NetworkModCompatibilityHelper.networkModList);

            // The absence of the alias is only checked while BridgeLoaded is false. A second
            // EnableBridge still leaves a single bridge entry. The alias lookup ignores case, and
            // a longer name does not match.
            if (!AncientScepterCompatibility.BridgeLoaded)
                Assert.Equal(ItemIndex.None, ItemCatalog.FindItemIndex("AncientScepter"));
            AncientScepterCompatibility.EnableBridge();
            AncientScepterCompatibility.EnableBridge();
            Assert.Equal(scepter.itemIndex, ItemCatalog.FindItemIndex("ancientscepter"));
            Assert.Single(NetworkModCompatibilityHelper.networkModList, "belnelin.qualityofror2.scepterbridge;1.4.0");
            Assert.Equal(ItemIndex.None, ItemCatalog.FindItemIndex("AncientScepterX"));
        }

        [Fact]
        public void AncientUpgradesChangeSkillsAndHitsInPlay()
        {
            Game.Start();
            NetworkUser host = Game.Hosting();
            host.SetSurvivorPreferenceClient(SurvivorCatalog.FindSurvivorDef("Huntress"));
            Game.BeginRun();
            CharacterBody huntress = host.master.GetBody();
            // Two scepters mean one extra copy, so the strength factor is 1.35. After 20 fixed
            // steps, the marked enemy has taken the 100 hit plus three follow-ups of damage × 1.6
            // × 1.35 each.
            huntress.inventory.GiveItem(AncientContent.Scepter, 2);
            CharacterBody marked = Enemy(new Vector3(0, 0, -30));
            Hit(huntress, marked, DamageSource.Special);
            for (int i = 0; i < 20; i++) Host.FixedStep();
            Assert.Equal(1000f - 100f - 3 * huntress.damage * 1.6f * 1.35f, marked.healthComponent.health, 3);

            // One scepter adds a flat 60 to a Commando special hit: 1000 − 100 − 60 = 840.
            CharacterBody commando = Player("CommandoBody");
            commando.inventory.GiveItem(AncientContent.Scepter);
            CharacterBody target = Enemy(new Vector3(0, 0, 10));
            Hit(commando, target, DamageSource.Special);
            Assert.Equal(1000f - 100f - 60f, target.healthComponent.health, 3);

            CharacterBody engi = Player("EngiBody", new Vector3(50, 0, 0));
            engi.inventory.GiveItem(AncientContent.Scepter, 2);
            engi.inventory.GiveItem(AncientContent.Shard);
            CharacterBody near = Enemy(new Vector3(50, 0, 5));
            // Pressing the utility with two scepters and a shard raises the turret limit and the
            // special's max stock to 4. The enemy 5 units away loses 12 in two fixed steps, and no
            // exception is logged.
            engi.inputBank.skill3.PushState(true);
            Host.FixedStep();
            Host.FixedStep();
            Assert.Equal(4, engi.master.GetDeployableSameSlotLimit(DeployableSlot.EngiTurret));
            Assert.Equal(4, engi.skillLocator.special.maxStock);
            Assert.Equal(1000f - 12f, near.healthComponent.health, 3);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AncientUpgradesNeedTheItemTheSlotAPlayerAndTheEngineer()
        {
            Game.Start();
            CharacterBody commando = Player("CommandoBody");
            CharacterBody target = Enemy(new Vector3(0, 0, 10));
            // The four hits are a special with no item, a primary, and a zero-proc special. Each
            // of the three hits after the first deals only its 100, for 300 in all, leaving 700.
            // So the bonus needs the item, a special source and a nonzero proc. A scepter on
            // Commando leaves the turret limit at 2.
            Hit(commando, target, DamageSource.Special);
            commando.inventory.GiveItem(AncientContent.Scepter);
            Hit(commando, target, DamageSource.Primary);
            Hit(commando, target, DamageSource.Special, proc: 0f);
            Assert.Equal(700f, target.healthComponent.health, 3);
            Assert.Equal(2, commando.master.GetDeployableSameSlotLimit(DeployableSlot.EngiTurret));

            // A Monster-team master holding a scepter gets no AncientRuntime, and its special hit
            // deals only 100. Upgrades therefore apply only to player-owned bodies.
            var monsterMaster = new GameObject("MonsterMaster").AddComponent<CharacterMaster>();
            monsterMaster.teamIndex = TeamIndex.Monster;
            monsterMaster.bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("CommandoBody"));
            CharacterBody monster = monsterMaster.SpawnBody(new Vector3(0, 0, 20), Quaternion.identity);
            monster.inventory.GiveItem(AncientContent.Scepter);
            Host.Step();
            CharacterBody ally = Enemy(new Vector3(0, 0, 30));
            ally.teamComponent.teamIndex = TeamIndex.Player;
            Hit(monster, ally, DamageSource.Special);
            Assert.Null(monster.GetComponent<AncientRuntime>());
            Assert.Equal(900f, ally.healthComponent.health, 3);

            CharacterBody engi = Player("EngiBody", new Vector3(50, 0, 0));
            // Engineer starts at a limit and stock of 2. Two scepters make 4, and recalculating
            // twice still gives 4, not a doubled value. Removing the items brings both back to 2.
            Assert.Equal((2, 2), (engi.master.GetDeployableSameSlotLimit(DeployableSlot.EngiTurret), engi.skillLocator.special.maxStock));
            engi.inventory.GiveItem(AncientContent.Scepter, 2);
            engi.RecalculateStats();
            engi.RecalculateStats();
            Assert.Equal(4, engi.skillLocator.special.maxStock);
            engi.inventory.RemoveItem(AncientContent.Scepter.itemIndex, 2);
            engi.RecalculateStats();
            Assert.Equal((2, 2), (engi.master.GetDeployableSameSlotLimit(DeployableSlot.EngiTurret), engi.skillLocator.special.maxStock));
        }

        [Fact]
        public void AncientSideShotsFansAndSalvageFollowTheirPowers()
        {
            Game.Start();
            // The side enemies stand 6° left and right at the same 20-unit range, off the
            // straight-ahead shot. Only the special with a scepter adds side shots, taking 40 from
            // each side enemy. Three straight hits leave the center enemy at 700.
            CharacterBody rail = Player("RailgunnerBody");
            CharacterBody center = Enemy(new Vector3(0, 0, 20));
            CharacterBody left = Enemy(Quaternion.AngleAxis(-6, Vector3.up) * Vector3.forward * 20);
            CharacterBody right = Enemy(Quaternion.AngleAxis(6, Vector3.up) * Vector3.forward * 20);
            void Shoot(DamageSource source) => new BulletAttack { owner = rail.gameObject, origin = Vector3.zero, aimVector = Vector3.forward, damage = 100f, damageType = new DamageTypeCombo(DamageType.Generic, source) }.Fire();
            Shoot(DamageSource.Special);
            rail.inventory.GiveItem(AncientContent.Scepter);
            Shoot(DamageSource.Primary);
            Shoot(DamageSource.Special);
            Assert.Equal((700f, 960f, 960f), (center.healthComponent.health, left.healthComponent.health, right.healthComponent.health));

            CharacterBody croco = Player("CrocoBody", new Vector3(100, 0, 0));
            croco.inventory.GiveItem(AncientContent.Scepter);
            var manager = new GameObject("Projectiles").AddComponent<ProjectileManager>();
            var prefab = new GameObject("DiseaseProjectile");
            prefab.SetActive(false);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            void Fire(DamageSource source) => manager.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = croco.gameObject, rotation = Quaternion.identity, damage = 100f, damageTypeOverride = new DamageTypeCombo(DamageType.Generic, source) });
            // A primary projectile stays single. A special with a scepter fires its own 100-damage
            // projectile plus two at 50. Counted with the earlier primary, the sorted damages are
            // 50, 50, 100, 100.
            Fire(DamageSource.Primary);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ProjectileDamage>());
            Fire(DamageSource.Special);
            Assert.Equal(new[] { 50f, 50f, 100f, 100f }, UnityEngine.Object.FindObjectsOfType<ProjectileDamage>().Select(p => p.damage).OrderBy(d => d));

            CharacterBody drifter = Player("DrifterBody", new Vector3(-100, 0, 0));
            EntityStateMachine weapon = drifter.GetComponents<EntityStateMachine>().Single(m => m.customName == "Weapon");
            // itemsToDrop is private, so it is read by reflection. A Salvage entered before the
            // items arrive drops 2, and one entered with two scepters drops 8.
            FieldInfo drops = typeof(EntityStates.Drifter.Salvage).GetField("itemsToDrop", BindingFlags.Instance | BindingFlags.NonPublic);
            var plain = new EntityStates.Drifter.Salvage();
            weapon.SetState(plain);
            drifter.inventory.GiveItem(AncientContent.Scepter, 2);
            var salvage = new EntityStates.Drifter.Salvage();
            weapon.SetState(salvage);
            Assert.Equal((2, 8), ((int)drops.GetValue(plain), (int)drops.GetValue(salvage)));
        }

        [Fact]
        public void RegisteredScepterUpgradeOverridesThePlayerSkillWhileHeld()
        {
            Game.Start();
            Assert.Same(AncientContent.Scepter, AncientScepterCompatibility.ScepterItem);
            SkillDef special = Upgrade("QoRTestJobSpecialUpgrade"), utility = Upgrade("QoRTestJobUtilityUpgrade");
            // A skill registered for the body name and special slot 0 replaces the special only
            // while the item is held. With three copies, the 10-second upgrade recharges in 10 /
            // 1.4, about 7.14 seconds.
            Assert.True(AncientScepterCompatibility.RegisterSkill(special, "QoRTestJobBody", SkillSlot.Special, 0));
            CharacterBody body = Player("QoRTestJobBody", prefab: ModBody("QoRTestJobBody"));
            SkillDef baseSpecial = body.skillLocator.special.skillDef, baseUtility = body.skillLocator.utility.skillDef;
            Assert.NotSame(special, baseSpecial);

            body.inventory.GiveItem(AncientContent.Scepter, 3);
            Host.FixedStep();
            body.RecalculateStats();
            Assert.Same(special, body.skillLocator.special.skillDef);
            Assert.Equal(10f / 1.4f, body.skillLocator.special.GetFinalRechargeInterval(), 3);
            // Registering by the "(Clone)" instance name and the original utility takes effect at
            // once on a body that already holds the item. ExternalOwns then reports the body as
            // handled by registrations.
            Assert.True(AncientScepterCompatibility.RegisterSkill(utility, "QoRTestJobBody(Clone)", baseUtility));
            Assert.Same(utility, body.skillLocator.utility.skillDef);
            Assert.True(AncientUpgrades.ExternalOwns(body));

            // Removing every copy restores both original skills and puts the special's
            // cooldownScale back to 1.
            body.inventory.RemoveItem(AncientContent.Scepter.itemIndex, 3);
            Host.FixedStep();
            Assert.Same(baseSpecial, body.skillLocator.special.skillDef);
            Assert.Same(baseUtility, body.skillLocator.utility.skillDef);
            Assert.Equal(1f, body.skillLocator.special.cooldownScale, 4);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void RegisteredSkillsMatchBodySlotVariantAndOriginal()
        {
            Game.Start();
            SkillDef a = Upgrade("QoRTestMatchA"), b = Upgrade("QoRTestMatchB"), c = Upgrade("QoRTestMatchC");
            SkillDef[] variants = { Upgrade("QoRTestMatchV0"), Upgrade("QoRTestMatchV1") };
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = variants.Select(v => new SkillFamily.Variant { skillDef = v }).ToArray();
            family.defaultVariantIndex = 1;
            CharacterBody body = Player("QoRTestMatchBody", prefab: ModBody("QoRTestMatchBody", family));
            GenericSkill skill = body.skillLocator.special;
            // Registration is refused for a null skill, a blank body name, slot None, a value
            // outside the four slots, a negative variant or a null original. None of these leaves
            // the body known.
            Assert.False(AncientScepterCompatibility.RegisterSkill(null, "QoRTestMatchBody", SkillSlot.Special, 1));
            Assert.False(AncientScepterCompatibility.RegisterSkill(a, " ", SkillSlot.Special, 1));
            Assert.False(AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", SkillSlot.None, 1));
            Assert.False(AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", (SkillSlot)4, 1));
            Assert.False(AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", SkillSlot.Special, -1));
            Assert.False(AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", null));
            Assert.False(RegisteredAncientSkills.HasBody(body));

            // These entries know the body but match nothing. Variant 0 is not the family default,
            // which is 1, and the other two entries name another slot or another body.
            AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", SkillSlot.Special, 0);
            AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchBody", SkillSlot.Utility, 1);
            AncientScepterCompatibility.RegisterSkill(a, "QoRTestMatchOther", SkillSlot.Special, 1);
            Assert.True(RegisteredAncientSkills.HasBody(body));
            Assert.False(RegisteredAncientSkills.HasMatch(body, false));
            // b's "(Clone)"-name entry for the special slot and variant 1 wins over c's entry
            // keyed by the original variants[1]. Registering c for that same slot and variant then
            // replaces b.
            AncientScepterCompatibility.RegisterSkill(b, "QoRTestMatchBody(Clone)", SkillSlot.Special, 1);
            AncientScepterCompatibility.RegisterSkill(c, "QoRTestMatchBody", variants[1]);
            Assert.Same(b, RegisteredAncientSkills.Match(body, skill, SkillSlot.Special, false).Upgrade);
            AncientScepterCompatibility.RegisterSkill(c, "QoRTestMatchBody", SkillSlot.Special, 1);
            Assert.Same(c, RegisteredAncientSkills.Match(body, skill, SkillSlot.Special, false).Upgrade);
            // The primary skill has no match. The special skill matches c even when Primary is
            // passed, because c's original-skill entry still applies.
            Assert.Null(RegisteredAncientSkills.Match(body, body.skillLocator.primary, SkillSlot.Primary, false));
            Assert.Same(c, RegisteredAncientSkills.Match(body, skill, SkillSlot.Primary, false).Upgrade);
        }

        [Fact]
        public void ItemDescriptionsScaleDescribeSourceAndSupplement()
        {
            Game.Start();
            ItemDef syringe = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe"));
            const string text = "Soldier's Syringe full description.", block = "\n\n<style=cIsUtility>Base item scaling</style>\n";
            // The description is the base text, a scaling header, then lines for n and n + 1
            // stacks. For syringe at 15% per stack, 2 gives 30% and 45%.
            Assert.Equal(text + block + "2 stack(s): +30% attack speed\n3 stack(s): +45% attack speed", QualityItemDescriptions.Describe(syringe, null, 2));
            try
            {
                // A registered scaling replaces the base lines, and a count of −3 is clamped to 0.
                // A scaling that throws drops the whole block, leaving only the text. Registering
                // null restores the base scaling, and the finally block does the same so later
                // tests keep it.
                QualityItemDescriptions.RegisterScaling(syringe, (n, master) => n + " needles");
                Assert.Equal(text + block + "0 stack(s): 0 needles\n1 stack(s): 1 needles", QualityItemDescriptions.Describe(syringe, null, -3));
                QualityItemDescriptions.RegisterScaling(syringe, (n, master) => throw new InvalidOperationException());
                Assert.Equal(text, QualityItemDescriptions.Describe(syringe, null, 1));
                QualityItemDescriptions.RegisterScaling(syringe, null);
                Assert.EndsWith("1 stack(s): +15% attack speed\n2 stack(s): +30% attack speed", QualityItemDescriptions.Describe(syringe, null, 1));
            }
            finally { QualityItemDescriptions.RegisterScaling(syringe, null); }
            // A null item throws when registering a scaling. When describing, it gives the
            // not-installed message instead.
            Assert.Throws<ArgumentNullException>(() => QualityItemDescriptions.RegisterScaling(null, (n, m) => ""));
            Assert.Equal("This item is not currently installed.", QualityItemDescriptions.Describe(null, null, 1));

            Assert.Equal(ItemSourceText.Line("Vanilla"), QualityItemDescriptions.Source(syringe));
            Assert.Equal(ItemSourceText.Line("Quality of RoR2"), QualityItemDescriptions.Source(AncientContent.Shard));
            Assert.Equal(ItemSourceText.Line("Vanilla"), QualityItemDescriptions.Supplement(syringe, "EngiBody", null));

            // A held scepter on Engineer yields a "next copy" block naming the turret upgrade,
            // with 135% at 2 stacks, and the block ends with the source line. A body name passed
            // in overrides the master's body. With neither given, the text asks for a survivor to
            // be selected.
            CharacterBody engi = Player("EngiBody");
            engi.inventory.GiveItem(AncientContent.Scepter);
            string supplement = QualityItemDescriptions.Supplement(AncientContent.Scepter, null, engi.master);
            Assert.StartsWith("\n\n<style=cIsUtility>Ancient upgrade - next copy</style>\nTurret - <style=cIsUtility>Arc Network</style>", supplement);
            Assert.Contains("2 stack(s): <style=cIsDamage>135%</style>", supplement);
            Assert.EndsWith(ItemSourceText.Line("Quality of RoR2"), supplement);
            Assert.Contains("Singularity Knuckle", QualityItemDescriptions.Supplement(AncientContent.Scepter, "LoaderBody", engi.master));
            Assert.StartsWith("\n\nSelect a survivor", QualityItemDescriptions.Supplement(AncientContent.Shard, null, null));
            // Turning the ItemSource setting off empties the source line.
            Game.Setting<bool>("Information", "ItemSource").Value = false;
            Assert.Equal("", QualityItemDescriptions.Source(syringe));
        }

        [Fact]
        public void AncientUpgradeSlotsCountsSupportAndExplanations()
        {
            Game.Start();
            // Each survivor maps scepter and shard to its own slots, for example Loader to utility
            // and secondary, and Mage to special and utility.
            Assert.Equal((SkillSlot.Utility, SkillSlot.Secondary), (AncientUpgrades.Slot("LoaderBody", false), AncientUpgrades.Slot("LoaderBody", true)));
            Assert.Equal((SkillSlot.Special, SkillSlot.Utility), (AncientUpgrades.Slot("MageBody", false), AncientUpgrades.Slot("MageBody", true)));
            CharacterBody captain = Player("CaptainBody");
            Assert.Same(captain.skillLocator.utility, AncientUpgrades.Skill(captain, false));
            Assert.Same(captain.skillLocator.secondary, AncientUpgrades.Skill(captain, true));
            captain.inventory.GiveItem(AncientContent.Scepter, 2);
            // Count adds temporary copies to permanent ones, 2 + 1 = 3. The shard count stays 0.
            captain.inventory.GiveItemTemp(AncientContent.Scepter.itemIndex, 1f);
            Assert.Equal((3, 0), (AncientUpgrades.Count(captain, false), AncientUpgrades.Count(captain, true)));
            Assert.True(AncientUpgrades.Supported(captain, captain.skillLocator.utility, false));
            // A skill whose definition is not the survivor's own vanilla one is not supported. An
            // item without ancient upgrades explains as empty text.
            Assert.False(AncientUpgrades.Supported(captain, captain.skillLocator.special, false, Upgrade("QoRTestForeignSkill")));
            Assert.False(AncientUpgrades.ExternalOwns(captain));
            Assert.StartsWith("Orbital Strike - <style=cIsUtility>Orbital Crossfire</style>", AncientUpgrades.Explain(AncientContent.Scepter, captain, 3));
            Assert.Equal("", AncientUpgrades.Explain(ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe")), captain, 1));

            // A mod body with no registered skills is not supported, gets "no … upgrade found" for
            // both items and never gains an AncientRuntime.
            CharacterBody mod = Player("QoRTestPlainModBody", new Vector3(10, 0, 0), ModBody("QoRTestPlainModBody"));
            mod.inventory.GiveItem(AncientContent.Scepter);
            Assert.False(AncientUpgrades.Supported(mod, mod.skillLocator.special, false));
            Assert.Equal(("no scepter upgrade found", "no shard upgrade found"), (AncientUpgrades.Explain(AncientContent.Scepter, mod, 1), AncientUpgrades.Explain(AncientContent.Shard, mod, 1)));
            Assert.Null(mod.GetComponent<AncientRuntime>());
        }
    }
}
