/*
 * Extends Risk of Rain 2 as a BepInEx plugin. It hooks game methods and events to add auto-sprint,
 * hiding of opened chests, a host quick restart, Shrine of the Woods revives, ability upgrades,
 * passive-item copying onto player drones and turrets, extra item, skill and buff information,
 * scrollable lobby controls, remembered lobby votes, and owner-only console and chat commands.
 * Awake binds config entries and registers content. OnEnable subscribes every hook once, guarded
 * by the hooked flag, and OnDisable unsubscribes them and undoes added components, inventories and
 * UI. Update drives the preference pump, the clear history and the rate-limited inheritance queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using QualityOfRoR2.DebugCommands;
using QualityOfRoR2.Expansion;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace QualityOfRoR2
{
    /// <summary>
    /// The soft dependencies only make BepInEx load this plugin after those plugins when they are
    /// installed; it still loads without them. Start and OriginalLobbyScrolling check separately
    /// whether they are present.
    /// </summary>
    [BepInPlugin("belnelin.qualityofror2", "Quality of RoR2", "1.5.1")]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class QualityPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returned for the help verb and appended to the reply for an unknown verb. Each usage
        /// line should name a verb that one of the commandModules entries answers to.
        /// </summary>
        private const string CommandHelp = "belnelin stages [filter]\nbelnelin stage <scene-name>\nbelnelin players\nbelnelin gold <amount> [self|all|#id|\"player name\"]\nbelnelin gift <scepter|shard> [1-1000] [self|all|#id|\"player name\"]\nbelnelin restart";
        /// <summary>
        /// Action id passed to the local player's input GetButton in ApplyAutoSprint. While this
        /// binding is held, auto-sprint is computed as walking.
        /// </summary>
        private const int SprintAction = 18;

        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only if it still points at this object. The
        /// static console command handlers route through it and reply that the plugin is inactive
        /// when it is null.
        /// </summary>
        internal static QualityPlugin Instance;

        internal ConfigEntry<bool> AncientEnabled;
        /// <summary>
        /// Content pack provider built in ConfigureAncient and handed to the content manager by
        /// CollectAncient.
        /// </summary>
        private AncientContent ancientProvider;

        internal ConfigEntry<bool> InformationEnabled;
        internal ConfigEntry<bool> ItemDescriptions;
        internal ConfigEntry<bool> ItemSources;
        internal ConfigEntry<bool> InventorySort;
        internal ConfigEntry<bool> ScoreboardCounts;
        internal ConfigEntry<bool> BuffTimers;
        internal ConfigEntry<bool> SkillInformation;
        internal ConfigEntry<bool> PickerTweaks;
        internal ConfigEntry<int> PickerColumns;
        internal ConfigEntry<int> PickerIconSize;
        /// <summary>
        /// True when the information plugin named by the first soft dependency GUID is loaded.
        /// Together with RespectExistingMods it switches off InformationActive.
        /// </summary>
        private bool otherInformation;

        private ConfigEntry<bool> lobbyScrolling;
        private ConfigEntry<bool> heroMenuRework;
        private ConfigEntry<int> lobbyRows;

        private ConfigEntry<bool> droneInheritance;
        private ConfigEntry<bool> turretInheritance;
        private ConfigEntry<float> inheritanceFraction;
        private ConfigEntry<int> inheritanceItemCap;
        private ConfigEntry<int> inheritanceTotalCap;
        private ConfigEntry<int> inheritanceMinionCap;
        /// <summary>
        /// Unscaled time before which UpdateInheritance will not plan another minion, so planning
        /// runs at most once per 0.2 seconds.
        /// </summary>
        private float nextInheritanceBatch;
        /// <summary>
        /// Set only while this plugin gives or removes minion items. OwnerInventoryChanged returns
        /// early while it is set, so the inventory events caused by those changes do not queue more
        /// work.
        /// </summary>
        private bool applyingInheritance;
        /// <summary>
        /// Run seen by BeginInheritance. InheritanceRunning requires it to still equal
        /// Run.instance, so events arriving after a run ends, or for a different run, are ignored.
        /// </summary>
        private Run inheritanceRun;

        private SelectionStore preferences;
        /// <summary>
        /// File name of the local profile the store was opened for. EnsurePreferences reopens the
        /// store when the first local user's profile changes.
        /// </summary>
        private string preferenceProfile;
        /// <summary>
        /// Key of the pregame lobby whose saved choices were last loaded into pendingPreferences. A
        /// null value forces a reload the next time a lobby is hosted.
        /// </summary>
        private string preferenceSession;
        /// <summary>
        /// True while UpdatePreferences casts restored votes, so RememberVote does not save them
        /// back or clear the pending list.
        /// </summary>
        private bool restoringPreferences;
        private float nextPreferenceSave;
        /// <summary>
        /// Unscaled time after which any still-pending restores are dropped. It is set 5 seconds
        /// after a lobby session is first seen.
        /// </summary>
        private float restoreDeadline;
        private float nextRestoreCheck;

        internal ConfigEntry<bool> HideChests;
        internal ConfigEntry<bool> AutoSprint;
        internal ConfigEntry<bool> QuickRestart;
        internal ConfigEntry<bool> RespectExisting;
        internal ConfigEntry<float> ChestDelay;
        internal ConfigEntry<bool> WoodRevive;
        internal ConfigEntry<bool> RememberSelections;
        private ConfigEntry<bool> reuseSeed;
        private bool otherChests;
        private bool otherSprint;
        private bool otherRestart;
        /// <summary>
        /// Guards OnEnable and OnDisable so hooks are added and removed exactly once per enable
        /// cycle, even if Unity calls either method again.
        /// </summary>
        private bool hooked;
        /// <summary>
        /// The run being replaced by a pending quick restart. The post-run destination hooks
        /// compare against it by reference.
        /// </summary>
        private Run restartingRun;

        private readonly List<ItemIndex> inheritanceWhitelist = new List<ItemIndex>();
        /// <summary>
        /// Minion master to the item counts this plugin itself has given it. The counts tell the
        /// plugin's own stacks apart from items the minion got elsewhere, so only those stacks are
        /// changed or removed.
        /// </summary>
        private readonly Dictionary<CharacterMaster, Dictionary<ItemIndex, int>> inherited = new Dictionary<CharacterMaster, Dictionary<ItemIndex, int>>();
        /// <summary>
        /// Minions waiting to be re-planned. queuedMinions mirrors this queue so each master is
        /// queued at most once.
        /// </summary>
        private readonly Queue<CharacterMaster> minionUpdates = new Queue<CharacterMaster>();
        private readonly HashSet<CharacterMaster> queuedMinions = new HashSet<CharacterMaster>();
        /// <summary>
        /// Per-item targets produced by planning one minion, applied a few per frame by
        /// UpdateInheritance.
        /// </summary>
        private readonly Queue<InheritanceDelta> inventoryDeltas = new Queue<InheritanceDelta>();
        /// <summary>
        /// Player owner master to the minions currently chosen to receive items, capped by
        /// MaxMinionsPerOwner.
        /// </summary>
        private readonly Dictionary<CharacterMaster, HashSet<CharacterMaster>> recipientSets = new Dictionary<CharacterMaster, HashSet<CharacterMaster>>();
        private readonly Dictionary<string, string> pendingPreferences = new Dictionary<string, string>();
        /// <summary>
        /// Vote controllers whose Start has run. Votes on controllers not yet in this set are
        /// neither remembered nor used for restoring.
        /// </summary>
        private readonly HashSet<PreGameRuleVoteController> readyPreferenceVotes = new HashSet<PreGameRuleVoteController>();
        private readonly RestartGate restartGate = new RestartGate();

        /// <summary>
        /// ExecuteDebug picks the first module whose Name equals the parsed verb.
        /// </summary>
        private static readonly ICommandModule[] commandModules = new ICommandModule[]
        {
            new StageCommands(),
            new StageListCommands(),
            new PlayerCommands(),
            new GoldCommands(),
            new AncientGiftCommands(),
            new RestartCommands()
        };
        /// <summary>
        /// Private fields read or written by reflection. Each lookup is null if the field is
        /// missing, and every use checks for null first and skips its feature.
        /// </summary>
        private static readonly FieldInfo salvageItemCount = typeof(EntityStates.Drifter.Salvage).GetField("itemsToDrop", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo iconOrder = typeof(ItemInventoryDisplay).GetField("itemOrder", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo iconOrderCount = typeof(ItemInventoryDisplay).GetField("itemOrderCount", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo iconStacks = typeof(ItemInventoryDisplay).GetField("itemStacks", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo loadoutRows = typeof(LoadoutPanelController).GetField("rows", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo loadoutData = typeof(LoadoutPanelController).GetField("currentDisplayData", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Orders minions by network id value, so the capped recipient list in
        /// OwnerInventoryChanged always keeps the same lowest-id minions rather than depending on
        /// group order.
        /// </summary>
        private static readonly IComparer<CharacterMaster> minionOrder = Comparer<CharacterMaster>.Create((left, right) => left.netId.Value.CompareTo(right.netId.Value));

        /// <summary>
        /// One item target for one minion, tagged with the owner seen at planning time. If the
        /// owner has changed by the time it is applied, the item is set to zero and the minion is
        /// planned again.
        /// </summary>
        private struct InheritanceDelta
        {
            internal CharacterMaster Master;
            internal CharacterMaster Owner;
            internal ItemIndex Item;
            internal int Target;
        }

        // Movement

        private void ApplyAutoSprint(On.RoR2.PlayerCharacterMasterController.orig_PollButtonInput orig, PlayerCharacterMasterController controller)
        {
            // The native poll runs first so the input bank already holds this frame's input. The
            // sprint state pushed at the end then overrides it.
            orig(controller);
            // Only the controller with local authority writes sprint. Remote players' controllers
            // are left to their own clients.
            if (!SprintFeature || !controller.hasEffectiveAuthority || !controller.master)
                return;
            CharacterBody body = controller.master.GetBody();
            LocalUser user = controller.networkUser ? controller.networkUser.localUser : null;
            // Skipped while chat or a menu has UI focus, so typing or navigating never starts a
            // sprint.
            if (!body || !body.inputBank || user == null || user.isUIFocused)
                return;
            CameraRigController rig = controller.networkUser.cameraRigController;
            // A missing camera rig, or one that does not currently allow control, leaves native
            // input untouched.
            if (!rig || !rig.isControlAllowed)
                return;
            bool walkHeld = user.inputPlayer != null && user.inputPlayer.GetButton(SprintAction);
            InputBankTest inputs = body.inputBank;
            SkillLocator skills = body.skillLocator;
            // Any one of the four skill slots can veto sprinting. The button-held flag for each
            // slot is paired with that same slot's skill.
            bool skillBlocks = skills && (BlocksSprint(skills.primary, inputs.skill1.down) ||
                BlocksSprint(skills.secondary, inputs.skill2.down) ||
                BlocksSprint(skills.utility, inputs.skill3.down) ||
                BlocksSprint(skills.special, inputs.skill4.down));
            // Movement counts only when the move vector's squared length is above 0.25, which is a
            // magnitude above 0.5. For example, a stick at 0.4 gives 0.16 and does not count. The
            // alive flag, walk binding, body handling flag and skill veto are all passed to
            // FeatureRules.Sprint.
            bool sprint = FeatureRules.Sprint(true, body.healthComponent && body.healthComponent.alive, true,
                inputs.moveVector.sqrMagnitude > 0.25f, walkHeld,
                body.CheckHandlingConfig((BodyHandlingOption)10, false), skillBlocks);
            inputs.sprint.PushState(sprint);
        }

        private static bool BlocksSprint(GenericSkill skill, bool held)
        {
            // Missing skills and skills that force sprint during their state never block.
            if (!skill || !skill.skillDef || skill.skillDef.forceSprintDuringState)
                return false;
            // A sprint-cancelling skill blocks while its button is held, or while its state
            // machine is already in that skill's state. This keeps sprint off for the whole skill,
            // not only the frame of the press.
            return skill.skillDef.cancelSprintingOnActivation &&
                (held || skill.stateMachine && skill.stateMachine.state != null && skill.skillDef.IsAlreadyInState(skill));
        }

        // Developer commands

        [ConCommand(commandName = "belnelin", flags = ConVarFlags.None, helpText = "Private owner/host test tools. Usage: belnelin help")]
        private static void DeveloperCommand(ConCommandArgs args)
        {
            // Every alias funnels into ExecuteConsoleCommand. The command name travels with the
            // user arguments, so CommandText can tell the aliases apart.
            ExecuteConsoleCommand(args);
        }

        [ConCommand(commandName = "belnelin_gold", flags = ConVarFlags.None, helpText = "Private alias: belnelin gold <amount> [target]")]
        private static void GoldCommand(ConCommandArgs args)
        {
            ExecuteConsoleCommand(args);
        }

        [ConCommand(commandName = "belnelin_blueportal", flags = ConVarFlags.None, helpText = "Private alias: belnelin stage bazaar")]
        private static void BluePortalCommand(ConCommandArgs args)
        {
            ExecuteConsoleCommand(args);
        }

        [ConCommand(commandName = "belnelin_stage", flags = ConVarFlags.None, helpText = "Private alias: belnelin stage <scene-name>")]
        private static void StageCommand(ConCommandArgs args)
        {
            ExecuteConsoleCommand(args);
        }

        [ConCommand(commandName = "belnelin_restart", flags = ConVarFlags.None, helpText = "Private alias: belnelin restart. Regular hosts use menu buttons.")]
        private static void RestartCommand(ConCommandArgs args)
        {
            ExecuteConsoleCommand(args);
        }

        private static void ExecuteConsoleCommand(ConCommandArgs args)
        {
            // The reply is logged back through the console args. With no live Instance, the
            // command reports that the plugin is inactive instead of running.
            args.Log(Instance
                ? Instance.ExecuteDebug(CommandText.FromArguments(args.commandName, args.userArgs.ToArray()), args.sender)
                : "Quality of RoR2 is not active.");
        }

        private string ExecuteDebug(DebugRequest request, NetworkUser sender)
        {
            // Chat commands pass a null sender, so the first local user's network user is used as
            // the caller.
            NetworkUser caller = sender ? sender : LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            // The access check runs before parse errors are reported, so a caller who is refused
            // never learns how the text was parsed. Allows receives the caller's id value, whether
            // the caller is a local player, and whether this process is the server.
            if (!caller || !OwnerAccess.Allows(caller.id.value, caller.localUser != null && caller.isLocalPlayer, NetworkServer.active))
                return "These developer commands are private to the owner's Steam account while hosting.";
            if (request.Error != null)
                return request.Error;
            // Help takes no arguments. Any extra text gets the short usage line instead of the
            // full list.
            if (request.Verb == "help")
                return request.Arguments.Length != 0 ? "Usage: belnelin help" : CommandHelp;
            ICommandModule module = commandModules.FirstOrDefault(m => m.Name == request.Verb);
            if (module != null)
                return module.Execute(new CommandContext { Plugin = this, Caller = caller }, request.Arguments);
            return "Unknown subcommand.\n" + CommandHelp;
        }

        private void SubmitDebugChat(On.RoR2.UI.ChatBox.orig_SubmitChat orig, ChatBox chat)
        {
            DebugRequest request;
            // Text that does not parse as one of these commands goes to the native submit
            // unchanged and is sent as ordinary chat.
            if (!chat.inputField || !CommandText.TryParse(chat.inputField.text, out request))
            {
                orig(chat);
                return;
            }
            // A recognised command is consumed. The input is cleared and hidden, and the reply is
            // added only to this client's chat, never broadcast.
            chat.inputField.text = "";
            chat.SetShowInput(false);
            Chat.AddMessage("<color=#B5E4D4>[Quality of RoR2]</color> " + ExecuteDebug(request, null));
        }

        // Ancient items

        internal bool AncientActive { get; private set; }

        private void AncientBodyStarted(CharacterBody body)
        {
            // Each body gets its runtime component when it starts, and its registered upgrade
            // state is refreshed at the same point.
            AncientRuntime.Attach(body);
            RegisteredAncientUpgrade.Refresh(body);
        }

        private void AncientDamage(DamageReport report)
        {
            AncientRuntime.OnDamage(report);
        }

        private void AncientNativeState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityStates.EntityState state)
        {
            // The native SetState runs first. The Salvage drop count is overwritten on the state
            // object that was just set, and only when the body's primary-slot power is Salvage.
            orig(machine, state);
            if (!AncientActive || !isActiveAndEnabled || !(state is EntityStates.Drifter.Salvage) || salvageItemCount == null)
                return;
            AncientPowerSpec spec;
            int stacks;
            if (AncientRuntime.Available(machine.GetComponent<CharacterBody>(), false, out spec, out stacks) && spec.Power == AncientPower.Salvage)
                salvageItemCount.SetValue(state, AncientPowerRules.SalvageDrops(stacks));
        }

        private void AncientPrism(On.RoR2.BulletAttack.orig_Fire_FireArgs orig, BulletAttack attack, BulletAttack.FireArgs args)
        {
            // The prism check is computed before the native fire. It needs a special-sourced
            // bullet with a positive proc coefficient, at most 4 bullets, and an available
            // primary-slot Prism power.
            CharacterBody body = attack.owner ? attack.owner.GetComponent<CharacterBody>() : null;
            AncientPowerSpec spec;
            int stacks;
            bool prism = attack.damageType.damageSource == DamageSource.Special && attack.procCoefficient > 0f &&
                attack.bulletCount <= 4u && AncientRuntime.Available(body, false, out spec, out stacks) &&
                spec.Power == AncientPower.Prism;
            orig(attack, args);
            if (!prism)
                return;
            Vector3 aim = attack.aimVector;
            float damage = attack.damage;
            try
            {
                // Side shots deal 40 percent of the main shot's damage, scaled by Strength of the
                // body's primary upgrade count. For example, 100 damage at strength 1 gives two
                // 40-damage shots.
                attack.damage = damage * 0.4f * AncientPowerRules.Strength(AncientUpgrades.Count(body, false), false);
                // The sides -1 and +1 turn the aim 6 degrees either way around world up. Calling
                // orig directly does not re-enter this hook, so side shots cannot spawn more side
                // shots.
                for (int side = -1; side <= 1; side += 2)
                {
                    attack.aimVector = Quaternion.AngleAxis(side * 6, Vector3.up) * aim;
                    orig(attack, default(BulletAttack.FireArgs));
                }
            }
            finally
            {
                attack.aimVector = aim;
                attack.damage = damage;
            }
        }

        private void AncientProjectileFan(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager manager, FireProjectileInfo info)
        {
            CharacterBody body = info.owner ? info.owner.GetComponent<CharacterBody>() : null;
            AncientPowerSpec fan = null;
            bool secondary = false;
            int stacks = 0;
            // Projectiles without an owner body or prefab, or with no damage, are never fanned.
            if (body && info.projectilePrefab && info.damage > 0f)
            {
                ProjectileDamage projectileDamage = info.projectilePrefab.GetComponent<ProjectileDamage>();
                // An explicit damage type override wins. Otherwise the type comes from the
                // prefab's ProjectileDamage, and it falls back to Generic.
                DamageTypeCombo damageType = info.damageTypeOverride ??
                    (projectileDamage ? projectileDamage.damageType : (DamageTypeCombo)DamageType.Generic);
                // Pass 0 checks the special slot and pass 1 the secondary slot. The first slot
                // whose fan power matches is used, so the special slot wins when both match.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool secondarySlot = pass == 1;
                    AncientPowerSpec spec;
                    int count;
                    if (!AncientRuntime.Available(body, secondarySlot, out spec, out count) || !AncientPowerRules.IsFan(spec.Power))
                        continue;
                    bool sourceMatches = damageType.damageSource == (secondarySlot ? DamageSource.Secondary : DamageSource.Special);
                    string stateName = AncientUpgrades.Skill(body, secondarySlot)?.stateMachine?.state?.GetType().FullName ?? "";
                    string prefabName = info.projectilePrefab.name;
                    // Besides the damage source, a match can come from the skill's current state
                    // type name together with a prefab name fragment. PlagueFan uses its own state
                    // and prefab names, and every other fan power uses the stun names.
                    bool stateMatches = spec.Power == AncientPower.PlagueFan
                        ? stateName == "EntityStates.Croco.FireDiseaseProjectile" && prefabName.IndexOf("Disease", StringComparison.OrdinalIgnoreCase) >= 0
                        : stateName.IndexOf("StunDrone", StringComparison.Ordinal) >= 0 && prefabName.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (sourceMatches || stateMatches)
                    {
                        fan = spec;
                        secondary = secondarySlot;
                        stacks = count;
                        break;
                    }
                }
            }
            orig(manager, info);
            if (fan == null)
                return;
            // The projectile info struct is copied, so the main projectile already fired with
            // unchanged values. Only the copy's damage and rotation are changed.
            FireProjectileInfo sideShot = info;
            // Side projectiles take 45 percent of the damage from the secondary slot and 50
            // percent from the special slot, times Strength. For example, 20 damage from the
            // special slot at strength 1 gives 10 per side projectile.
            sideShot.damage *= (secondary ? 0.45f : 0.5f) * AncientPowerRules.Strength(stacks, secondary);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each side projectile is turned 12 degrees either way about world up, relative to
                // the original rotation.
                sideShot.rotation = Quaternion.AngleAxis(side * 12, Vector3.up) * info.rotation;
                orig(manager, sideShot);
            }
        }

        private void ConfigureAncient()
        {
            // Scepter preparation runs before the config is bound. AncientActive is read once
            // here, so changing the setting later has no effect until the game restarts.
            AncientContent.PrepareScepter();
            AncientEnabled = Config.Bind("AncientItems", "Enabled", true, "Enable survivor-specific vanilla ability transformations. Restart required; this startup setting must match on all peers. Existing AncientScepter keeps registered upgrades; QoR provides its own effects for remaining native loadouts.");
            AncientActive = AncientEnabled.Value;
            ancientProvider = new AncientContent();
            ContentManager.collectContentPackProviders += CollectAncient;
            On.RoR2.Language.GetLocalizedStringByToken += AncientText;
            RoR2Application.onLoad += AncientUpgrades.ResolveLegacy;
            // Both identifiers are appended to the networked mod list. The second ends in 1 or 0
            // by AncientActive, so peers with different settings advertise different lists.
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Concat(new[]
            {
                "belnelin.qualityofror2;1.4.0",
                "belnelin.qualityofror2.ancientrules;2.0." + (AncientActive ? 1 : 0)
            });
        }

        private void CollectAncient(ContentManager.AddContentPackProviderDelegate addProvider)
        {
            addProvider(ancientProvider);
        }

        private string AncientText(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language language, string token)
        {
            string text;
            // Only tokens found in the plugin's own text table are replaced. Null or unknown
            // tokens go to the native lookup.
            if (token == null || !AncientContent.Text.TryGetValue(token, out text))
                return orig(language, token);
            return text;
        }

        private void AncientStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody body)
        {
            AncientBodyLedger ledger = body ? body.GetComponent<AncientBodyLedger>() : null;
            RegisteredAncientUpgrade registered = body ? body.GetComponent<RegisteredAncientUpgrade>() : null;
            // BeforeStats runs on the registered upgrade and then the ledger; AfterStats runs in
            // the reverse order after the native recalculation. The ledger's work therefore sits
            // inside the registered upgrade's.
            registered?.BeforeStats();
            ledger?.BeforeStats();
            orig(body);
            if (!body || !AncientActive)
                return;
            // A ledger is only added to a body that actually counts an upgrade in either slot. It
            // is added after the native pass, so its first AfterStats call has no matching
            // BeforeStats.
            if (!ledger && (AncientUpgrades.Count(body, false) > 0 || AncientUpgrades.Count(body, true) > 0))
                ledger = body.gameObject.AddComponent<AncientBodyLedger>();
            ledger?.AfterStats(body, true);
            registered?.AfterStats();
        }

        private void AncientInventory(CharacterBody body)
        {
            RegisteredAncientUpgrade.Refresh(body);
        }

        private ItemIndex AncientItemAlias(On.RoR2.ItemCatalog.orig_FindItemIndex orig, string name)
        {
            // When the compatibility bridge is loaded and no other scepter item exists, a
            // case-insensitive lookup of that item name resolves to this plugin's scepter.
            if (AncientScepterCompatibility.BridgeLoaded && !AncientContent.ExistingScepter &&
                string.Equals(name, "AncientScepter", StringComparison.OrdinalIgnoreCase) && AncientContent.Scepter)
                return AncientContent.Scepter.itemIndex;
            return orig(name);
        }

        private int AncientTurretLimit(On.RoR2.CharacterMaster.orig_GetDeployableSameSlotLimit orig, CharacterMaster master, DeployableSlot slot)
        {
            int limit = orig(master, slot);
            CharacterBody body = master ? master.GetBody() : null;
            // Extra turrets are granted only for the engineer turret slot on EngiBody, while
            // upgrades are active and no external owner handles that body.
            if (!AncientActive || slot != DeployableSlot.EngiTurret || AncientUpgrades.BodyName(body) != "EngiBody" || AncientUpgrades.ExternalOwns(body, null))
                return limit;
            return limit + AncientPowerRules.ExtraTurrets(AncientUpgrades.Count(body, false));
        }

        // Information

        internal bool InformationActive
        {
            // Turned off by RespectExistingMods only when the other information plugin is present.
            get { return isActiveAndEnabled && InformationEnabled.Value && (!RespectExisting.Value || !otherInformation); }
        }

        internal bool ItemSourceActive
        {
            // Ignores RespectExistingMods and the other plugin, so item sources can still show
            // when the rest of the information features are suppressed.
            get { return isActiveAndEnabled && InformationEnabled.Value && ItemSources.Value; }
        }

        private void FullInventoryTip(On.RoR2.UI.ItemIcon.orig_SetItemIndex_SetItemIndexArgs orig, ItemIcon icon, ItemIcon.SetItemIndexArgs args)
        {
            orig(icon, args);
            // A tip is needed when either full descriptions are active or item sources are shown.
            if ((!InformationActive || !ItemDescriptions.Value) && !ItemSourceActive)
                return;
            // One tip component per icon is reused. Each SetItemIndex updates its count and
            // refreshes it.
            InventoryItemTip tip = icon.GetComponent<InventoryItemTip>();
            if (!tip)
                tip = icon.gameObject.AddComponent<InventoryItemTip>();
            tip.Icon = icon;
            tip.Count = args.newItemCount;
            tip.Refresh();
        }

        private void SkillTip(On.RoR2.UI.SkillIcon.orig_LateUpdate orig, SkillIcon icon)
        {
            orig(icon);
            if (!InformationActive || !SkillInformation.Value)
                return;
            // LateUpdate runs every frame, so the tip is created and refreshed only the first time
            // and left alone afterwards.
            if (!icon.GetComponent<RuntimeSkillTip>())
            {
                RuntimeSkillTip tip = icon.gameObject.AddComponent<RuntimeSkillTip>();
                tip.Icon = icon;
                tip.Refresh();
            }
        }

        private void BuffInformation(On.RoR2.UI.BuffIcon.orig_UpdateIcon orig, BuffIcon icon)
        {
            orig(icon);
            if (!InformationActive || !BuffTimers.Value)
                return;
            if (!icon.GetComponent<BuffRemainingLabel>())
                icon.gameObject.AddComponent<BuffRemainingLabel>().Icon = icon;
        }

        private void BindScoreboardCounts(On.RoR2.UI.ScoreboardStrip.orig_SetMaster orig, ScoreboardStrip strip, CharacterMaster master)
        {
            orig(strip, master);
            if (!InformationActive || !ScoreboardCounts.Value)
                return;
            ScoreboardItemCounts counts = strip.GetComponent<ScoreboardItemCounts>();
            if (!counts)
                counts = strip.gameObject.AddComponent<ScoreboardItemCounts>();
            // Binding happens on every SetMaster, so a strip reused for another player follows the
            // new master.
            counts.Bind(strip, master);
        }

        private void RefreshScoreboardCounts(On.RoR2.UI.ScoreboardStrip.orig_UpdateItemCountText orig, ScoreboardStrip strip)
        {
            if (!InformationActive || !ScoreboardCounts.Value)
            {
                orig(strip);
                return;
            }
            // With the feature on and a counts component present, that component fills in the
            // count label instead of the native text. Without one, the native text is used.
            ScoreboardItemCounts counts = strip.GetComponent<ScoreboardItemCounts>();
            if (counts)
            {
                counts.Refresh();
                return;
            }
            orig(strip);
        }

        private void SortVisibleInventory(On.RoR2.UI.ItemInventoryDisplay.orig_UpdateDisplay orig, ItemInventoryDisplay display)
        {
            // The sort runs before the native UpdateDisplay, on the display's private icon order
            // array, so only the drawing order changes and inventory data is untouched.
            if (InformationActive && InventorySort.Value && iconOrder != null && iconOrderCount != null && iconStacks != null)
            {
                ItemIndex[] order = iconOrder.GetValue(display) as ItemIndex[];
                int[] stacks = iconStacks.GetValue(display) as int[];
                int count = (int)iconOrderCount.GetValue(display);
                // Only the first count entries are sorted, and only when there are at least two
                // and count fits the array. For example, with count 5 and a 16-slot array, indices
                // 0 to 4 are reordered and the rest are left as they are.
                if (order != null && stacks != null && count > 1 && count <= order.Length)
                {
                    InventoryIconOrder comparer = display.GetComponent<InventoryIconOrder>();
                    if (!comparer)
                        comparer = display.gameObject.AddComponent<InventoryIconOrder>();
                    // The comparer is a component on the display and reads the display's own stack
                    // array, so it is refreshed with the current array before every sort.
                    comparer.Stacks = stacks;
                    Array.Sort<ItemIndex>(order, 0, count, comparer);
                }
            }
            orig(display);
        }

        private void ClearStageTimers(Stage stage)
        {
            BuffTimerSnapshot.Clear();
        }

        private void ConfigureInformation()
        {
            // Ranges given as AcceptableValueRange here also set the slider limits that
            // RegisterOptions builds.
            InformationEnabled = Config.Bind("Information", "Enabled", true, "Independent item/UI information features. RespectExistingMods suppresses overlapping features when LookingGlass is installed.");
            ItemDescriptions = Config.Bind("Information", "FullItemTooltips", true, "Show the item's full localized description, supported base stack calculations and ancient upgrade status. Unknown mod formulas retain their own description.");
            ItemSources = Config.Bind("Information", "ItemSource", true, "Append item from: Vanilla or the owning mod name to inventory, picker and Better Queue tooltips. Existing description formatters remain authoritative.");
            InventorySort = Config.Bind("Information", "SortInventory", true, "Sort visible inventory icons by tier, stack count and catalog index. Does not reorder inventory data or Command option indexes.");
            ScoreboardCounts = Config.Bind("Information", "ScoreboardItemCounts", true, "Show white/green/red/boss item counts in the existing scoreboard count label.");
            BuffTimers = Config.Bind("Information", "BuffTimers", true, "Show the next timed-buff expiry when the native body has timer data. Clients without synchronized timers do not display invented durations.");
            SkillInformation = Config.Bind("Information", "SkillDetails", true, "Append recharge/stock and available proc-coefficient metadata to native skill descriptions.");
            PickerTweaks = Config.Bind("Information", "PickerItemCounts", true, "Add owned-item counts and full tooltips to native Command/scrapper choices. Native choice indexes and availability remain unchanged.");
            PickerColumns = Config.Bind("Information", "PickerColumns", 8, new ConfigDescription("Maximum columns in the native pickup picker.", new AcceptableValueRange<int>(4, 16)));
            PickerIconSize = Config.Bind("Information", "PickerIconSize", 64, new ConfigDescription("Native picker button size in canvas units.", new AcceptableValueRange<int>(40, 96)));
        }

        private void ResetInformation(Run run)
        {
            BuffTimerSnapshot.Clear();
        }

        // Lobby

        private bool OriginalLobbyScrolling
        {
            get
            {
                PluginInfo info;
                // The plugin must be registered under that GUID and its instance must have the
                // expected type name. A different plugin reusing the GUID does not count.
                return Chainloader.PluginInfos.TryGetValue("com.KingEnderBrine.ScrollableLobbyUI", out info) &&
                    info.Instance.GetType().FullName == "ScrollableLobbyUI.ScrollableLobbyUIPlugin";
            }
        }

        private bool LobbyScrollingActive
        {
            get { return lobbyScrolling.Value && (!RespectExisting.Value || !OriginalLobbyScrolling); }
        }

        private bool HeroMenuActive
        {
            // The hero menu depends on scrolling being active. Disabling scrolling, or deferring
            // it to the other plugin, also disables the hero menu.
            get { return isActiveAndEnabled && heroMenuRework.Value && LobbyScrollingActive; }
        }

        internal bool CenterLobbyContents
        {
            get { return HeroMenuActive; }
        }

        private void ConfigureLobbyScrolling()
        {
            lobbyScrolling = Config.Bind("Lobby", "ScrollableControls", true, "Independent native survivor/loadout/skill-row/difficulty scrolling. RespectExistingMods avoids wrapping ScrollableLobbyUI a second time.");
            lobbyRows = Config.Bind("Lobby", "VisibleSurvivorRows", 3, new ConfigDescription("Visible survivor rows; remaining native choices scroll with mouse/gamepad.", new AcceptableValueRange<int>(2, 6)));
            heroMenuRework = Config.Bind("Lobby", "HeroMenuRework", true, "Full-width bottom survivor ribbon, separate vertical tabs, transparent content and Back/Load/Ready just above the ribbon. ProperSave owns the optional Load action. Requires ScrollableControls; an existing ScrollableLobbyUI keeps priority.");
            // Toggling either setting at runtime re-applies the hero menu. Turning scrolling off
            // also restores every wrapped viewport and loadout panel.
            heroMenuRework.SettingChanged += (_, __) => RefreshHeroMenus();
            lobbyScrolling.SettingChanged += (_, __) =>
            {
                RefreshHeroMenus();
                if (!LobbyScrollingActive)
                {
                    LobbyScrollViewport.RestoreAll();
                    LoadoutScrollPanel.RestoreAll();
                }
            };
        }

        private void RefreshHeroMenus()
        {
            // While the hero menu is inactive, every attached rework is restored instead.
            // Otherwise each open character select screen is attached and invalidated so it lays
            // out again.
            if (!HeroMenuActive)
            {
                HeroMenuRework.RestoreAll();
                return;
            }
            foreach (CharacterSelectController controller in FindObjectsOfType<CharacterSelectController>())
                HeroMenuRework.Attach(controller)?.Invalidate();
        }

        private void ArrangeHeroMenu(On.RoR2.UI.CharacterSelectController.orig_Awake orig, CharacterSelectController controller)
        {
            orig(controller);
            if (HeroMenuActive)
                HeroMenuRework.Attach(controller);
        }

        private void StyleLobbyCategory(On.RoR2.UI.RuleCategoryController.orig_SetData orig, RuleCategoryController category, RuleCategoryDef definition, RuleChoiceMask availability, RuleBook book)
        {
            orig(category, definition, availability, book);
            if (HeroMenuActive)
                category.GetComponentInParent<HeroMenuRework>()?.StyleCategory(category);
        }

        private void ScrollSurvivors(On.RoR2.CharacterSelectBarController.orig_Build orig, CharacterSelectBarController bar)
        {
            orig(bar);
            if (!LobbyScrollingActive || !bar.iconContainerGrid)
                return;
            // With the hero menu active, the rework lays out the survivor grid itself and the
            // plain viewport is not attached.
            if (HeroMenuActive)
            {
                HeroMenuRework.Attach(bar.GetComponentInParent<CharacterSelectController>())?.Invalidate();
                return;
            }
            UnityEngine.UI.GridLayoutGroup grid = bar.iconContainerGrid;
            // The viewport height comes from the configured visible rows and the grid's cell
            // height, spacing and vertical padding. The picked survivor is then scrolled into
            // view.
            float height = LobbyLayoutRules.GridHeight(lobbyRows.Value, grid.cellSize.y, grid.spacing.y, grid.padding.vertical);
            LobbyScrollViewport viewport = LobbyScrollViewport.Attach((RectTransform)grid.transform, false, height);
            if (viewport && bar.pickedIcon)
                viewport.Reveal((RectTransform)bar.pickedIcon.transform);
        }

        private void ScrollLoadout(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, LoadoutPanelController panel)
        {
            orig(panel);
            if (!LobbyScrollingActive)
                return;
            LoadoutScrollPanel.Refresh(panel);
        }

        private void ScrollCharacterDetails(On.RoR2.UI.CharacterSelectController.orig_RebuildLocal orig, CharacterSelectController controller, bool deselectButtons)
        {
            orig(controller, deselectButtons);
            if (!LobbyScrollingActive)
                return;
            // Skill rows are refreshed on every local rebuild, and an active hero menu is
            // invalidated so it picks up the new content.
            LoadoutScrollPanel.RefreshSkills(controller);
            if (HeroMenuActive)
                HeroMenuRework.Attach(controller)?.Invalidate();
            // The description is wrapped only when no ScrollRect already contains it, so it is
            // never nested in a second scroll view.
            if (controller.survivorDescription && !controller.survivorDescription.GetComponentInParent<UnityEngine.UI.ScrollRect>())
                LobbyScrollViewport.Attach(controller.survivorDescription.rectTransform, false, 0f);
            LobbyScrollViewport viewport = controller.survivorDescription
                ? controller.survivorDescription.GetComponentInParent<LobbyScrollViewport>()
                : null;
            if (viewport)
                viewport.CenterShortContent = true;
        }

        private void ScrollDifficulty(On.RoR2.UI.RuleBookViewerStrip.orig_SetData orig, RuleBookViewerStrip strip, List<RuleChoiceDef> choices, int selected)
        {
            orig(strip, choices, selected);
            // Only the difficulty strip is handled. It is recognised by the first choice's rule
            // global name, and empty choice lists are skipped.
            if (!LobbyScrollingActive || choices == null || choices.Count == 0 ||
                choices[0].ruleDef.globalName != "Difficulty" || !strip.choiceContainer)
                return;
            DifficultyScroll scroll = strip.GetComponent<DifficultyScroll>();
            if (!scroll)
                scroll = strip.gameObject.AddComponent<DifficultyScroll>();
            // Side shades are removed on every call. With 3 or fewer choices the strip keeps its
            // native layout and no viewport is attached.
            scroll.RemoveSideShades();
            if (choices.Count <= 3)
                return;
            // The viewport height is the tallest choice height after DifficultyHeight, but never
            // below 96 canvas units.
            float height = 96f;
            foreach (RuleChoiceController choiceController in strip.choiceControllers)
            {
                if (choiceController)
                    height = Mathf.Max(height, LobbyLayoutRules.DifficultyHeight(UnityEngine.UI.LayoutUtility.GetMinHeight((RectTransform)choiceController.transform)));
            }
            scroll.ReserveHeight(height);
            scroll.Viewport = LobbyScrollViewport.Attach(strip.choiceContainer, true, height);
            if (scroll.Viewport)
                scroll.Viewport.CenterSelection = true;
            // The selected choice is found by its local index. If it is not in the list, the
            // strip's current display index is used. An index outside the controller list leaves
            // the viewport where it is.
            int index = choices.FindIndex(choice => choice.localIndex == selected);
            if (index < 0)
                index = strip.currentDisplayChoiceIndex;
            if (scroll.Viewport && index >= 0 && index < strip.choiceControllers.Count)
                scroll.Viewport.CenterOn(strip.choiceControllers[index].transform as RectTransform);
        }

        private void DifficultyPosition(On.RoR2.UI.RuleBookViewerStrip.orig_UpdatePosition orig, RuleBookViewerStrip strip)
        {
            DifficultyScroll scroll = strip.GetComponent<DifficultyScroll>();
            // While a difficulty viewport is attached, the native position update is skipped
            // entirely and the viewport's centering decides the placement.
            if (LobbyScrollingActive && scroll && scroll.Viewport)
                return;
            orig(strip);
        }

        private void LobbySkillInformation(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, LoadoutPanelController owner)
        {
            orig(owner);
            if (!owner || !InformationActive || !SkillInformation.Value || loadoutRows == null || loadoutData == null)
                return;
            IList rows = loadoutRows.GetValue(owner) as IList;
            if (rows == null || rows.Count == 0)
                return;
            // The body's skill slots are walked in order, skipping hidden ones, and each visible
            // slot is paired with the next loadout row. For example, with slots [primary, hidden,
            // secondary], row 0 gets primary and row 1 gets secondary.
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(((LoadoutPanelController.DisplayData)loadoutData.GetValue(owner)).bodyIndex);
            if (slots == null)
                return;
            int rowIndex = 0;
            foreach (GenericSkill slot in slots)
            {
                if (!slot || slot.hideInLoadoutSelect)
                    continue;
                if (rowIndex >= rows.Count)
                    break;
                object row = rows[rowIndex++];
                SkillFamily family = slot.skillFamily;
                if (row == null || !family || family.variants == null)
                    continue;
                // Row and entry data are read by field name through reflection. Rows or entries
                // without those fields are skipped.
                IList entries = row.GetType().GetField("rowData", BindingFlags.Instance | BindingFlags.Public)?.GetValue(row) as IList;
                if (entries == null)
                    continue;
                foreach (object entry in entries)
                {
                    if (entry == null)
                        continue;
                    Type entryType = entry.GetType();
                    MPButton button = entryType.GetField("button")?.GetValue(entry) as MPButton;
                    // A missing defIndex field becomes -1 and is skipped, as is any index outside
                    // the family's variants.
                    int variant = (int)(entryType.GetField("defIndex")?.GetValue(entry) ?? (object)(-1));
                    if (!button || variant < 0 || variant >= family.variants.Length)
                        continue;
                    SkillDef definition = family.variants[variant].skillDef;
                    if (!definition)
                        continue;
                    // One facts component per button is reused and pointed at the current panel
                    // and skill definition.
                    LobbySkillFacts facts = button.GetComponent<LobbySkillFacts>();
                    if (!facts)
                        facts = button.gameObject.AddComponent<LobbySkillFacts>();
                    facts.Owner = owner;
                    facts.Definition = definition;
                }
            }
        }

        // Minion item inheritance

        private bool InheritanceRunning
        {
            // Inheritance only runs on the server, during the run that BeginInheritance recorded.
            get { return NetworkServer.active && inheritanceRun && inheritanceRun == Run.instance; }
        }

        private void ConfigureInheritance()
        {
            droneInheritance = Config.Bind("Minions", "DroneItems", true, "Purchased player-owned drones inherit a bounded selection of passive items. No proc chains, money, Scepter/Shard or minion-spawning items are copied.");
            turretInheritance = Config.Bind("Minions", "TurretItems", true, "Purchased player-owned turrets inherit passive items. Engineer turrets retain native full inheritance and are never duplicated.");
            inheritanceFraction = Config.Bind("Minions", "ItemFraction", 0.25f, new ConfigDescription("Fraction of owner stacks, rounded up. Server only.", new AcceptableValueRange<float>(0f, 1f)));
            inheritanceItemCap = Config.Bind("Minions", "MaxStacksPerItem", 3, new ConfigDescription("Maximum copied stacks per passive item.", new AcceptableValueRange<int>(0, 10)));
            inheritanceTotalCap = Config.Bind("Minions", "MaxStacksPerMinion", 24, new ConfigDescription("Total inherited stack budget per drone/turret.", new AcceptableValueRange<int>(0, 100)));
            inheritanceMinionCap = Config.Bind("Minions", "MaxMinionsPerOwner", 12, new ConfigDescription("Limit recipients per owner to bound inventory/network work.", new AcceptableValueRange<int>(0, 32)));
            // The item whitelist is resolved once the catalogs load. Any change to a minion
            // setting recomputes every owner's recipients.
            RoR2Application.onLoad += ResolveInheritanceItems;
            droneInheritance.SettingChanged += (_, __) => RefreshInheritanceRecipients();
            turretInheritance.SettingChanged += (_, __) => RefreshInheritanceRecipients();
            inheritanceFraction.SettingChanged += (_, __) => RefreshInheritanceRecipients();
            inheritanceItemCap.SettingChanged += (_, __) => RefreshInheritanceRecipients();
            inheritanceTotalCap.SettingChanged += (_, __) => RefreshInheritanceRecipients();
            inheritanceMinionCap.SettingChanged += (_, __) => RefreshInheritanceRecipients();
        }

        private void BeginInheritance(Run run)
        {
            // All bookkeeping from the previous run is dropped before the new run is recorded.
            // Items in inventories are left untouched.
            ForgetInheritance(null);
            inheritanceRun = run;
        }

        private void RefreshInheritanceRecipients()
        {
            if (!InheritanceRunning)
                return;
            // Pending deltas are discarded because they were planned with the old settings. Each
            // player's inventory is then re-evaluated, which re-queues their minions.
            inventoryDeltas.Clear();
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (master && master.playerCharacterMasterController && master.inventory)
                    OwnerInventoryChanged(master.inventory);
            }
        }

        private void ResolveInheritanceItems()
        {
            inheritanceWhitelist.Clear();
            foreach (string itemName in new[] { "Syringe", "CritGlasses", "Hoof", "FlatHealth", "HealWhileSafe", "Regen", "ArmorPlate", "PersonalShield", "SprintBonus", "SprintArmor", "AttackSpeedAndMoveSpeed", "IncreaseHealing" })
            {
                // Names that are not in the catalog resolve to no definition and are skipped, as
                // are hidden items, so the whitelist holds only real, visible items.
                ItemIndex index = ItemCatalog.FindItemIndex(itemName);
                ItemDef definition = ItemCatalog.GetItemDef(index);
                if (definition && !definition.hidden)
                    inheritanceWhitelist.Add(index);
            }
        }

        private void MinionOwnerChanged(MinionOwnership ownership)
        {
            if (!InheritanceRunning || !ownership)
                return;
            CharacterMaster minion = ownership.GetComponent<CharacterMaster>();
            if (!minion)
                return;
            // The previous owner remembered on the recipient component is refreshed first, so it
            // drops the minion from its set. The new owner is refreshed next, and a minion still
            // holding inherited items is re-planned.
            InheritanceRecipient recipient = minion.GetComponent<InheritanceRecipient>();
            if (recipient && recipient.Owner && recipient.Owner.inventory)
                OwnerInventoryChanged(recipient.Owner.inventory);
            CharacterMaster owner = ownership.ownerMaster;
            if (owner && owner.inventory)
                OwnerInventoryChanged(owner.inventory);
            if (inherited.ContainsKey(minion))
                EnqueueMinion(minion);
        }

        private void MinionBodyStarted(CharacterBody body)
        {
            if (!InheritanceRunning || !body || !body.master || !body.master.minionOwnership)
                return;
            CharacterMaster owner = body.master.minionOwnership.ownerMaster;
            // A newly started minion body triggers its owner's recipient selection, which is when
            // a freshly bought drone first gets items.
            if (owner && owner.inventory)
                OwnerInventoryChanged(owner.inventory);
        }

        private bool PassiveRecipient(CharacterMaster master)
        {
            // Only non-player masters on the player team with a live body can receive items.
            if (!master || master.playerCharacterMasterController || master.teamIndex != TeamIndex.Player)
                return false;
            CharacterBody body = master.GetBody();
            if (!body)
                return false;
            string bodyName = AncientUpgrades.BodyName(body);
            // Engineer turrets are always excluded. The purchasable turret body follows the turret
            // toggle, and any other drone body follows the drone toggle.
            if (bodyName == "EngiTurretBody" || bodyName == "EngiWalkerTurretBody")
                return false;
            if (bodyName == "Turret1Body")
                return turretInheritance.Value;
            return droneInheritance.Value && body.IsDrone;
        }

        private void OwnerInventoryChanged(Inventory inventory)
        {
            if (!InheritanceRunning || !inventory || applyingInheritance)
                return;
            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            if (!master)
                return;
            // A minion's own inventory change re-plans it if it already holds inherited items or
            // is a current recipient, so items it got elsewhere are taken into account again.
            if (!master.playerCharacterMasterController)
            {
                CharacterMaster owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                HashSet<CharacterMaster> recipients;
                if (inherited.ContainsKey(master) || (owner && recipientSets.TryGetValue(owner, out recipients) && recipients.Contains(master)))
                    EnqueueMinion(master);
                return;
            }
            int limit = inheritanceMinionCap.Value;
            List<CharacterMaster> chosen = new List<CharacterMaster>(limit);
            MinionOwnership.MinionGroup group = MinionOwnership.MinionGroup.FindGroup(master.netId);
            // Up to limit recipients are chosen by sorted insertion, keeping the lowest network
            // ids. For example, with limit 2 and ids 7, 3, 9: 7 gives [7], 3 gives [3,7], and 9
            // lands at position 2, which is not below the limit, so it is skipped.
            if (group != null && limit > 0)
            {
                for (int i = 0; i < group.memberCount; i++)
                {
                    MinionOwnership member = group.members[i];
                    if (!member)
                        continue;
                    CharacterMaster minion = member.GetComponent<CharacterMaster>();
                    if (!PassiveRecipient(minion))
                        continue;
                    int position = chosen.BinarySearch(minion, minionOrder);
                    if (position < 0)
                        position = ~position;
                    // An insertion inside the limit can push the list to limit plus one, and the
                    // last entry is then dropped.
                    if (position < limit)
                    {
                        chosen.Insert(position, minion);
                        if (chosen.Count > limit)
                            chosen.RemoveAt(limit);
                    }
                }
            }
            HashSet<CharacterMaster> previous;
            // Previous recipients are re-queued too, so a minion that lost its place is planned as
            // ineligible and has its items removed. A limit of 0 leaves the set empty and strips
            // every previous recipient.
            if (recipientSets.TryGetValue(master, out previous))
            {
                foreach (CharacterMaster minion in previous)
                    EnqueueMinion(minion);
            }
            recipientSets[master] = new HashSet<CharacterMaster>(chosen);
            foreach (CharacterMaster minion in chosen)
                EnqueueMinion(minion);
        }

        private void EnqueueMinion(CharacterMaster master)
        {
            // The HashSet add fails for a master that is already queued, so each master sits in
            // the queue at most once.
            if (InheritanceRunning && master && queuedMinions.Add(master))
                minionUpdates.Enqueue(master);
        }

        private bool EligibleMinion(CharacterMaster master, out CharacterMaster owner)
        {
            owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            HashSet<CharacterMaster> recipients;
            // Eligible means the owner is a player with an inventory, the minion passes
            // PassiveRecipient, and the minion is in that owner's current recipient set.
            return owner && owner.playerCharacterMasterController && owner.inventory && PassiveRecipient(master) &&
                recipientSets.TryGetValue(owner, out recipients) && recipients.Contains(master);
        }

        private void UpdateInheritance()
        {
            if (!InheritanceRunning)
                return;
            // A new minion is planned only after all earlier deltas are applied, and at most once
            // per 0.2 unscaled seconds.
            if (inventoryDeltas.Count == 0 && minionUpdates.Count > 0 && Time.unscaledTime >= nextInheritanceBatch)
            {
                nextInheritanceBatch = Time.unscaledTime + 0.2f;
                CharacterMaster minion = minionUpdates.Dequeue();
                queuedMinions.Remove(minion);
                if (minion)
                {
                    CharacterMaster owner;
                    bool eligible = EligibleMinion(minion, out owner);
                    // An ineligible minion gets a budget of 0, so every whitelist item is planned
                    // at zero and its inherited stacks are removed.
                    int budget = eligible ? inheritanceTotalCap.Value : 0;
                    foreach (ItemIndex item in inheritanceWhitelist)
                    {
                        int target = eligible
                            ? AncientRules.Inherited(owner.inventory.GetItemCountPermanent(item), inheritanceFraction.Value, inheritanceItemCap.Value, budget)
                            : 0;
                        // The budget shrinks by each target, so earlier whitelist items use up the
                        // per-minion total first.
                        budget -= target;
                        inventoryDeltas.Enqueue(new InheritanceDelta { Master = minion, Owner = owner, Item = item, Target = target });
                    }
                }
            }
            // At most 8 deltas are applied per frame. For example, 12 whitelist items take two
            // frames, 8 and then 4.
            for (int processed = 0; processed < 8 && inventoryDeltas.Count > 0; processed++)
            {
                InheritanceDelta delta = inventoryDeltas.Dequeue();
                CharacterMaster minion = delta.Master;
                if (!minion || !minion.inventory)
                    continue;
                CharacterMaster owner = minion.minionOwnership ? minion.minionOwnership.ownerMaster : null;
                Dictionary<ItemIndex, int> given;
                if (!inherited.TryGetValue(minion, out given))
                    inherited[minion] = given = new Dictionary<ItemIndex, int>();
                InheritanceRecipient recipient = minion.GetComponent<InheritanceRecipient>();
                if (!recipient)
                    recipient = minion.gameObject.AddComponent<InheritanceRecipient>();
                // The recipient component remembers the current owner so a later ownership change
                // can refresh that owner.
                recipient.Owner = owner;
                int recorded;
                given.TryGetValue(delta.Item, out recorded);
                // The plugin's own stacks are the recorded count, capped by what is still
                // channeled now. Everything else in the effective count is treated as the minion's
                // own.
                int current = Math.Min(recorded, minion.inventory.GetItemCountChanneled(delta.Item));
                int native = Math.Max(0, minion.inventory.GetItemCountEffective(delta.Item) - current);
                // The minion's own stacks count toward the target, so only the difference is
                // given. For example, a target of 3, one own stack and one given stack give
                // current 1, own 1 and wanted 2, so one more stack is given.
                int wanted = Math.Max(0, delta.Target - native);
                // If the owner changed since planning, the item is taken down to zero and the
                // minion is queued again to be planned for its new owner.
                if (owner != delta.Owner)
                {
                    wanted = 0;
                    EnqueueMinion(minion);
                }
                applyingInheritance = true;
                try
                {
                    if (wanted > current)
                        minion.inventory.GiveItemChanneled(delta.Item, wanted - current);
                    else if (wanted < current)
                        minion.inventory.RemoveItemChanneled(delta.Item, current - wanted);
                }
                finally
                {
                    applyingInheritance = false;
                }
                // Records track exactly what is held after the change. Entries at zero are
                // removed, and a minion with no entries leaves the map.
                if (wanted > 0)
                    given[delta.Item] = wanted;
                else
                    given.Remove(delta.Item);
                if (given.Count == 0)
                    inherited.Remove(minion);
            }
        }

        private void ForgetInheritance(Run run)
        {
            // Only clears bookkeeping. Items already given stay in inventories; RestoreInheritance
            // removes them first.
            inheritanceRun = null;
            recipientSets.Clear();
            inherited.Clear();
            minionUpdates.Clear();
            queuedMinions.Clear();
            inventoryDeltas.Clear();
            nextInheritanceBatch = 0f;
        }

        private void RestoreInheritance()
        {
            applyingInheritance = true;
            try
            {
                if (NetworkServer.active)
                {
                    foreach (KeyValuePair<CharacterMaster, Dictionary<ItemIndex, int>> pair in inherited)
                    {
                        if (!pair.Key || !pair.Key.inventory)
                            continue;
                        foreach (KeyValuePair<ItemIndex, int> item in pair.Value)
                        {
                            // Removal is capped by the channeled count, so stacks that have since
                            // been lost are not removed again. The guard flag keeps these removals
                            // from re-queuing anything.
                            int count = Math.Min(item.Value, pair.Key.inventory.GetItemCountChanneled(item.Key));
                            if (count > 0)
                                pair.Key.inventory.RemoveItemChanneled(item.Key, count);
                        }
                    }
                }
            }
            finally
            {
                applyingInheritance = false;
            }
            ForgetInheritance(null);
        }

        internal void ForgetMinion(CharacterMaster master, CharacterMaster owner)
        {
            // Drops the master's records and queued flag, then re-selects the owner's recipients
            // so another minion can fill the place.
            inherited.Remove(master);
            queuedMinions.Remove(master);
            if (InheritanceRunning && owner && owner.inventory)
                OwnerInventoryChanged(owner.inventory);
        }

        // Settings menu

        private void RegisterOptions()
        {
            // The settings-menu library is found by type name. If it is missing nothing is
            // registered, and the config file stays the only way to change settings.
            Type manager = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions", false);
            if (manager == null)
                return;
            try
            {
                MethodInfo addOption = manager.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "AddOption" && m.GetParameters().Length == 3);
                if (addOption == null)
                    return;
                Assembly optionsAssembly = manager.Assembly;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Config)
                {
                    ConfigEntryBase entry = pair.Value;
                    object option = null;
                    if (entry is ConfigEntry<bool> toggle)
                    {
                        // Every bool entry becomes a checkbox. The second constructor argument is
                        // true only for AncientEnabled.
                        option = Activator.CreateInstance(optionsAssembly.GetType("RiskOfOptions.Options.CheckBoxOption"), new object[] { toggle, entry == AncientEnabled });
                    }
                    else if (entry is ConfigEntry<int> whole && entry.Description.AcceptableValues is AcceptableValueRange<int> wholeRange)
                    {
                        object sliderConfig = Activator.CreateInstance(optionsAssembly.GetType("RiskOfOptions.OptionConfigs.IntSliderConfig"));
                        sliderConfig.GetType().GetField("min").SetValue(sliderConfig, wholeRange.MinValue);
                        sliderConfig.GetType().GetField("max").SetValue(sliderConfig, wholeRange.MaxValue);
                        option = Activator.CreateInstance(optionsAssembly.GetType("RiskOfOptions.Options.IntSliderOption"), new object[] { whole, sliderConfig });
                    }
                    else if (entry is ConfigEntry<float> fraction && entry.Description.AcceptableValues is AcceptableValueRange<float> fractionRange)
                    {
                        object sliderConfig = Activator.CreateInstance(optionsAssembly.GetType("RiskOfOptions.OptionConfigs.SliderConfig"));
                        sliderConfig.GetType().GetField("min").SetValue(sliderConfig, fractionRange.MinValue);
                        sliderConfig.GetType().GetField("max").SetValue(sliderConfig, fractionRange.MaxValue);
                        option = Activator.CreateInstance(optionsAssembly.GetType("RiskOfOptions.Options.SliderOption"), new object[] { fraction, sliderConfig });
                    }
                    if (option != null)
                        addOption.Invoke(null, new object[] { option, "belnelin.qualityofror2", "Quality of RoR2" });
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Optional Risk of Options settings unavailable; use belnelin.qualityofror2.cfg. " + exception.GetType().Name);
            }
        }

        // Pickup picker

        private void PickerOptions(On.RoR2.UI.PickupPickerPanel.orig_SetPickupOptions orig, PickupPickerPanel panel, PickupPickerController.Option[] options)
        {
            // The panel's information component is always attached and given the options, even
            // with the features off, so item components can read the option list.
            PickerInformation information = panel.GetComponent<PickerInformation>();
            if (!information)
                information = panel.gameObject.AddComponent<PickerInformation>();
            information.Options = options;
            // The column limit is set before the native build so the grid is created with it. The
            // cell size is applied afterwards and the layout is marked for rebuild.
            if (InformationActive && PickerTweaks.Value)
                panel.maxColumnCount = PickerColumns.Value;
            orig(panel, options);
            if (InformationActive && PickerTweaks.Value && panel.gridlayoutGroup)
            {
                panel.gridlayoutGroup.cellSize = new Vector2(PickerIconSize.Value, PickerIconSize.Value);
                UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)panel.gridlayoutGroup.transform);
            }
            // Every item component under the panel, including inactive ones, refreshes against the
            // new options.
            foreach (PickerItemInformation item in panel.GetComponentsInChildren<PickerItemInformation>(true))
                item.Refresh();
        }

        private void PickerButton(On.RoR2.UI.PickupPickerPanel.orig_OnCreateButton orig, PickupPickerPanel panel, int index, MPButton button)
        {
            orig(panel, index, button);
            if ((!InformationActive || !PickerTweaks.Value) && !ItemSourceActive)
                return;
            PickerItemInformation item = button.GetComponent<PickerItemInformation>();
            if (!item)
                item = button.gameObject.AddComponent<PickerItemInformation>();
            // Each button is linked to the panel's information component and to its native option
            // index, which stays unchanged.
            item.Owner = panel.GetComponent<PickerInformation>();
            item.Index = index;
            item.Button = button;
        }

        // Remembered lobby selections

        private void InitializePreferences(On.RoR2.PreGameRuleVoteController.orig_Start orig, PreGameRuleVoteController votes)
        {
            orig(votes);
            // Votes become ready only after the native Start. Votes cast before that are neither
            // saved nor used to restore.
            readyPreferenceVotes.Add(votes);
        }

        private bool EnsurePreferences(LocalUser user)
        {
            string profile = user?.userProfile?.fileName;
            if (string.IsNullOrEmpty(profile))
                return false;
            // The same profile keeps its store. On a profile switch the old store is flushed, and
            // the session and pending restores are reset so the new profile's choices load for the
            // next lobby.
            if (preferences != null && preferenceProfile == profile)
                return true;
            preferences?.Flush();
            preferenceProfile = profile;
            preferences = new SelectionStore(SelectionStore.ProfileDirectory(profile));
            preferenceSession = null;
            pendingPreferences.Clear();
            Logger.LogInfo("Local lobby selections: " + preferences.Path);
            return true;
        }

        private void RememberVote(On.RoR2.PreGameRuleVoteController.orig_SetVote orig, PreGameRuleVoteController votes, int ruleIndex, int choiceValue)
        {
            orig(votes, ruleIndex, choiceValue);
            // Votes cast while restoring are ignored, so restored choices are not written back or
            // allowed to cancel the remaining restores.
            if (!RememberSelections.Value || restoringPreferences || !readyPreferenceVotes.Contains(votes) ||
                !PreGameController.instance || !votes.networkUserNetworkIdentity)
                return;
            NetworkUser user = votes.networkUserNetworkIdentity.GetComponent<NetworkUser>();
            if (!user || user.localUser == null || !EnsurePreferences(user.localUser))
                return;
            RuleDef rule = RuleCatalog.GetRuleDef(ruleIndex);
            // Only rules the store considers relevant are kept. A choice value of -1 means a
            // neutral vote, and any other value outside the rule's choices is ignored.
            if (rule == null || !SelectionStore.Relevant(rule.globalName) || choiceValue < -1 || choiceValue >= rule.choices.Count)
                return;
            RuleChoiceDef choice = choiceValue >= 0 ? rule.choices[choiceValue] : null;
            // Choices that the lobby's resolved mask does not allow are not remembered.
            if (choice != null && !PreGameController.instance.resolvedRuleChoiceMask[choice.globalIndex])
                return;
            // A manual vote cancels every pending restore, so the user's latest choice always
            // wins. Saving is debounced to 0.4 seconds after the vote.
            pendingPreferences.Clear();
            // A neutral vote is stored under the NeutralChoice marker.
            preferences.Remember(GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex), rule.globalName, choice?.globalName ?? SelectionStore.NeutralChoice);
            nextPreferenceSave = Time.unscaledTime + 0.4f;
        }

        private void RememberRunSelections(Run run)
        {
            // Host only. When a run starts, the difficulty actually in force is recorded and
            // flushed at once, even if it came from another player's vote.
            if (!RememberSelections.Value || !NetworkServer.active || !EnsurePreferences(LocalUserManager.GetFirstLocalUser()))
                return;
            string mode = GameModeCatalog.GetGameModeName(run.gameModeIndex);
            foreach (RuleChoiceDef choice in run.ruleBook.choices)
            {
                if (choice.ruleDef.globalName == "Difficulty")
                    preferences.Remember(mode, choice.ruleDef.globalName, choice.globalName);
            }
            preferences.Flush();
            pendingPreferences.Clear();
        }

        private void UpdatePreferences()
        {
            if (!RememberSelections.Value || !EnsurePreferences(LocalUserManager.GetFirstLocalUser()))
                return;
            // After a flush, the next save waits 2 seconds, so a dirty store is written at most
            // that often. RememberVote moves the next save to 0.4 seconds after a vote.
            if (preferences.Dirty && Time.unscaledTime >= nextPreferenceSave)
            {
                preferences.Flush();
                nextPreferenceSave = Time.unscaledTime + 2f;
            }
            PreGameController pregame = PreGameController.instance;
            NetworkUser user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            // Restoring only happens while hosting a lobby with no run in progress. Otherwise the
            // session and pending restores are reset.
            if (!pregame || Run.instance || !NetworkServer.active || !user)
            {
                preferenceSession = null;
                pendingPreferences.Clear();
                return;
            }
            PreGameRuleVoteController votes = PreGameRuleVoteController.FindForUser(user);
            readyPreferenceVotes.RemoveWhere(v => !v);
            if (!votes || !readyPreferenceVotes.Contains(votes))
                return;
            string mode = GameModeCatalog.GetGameModeName(pregame.gameModeIndex);
            // The session key combines the lobby controller's instance id with the game mode, so a
            // new lobby or a mode change loads that mode's saved choices again.
            string session = pregame.GetInstanceID() + ":" + mode;
            if (preferenceSession != session)
            {
                preferenceSession = session;
                pendingPreferences.Clear();
                foreach (SavedChoice saved in preferences.ForMode(mode))
                    pendingPreferences[saved.rule] = saved.choice;
                // Restoring is retried every 0.1 seconds, for up to 5 seconds after the session
                // starts.
                restoreDeadline = Time.unscaledTime + 5f;
                nextRestoreCheck = 0f;
            }
            if (pendingPreferences.Count == 0 || Time.unscaledTime < nextRestoreCheck)
                return;
            nextRestoreCheck = Time.unscaledTime + 0.1f;
            restoringPreferences = true;
            try
            {
                // Pending entries are copied to an array because entries are removed during the
                // loop.
                foreach (KeyValuePair<string, string> pending in pendingPreferences.ToArray())
                {
                    if (pending.Value == SelectionStore.NeutralChoice)
                    {
                        // A neutral choice is found by scanning the rule catalog for the rule's
                        // global name. It is dropped after one attempt, even when no rule matched.
                        for (int ruleIndex = 0; ruleIndex < RuleCatalog.ruleCount; ruleIndex++)
                        {
                            if (RuleCatalog.GetRuleDef(ruleIndex).globalName == pending.Key)
                            {
                                votes.SetVote(ruleIndex, -1);
                                break;
                            }
                        }
                        pendingPreferences.Remove(pending.Key);
                        continue;
                    }
                    RuleChoiceDef choice = RuleCatalog.FindChoiceDef(pending.Value);
                    // A choice that no longer exists or now belongs to another rule is dropped. An
                    // allowed choice is voted and dropped. A choice not yet allowed stays pending
                    // and is retried until the deadline.
                    if (choice == null || choice.ruleDef.globalName != pending.Key)
                    {
                        pendingPreferences.Remove(pending.Key);
                    }
                    else if (pregame.resolvedRuleChoiceMask[choice.globalIndex])
                    {
                        votes.SetVote(choice.ruleDef.globalIndex, choice.localIndex);
                        pendingPreferences.Remove(pending.Key);
                    }
                }
            }
            finally
            {
                restoringPreferences = false;
            }
            if (Time.unscaledTime >= restoreDeadline)
                pendingPreferences.Clear();
        }

        // Chests

        private void ObserveChestState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityStates.EntityState state)
        {
            // A chest that is closing tells its visual before the native state change, so the
            // chest reappears even when the feature is off.
            if (machine && state is EntityStates.Barrel.Closing)
                machine.GetComponent<OpenedChestVisual>()?.Reopening();
            orig(machine, state);
            if (!ChestFeature || !machine || !OpenedChestVisual.IsOpened(state))
                return;
            // Only objects with one of these chest, option chest, roulette or barrel components
            // are hidden. Other machines entering an opened state are left alone.
            if (!machine.GetComponent<ChestBehavior>() && !machine.GetComponent<OptionChestBehavior>() &&
                !machine.GetComponent<RouletteChestController>() && !machine.GetComponent<BarrelInteraction>())
                return;
            OpenedChestVisual visual = machine.GetComponent<OpenedChestVisual>();
            if (!visual)
                visual = machine.gameObject.AddComponent<OpenedChestVisual>();
            // The same visual component is reused, so a chest that opens again after resetting is
            // handled by its existing visual.
            visual.Opened(machine);
        }

        internal bool ChestFeature
        {
            get { return HideChests.Value && (!RespectExisting.Value || !otherChests); }
        }

        private bool SprintFeature
        {
            get { return AutoSprint.Value && (!RespectExisting.Value || !otherSprint); }
        }

        internal bool RestartButton
        {
            get { return QuickRestart.Value && (!RespectExisting.Value || !otherRestart); }
        }

        // Lifecycle

        private void Awake()
        {
            // Instance is set first so the static console commands work as soon as the plugin
            // exists. The feature groups bind their config after the core settings.
            Instance = this;
            HideChests = Config.Bind("Chests", "HideOpened", true, "Hide opened ordinary, large, legendary and option chests after their reward animation. Opened barrels are included; reset chests reappear.");
            ChestDelay = Config.Bind("Chests", "HideDelay", 0.75f, new ConfigDescription("Seconds after the opened state before hiding the chest.", new AcceptableValueRange<float>(0f, 5f)));
            AutoSprint = Config.Bind("Movement", "AutoSprint", true, "Sprint automatically while moving. Hold your Sprint binding to walk. Native skill restrictions and flying controls are respected.");
            QuickRestart = Config.Bind("Restart", "Enabled", true, "Add Quick restart to the host pause and game-over menus. There is no restart hotkey.");
            WoodRevive = Config.Bind("Shrines", "WoodsRevivesTeammates", true, "Each paid Shrine of the Woods activation also revives dead connected teammates nearby. Native healing, cost and purchase limit remain unchanged.");
            RememberSelections = Config.Bind("Lobby", "RememberDifficultyAndArtifacts", true, "Remember difficulty and artifacts per local RoR2 profile and game mode. Restore only available choices when hosting a lobby.");
            reuseSeed = Config.Bind("Restart", "ReuseSeed", false, "Keep the original RNG seed on restart. False creates a fresh roll with the same character, loadout, difficulty, artifacts and expansions.");
            RespectExisting = Config.Bind("Compatibility", "RespectExistingMods", true, "Let installed AutoSprint/EmptyChestsBeGone handle their features, and avoid adding a second QuickRestart pause button. Remove those mods to use this mod's implementations.");
            ConfigureAncient();
            ConfigureInheritance();
            ConfigureInformation();
            ConfigureLobbyScrolling();
        }

        private void OnEnable()
        {
            // Because of this guard, a second OnEnable without an OnDisable in between adds no
            // duplicate hooks.
            if (hooked)
                return;
            hooked = true;
            // SetState, LoadoutPanelController.Rebuild, onBodyStartGlobal and onRunStartGlobal
            // each get two separate handlers from different features, and both handlers run.
            On.RoR2.EntityStateMachine.SetState += ObserveChestState;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput += ApplyAutoSprint;
            On.RoR2.Run.HandlePostRunDestination += PostRunDestination;
            On.RoR2.EclipseRun.HandlePostRunDestination += EclipsePostRunDestination;
            On.RoR2.WeeklyRun.HandlePostRunDestination += WeeklyPostRunDestination;
            On.RoR2.UI.PauseScreenController.Start += AddRestartButton;
            On.RoR2.UI.GameEndReportPanelController.SetContinueButtonAction += AddGameOverRestart;
            ShrineHealingBehavior.onActivated += ReviveAtWoods;
            On.RoR2.PreGameRuleVoteController.SetVote += RememberVote;
            On.RoR2.PreGameRuleVoteController.Start += InitializePreferences;
            Run.onRunStartGlobal += RememberRunSelections;
            Run.onClientGameOverGlobal += HeroClearHistory.Record;
            On.RoR2.UI.ChatBox.SubmitChat += SubmitDebugChat;
            On.RoR2.CharacterBody.RecalculateStats += AncientStats;
            On.RoR2.CharacterMaster.GetDeployableSameSlotLimit += AncientTurretLimit;
            CharacterBody.onBodyStartGlobal += AncientBodyStarted;
            CharacterBody.onBodyInventoryChangedGlobal += AncientInventory;
            On.RoR2.ItemCatalog.FindItemIndex += AncientItemAlias;
            GlobalEventManager.onServerDamageDealt += AncientDamage;
            On.RoR2.EntityStateMachine.SetState += AncientNativeState;
            On.RoR2.BulletAttack.Fire_FireArgs += AncientPrism;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += AncientProjectileFan;
            Inventory.onInventoryChangedGlobal += OwnerInventoryChanged;
            CharacterBody.onBodyStartGlobal += MinionBodyStarted;
            MinionOwnership.onMinionOwnerChangedGlobal += MinionOwnerChanged;
            Run.onRunStartGlobal += BeginInheritance;
            Run.onRunDestroyGlobal += ForgetInheritance;
            Run.onRunDestroyGlobal += ResetInformation;
            Stage.onStageStartGlobal += ClearStageTimers;
            RoR2Application.onLoad += ItemOrigins.Build;
            On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs += FullInventoryTip;
            On.RoR2.UI.SkillIcon.LateUpdate += SkillTip;
            On.RoR2.UI.LoadoutPanelController.Rebuild += LobbySkillInformation;
            On.RoR2.UI.BuffIcon.UpdateIcon += BuffInformation;
            On.RoR2.UI.ScoreboardStrip.SetMaster += BindScoreboardCounts;
            On.RoR2.UI.ScoreboardStrip.UpdateItemCountText += RefreshScoreboardCounts;
            On.RoR2.UI.ItemInventoryDisplay.UpdateDisplay += SortVisibleInventory;
            On.RoR2.UI.PickupPickerPanel.SetPickupOptions += PickerOptions;
            On.RoR2.UI.PickupPickerPanel.OnCreateButton += PickerButton;
            On.RoR2.CharacterSelectBarController.Build += ScrollSurvivors;
            On.RoR2.UI.CharacterSelectController.Awake += ArrangeHeroMenu;
            On.RoR2.UI.RuleCategoryController.SetData += StyleLobbyCategory;
            On.RoR2.UI.LoadoutPanelController.Rebuild += ScrollLoadout;
            On.RoR2.UI.CharacterSelectController.RebuildLocal += ScrollCharacterDetails;
            On.RoR2.UI.RuleBookViewerStrip.SetData += ScrollDifficulty;
            On.RoR2.UI.RuleBookViewerStrip.UpdatePosition += DifficultyPosition;
        }

        private void Start()
        {
            // Other plugins are detected here in Start. RespectExistingMods is applied each time a
            // feature property is read, so toggling that setting takes effect without a restart.
            otherInformation = Chainloader.PluginInfos.ContainsKey("droppod.lookingglass");
            RegisterOptions();
            // Other plugins are matched by their metadata name, case-insensitively, with this
            // plugin excluded.
            string[] pluginNames = Chainloader.PluginInfos.Values
                .Where(p => p.Instance != this)
                .Select(p => p.Metadata.Name)
                .ToArray();
            otherChests = pluginNames.Any(n => n.Equals("EmptyChestsBeGone", StringComparison.OrdinalIgnoreCase));
            otherSprint = pluginNames.Any(n => n.Equals("AutoSprint", StringComparison.OrdinalIgnoreCase));
            otherRestart = pluginNames.Any(n => n.Equals("QuickRestart", StringComparison.OrdinalIgnoreCase));
            if (RespectExisting.Value && (otherChests || otherSprint || otherRestart))
            {
                Logger.LogInfo("Existing feature mods detected: " + string.Join(", ", pluginNames.Where(n =>
                    n.Equals("EmptyChestsBeGone", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("AutoSprint", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("QuickRestart", StringComparison.OrdinalIgnoreCase))) +
                    ". Duplicate features/buttons are suppressed. Quality of RoR2 takes over when these mods are disabled.");
            }
        }

        private void Update()
        {
            // Preferences are pumped before the inheritance queue, once per frame.
            UpdatePreferences();
            HeroClearHistory.Update();
            UpdateInheritance();
        }

        private void OnDisable()
        {
            if (!hooked)
                return;
            hooked = false;
            On.RoR2.EntityStateMachine.SetState -= ObserveChestState;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput -= ApplyAutoSprint;
            On.RoR2.Run.HandlePostRunDestination -= PostRunDestination;
            On.RoR2.EclipseRun.HandlePostRunDestination -= EclipsePostRunDestination;
            On.RoR2.WeeklyRun.HandlePostRunDestination -= WeeklyPostRunDestination;
            On.RoR2.UI.PauseScreenController.Start -= AddRestartButton;
            On.RoR2.UI.GameEndReportPanelController.SetContinueButtonAction -= AddGameOverRestart;
            ShrineHealingBehavior.onActivated -= ReviveAtWoods;
            On.RoR2.PreGameRuleVoteController.SetVote -= RememberVote;
            On.RoR2.PreGameRuleVoteController.Start -= InitializePreferences;
            // Ready votes are forgotten, so restoring after re-enabling waits for new vote
            // controllers to start.
            readyPreferenceVotes.Clear();
            Run.onRunStartGlobal -= RememberRunSelections;
            Run.onClientGameOverGlobal -= HeroClearHistory.Record;
            On.RoR2.UI.ChatBox.SubmitChat -= SubmitDebugChat;
            On.RoR2.CharacterBody.RecalculateStats -= AncientStats;
            On.RoR2.CharacterMaster.GetDeployableSameSlotLimit -= AncientTurretLimit;
            CharacterBody.onBodyStartGlobal -= AncientBodyStarted;
            CharacterBody.onBodyInventoryChangedGlobal -= AncientInventory;
            On.RoR2.ItemCatalog.FindItemIndex -= AncientItemAlias;
            GlobalEventManager.onServerDamageDealt -= AncientDamage;
            On.RoR2.EntityStateMachine.SetState -= AncientNativeState;
            On.RoR2.BulletAttack.Fire_FireArgs -= AncientPrism;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= AncientProjectileFan;
            // Runtime components are destroyed so upgrade effects stop on bodies that already
            // exist.
            foreach (AncientRuntime runtime in Resources.FindObjectsOfTypeAll<AncientRuntime>())
            {
                if (runtime)
                    Destroy(runtime);
            }
            Inventory.onInventoryChangedGlobal -= OwnerInventoryChanged;
            CharacterBody.onBodyStartGlobal -= MinionBodyStarted;
            MinionOwnership.onMinionOwnerChangedGlobal -= MinionOwnerChanged;
            Run.onRunStartGlobal -= BeginInheritance;
            Run.onRunDestroyGlobal -= ForgetInheritance;
            Run.onRunDestroyGlobal -= ResetInformation;
            Stage.onStageStartGlobal -= ClearStageTimers;
            RoR2Application.onLoad -= ItemOrigins.Build;
            On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs -= FullInventoryTip;
            On.RoR2.UI.SkillIcon.LateUpdate -= SkillTip;
            On.RoR2.UI.LoadoutPanelController.Rebuild -= LobbySkillInformation;
            On.RoR2.UI.BuffIcon.UpdateIcon -= BuffInformation;
            On.RoR2.UI.ScoreboardStrip.SetMaster -= BindScoreboardCounts;
            On.RoR2.UI.ScoreboardStrip.UpdateItemCountText -= RefreshScoreboardCounts;
            On.RoR2.UI.ItemInventoryDisplay.UpdateDisplay -= SortVisibleInventory;
            On.RoR2.UI.PickupPickerPanel.SetPickupOptions -= PickerOptions;
            On.RoR2.UI.PickupPickerPanel.OnCreateButton -= PickerButton;
            On.RoR2.CharacterSelectBarController.Build -= ScrollSurvivors;
            On.RoR2.UI.CharacterSelectController.Awake -= ArrangeHeroMenu;
            On.RoR2.UI.RuleCategoryController.SetData -= StyleLobbyCategory;
            On.RoR2.UI.LoadoutPanelController.Rebuild -= ScrollLoadout;
            On.RoR2.UI.CharacterSelectController.RebuildLocal -= ScrollCharacterDetails;
            On.RoR2.UI.RuleBookViewerStrip.SetData -= ScrollDifficulty;
            On.RoR2.UI.RuleBookViewerStrip.UpdatePosition -= DifficultyPosition;
            HeroMenuRework.RestoreAll();
            LobbyScrollViewport.RestoreAll();
            foreach (DifficultyScroll scroll in Resources.FindObjectsOfTypeAll<DifficultyScroll>())
            {
                if (scroll)
                    scroll.Restore();
            }
            foreach (RegisteredAncientUpgrade upgrade in Resources.FindObjectsOfTypeAll<RegisteredAncientUpgrade>())
            {
                if (upgrade)
                    Destroy(upgrade);
            }
            LoadoutScrollPanel.RestoreAll();
            // Items this plugin gave are taken back from minions before the bookkeeping is
            // cleared.
            RestoreInheritance();
            foreach (AncientBodyLedger ledger in Resources.FindObjectsOfTypeAll<AncientBodyLedger>())
            {
                if (!ledger)
                    continue;
                // Each ledger is destroyed and its body's stats are marked dirty, so the next
                // recalculation runs without the upgrade changes.
                Destroy(ledger);
                CharacterBody body = ledger.GetComponent<CharacterBody>();
                if (body)
                    body.MarkAllStatsDirty();
            }
            preferences?.Flush();
            // Stopping coroutines ends any restart in progress, so the gate is released and
            // restartingRun cleared here directly rather than left to the coroutine.
            StopAllCoroutines();
            restartGate.Finish();
            restartingRun = null;
            // Added chest visuals and restart buttons are removed from every loaded object,
            // including inactive ones.
            foreach (OpenedChestVisual visual in Resources.FindObjectsOfTypeAll<OpenedChestVisual>())
            {
                if (visual)
                    Destroy(visual);
            }
            foreach (RestartMenuButton button in Resources.FindObjectsOfTypeAll<RestartMenuButton>())
            {
                if (button)
                    Destroy(button.gameObject);
            }
        }

        private void OnDestroy()
        {
            // A newer instance that has already taken over is not cleared.
            if (Instance == this)
                Instance = null;
        }

        private void OnApplicationQuit()
        {
            preferences?.Flush();
        }

        // Quick restart

        internal string RequestRestart()
        {
            // Checks run in order: config, host, live run and session, no pending restart, and no
            // stage transition in progress unless the game is already over.
            if (!QuickRestart.Value)
                return "Quick restart is disabled in config.";
            if (!NetworkServer.active)
                return "Only the host can restart the run.";
            Run run = Run.instance;
            NetworkSession session = NetworkSession.instance;
            if (!run || !session)
                return "Start a run first.";
            if (restartGate.Pending)
                return "A restart is already in progress.";
            if (SceneExitController.isRunning && !run.isGameOverServer)
                return "Wait for the stage transition to finish.";
            Run prefab = GameModeCatalog.GetGameModePrefabComponent(run.gameModeIndex);
            if (!prefab)
                return "This game mode has no restart prefab.";
            // Only runs whose post-run handler is declared by Run, EclipseRun or WeeklyRun can
            // restart, because those are the three types whose post-run step is suppressed here.
            Type destinationOwner = run.GetType().GetMethod("HandlePostRunDestination", BindingFlags.Instance | BindingFlags.NonPublic)?.DeclaringType;
            if (destinationOwner != typeof(Run) && destinationOwner != typeof(EclipseRun) && destinationOwner != typeof(WeeklyRun))
                return "This custom game mode needs a restart adapter. Your run was left unchanged.";
            // The rule book is copied before the run ends, so the new run uses the same rules. The
            // seed is either reused or freshly generated by the game mode prefab.
            RuleBook rules = new RuleBook();
            rules.Copy(run.ruleBook);
            ulong seed = reuseSeed.Value ? run.seed : prefab.GenerateSeedForNewRun();
            if (!restartGate.TryBegin(true, true, false, true))
                return "A restart is already in progress.";
            // The run is recorded before the coroutine starts so the post-run hooks can recognise
            // it.
            restartingRun = run;
            StartCoroutine(Restart(session, run, prefab, rules, seed));
            return "Restarting with the same run settings.";
        }

        private void PostRunDestination(On.RoR2.Run.orig_HandlePostRunDestination orig, Run run)
        {
            // While a restart is pending, the native post-run destination is skipped only for the
            // run being restarted. Any other run proceeds normally.
            if (restartGate.Pending && ReferenceEquals(run, restartingRun))
                return;
            orig(run);
        }

        private void EclipsePostRunDestination(On.RoR2.EclipseRun.orig_HandlePostRunDestination orig, EclipseRun run)
        {
            if (restartGate.Pending && ReferenceEquals(run, restartingRun))
                return;
            orig(run);
        }

        private void WeeklyPostRunDestination(On.RoR2.WeeklyRun.orig_HandlePostRunDestination orig, WeeklyRun run)
        {
            if (restartGate.Pending && ReferenceEquals(run, restartingRun))
                return;
            orig(run);
        }

        private IEnumerator Restart(NetworkSession session, Run oldRun, Run prefab, RuleBook rules, ulong seed)
        {
            try
            {
                PauseManager.ClosePauseScreen(true);
                session.EndRun();
                // Two frames are waited after ending the run, then up to 10 unscaled seconds for
                // the old run object to be destroyed.
                yield return null;
                yield return null;
                float deadline = Time.unscaledTime + 10f;
                while (oldRun && Time.unscaledTime < deadline)
                    yield return null;
                // Aborts if hosting stopped, the session was replaced, the old run still exists,
                // or another run has already started.
                if (!NetworkServer.active || !session || session != NetworkSession.instance || oldRun || Run.instance)
                {
                    Logger.LogWarning("Restart cancelled: session changed or the old run did not finish cleanup.");
                    yield break;
                }
                // Clients are marked not ready before the new run begins.
                NetworkServer.SetAllClientsNotReady();
                if (!session.BeginRun(prefab, rules, seed))
                    Logger.LogError("Native BeginRun declined the restart.");
                else
                    Logger.LogInfo("Quick restart: preserved game mode/rule book and each player's survivor/loadout; seed " + seed + ".");
            }
            finally
            {
                // The gate is released and the recorded run cleared on every exit path, including
                // an abort or a refused BeginRun.
                restartGate.Finish();
                restartingRun = null;
            }
        }

        private void AddRestartButton(On.RoR2.UI.PauseScreenController.orig_Start orig, PauseScreenController menu)
        {
            orig(menu);
            // The pause button goes only to the host during a run, is cloned from the exit button,
            // and respects RestartButton.
            if (!RestartButton || !Run.instance || !NetworkServer.active || !menu.exitGameButton)
                return;
            AddMenuRestart(menu.exitGameButton.GetComponent<MPButton>());
        }

        private void AddGameOverRestart(On.RoR2.UI.GameEndReportPanelController.orig_SetContinueButtonAction orig, GameEndReportPanelController report, UnityEngine.Events.UnityAction action)
        {
            orig(report, action);
            // The game-over button checks QuickRestart directly. Instead of RestartButton it looks
            // for a sibling button with restart in its name and stops if one exists.
            if (action == null || !QuickRestart.Value || !Run.instance || !NetworkServer.active || !report.continueButton)
                return;
            foreach (MPButton button in report.continueButton.transform.parent.GetComponentsInChildren<MPButton>(true))
            {
                if (button != report.continueButton && button.name.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0)
                    return;
            }
            AddMenuRestart(report.continueButton);
        }

        private void AddMenuRestart(MPButton source)
        {
            // At most one restart button per button group. Its click posts the RequestRestart
            // reply to this client's chat.
            if (!source || source.transform.parent.GetComponentInChildren<RestartMenuButton>(true))
                return;
            MPButton button = NativeMenuButton.Create(source, "Quick restart", () =>
            {
                Chat.AddMessage("<color=#B5E4D4>[Quality of RoR2]</color> " + RequestRestart());
            });
            button.gameObject.AddComponent<RestartMenuButton>().Button = button;
            TooltipProvider tooltip = button.gameObject.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = "Quick restart";
            tooltip.overrideBodyText = "Start again with the same survivors, loadouts, difficulty and artifacts. Host only.";
        }

        // Shrine of the Woods revive

        private void ReviveAtWoods(ShrineHealingBehavior shrine, Interactor activator)
        {
            // Runs only on the server during a live run, not after game over or during a stage
            // exit.
            if (!WoodRevive.Value || !NetworkServer.active || !Run.instance || Run.instance.isGameOverServer ||
                SceneExitController.isRunning || !shrine || !activator)
                return;
            CharacterBody activatorBody = activator.GetComponent<CharacterBody>();
            if (!activatorBody || !activatorBody.teamComponent)
                return;
            int revived = 0;
            // Players are iterated from an array copy of the instance list. Only connected players
            // on the activator's team with a body prefab are considered.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
            {
                CharacterMaster master = player ? player.master : null;
                if (!master || !player.networkUser || master.teamIndex != activatorBody.teamComponent.teamIndex || !master.bodyPrefab)
                    continue;
                CharacterBody current = master.GetBody();
                // FeatureRules.Revive decides from the body's alive state, a pending extra life
                // and the out-of-lives flag.
                if (!FeatureRules.Revive(true, current && current.healthComponent && current.healthComponent.alive,
                    master.IsExtraLifePendingServer(), master.IsDeadAndOutOfLivesServer()))
                    continue;
                try
                {
                    // Each revived player is placed 137.5 degrees further round a 2.5-unit circle
                    // about the shrine. The first goes to plus x, the second to 137.5 degrees, and
                    // so on, so bodies do not stack.
                    float angle = revived * 137.5f * Mathf.Deg2Rad;
                    Vector3 position = shrine.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f;
                    RaycastHit hit;
                    // The spot is dropped onto world geometry by a ray from 6 units above,
                    // reaching 18 units. When nothing is hit, the activator's feet are used
                    // instead.
                    if (Physics.Raycast(position + Vector3.up * 6f, Vector3.down, out hit, 18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        position = hit.point;
                    else
                        position = activatorBody.footPosition;
                    CharacterBody body = master.Respawn(position + Vector3.up * 0.15f, activatorBody.transform.rotation, true);
                    if (!body)
                        continue;
                    // The respawned body gets 3 seconds of immunity plus the revive effect and
                    // sound. Only successful respawns increase the count.
                    body.AddTimedBuff(RoR2Content.Buffs.Immune, 3f);
                    GameObject effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
                    if (effect)
                        EffectManager.SpawnEffect(effect, new EffectData { origin = body.corePosition, rotation = body.transform.rotation }, true);
                    Util.PlaySound("Play_item_proc_extraLife", body.gameObject);
                    revived++;
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Woods revive failed for " + player.networkUser.userName + ": " + exception.Message);
                }
            }
            // The broadcast is sent only when at least one teammate was revived.
            if (revived > 0)
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#B5E4D4>Shrine of the Woods revived " + revived + " teammate(s).</color>" });
        }
    }
}
