/*
 * Integration tests for the lobby features and minion item sharing, run against a simulated game
 * that `Game` starts and `Host` advances frame by frame. The helpers build a character select
 * hierarchy whose object names match the paths the lobby jobs search for. They also spawn masters
 * and minions on the server. Each test changes a `Game.Setting` value, steps frames, and then
 * checks both the changed UI or inventories and the full restore once the feature is switched off.
 * Hero clear tests wait on files and revision counters because that work finishes on background
 * tasks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QualityOfRoR2.Expansion;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace QualityOfRoR2.Tests
{
    public class LobbyJobTests
    {
        /// <summary>
        /// Creates a bare `RectTransform` object. With a parent it is stretched to fill that parent
        /// (anchors 0 to 1, zero size delta). Without a parent it keeps default anchors, so the
        /// caller must size it, as `Screen` does for the root.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent)
            {
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
            }
            return rect;
        }

        /// <summary>
        /// Each component gets its own new child object, so two calls never put components on the
        /// same object.
        /// </summary>
        private static T Add<T>(Transform parent, string name) where T : Component => Rect(parent, name).gameObject.AddComponent<T>();

        /// <summary>
        /// Hosts a player under the given profile and prefers Commando, so the lobby screen shows
        /// Commando and clear records use `CommandoBody`.
        /// </summary>
        private static LocalUser HostPlayer(string profile)
        {
            NetworkUser user = Game.Hosting(profile);
            user.SetSurvivorPreferenceClient(SurvivorCatalog.FindSurvivorDef("Commando"));
            return user.localUser;
        }

        private static void BeginRun(string difficulty = "Difficulty.Normal", string mode = "ClassicRun")
        {
            // The rule book holds only the difficulty choice; every other rule keeps what a new
            // `RuleBook` starts with.
            var book = new RuleBook();
            book.ApplyChoice(RuleCatalog.FindChoiceDef(difficulty));
            Game.BeginRun(book, mode: mode);
        }

        // The character select screen: the parts the lobby jobs look up, built from stand-in components.
        private static CharacterSelectController Screen(LocalUser user)
        {
            // The root is unparented, so `Rect` leaves it unsized; 1920×1080 gives the stretched
            // children a real area to lay out in.
            RectTransform root = Rect(null, "CharacterSelectUI");
            root.sizeDelta = new Vector2(1920, 1080);
            // Binding an event system to the user through `MPEventSystemLocator` lets the lobby
            // code find whose screen this is.
            var events = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            events.localUser = user;
            root.gameObject.AddComponent<MPEventSystemLocator>().eventSystem = events;
            RectTransform safe = Rect(root, "SafeArea");
            // The panel name includes ", Active" exactly, because the lookup is by full object
            // name.
            RectTransform info = Rect(Rect(safe, "LeftHandPanel"), "SurvivorInfoPanel, Active");
            var navigation = Add<HGHeaderNavigationController>(info, "SubheaderPanel");
            RectTransform content = Rect(info, "ContentPanel");
            RectTransform overview = Rect(content, "OverviewPanel");
            RectTransform loadout = Rect(content, "LoadoutPanel");
            loadout.gameObject.AddComponent<LoadoutPanelController>();
            // Overview is added first and loadout second, so `headers[1]` below is the loadout
            // header.
            foreach (RectTransform page in new[] { overview, loadout })
            {
                var button = Add<HGButton>(navigation.transform, page.name + "Button");
                Add<TextMeshProUGUI>(button.transform, "Label").text = page.name;
                navigation.headers.Add(new HGHeaderNavigationController.Header { headerName = page.name, headerButton = button, headerRoot = page.gameObject });
            }
            RectTransform heroes = Rect(safe, "SurvivorChoiceGrid");
            var bar = heroes.gameObject.AddComponent<CharacterSelectBarController>();
            bar.iconContainerGrid = Add<GridLayoutGroup>(heroes, "SurvivorChoiceGridContainer");
            bar.iconContainerGrid.cellSize = new Vector2(64, 64);
            bar.iconContainerGrid.spacing = new Vector2(10, 10);
            var category = Add<RuleCategoryController>(Rect(Rect(Rect(safe, "RightHandPanel"), "RuleVerticalLayout"), "RuleBookViewerVertical"), "DifficultyCategory");
            category.headerColorImages = new[] { Add<Image>(category.transform, "Header") };
            category.stripContainer = Rect(category.transform, "Strips");
            RectTransform strip = Rect(null, "RuleStrip");
            // The strip prefab stays inactive so that copies made from it for the category start
            // inactive.
            strip.gameObject.SetActive(false);
            strip.gameObject.AddComponent<RuleBookViewerStrip>().choiceContainer = Rect(strip, "ChoiceContainer");
            Add<Image>(Rect(strip, "FrameContainer"), "FrameLeft");
            category.stripPrefab = strip.gameObject;
            var back = Add<HGButton>(Rect(safe, "FooterPanel"), "NakedButton (Quit)");
            Add<TextMeshProUGUI>(back.transform, "Label").text = "Back";
            RectTransform ready = Rect(safe, "ReadyPanel");
            var controller = root.gameObject.AddComponent<CharacterSelectController>();
            controller.survivorName = Add<TextMeshProUGUI>(overview, "SurvivorName");
            controller.survivorDescription = Add<TextMeshProUGUI>(overview, "Description");
            controller.skillStripContainer = Rect(overview, "SkillStrips");
            controller.activeSurvivorInfoPanel = info.gameObject;
            controller.loadoutHeaderButton = navigation.headers[1].headerButton.gameObject;
            controller.readyButton = Add<HGButton>(ready, "ReadyButton");
            controller.unreadyButton = Add<HGButton>(ready, "UnreadyButton");
            // Only the ready button is shown at first, as for a player who has not readied yet.
            controller.unreadyButton.gameObject.SetActive(false);
            return controller;
        }

        private static RuleCategoryController ShowRules(CharacterSelectController controller, RuleCategoryDef rules = null, RuleChoiceMask available = null)
        {
            // Passing true also finds an inactive category.
            var category = controller.GetComponentInChildren<RuleCategoryController>(true);
            // With no category given, the one holding the "Difficulty" rule is shown, and a null
            // mask is passed through as is. Two frames are stepped so that strips and any scroll
            // wrappers exist before the caller inspects them.
            category.SetData(rules ?? RuleCatalog.allCategoryDefs.First(c => c.children.Contains(RuleCatalog.FindRuleDef("Difficulty"))), available, new RuleBook());
            Host.Step(2);
            return category;
        }

        private static CharacterMaster Master(string body, bool player = false)
        {
            // A `PlayerCharacterMasterController` marks a player master; the inheritance tests
            // give items only to such an owner.
            var master = new GameObject(body + "Master").AddComponent<CharacterMaster>();
            if (player)
                master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(body));
            // The master is spawned on the server before its body, at the origin with no rotation.
            NetworkServer.Spawn(master.gameObject);
            master.SpawnBody(Vector3.zero, Quaternion.identity);
            return master;
        }

        private static CharacterMaster Minion(string body, CharacterMaster owner)
        {
            CharacterMaster master = Master(body);
            // Ownership is set after spawning, so a minion exists unowned for a moment and then
            // joins its owner.
            master.minionOwnership.SetOwner(owner);
            return master;
        }

        // Hero clears are read and saved on background tasks; frames are stepped until the condition holds.
        private static void StepUntil(Func<bool> done)
        {
            // Tries at most 200 times with a 10 ms pause each, about two seconds plus step time.
            // On timeout it returns silently, and the next assertion reports the failure.
            for (int i = 0; i < 200 && !done(); i++)
            {
                Host.Step();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Turns the hero menu rework off so that only the scroll wrappers are checked. The test
        /// expects viewports around the hero grid, the description, and the difficulty choices, and
        /// expects the four loadout rows and four skill strips to be moved under "QoR row
        /// viewport/QoR native rows". One frame after scrolling is disabled, every object must be
        /// back under its first parent, and no wrapper components may remain.
        /// </summary>
        [Fact]
        public void LobbyScrolling()
        {
            Game.Start();
            Game.Setting<bool>("Lobby", "HeroMenuRework").Value = false;
            CharacterSelectController controller = Screen(HostPlayer("scroll-" + Guid.NewGuid().ToString("N")));
            Host.Step(3);
            RuleBookViewerStrip strip = ShowRules(controller).GetComponentInChildren<RuleBookViewerStrip>();
            var bar = controller.GetComponentInChildren<CharacterSelectBarController>();
            Transform grid = bar.iconContainerGrid.transform;
            var loadout = controller.GetComponentInChildren<LoadoutPanelController>(true);
            Transform description = controller.survivorDescription.transform, overview = controller.survivorName.transform.parent;

            Assert.True(grid.parent.GetComponent<LobbyScrollViewport>());
            Assert.True(description.parent.GetComponent<LobbyScrollViewport>());
            Assert.True(strip.choiceContainer.parent.GetComponent<LobbyScrollViewport>());
            Assert.True(strip.GetComponent<DifficultyScroll>());
            Assert.Equal(4, loadout.transform.Find("QoR row viewport/QoR native rows").childCount);
            Assert.Equal(4, controller.skillStripContainer.Find("QoR row viewport/QoR native rows").childCount);

            Game.Setting<bool>("Lobby", "ScrollableControls").Value = false;
            Host.Step();
            Assert.Same(bar.transform, grid.parent);
            Assert.Same(overview, description.parent);
            Assert.Same(strip.transform, strip.choiceContainer.parent);
            Assert.Equal(4, loadout.transform.Cast<Transform>().Count(row => row.name == "Row"));
            Assert.Equal(4, controller.skillStripContainer.childCount);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<LobbyScrollViewport>());
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<LoadoutScrollPanel>());
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// Writes a run report for an Easy win under the profile before the user is hosted. A Hard
        /// win is then played live. The saved clears must hold both keys, one read from history and
        /// one from the finished run.
        /// </summary>
        [Fact]
        public void HeroMenuRework()
        {
            Game.Start();
            string profile = "hero-" + Guid.NewGuid().ToString("N");
            string history = Path.Combine(Application.dataPath, "RunReports", "History");
            Directory.CreateDirectory(history);
            File.WriteAllText(Path.Combine(history, profile + ".xml"),
                "<RunReport><gameEnding>MainEnding</gameEnding><gameModeName>ClassicRun</gameModeName><ruleBook>Difficulty.Easy</ruleBook><playerInfos>" +
                "<PlayerInfo><bodyName>CommandoBody</bodyName><userProfileFileName>" + profile + "</userProfileFileName><localPlayerIndex>0</localPlayerIndex></PlayerInfo></playerInfos></RunReport>");
            LocalUser user = HostPlayer(profile);
            BeginRun("Difficulty.Hard");
            Run.instance.BeginGameOver(GameEndingCatalog.FindGameEndingDef("MainEnding"));
            string saved = Path.Combine(SelectionStore.ProfileDirectory(profile), "HeroClears.xml");
            // The save runs in the background, so frames are stepped until the file appears.
            StepUntil(() => File.Exists(saved));
            Assert.Equal(new[] { HeroClearRecords.Key("CommandoBody", "DIFFICULTY_EASY_NAME"), HeroClearRecords.Key("CommandoBody", "DIFFICULTY_HARD_NAME") },
                HeroClearRecords.ReadSaved(saved).OrderBy(k => k, StringComparer.Ordinal));

            // The screen is built after the clears are saved, so the hero title can show both
            // completed difficulties.
            CharacterSelectController controller = Screen(user);
            Host.Step(3);
            RuleCategoryController category = ShowRules(controller);
            Transform safe = controller.transform.Find("SafeArea");
            var heroes = (RectTransform)safe.Find("SurvivorChoiceGrid");
            Transform grid = controller.GetComponentInChildren<CharacterSelectBarController>().iconContainerGrid.transform;
            var navigation = controller.GetComponentInChildren<HGHeaderNavigationController>();
            // `right` is three levels above the category, at "RightHandPanel"; the rework is
            // expected to move it into "QoR run settings" and put it back under the safe area
            // later.
            Transform title = safe.Find("QoR hero identity/Hero title reveal"), right = category.transform.parent.parent.parent;

            Assert.True(controller.GetComponent<Expansion.HeroMenuRework>());
            // Anchor (1,0) shows the rework pinning the hero grid to the bottom edge, and the grid
            // viewport scrolls horizontally.
            Assert.Equal(new Vector2(1, 0), heroes.anchorMax);
            Assert.True(grid.parent.GetComponent<LobbyScrollViewport>().Scroll.horizontal);
            Assert.Equal("QoR.RunSettings", navigation.headers.Last().headerName);
            Assert.Equal("QoR vertical tabs", navigation.headers[0].headerButton.transform.parent.name);
            Assert.Equal("QoR run settings", right.parent.name);
            Assert.True(safe.Find("QoR lobby actions/NakedButton (Quit)/QoR action icon").GetComponent<HeroActionGlyph>());
            Assert.Equal("Commando", title.Find("Hero name").GetComponent<TextMeshProUGUI>().text);
            Assert.True(title.Find("Completed DIFFICULTY_EASY_NAME") && title.Find("Completed DIFFICULTY_HARD_NAME"));
            Assert.Equal(new Color(.20f, .23f, .26f, 1), category.headerColorImages[0].color);

            // One frame after the rework is switched off, every moved object, added header, icon
            // and header color must be back in its first state.
            Game.Setting<bool>("Lobby", "HeroMenuRework").Value = false;
            Host.Step();
            Assert.False(controller.GetComponent<Expansion.HeroMenuRework>());
            Assert.Same(heroes, grid.parent);
            Assert.Equal(Vector2.one, heroes.anchorMax);
            Assert.Same(safe, right.parent);
            Assert.Equal(2, navigation.headers.Count);
            Assert.Null(safe.Find("QoR hero identity"));
            Assert.Null(safe.Find("FooterPanel/NakedButton (Quit)/QoR action icon"));
            Assert.Equal(Color.white, category.headerColorImages[0].color);
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// A mask that allows only three difficulty choices must leave the strip unwrapped with its
        /// left frame shade hidden. A misc rule with five choices reuses the same strip object and
        /// is still not wrapped, because only difficulty strips of more than three choices scroll.
        /// </summary>
        [Fact]
        public void OnlyDifficultyStripsOfMoreThanThreeChoicesScroll()
        {
            Game.Start();
            CharacterSelectController controller = Screen(HostPlayer("strip-" + Guid.NewGuid().ToString("N")));
            Host.Step(3);
            var three = new RuleChoiceMask();
            foreach (RuleChoiceDef choice in RuleCatalog.FindRuleDef("Difficulty").choices.Take(3))
                three[choice] = true;
            RuleBookViewerStrip strip = ShowRules(controller, null, three).GetComponentInChildren<RuleBookViewerStrip>(true);
            Image shade = strip.transform.Find("FrameContainer/FrameLeft").GetComponent<Image>();
            Assert.Same(strip.transform, strip.choiceContainer.parent);
            Assert.False(shade.enabled);

            var other = new RuleDef("Misc");
            for (int i = 0; i < 5; i++)
                other.AddChoice("C" + i, "", "");
            Assert.Same(strip, ShowRules(controller, new RuleCategoryDef { children = { other } }).GetComponentInChildren<RuleBookViewerStrip>(true));
            Assert.Same(strip.transform, strip.choiceContainer.parent);

            // No frame is stepped here, so the shade must come back as soon as the setting
            // changes.
            Game.Setting<bool>("Lobby", "ScrollableControls").Value = false;
            Assert.True(shade.enabled);
        }

        /// <summary>
        /// The owner gets 10 syringes. After 60 frames the Turret1 minion holds 3 of them, while
        /// the `EngiTurretBody` minion of the same owner gets none.
        /// </summary>
        [Fact]
        public void MinionItemInheritance()
        {
            QualityPlugin plugin = Game.Start();
            BeginRun();
            ItemIndex syringe = ItemCatalog.FindItemIndex("Syringe");
            CharacterMaster owner = Master("CommandoBody", player: true);
            CharacterMaster turret = Minion("Turret1Body", owner);
            CharacterMaster engineer = Minion("EngiTurretBody", owner);
            owner.inventory.GiveItem(syringe, 10);
            Host.Step(60);
            Assert.Equal(3, turret.inventory.GetItemCount(syringe));
            Assert.Equal(0, engineer.inventory.GetItemCount(syringe));

            // At a fraction of 0.125, 10 × 0.125 = 1.25 and the test expects 2, so a partial stack
            // counts as a whole one.
            Game.Setting<float>("Minions", "ItemFraction").Value = 0.125f;
            Host.Step(60);
            Assert.Equal(2, turret.inventory.GetItemCount(syringe));

            // Disabling the plugin must remove the shared stacks at once, without a frame step,
            // and leave all 10 of the owner's syringes.
            plugin.enabled = false;
            Assert.Equal(0, turret.inventory.GetItemCount(syringe));
            Assert.Equal(10, owner.inventory.GetItemCount(syringe));
        }

        /// <summary>
        /// A minion owned by a non-player master never inherits, even though that master holds
        /// syringes. With a cap of one minion per owner, `higher` is given to the owner first and
        /// `lower` second. Yet only `lower` inherits, so the order of `SetOwner` calls does not
        /// pick the minion kept.
        /// </summary>
        [Fact]
        public void InheritanceSkipsOtherOwnersClientsAndMinionsPastTheCaps()
        {
            Game.Start();
            BeginRun();
            ItemIndex syringe = ItemCatalog.FindItemIndex("Syringe"), hoof = ItemCatalog.FindItemIndex("Hoof");
            Game.Setting<int>("Minions", "MaxMinionsPerOwner").Value = 1;
            Game.Setting<int>("Minions", "MaxStacksPerMinion").Value = 2;
            CharacterMaster monster = Master("CommandoBody");
            CharacterMaster stray = Minion("Turret1Body", monster);
            CharacterMaster owner = Master("CommandoBody", player: true);
            CharacterMaster lower = Master("Turret1Body"), higher = Master("Turret1Body");
            higher.minionOwnership.SetOwner(owner);
            lower.minionOwnership.SetOwner(owner);
            monster.inventory.GiveItem(syringe, 8);
            owner.inventory.GiveItem(syringe, 8);
            owner.inventory.GiveItem(hoof, 8);
            Host.Step(60);
            Assert.Equal(0, stray.inventory.GetItemCount(syringe));
            Assert.Equal(0, higher.inventory.GetItemCount(syringe) + higher.inventory.GetItemCount(hoof));
            // The budget of 2 is spent on the first whitelisted item.
            Assert.Equal(2, lower.inventory.GetItemCount(syringe));
            // Hoof stays at zero because the stack budget is already used.
            Assert.Equal(0, lower.inventory.GetItemCount(hoof));

            // Once the server is inactive, raising the cap and giving more hooves must not change
            // the minion, so sharing runs only on the server.
            NetworkServer.active = false;
            Game.Setting<int>("Minions", "MaxStacksPerMinion").Value = 24;
            owner.inventory.GiveItem(hoof, 4);
            Host.Step(60);
            Assert.Equal(0, lower.inventory.GetItemCount(hoof));
        }

        /// <summary>
        /// A lost Hard run must still raise the user's history revision, which shows it was
        /// processed. An infinite tower run that reaches `MainEnding` must record nothing. No clear
        /// file may be written for either run.
        /// </summary>
        [Fact]
        public void HeroClearHistoryIgnoresLossesAndInfiniteTowerWins()
        {
            Game.Start();
            string profile = "loss-" + Guid.NewGuid().ToString("N");
            LocalUser user = HostPlayer(profile);
            BeginRun("Difficulty.Hard");
            Run.instance.BeginGameOver(GameEndingCatalog.FindGameEndingDef("StandardLoss"));
            int revision = HeroClearHistory.Revision(user);
            StepUntil(() => HeroClearHistory.Revision(user) > revision);
            // The session ends the first run and steps a frame before the second run can begin.
            NetworkSession.instance.EndRun();
            Host.Step();
            BeginRun("Difficulty.Hard", "InfiniteTowerRun");
            Run.instance.BeginGameOver(GameEndingCatalog.FindGameEndingDef("MainEnding"));
            Host.Step(5);
            Assert.Empty(HeroClearHistory.ForHero(user, "CommandoBody"));
            Assert.False(File.Exists(Path.Combine(SelectionStore.ProfileDirectory(profile), "HeroClears.xml")));
        }
    }
}
