using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace QualityOfRoR2;

[BepInPlugin("belnelin.qualityofror2", "Quality of RoR2", "1.1.1")]
public sealed class QualityPlugin : BaseUnityPlugin
{
    internal static QualityPlugin? Instance;
    internal ConfigEntry<bool> HideChests = null!;
    internal ConfigEntry<bool> AutoSprint = null!;
    internal ConfigEntry<bool> QuickRestart = null!;
    internal ConfigEntry<bool> RespectExisting = null!;
    internal ConfigEntry<float> ChestDelay = null!;
    internal ConfigEntry<bool> WoodRevive = null!;
    internal ConfigEntry<bool> RememberSelections = null!;
    ConfigEntry<bool> reuseSeed = null!;
    bool otherChests, otherSprint, otherRestart, hooked;
    readonly RestartGate restartGate = new();
    Run? restartingRun;
    SelectionStore? preferences;
    string? preferenceProfile, preferenceSession;
    bool restoringPreferences;
    float nextPreferenceSave, restoreDeadline, nextRestoreCheck;
    readonly Dictionary<string, string> pendingPreferences = [];
    readonly HashSet<PreGameRuleVoteController> readyPreferenceVotes = [];

    const int SprintInputAction = 18;

    void ApplyAutoSprint(On.RoR2.PlayerCharacterMasterController.orig_PollButtonInput orig,
        PlayerCharacterMasterController controller)
    {
        orig(controller);
        if (!SprintFeature || !controller.hasEffectiveAuthority || !controller.master) return;
        CharacterBody? body = controller.master.GetBody();
        LocalUser? user = controller.networkUser ? controller.networkUser.localUser : null;
        if (!body || !body.inputBank || user == null || user.isUIFocused) return;
        CameraRigController? rig = controller.networkUser.cameraRigController;
        if (!rig || !rig.isControlAllowed) return;

        // Holding the Sprint binding is treated as a request to walk, not to sprint.
        bool held = user.inputPlayer != null && user.inputPlayer.GetButton(SprintInputAction);
        InputBankTest input = body.inputBank;
        SkillLocator? skills = body.skillLocator;
        bool blockedByState = skills && (
            BlocksSprint(skills.primary, input.skill1.down) ||
            BlocksSprint(skills.secondary, input.skill2.down) ||
            BlocksSprint(skills.utility, input.skill3.down) ||
            BlocksSprint(skills.special, input.skill4.down));
        // Movement counts only when the move vector is longer than 0.5 (squared length over 0.25),
        // so small stick drift does not start sprinting.
        bool enabled = FeatureRules.Sprint(
            enabled: true,
            alive: body.healthComponent && body.healthComponent.alive,
            control: true,
            moving: input.moveVector.sqrMagnitude > 0.25f,
            heldWalk: held,
            configLocked: body.CheckHandlingConfig(BodyHandlingOption.RestrictXYMovement, false),
            stateBlocks: blockedByState);
        // Runs after the original poll so this value replaces whatever the game just read for
        // sprint.
        input.sprint.PushState(enabled);
    }

    /// <summary>
    /// A skill blocks sprint while its button is held or while its state machine is still in that
    /// skill's state, unless the skill forces sprinting.
    /// </summary>
    static bool BlocksSprint(GenericSkill? skill, bool held) =>
        skill && skill.skillDef && !skill.skillDef.forceSprintDuringState &&
        skill.skillDef.cancelSprintingOnActivation &&
        (held || (skill.stateMachine && skill.stateMachine.state != null &&
            skill.skillDef.IsAlreadyInState(skill)));

