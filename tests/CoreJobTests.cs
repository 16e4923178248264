/*
 * Runs the quality-of-life plug-in end to end against a simulated game host. Each xUnit fact
 * starts the plug-in with Game.Start, usually hosts a lobby with Game.Hosting and begins a run,
 * then advances frames with Host.Step or Host.FixedStep before checking game state. The frames are
 * what let the plug-in's hooks react, so every assertion follows at least one step. The private
 * helpers build the objects the features attach to (pause menu, game-end report, chest, healing
 * shrine) and read lobby votes or saved profile selections. The first test changes process-wide
 * state (console output, the Chainloader plugin list, QualityPlugin.Instance, the network mod
 * list) and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using QualityOfRoR2.DebugCommands;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace QualityOfRoR2.Tests
{
    public class CoreJobTests
    {
        /// <summary>
        /// Reply to an accepted restart. Chat lines are checked with EndsWith because the logged
        /// line can carry a prefix, while direct command and RequestRestart results are compared
        /// exactly.
        /// </summary>
        private const string Restarting = "Restarting with the same run settings.";

        /// <summary>
        /// Loaded through Chainloader in the first test, where its AutoSprint name makes a newly
        /// started QualityPlugin report an existing feature mod and leave sprint input alone.
        /// </summary>
        [BepInPlugin("test.autosprint", "AutoSprint", "1.0")]
        private sealed class FakeAutoSprint : BaseUnityPlugin { }

        // A mod's game mode with its own post-run handler, which the plug-in has no adapter for.
        private sealed class CustomRun : Run { protected override void HandlePostRunDestination() { } }

        /// <summary>
        /// Steps at most 120 frames, stopping once Run.instance exists and differs from old.
        /// Whatever instance exists at the cap is returned, possibly old or null, so callers assert
        /// NotSame rather than relying on success.
        /// </summary>
        private static Run NextRun(Run old)
        {
            for (int i = 0; i < 120 && (!Run.instance || Run.instance == old); i++)
                Host.Step();
            return Run.instance;
        }

        /// <summary>
        /// Passing false to SetParent keeps the new RectTransform's local values, so the button
        /// sits directly under the given UI parent.
        /// </summary>
        private static MPButton Button(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<MPButton>();
        }

        /// <summary>
        /// exitGameButton is assigned before the frame step, so the plug-in already sees a complete
        /// menu on its first frame and RestartButtons can be counted right away.
        /// </summary>
        private static PauseScreenController PauseMenu()
        {
            var menu = new GameObject("PauseMenu", typeof(RectTransform)).AddComponent<PauseScreenController>();
            menu.exitGameButton = Button("ExitGame", menu.transform).gameObject;
            Host.Step();
            return menu;
        }

        /// <summary>
        /// Passing true includes inactive children, so a button that exists but is hidden is still
        /// counted.
        /// </summary>
        private static RestartMenuButton[] RestartButtons(Component menu) => menu.GetComponentsInChildren<RestartMenuButton>(true);

        /// <summary>
        /// Builds a purchasable chest whose visible model is a cube registered through
        /// ModelLocator. One frame lets the components initialise, then a new Interactor buys it
        /// and 60 fixed steps let the opening play out. The model is returned because it is what
        /// the hide feature toggles.
        /// </summary>
        private static GameObject OpenChest()
        {
            var chest = new GameObject("Chest");
            chest.AddComponent<EntityStateMachine>();
            chest.AddComponent<PurchaseInteraction>();
            chest.AddComponent<ChestBehavior>();
            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.transform.SetParent(chest.transform, false);
            chest.AddComponent<ModelLocator>().modelTransform = model.transform;
            Host.Step();
            new GameObject("Buyer").AddComponent<Interactor>().AttemptInteraction(chest);
            for (int i = 0; i < 60; i++)
                Host.FixedStep();
            return model;
        }

        /// <summary>
        /// Requires both an active object and an enabled renderer, so hiding by either means reads
        /// as not shown.
        /// </summary>
        private static bool Shown(GameObject model) => model.activeSelf && model.GetComponent<Renderer>().enabled;

        /// <summary>
        /// 1e6 damage is far above these test bodies' health, so one call kills.
        /// </summary>
        private static void Kill(CharacterBody body) => body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });

        /// <summary>
        /// The shrine sits 3 units to the right of the activator. Revived teammates are expected
        /// within 0.5 of the activator's feet, which separates the two positions. An Interactor
        /// already on the activator is reused rather than added twice.
        /// </summary>
        private static void UseShrine(CharacterBody activator)
        {
            var shrine = new GameObject("ShrineHealing");
            shrine.transform.position = activator.transform.position + Vector3.right * 3f;
            shrine.AddComponent<PurchaseInteraction>();
            shrine.AddComponent<ShrineHealingBehavior>();
            (activator.GetComponent<Interactor>() ?? activator.gameObject.AddComponent<Interactor>()).AttemptInteraction(shrine);
        }

        /// <summary>
        /// Returns the local choice index currently voted for the rule that owns choice, or -1 when
        /// there is no vote. It reads the rule, not the choice, so Vote(votes, eclipse) reports an
        /// Eclipse2 vote as Eclipse2's index.
        /// </summary>
        private static int Vote(PreGameRuleVoteController votes, RuleChoiceDef choice) => votes.GetVote(choice.ruleDef.globalIndex);

        private static void Cast(PreGameRuleVoteController votes, RuleChoiceDef choice) => votes.SetVote(choice.ruleDef.globalIndex, choice.localIndex);

        /// <summary>
        /// Reads the persisted store for the profile, not the live lobby, and returns the saved
        /// ClassicRun choice name for rule, or null when none is stored.
        /// </summary>
        private static string Saved(string profile, string rule)
            => new SelectionStore(SelectionStore.ProfileDirectory(profile)).ForMode("ClassicRun").FirstOrDefault(c => c.rule == rule)?.choice;

        /// <summary>
        /// The step after Destroy lets the old lobby disappear before hosting restarts, and the
        /// three further steps give the new vote controller time to appear and restore saved votes.
        /// </summary>
        private static PreGameRuleVoteController HostAgain(NetworkUser user)
        {
            UnityEngine.Object.Destroy(PreGameController.instance.gameObject);
            Host.Step();
            NetworkManagerSystem.StartHost();
            Host.Step(3);
            return PreGameRuleVoteController.FindForUser(user);
        }

        [Fact]
        public void StartBindsSettingsHooksOptionsAndYieldsToExistingMods()
        {
            QualityPlugin plugin = Game.Start();
            var settings = plugin.Config.Select(pair => pair.Value).ToArray();
            // 28 entries spread across exactly these nine sections, compared in ordinal order.
            Assert.Equal(28, settings.Length);
            Assert.Equal(new[] { "AncientItems", "Chests", "Compatibility", "Information", "Lobby", "Minions", "Movement", "Restart", "Shrines" },
                settings.Select(s => s.Definition.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal));
            // Options are filtered to this plug-in's entries and must follow the config order one
            // for one, so no entry lacks a settings-menu option.
            BaseOption[] options = ModSettingsManager.OptionsOf("belnelin.qualityofror2").Where(o => settings.Contains(o.Entry)).ToArray();
            Assert.Equal(settings, options.Select(o => o.Entry));
            // Among checkbox options only AncientItems.Enabled may require a restart; Single fails
            // on zero or on several.
            Assert.Equal("AncientItems.Enabled", options.OfType<CheckBoxOption>().Where(o => o.RestartRequired).Select(o => o.Entry.Definition.Section + "." + o.Entry.Definition.Key).Single());
            // Each slider becomes "Key min-max", for example "PickerColumns 4-16". Non-slider
            // options map to null and are dropped before the ordinal sort.
            Assert.Equal(new[] { "HideDelay 0-5", "ItemFraction 0-1", "MaxMinionsPerOwner 0-32", "MaxStacksPerItem 0-10", "MaxStacksPerMinion 0-100", "PickerColumns 4-16", "PickerIconSize 40-96", "VisibleSurvivorRows 2-6" },
                options.Select(o => o is IntSliderOption i ? $"{o.Entry.Definition.Key} {i.Config.min}-{i.Config.max}" : o is SliderOption f ? $"{o.Entry.Definition.Key} {f.Config.min}-{f.Config.max}" : null)
                    .Where(r => r != null).OrderBy(r => r, StringComparer.Ordinal));

            NetworkUser user = Game.Hosting();
            Game.BeginRun();
            PauseScreenController menu = PauseMenu();
            GameObject chest = OpenChest();
            // After 60 more frames the opened chest is already hidden under the default delay,
            // which sets up the contrast after disabling.
            Host.Step(60);
            Assert.Single(RestartButtons(menu));
            Assert.False(Shown(chest));
            // Disabling must undo live effects: the existing menu loses its restart button, the
            // chest shows again, and new pause menus get no button until the plug-in is enabled
            // again.
            plugin.enabled = false;
            Host.Step();
            Assert.Empty(RestartButtons(menu));
            Assert.True(Shown(chest));
            Assert.Empty(RestartButtons(PauseMenu()));
            plugin.enabled = true;
            Assert.Single(RestartButtons(PauseMenu()));

            InputBankTest inputs = user.master.GetBody().inputBank;
            inputs.moveVector = Vector3.forward;
            // modList is saved because starting a second QualityPlugin can change
            // NetworkModCompatibilityHelper.networkModList.
            var fake = (BaseUnityPlugin)Chainloader.Start(typeof(FakeAutoSprint)).Single();
            var modList = NetworkModCompatibilityHelper.networkModList;
            var second = new GameObject("SecondQuality");
            TextWriter console = System.Console.Out;
            try
            {
                // The first plug-in is disabled so only the second instance, which sees
                // AutoSprint, could drive sprinting. Moving forward with sprint still up then
                // shows that the feature stepped aside.
                plugin.enabled = false;
                var log = new StringWriter();
                // Console output is captured for the detection log and restored before the
                // asserts, so a failure message prints to the real console.
                System.Console.SetOut(log);
                second.AddComponent<QualityPlugin>();
                Host.Step(2);
                System.Console.SetOut(console);
                Assert.Contains("Existing feature mods detected: AutoSprint.", log.ToString());
                Assert.False(inputs.sprint.down);
            }
            finally
            {
                // Cleanup runs even on failure: the second instance and the AutoSprint plugin are
                // destroyed and unregistered, and Instance and the mod list go back to the first
                // plug-in so later tests see one active plug-in.
                System.Console.SetOut(console);
                UnityEngine.Object.DestroyImmediate(second);
                UnityEngine.Object.DestroyImmediate(fake);
                Chainloader.PluginInfos.Remove("test.autosprint");
                QualityPlugin.Instance = plugin;
                NetworkModCompatibilityHelper.networkModList = modList;
                plugin.enabled = true;
            }
            // Host.Exceptions must stay empty, so a hook that throws during any frame fails the
            // test even when the visible state looks right.
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AutoSprintSprintsWhileMovingAndWalksOnSprintOrBlockingSkill()
        {
            Game.Start();
            NetworkUser user = Game.Hosting();
            Game.BeginRun();
            InputBankTest inputs = user.master.GetBody().inputBank;
            inputs.moveVector = Vector3.forward;
            Host.Step();
            // Holding forward alone is enough to start sprinting.
            Assert.True(inputs.sprint.down);
            // While input button 18 is held, sprint is released; releasing it and pressing skill1
            // also keeps sprint off until skill1 is let go.
            user.localUser.inputPlayer.SetButton(18, true);
            Host.Step();
            Assert.False(inputs.sprint.down);
            user.localUser.inputPlayer.SetButton(18, false);
            inputs.skill1.down = true;
            Host.Step();
            Assert.False(inputs.sprint.down);
            inputs.skill1.down = false;
            Host.Step();
            Assert.True(inputs.sprint.down);
        }

        [Fact]
        public void OpenedChestHidesAfterDelayAndReappearsOnReset()
        {
            Game.Start();
            // 1.5 is the delay in seconds; 84 frames after opening the model still shows and 12
            // frames later it is hidden, so the delay ends between the two checks.
            Game.Setting<float>("Chests", "HideDelay").Value = 1.5f;
            GameObject model = OpenChest();
            Host.Step(84);
            Assert.True(Shown(model));
            Host.Step(12);
            Assert.False(Shown(model));
            // Moving the chest's state machine to a closing state shows the model at once, and it
            // stays visible 30 frames later, so the reset also cancels the pending hide.
            model.transform.parent.GetComponent<EntityStateMachine>().SetState(new EntityStates.Barrel.Closing());
            Assert.True(Shown(model));
            Host.Step(30);
            Assert.True(Shown(model));
        }

        [Fact]
        public void QuickRestartBeginsANewRunWithTheSameRulesAndKeepsTheSession()
        {
            QualityPlugin plugin = Game.Start();
            NetworkUser user = Game.Hosting();
            // Hard difficulty and seed 11 make both kept settings and a changed seed visible on
            // the next run.
            var rules = new RuleBook();
            rules.ApplyChoice(RuleCatalog.FindChoiceDef("Difficulty.Hard"));
            Run first = Game.BeginRun(rules, 11UL);
            NetworkSession session = NetworkSession.instance;
            var report = new GameObject("GameEndReport", typeof(RectTransform)).AddComponent<GameEndReportPanelController>();
            report.continueButton = Button("Continue", report.transform);
            report.SetContinueButtonAction(() => { });
            // The game-end report also gets a restart button, but the restart is triggered from a
            // pause menu button.
            Assert.Single(RestartButtons(report));
            RestartButtons(PauseMenu()).Single().Button.onClick.Invoke();
            Assert.EndsWith(Restarting, Chat.readOnlyLog.Last());

            Run second = NextRun(first);
            Assert.NotSame(first, second);
            Assert.Equal("Difficulty.Hard", second.ruleBook.GetRuleChoice(RuleCatalog.FindRuleDef("Difficulty")).globalName);
            // A default restart keeps the rules but rolls a new seed, and NetworkSession.instance
            // must be the same object, so the lobby session survives.
            Assert.NotEqual(11UL, second.seed);
            Assert.Same(session, NetworkSession.instance);

            // With ReuseSeed on, a restart through RestartCommands keeps the previous run's seed
            // exactly.
            Game.Setting<bool>("Restart", "ReuseSeed").Value = true;
            Assert.Equal(Restarting, new RestartCommands().Execute(new CommandContext { Plugin = plugin, Caller = user }, new string[0]));
            Run third = NextRun(second);
            Assert.NotSame(second, third);
            Assert.Equal(second.seed, third.seed);
            Assert.Same(session, NetworkSession.instance);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void WoodsShrineRevivesDeadConnectedTeammate()
        {
            Game.Start();
            NetworkUser host = Game.Hosting();
            // Adds a second connected player so there is a teammate to kill and revive.
            NetworkUser mate = NetworkManagerSystem.AddPlayer("Mate", 76561190000000002UL);
            Game.BeginRun();
            CharacterBody activator = host.master.GetBody(), dead = mate.master.GetBody();
            Kill(dead);
            UseShrine(activator);
            CharacterBody revived = mate.master.GetBody();
            // Revival spawns a new body rather than reviving the old one, placed at the activator,
            // given Immune with a 3 second timer, and announced in chat.
            Assert.NotSame(dead, revived);
            Assert.True(revived.healthComponent.alive);
            Assert.True(Vector3.Distance(activator.footPosition, revived.transform.position) < 0.5f);
            Assert.Equal(3f, revived.timedBuffs.Single(b => b.buffIndex == RoR2Content.Buffs.Immune.buffIndex).timer);
            Assert.True(revived.HasBuff(RoR2Content.Buffs.Immune));
            Assert.Contains(Chat.readOnlyLog, line => line.Contains("Shrine of the Woods revived 1 teammate(s)."));
        }

        [Fact]
        public void LobbyVotesAreSavedPerProfileAndRestoredWhenHostingAgain()
        {
            Game.Start();
            // A fresh random profile name keeps each run's saved file separate from other tests
            // and earlier runs.
            string profile = Guid.NewGuid().ToString("N");
            NetworkUser user = Game.Hosting(profile);
            Host.Step();
            PreGameRuleVoteController votes = PreGameRuleVoteController.FindForUser(user);
            RuleChoiceDef hard = RuleCatalog.FindChoiceDef("Difficulty.Hard"), command = RuleCatalog.FindChoiceDef("Artifacts.Command.On");
            Cast(votes, hard);
            Cast(votes, command);
            Host.Step(30);
            string file = Path.Combine(SelectionStore.ProfileDirectory(profile), "RunPreferences.json");
            // The profile directory must resolve under the system temp path, so the test never
            // writes into a real profile.
            Assert.StartsWith(Path.GetTempPath(), file);
            Assert.True(File.Exists(file));
            Assert.Equal(("Difficulty.Hard", "Artifacts.Command.On"), (Saved(profile, "Difficulty"), Saved(profile, "Artifacts.Command")));

            PreGameRuleVoteController again = HostAgain(user);
            Assert.NotSame(votes, again);
            // Hosting again restores both saved votes into the new vote controller.
            Assert.Equal((hard.localIndex, command.localIndex), (Vote(again, hard), Vote(again, command)));

            var rules = new RuleBook();
            rules.ApplyChoice(RuleCatalog.FindChoiceDef("Difficulty.Easy"));
            // Beginning a run saves the rules actually played, so Easy replaces the Hard vote
            // saved earlier.
            Game.BeginRun(rules);
            Assert.Equal("Difficulty.Easy", Saved(profile, "Difficulty"));
        }

        [Fact]
        public void RestartIsRefusedUntilItCanRunAndThenRunsOnce()
        {
            QualityPlugin plugin = Game.Start();
            NetworkUser user = Game.Hosting();
            // Refusals in order: no run yet, a run type without a restart adapter, and then, with
            // a run going, a console caller without rights and a command given extra arguments.
            Assert.Equal("Start a run first.", plugin.RequestRestart());
            Assert.Empty(RestartButtons(PauseMenu()));
            var custom = new GameObject("CustomRun").AddComponent<CustomRun>();
            custom.gameModeIndex = GameModeCatalog.FindGameModeIndex("ClassicRun");
            Assert.Equal("This custom game mode needs a restart adapter. Your run was left unchanged.", plugin.RequestRestart());
            UnityEngine.Object.DestroyImmediate(custom.gameObject);

            Run run = Game.BeginRun();
            Assert.Equal("These developer commands are private to the owner's Steam account while hosting.", global::RoR2.Console.Run("belnelin restart", user));
            Assert.Equal("Usage: belnelin restart", new RestartCommands().Execute(new CommandContext { Plugin = plugin, Caller = user }, new[] { "now" }));
            // Each blocking condition is set, checked for its own message and then cleared: config
            // disabled, not the server, and a stage exit in progress.
            Game.Setting<bool>("Restart", "Enabled").Value = false;
            Assert.Equal("Quick restart is disabled in config.", plugin.RequestRestart());
            Game.Setting<bool>("Restart", "Enabled").Value = true;
            NetworkServer.active = false;
            Assert.Equal("Only the host can restart the run.", plugin.RequestRestart());
            NetworkServer.active = true;
            var exit = new GameObject("Teleporter").AddComponent<SceneExitController>();
            exit.Begin();
            Assert.Equal("Wait for the stage transition to finish.", plugin.RequestRestart());
            UnityEngine.Object.DestroyImmediate(exit.gameObject);
            Host.Step(5);
            // After the exit controller is gone and 5 frames pass, the original run is still
            // current, so none of the refused requests restarted it.
            Assert.Same(run, Run.instance);

            Assert.Equal(Restarting, plugin.RequestRestart());
            // A second request while the first is pending is refused, so one restart happens; once
            // the new run is settled a restart is accepted again.
            Assert.Equal("A restart is already in progress.", plugin.RequestRestart());
            Run next = NextRun(run);
            Assert.NotSame(run, next);
            Host.Step(5);
            Assert.Same(next, Run.instance);
            Assert.Equal(Restarting, plugin.RequestRestart());
            Assert.NotSame(next, NextRun(next));
        }

        [Fact]
        public void WoodsReviveSkipsLivingDisconnectedAndRivalPlayersAndEndedRuns()
        {
            Game.Start();
            NetworkUser host = Game.Hosting();
            // Three extra players cover the skip cases: mate stays alive, gone is killed and
            // disconnected, and rival is killed and moved to the Monster team.
            NetworkUser mate = NetworkManagerSystem.AddPlayer("Mate", 76561190000000002UL);
            NetworkUser gone = NetworkManagerSystem.AddPlayer("Gone", 76561190000000003UL);
            NetworkUser rival = NetworkManagerSystem.AddPlayer("Rival", 76561190000000004UL);
            Run run = Game.BeginRun();
            CharacterBody activator = host.master.GetBody(), living = mate.master.GetBody();
            CharacterMaster goneMaster = gone.master, rivalMaster = rival.master;
            CharacterBody goneBody = goneMaster.GetBody(), rivalBody = rivalMaster.GetBody();
            Kill(goneBody);
            Kill(rivalBody);
            rivalMaster.teamIndex = TeamIndex.Monster;
            UnityEngine.Object.DestroyImmediate(gone.gameObject);
            UseShrine(activator);
            // Same bodies throughout means the shrine revived none of them.
            Assert.Same(living, mate.master.GetBody());
            Assert.Same(goneBody, goneMaster.GetBody());
            Assert.Same(rivalBody, rivalMaster.GetBody());

            Kill(living);
            // With the setting off, a dead teammate is not revived; with it back on, a run that
            // has begun game over also revives no one.
            Game.Setting<bool>("Shrines", "WoodsRevivesTeammates").Value = false;
            UseShrine(activator);
            Assert.Same(living, mate.master.GetBody());
            Game.Setting<bool>("Shrines", "WoodsRevivesTeammates").Value = true;
            run.BeginGameOver(null);
            UseShrine(activator);
            Assert.Same(living, mate.master.GetBody());
            // No revive message was ever logged across all three uses.
            Assert.DoesNotContain(Chat.readOnlyLog, line => line.Contains("Shrine of the Woods"));
        }

        [Fact]
        public void LobbyRestoreRetriesUnavailableChoicesUntilAnExplicitVote()
        {
            Game.Start();
            string profile = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(SelectionStore.ProfileDirectory(profile));
            // Version 2 store with a ClassicRun difficulty of Eclipse1 and Command on; at first
            // the lobby has Eclipse1 unresolved, so it cannot be applied.
            File.WriteAllText(Path.Combine(SelectionStore.ProfileDirectory(profile), "RunPreferences.json"),
                "{\"version\":2,\"modes\":[{\"mode\":\"ClassicRun\",\"choices\":[{\"rule\":\"Difficulty\",\"choice\":\"Difficulty.Eclipse1\"},{\"rule\":\"Artifacts.Command\",\"choice\":\"Artifacts.Command.On\"}]}]}");
            RuleChoiceDef eclipse = RuleCatalog.FindChoiceDef("Difficulty.Eclipse1"), command = RuleCatalog.FindChoiceDef("Artifacts.Command.On");
            RuleChoiceDef hard = RuleCatalog.FindChoiceDef("Difficulty.Hard"), eclipse2 = RuleCatalog.FindChoiceDef("Difficulty.Eclipse2");
            NetworkUser user = Game.Hosting(profile);
            Host.Step(3);
            PreGameRuleVoteController votes = PreGameRuleVoteController.FindForUser(user);
            // Command is restored at once while the difficulty stays unvoted (-1) and pending.
            Assert.Equal((-1, command.localIndex), (Vote(votes, eclipse), Vote(votes, command)));
            // The restored Command vote must not cancel the pending difficulty as an explicit vote would.
            PreGameController.instance.resolvedRuleChoiceMask[eclipse] = true;
            // Once Eclipse1 is resolved in the mask, the pending choice is applied within 10
            // frames.
            Host.Step(10);
            Assert.Equal(eclipse.localIndex, Vote(votes, eclipse));

            votes = HostAgain(user);
            // After hosting again Eclipse1 is pending once more.
            Assert.Equal(-1, Vote(votes, eclipse));
            // Explicit votes cancel the pending restore, so marking Eclipse1 resolved afterwards
            // leaves the difficulty vote on Eclipse2.
            Cast(votes, hard);
            Cast(votes, eclipse2);
            PreGameController.instance.resolvedRuleChoiceMask[eclipse] = true;
            Host.Step(30);
            Assert.Equal(eclipse2.localIndex, Vote(votes, eclipse));
            // The store ends up with Hard for difficulty and keeps Command on.
            Assert.Equal(("Difficulty.Hard", "Artifacts.Command.On"), (Saved(profile, "Difficulty"), Saved(profile, "Artifacts.Command")));
        }

        [Fact]
        public void AutoSprintRespectsSkillStatesFlyingControlsAndFocus()
        {
            Game.Start();
            NetworkUser user = Game.Hosting();
            Game.BeginRun();
            CharacterBody body = user.master.GetBody();
            InputBankTest inputs = body.inputBank;
            inputs.moveVector = Vector3.forward;
            // Holding skill3 does not stop sprinting.
            inputs.skill3.down = true;
            Host.Step();
            Assert.True(inputs.sprint.down);
            inputs.skill3.down = false;
            // A skill2 press held for one fixed step stops sprint, and it resumes only after 20
            // more fixed steps.
            inputs.skill2.down = true;
            Host.FixedStep();
            inputs.skill2.down = false;
            Host.FixedStep();
            Host.Step();
            Assert.False(inputs.sprint.down);
            for (int i = 0; i < 20; i++)
                Host.FixedStep();
            Host.Step();
            Assert.True(inputs.sprint.down);
            // A handling config of option 10 set to true stops sprint while it is present.
            body.handlingConfigs = new[] { new CharacterBody.HandlingConfig { option = (BodyHandlingOption)10, value = true } };
            Host.Step();
            Assert.False(inputs.sprint.down);
            body.handlingConfigs = new CharacterBody.HandlingConfig[0];
            // Sprint also stays off while the local user's UI has focus, and when the move
            // vector's length is 0.4.
            user.localUser.isUIFocused = true;
            Host.Step();
            Assert.False(inputs.sprint.down);
            user.localUser.isUIFocused = false;
            inputs.moveVector = Vector3.forward * 0.4f;
            Host.Step();
            Assert.False(inputs.sprint.down);
        }
    }
}