    void Awake()
    {
        Instance = this;
        HideChests = Config.Bind("Chests", "HideOpened", true, "Hide opened ordinary, large, legendary and option chests after their reward animation. Opened barrels are included; reopened or Delusion-reset chests reappear.");
        ChestDelay = Config.Bind("Chests", "HideDelay", 0.75f, new ConfigDescription("Seconds after the opened state before hiding the chest.", new AcceptableValueRange<float>(0f, 5f)));
        AutoSprint = Config.Bind("Movement", "AutoSprint", true, "Sprint automatically while moving. Hold your Sprint binding to walk. Native skill restrictions and flying controls are respected.");
        QuickRestart = Config.Bind("Restart", "Enabled", true, "Add Quick restart to the host pause and game-over menus. There is no restart hotkey.");
        WoodRevive = Config.Bind("Shrines", "WoodsRevivesTeammates", true, "Each paid Shrine of the Woods activation also revives dead connected teammates nearby. Native healing, cost and purchase limit remain unchanged.");
        RememberSelections = Config.Bind("Lobby", "RememberDifficultyAndArtifacts", true, "Remember difficulty and artifacts per local RoR2 profile and game mode. Restore only available choices when hosting a lobby.");
        reuseSeed = Config.Bind("Restart", "ReuseSeed", false, "Keep the original RNG seed on restart. False creates a fresh roll with the same character, loadout, difficulty, artifacts and expansions.");
        RespectExisting = Config.Bind("Compatibility", "RespectExistingMods", true, "Let installed AutoSprint/EmptyChestsBeGone handle their features, and avoid adding a second QuickRestart pause button. Remove those mods to use this mod's implementations.");
    }

    void OnEnable()
    {
        // The flag keeps hooks from being added twice, or removed when none were added, if Unity
        // calls OnEnable/OnDisable repeatedly.
        if (hooked)
            return;
        hooked = true;
        On.RoR2.EntityStateMachine.SetState += ObserveChestState;
        On.RoR2.PlayerCharacterMasterController.PollButtonInput += ApplyAutoSprint;
        On.RoR2.Run.HandlePostRunDestination += PostRunDestination;
        On.RoR2.EclipseRun.HandlePostRunDestination += EclipsePostRunDestination;
        On.RoR2.WeeklyRun.HandlePostRunDestination += WeeklyPostRunDestination;
        On.RoR2.UI.PauseScreenController.Start += AddRestartButton;
        On.RoR2.UI.GameEndReportPanelController.SetContinueButtonAction += AddGameOverRestart;
        global::RoR2.ShrineHealingBehavior.onActivated += ReviveAtWoods;
        On.RoR2.PreGameRuleVoteController.SetVote += RememberVote;
        On.RoR2.PreGameRuleVoteController.Start += InitializePreferences;
        Run.onRunStartGlobal += RememberRunSelections;
        On.RoR2.UI.ChatBox.SubmitChat += SubmitDebugChat;
    }

    void Start()
    {
        // Runs in Start, not Awake, so all plugins have been loaded by the chainloader. Names are
        // compared without regard to case.
        string[] names = Chainloader.PluginInfos.Values.Where(p => p.Instance != this).Select(p => p.Metadata.Name).ToArray();
        otherChests = names.Any(n => n.Equals("EmptyChestsBeGone", StringComparison.OrdinalIgnoreCase));
        otherSprint = names.Any(n => n.Equals("AutoSprint", StringComparison.OrdinalIgnoreCase));
        otherRestart = names.Any(n => n.Equals("QuickRestart", StringComparison.OrdinalIgnoreCase));
        if (RespectExisting.Value && (otherChests || otherSprint || otherRestart))
            Logger.LogInfo("Existing feature mods detected: " + string.Join(", ", names.Where(n =>
                n.Equals("EmptyChestsBeGone", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("AutoSprint", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("QuickRestart", StringComparison.OrdinalIgnoreCase))) +
                ". Duplicate features/buttons are suppressed. Quality of RoR2 takes over when these mods are disabled.");
    }

    void Update() => UpdatePreferences();

    void OnDisable()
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
        global::RoR2.ShrineHealingBehavior.onActivated -= ReviveAtWoods;
        On.RoR2.PreGameRuleVoteController.SetVote -= RememberVote;
        On.RoR2.PreGameRuleVoteController.Start -= InitializePreferences;
        readyPreferenceVotes.Clear();
        Run.onRunStartGlobal -= RememberRunSelections;
        On.RoR2.UI.ChatBox.SubmitChat -= SubmitDebugChat;
        preferences?.Flush();
        StopAllCoroutines();
        restartGate.Finish();
        restartingRun = null;
        // Components and buttons added by this plugin are removed on disable, so nothing keeps
        // acting after the hooks are gone.
        foreach (OpenedChestVisual visual in Resources.FindObjectsOfTypeAll<OpenedChestVisual>())
            if (visual)
                Destroy(visual);
        foreach (RestartMenuButton button in Resources.FindObjectsOfTypeAll<RestartMenuButton>())
            if (button)
                Destroy(button.gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void OnApplicationQuit() => preferences?.Flush();

    void InitializePreferences(On.RoR2.PreGameRuleVoteController.orig_Start orig,
        PreGameRuleVoteController votes)
    {
        orig(votes);
        // Votes are remembered only for controllers that have finished Start. Votes set during
        // initialization are skipped, so defaults never overwrite saved preferences.
        readyPreferenceVotes.Add(votes);
    }

    bool EnsurePreferences(LocalUser? user)
    {
        string? profile = user?.userProfile?.fileName;
        if (string.IsNullOrEmpty(profile))
            return false;
        if (preferences != null && preferenceProfile == profile)
            return true;
        // Switching profile flushes the old store first, then resets the session and pending
        // restores so choices from one profile are never applied to another.
        preferences?.Flush();
        preferenceProfile = profile;
        preferences = new SelectionStore(SelectionStore.ProfileDirectory(profile));
        preferenceSession = null;
        pendingPreferences.Clear();
        Logger.LogInfo("Local lobby selections: " + preferences.Path);
        return true;
    }

    void RememberVote(On.RoR2.PreGameRuleVoteController.orig_SetVote orig,
        PreGameRuleVoteController votes, int ruleIndex, int choiceValue)
    {
        orig(votes, ruleIndex, choiceValue);
        if (!RememberSelections.Value || restoringPreferences ||
            !readyPreferenceVotes.Contains(votes) ||
            !PreGameController.instance || !votes.networkUserNetworkIdentity)
            return;
        NetworkUser? user = votes.networkUserNetworkIdentity.GetComponent<NetworkUser>();
        if (!user || user.localUser == null || !EnsurePreferences(user.localUser))
            return;
        RuleDef? rule = RuleCatalog.GetRuleDef(ruleIndex);
        if (rule == null || !SelectionStore.Relevant(rule.globalName) ||
            choiceValue < -1 || choiceValue >= rule.choices.Count)
            return;
        RuleChoiceDef? choice = choiceValue >= 0 ? rule.choices[choiceValue] : null;
        // Choices that are not currently available in this lobby are not remembered.
        if (choice != null && !PreGameController.instance.resolvedRuleChoiceMask[choice.globalIndex])
            return;
        // Once the user votes manually, any pending restore is abandoned so it cannot overwrite
        // the new choice.
        pendingPreferences.Clear();
        preferences!.Remember(GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex),
            rule.globalName, choice?.globalName ?? "@neutral");
        // Saves are debounced: a burst of votes is flushed 0.4 s after the last one by
        // UpdatePreferences.
        nextPreferenceSave = Time.unscaledTime + 0.4f;
    }

    void RememberRunSelections(Run run)
    {
        if (!RememberSelections.Value || !NetworkServer.active || !EnsurePreferences(LocalUserManager.GetFirstLocalUser()))
            return;
        string mode = GameModeCatalog.GetGameModeName(run.gameModeIndex);
        // When a run starts, only the final difficulty is recorded from the rule book, and it is
        // flushed at once. Artifacts are kept only through lobby votes.
        foreach (RuleChoiceDef choice in run.ruleBook.choices)
            if (choice.ruleDef.globalName == "Difficulty")
                preferences!.Remember(mode, choice.ruleDef.globalName, choice.globalName);
        preferences!.Flush();
        pendingPreferences.Clear();
    }

    void UpdatePreferences()
    {
        if (!RememberSelections.Value || !EnsurePreferences(LocalUserManager.GetFirstLocalUser()))
            return;
        // After a flush the next periodic save is at least two seconds later.
        if (preferences!.Dirty && Time.unscaledTime >= nextPreferenceSave)
        {
            preferences.Flush();
            nextPreferenceSave = Time.unscaledTime + 2f;
        }
        PreGameController game = PreGameController.instance!;
        NetworkUser? networkUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        // Restoring happens only for the host in a lobby before a run. In any other state the
        // session is reset, so returning to a lobby restores again.
        if (!game || Run.instance || !NetworkServer.active || !networkUser)
        {
            preferenceSession = null;
            pendingPreferences.Clear();
            return;
        }
        PreGameRuleVoteController? votes = PreGameRuleVoteController.FindForUser(networkUser);
        // Destroyed controllers compare equal to null through Unity's overloaded operator, so the
        // cast to UnityEngine.Object is needed to prune them; a plain C# null check would keep
        // them forever.
        readyPreferenceVotes.RemoveWhere(v => (UnityEngine.Object)v == null);
        if (!votes || !readyPreferenceVotes.Contains(votes))
            return;
        string mode = GameModeCatalog.GetGameModeName(game.gameModeIndex);
        // The session key combines the lobby instance and the game mode. A new lobby or a mode
        // switch reloads the saved choices and restarts the five-second restore window, for
        // example lobby 1234 in ClassicRun gives "1234:ClassicRun".
        string session = $"{game.GetInstanceID()}:{mode}";
        if (preferenceSession != session)
        {
            preferenceSession = session;
            pendingPreferences.Clear();
            foreach (SavedChoice saved in preferences.ForMode(mode))
                pendingPreferences[saved.rule] = saved.choice;
            restoreDeadline = Time.unscaledTime + 5f;
            nextRestoreCheck = 0f;
        }
        if (pendingPreferences.Count == 0 || Time.unscaledTime < nextRestoreCheck)
            return;
        // Restore is retried every 0.1 s because a choice may not be available in
        // resolvedRuleChoiceMask yet. Choices that never become available are dropped when the
        // deadline passes, so they are not voted later.
        nextRestoreCheck = Time.unscaledTime + 0.1f;
        // While this flag is set, RememberVote ignores the votes cast here, so restoring a
        // preference does not write it back or clear the pending set mid-loop.
        restoringPreferences = true;
        try
        {
            // Iterates a snapshot because entries are removed inside the loop.
            foreach (KeyValuePair<string, string> item in pendingPreferences.ToArray())
            {
                // "@neutral" stores a cleared vote (choice -1). The rule is looked up by global
                // name because no choice definition exists to resolve it through.
                if (item.Value == "@neutral")
                {
                    for (int i = 0; i < RuleCatalog.ruleCount; i++)
                    {
                        RuleDef rule = RuleCatalog.GetRuleDef(i);
                        if (rule.globalName == item.Key)
                        {
                            votes.SetVote(i, -1);
                            break;
                        }
                    }
                    pendingPreferences.Remove(item.Key);
                    continue;
                }
                RuleChoiceDef? choice = RuleCatalog.FindChoiceDef(item.Value);
                // A saved choice that no longer exists or now belongs to a different rule is
                // discarded, not retried.
                if (choice == null || choice.ruleDef.globalName != item.Key)
                    pendingPreferences.Remove(item.Key);
                else if (game.resolvedRuleChoiceMask[choice.globalIndex])
                {
                    votes.SetVote(choice.ruleDef.globalIndex, choice.localIndex);
                    pendingPreferences.Remove(item.Key);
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

    void ObserveChestState(On.RoR2.EntityStateMachine.orig_SetState orig,
        EntityStateMachine machine, EntityState state)
    {
        orig(machine, state);
        // Only opened states on chests, option chests, roulette chests and barrels are tracked.
        // The component is reused if the object opens again.
        if (!ChestFeature || !machine || !OpenedChestVisual.IsOpened(state))
            return;
        if (!machine.GetComponent<ChestBehavior>() && !machine.GetComponent<OptionChestBehavior>() &&
            !machine.GetComponent<RouletteChestController>() && !machine.GetComponent<BarrelInteraction>())
            return;

        OpenedChestVisual? visual = machine.GetComponent<OpenedChestVisual>();
        if (!visual)
            visual = machine.gameObject.AddComponent<OpenedChestVisual>();
        visual.Opened(machine);
    }

    internal bool ChestFeature => HideChests.Value && (!RespectExisting.Value || !otherChests);
    bool SprintFeature => AutoSprint.Value && (!RespectExisting.Value || !otherSprint);
    internal bool RestartButton => QuickRestart.Value && (!RespectExisting.Value || !otherRestart);

    [global::RoR2.ConCommand(commandName = "belnelin", flags = ConVarFlags.None,
        helpText = "Private owner/host test tools. Usage: belnelin help")]
    static void DeveloperCommand(ConCommandArgs args) => ExecuteConsoleCommand(args);

    [global::RoR2.ConCommand(commandName = "belnelin_gold", flags = ConVarFlags.None, helpText = "Private alias: belnelin gold <amount> [target]")]
    static void GoldCommand(ConCommandArgs args) => ExecuteConsoleCommand(args);

    [global::RoR2.ConCommand(commandName = "belnelin_blueportal", flags = ConVarFlags.None, helpText = "Private alias: belnelin stage bazaar")]
    static void BluePortalCommand(ConCommandArgs args) => ExecuteConsoleCommand(args);

    [global::RoR2.ConCommand(commandName = "belnelin_stage", flags = ConVarFlags.None, helpText = "Private alias: belnelin stage <scene-name>")]
    static void StageCommand(ConCommandArgs args) => ExecuteConsoleCommand(args);

    [global::RoR2.ConCommand(commandName = "belnelin_restart", flags = ConVarFlags.None, helpText = "Private alias: belnelin restart. Regular hosts use menu buttons.")]
    static void RestartCommand(ConCommandArgs args) => ExecuteConsoleCommand(args);

    const string CommandHelp = "belnelin stages [filter]\nbelnelin stage <scene-name>\nbelnelin players\nbelnelin gold <amount> [self|all|#id|\"player name\"]\nbelnelin restart";

    static readonly DebugCommands.ICommandModule[] commandModules =
    [
        new DebugCommands.StageCommands(),
        new DebugCommands.StageListCommands(),
        new DebugCommands.PlayerCommands(),
        new DebugCommands.GoldCommands(),
        new DebugCommands.RestartCommands(),
    ];

    static void ExecuteConsoleCommand(ConCommandArgs args)
    {
        args.Log(Instance == null ? "Quality of RoR2 is not active." :
            Instance.ExecuteDebug(DebugCommands.CommandText.FromArguments(args.commandName, args.userArgs.ToArray()), args.sender));
    }

    string ExecuteDebug(DebugCommands.DebugRequest request, NetworkUser? sender)
    {
        // Console commands from the local console have no sender and fall back to the first local
        // user.
        NetworkUser? caller = sender ? sender : LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        if (!caller || !DebugCommands.OwnerAccess.Allows(caller.id.value,
            caller.localUser != null && caller.isLocalPlayer, NetworkServer.active))
            return "These developer commands are private to the owner's Steam account while hosting.";

        if (request.Error != null)
            return request.Error;
        if (request.Verb == "help")
            return request.Arguments.Length == 0 ? CommandHelp : "Usage: belnelin help";

        DebugCommands.ICommandModule? module = commandModules.FirstOrDefault(m => m.Name == request.Verb);
        return module != null
            ? module.Execute(new DebugCommands.CommandContext { Plugin = this, Caller = caller }, request.Arguments)
            : $"Unknown subcommand.\n{CommandHelp}";
    }

    void SubmitDebugChat(On.RoR2.UI.ChatBox.orig_SubmitChat orig, ChatBox chat)
    {
        // Matching chat text is handled here and never sent to other players; any other text goes
        // to the original submit.
        if (chat.inputField && DebugCommands.CommandText.TryParse(chat.inputField.text, out DebugCommands.DebugRequest request))
        {
            chat.inputField.text = "";
            chat.SetShowInput(false);
            Chat.AddMessage($"<color=#B5E4D4>[Quality of RoR2]</color> {ExecuteDebug(request, null)}");
            return;
        }
        orig(chat);
    }

    internal string RequestRestart()
    {
        if (!QuickRestart.Value)
            return "Quick restart is disabled in config.";
        if (!NetworkServer.active)
            return "Only the host can restart the run.";
        Run run = Run.instance!;
        NetworkSession session = NetworkSession.instance!;
        if (!run || !session)
            return "Start a run first.";
        if (restartGate.Pending)
            return "A restart is already in progress.";
        if (SceneExitController.isRunning && !run.isGameOverServer)
            return "Wait for the stage transition to finish.";
        Run? prefab = GameModeCatalog.GetGameModePrefabComponent(run.gameModeIndex);
        if (!prefab)
            return "This game mode has no restart prefab.";
        // Only the three run types whose post-run destination is hooked above can be restarted. A
        // subclass that overrides HandlePostRunDestination itself would not be intercepted, and
        // ending it would send players away mid-restart, so it is refused before anything changes.
        Type? declaring = run.GetType()
            .GetMethod("HandlePostRunDestination", BindingFlags.Instance | BindingFlags.NonPublic)?.DeclaringType;
        if (declaring != typeof(Run) && declaring != typeof(EclipseRun) && declaring != typeof(WeeklyRun))
            return "This custom game mode needs a restart adapter. Your run was left unchanged.";
        // The rule book is copied before EndRun, because the old run and its rule book are torn
        // down by the time BeginRun is called.
        var rules = new RuleBook();
        rules.Copy(run.ruleBook);
        ulong seed = reuseSeed.Value ? run.seed : prefab.GenerateSeedForNewRun();
        // The gate is taken only after every refusal check, so a refused request never leaves it
        // pending. Finish in the coroutine's finally block (or OnDisable) is what releases it.
        if (!restartGate.TryBegin(true, true, false, true))
            return "A restart is already in progress.";
        restartingRun = run;
        StartCoroutine(Restart(session, run, prefab, rules, seed));
        return "Restarting with the same run settings.";
    }

    void PostRunDestination(On.RoR2.Run.orig_HandlePostRunDestination orig, Run run)
    { if (!(restartGate.Pending && run == restartingRun)) orig(run); }
    void EclipsePostRunDestination(On.RoR2.EclipseRun.orig_HandlePostRunDestination orig, EclipseRun run)
    { if (!(restartGate.Pending && run == restartingRun)) orig(run); }
    void WeeklyPostRunDestination(On.RoR2.WeeklyRun.orig_HandlePostRunDestination orig, WeeklyRun run)
    { if (!(restartGate.Pending && run == restartingRun)) orig(run); }

    IEnumerator Restart(NetworkSession session, Run oldRun, Run prefab, RuleBook rules, ulong seed)
    {
        try
        {
            PauseManager.ClosePauseScreen(true);
            NetworkServer.SetAllClientsNotReady();
            session.EndRun();
            // Two frames pass before polling so the session can start destroying the old run. The
            // following wait is capped at ten seconds of unscaled time, so a paused game cannot
            // stretch it.
            yield return null;
            yield return null;
            float deadline = Time.unscaledTime + 10f;
            while (oldRun && Time.unscaledTime < deadline)
                yield return null;
            // BeginRun is skipped if hosting stopped, the session object changed, the old run
            // still exists or another run has already started. Starting a second run over any of
            // these would conflict with it.
            if (!NetworkServer.active || !session || session != NetworkSession.instance || oldRun || Run.instance)
            {
                Logger.LogWarning("Restart cancelled: session changed or the old run did not finish cleanup.");
                yield break;
            }
            if (!session.BeginRun(prefab, rules, seed))
                Logger.LogError("Native BeginRun declined the restart.");
            else
                Logger.LogInfo($"Quick restart: preserved game mode/rule book and each player's survivor/loadout; seed {seed}.");
        }
        finally
        {
            restartGate.Finish();
            restartingRun = null;
        }
    }

    void AddRestartButton(On.RoR2.UI.PauseScreenController.orig_Start orig, PauseScreenController menu)
    {
        orig(menu);
        if (!RestartButton || !Run.instance || !NetworkServer.active ||
            !menu.exitGameButton)
            return;
        AddMenuRestart(menu.exitGameButton.GetComponent<MPButton>());
    }

    void AddGameOverRestart(On.RoR2.UI.GameEndReportPanelController.orig_SetContinueButtonAction orig,
        GameEndReportPanelController report, UnityAction? action)
    {
        orig(report, action);
        // A null action means the panel has no continue step, so no restart is offered. The button
        // is also skipped when another restart button already sits beside continue.
        if (action == null || !QuickRestart.Value || !Run.instance ||
            !NetworkServer.active || !report.continueButton)
            return;
        foreach (MPButton button in report.continueButton.transform.parent.GetComponentsInChildren<MPButton>(true))
            if (button != report.continueButton && button.name.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
        AddMenuRestart(report.continueButton);
    }

    void AddMenuRestart(MPButton? source)
    {
        // At most one restart button is added per menu container, even if Start runs again.
        if (!source || source.transform.parent.GetComponentInChildren<RestartMenuButton>(true))
            return;
        MPButton button = NativeMenuButton.Create(source, "Quick restart", () =>
            Chat.AddMessage($"<color=#B5E4D4>[Quality of RoR2]</color> {RequestRestart()}"));
        button.gameObject.AddComponent<RestartMenuButton>().Button = button;
        TooltipProvider tip = button.gameObject.AddComponent<TooltipProvider>();
        tip.overrideTitleText = "Quick restart";
        tip.overrideBodyText = "Start again with the same survivors, loadouts, difficulty and artifacts. Host only.";
    }

    void ReviveAtWoods(ShrineHealingBehavior shrine, Interactor activator)
    {
        if (!WoodRevive.Value || !NetworkServer.active || !Run.instance || Run.instance.isGameOverServer ||
            SceneExitController.isRunning || !shrine || !activator)
            return;
        CharacterBody? source = activator.GetComponent<CharacterBody>();
        if (!source || !source.teamComponent)
            return;

        int revived = 0;
        foreach (PlayerCharacterMasterController candidate in PlayerCharacterMasterController.instances.ToArray())
        {
            CharacterMaster? master = candidate ? candidate.master : null;
            // Only connected players on the activator's team who have a body prefab are
            // considered, so the respawn has something to spawn.
            if (!master || !candidate.networkUser || master.teamIndex != source.teamComponent.teamIndex ||
                !master.bodyPrefab)
                continue;
            CharacterBody? body = master.GetBody();
            if (!FeatureRules.Revive(true, body && body.healthComponent && body.healthComponent.alive,
                master.IsExtraLifePendingServer(), master.IsDeadAndOutOfLivesServer()))
                continue;
            // A failed respawn is logged and the loop moves on, so one player's failure does not
            // stop the others from being revived.
            try
            {
                // Each revived player uses a golden-angle step of 137.5° on a 2.5 m circle, so
                // several respawns do not stack: the first goes at 0°, the second at 137.5°.
                float angle = revived * 137.5f * Mathf.Deg2Rad;
                Vector3 position = shrine.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f;
                // The ground is sampled from 6 m above down to 12 m below the circle point. If no
                // world surface is hit, the activator's feet are used instead.
                if (Physics.Raycast(position + Vector3.up * 6f, Vector3.down, out RaycastHit ray, 18f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    position = ray.point;
                else
                    position = source.footPosition;
                CharacterBody? revivedBody = master.Respawn(position + Vector3.up * 0.15f, source.transform.rotation, true);
                if (!revivedBody)
                    continue;
                // Three seconds of immunity cover the landing after the respawn.
                revivedBody.AddTimedBuff(global::RoR2.RoR2Content.Buffs.Immune, 3f);
                GameObject? effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
                if (effect)
                    EffectManager.SpawnEffect(effect,
                        new EffectData { origin = revivedBody.corePosition, rotation = revivedBody.transform.rotation }, true);
                Util.PlaySound("Play_item_proc_extraLife", revivedBody.gameObject);
                revived++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Woods revive failed for {candidate.networkUser.userName}: {ex.Message}");
            }
        }
        if (revived > 0)
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#B5E4D4>Shrine of the Woods revived {revived} teammate(s).</color>"
            });
    }
}
