// Stand-in for the game: the run (Run and its game-mode kinds), game-mode indices and the end-of-run report.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum GameModeIndex { Invalid = -1 }

    public class Run : NetworkBehaviour
    {
        static readonly Xoroshiro128Plus seedSource = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public ulong seed;
        public Xoroshiro128Plus treasureRng;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public RuleBook ruleBook { get; private set; } = new RuleBook();
        public bool isGameOverServer { get; private set; }
        public DifficultyIndex selectedDifficulty => ruleBook.GetRuleChoice(RuleCatalog.FindRuleDef("Difficulty"))?.difficultyIndex ?? DifficultyIndex.Invalid;
        internal readonly Dictionary<NetworkUser, BodyIndex> startingBodies = new Dictionary<NetworkUser, BodyIndex>();
        readonly List<CharacterMaster> playerMasters = new List<CharacterMaster>();
        bool live;

        // NetworkSession.BeginRun hands the new run its rules and seed before it wakes.
        internal void SetRuleBookAndSeed(RuleBook rules, ulong runSeed)
        {
            ruleBook.Copy(rules); seed = runSeed;
            treasureRng = new Xoroshiro128Plus(new Xoroshiro128Plus(runSeed).nextUlong);
            availableTier1DropList = ItemCatalog.allItemDefs.Where(d => d && d.tier == ItemTier.Tier1).Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).Where(p => p != PickupIndex.none).ToList();
        }
        public virtual ulong GenerateSeedForNewRun() { lock (seedSource) { ulong s; do s = seedSource.nextUlong; while (s == 0); return s; } }

        void OnEnable() { if (!instance) { instance = this; live = true; } }
        void OnDisable() { if (instance == this) instance = null; }
        void Start()
        {
            if (!live) return;
            if (NetworkServer.active) foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray()) SetupUserCharacterMaster(user);
            onRunStartGlobal?.Invoke(this);
            if (NetworkServer.active) AdvanceStage(SceneCatalog.allSceneDefs.FirstOrDefault(s => s && s.sceneType == SceneType.Stage && !s.isOfflineScene));
        }
        void OnDestroy()
        {
            if (!live) return;
            live = false;
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            foreach (CharacterMaster master in playerMasters) if (master) { if (master.GetBodyObject()) Destroy(master.GetBodyObject()); Destroy(master.gameObject); }
            onRunDestroyGlobal?.Invoke(this);
            if (NetworkServer.active) HandlePostRunDestination();
        }

        // Server: each player without a master gets one on the player team, with the body of the survivor picked in the lobby
        // (the first survivor if none); stages then spawn its body.
        void SetupUserCharacterMaster(NetworkUser user)
        {
            if (!user) return;
            SurvivorDef survivor = user.GetSurvivorPreference() ?? SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault();
            if (survivor && survivor.bodyPrefab) startingBodies[user] = BodyCatalog.FindBodyIndex(survivor.bodyPrefab.name);
            if (user.master) return;
            var go = new GameObject("PlayerMaster");
            go.SetActive(false);
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            master.bodyPrefab = survivor ? survivor.bodyPrefab : null;
            go.SetActive(true);
            master.teamIndex = TeamIndex.Player;
            NetworkServer.Spawn(go);
            playerMasters.Add(master);
        }

        // Server: the current stage ends and the next scene's stage begins (its Start raises Stage.onStageStartGlobal);
        // like the game's stage scenes, it holds the OrbManager that carries orbs.
        public void AdvanceStage(SceneDef nextScene)
        {
            // The game moves every player to the next stage by changing the networked scene; this
            // stub loads no scene and only replaces the Stage object with a new GameObject that
            // carries SceneInfo, OrbManager and Stage.
            if (!NetworkServer.active || !nextScene) return;
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            var scene = new GameObject(nextScene.cachedName);
            scene.AddComponent<SceneInfo>().sceneDef = nextScene;
            scene.AddComponent<Orbs.OrbManager>();
            scene.AddComponent<Stage>();
        }

        // Server: the run is lost or won; every client gets the report.
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (!NetworkServer.active || isGameOverServer) return;
            isGameOverServer = true;
            // In this stub the server raises onClientGameOverGlobal at once, in its own process,
            // with a freshly generated report; the game raises that event on each client through
            // its game-over networking.
            onClientGameOverGlobal?.Invoke(this, RunReport.Generate(this, gameEndingDef));
        }

        // Where players go once the run object is gone; the native step closes the session.
        protected virtual void HandlePostRunDestination() => global::On.RoR2.Run.HandlePostRunDestinationChain(self => self.LeaveSession("main menu"))(this);
        private protected void LeaveSession(string destination)
        {
            // Unlike the game, which loads a menu scene here, this stub only logs the destination
            // and destroys the NetworkSession object, so no scene changes.
            Debug.Log("Run over: players return to the " + destination + "; the session closes.");
            if (NetworkSession.instance) Destroy(NetworkSession.instance.gameObject);
        }
    }

    public class EclipseRun : Run
    {
        protected override void HandlePostRunDestination() => global::On.RoR2.EclipseRun.HandlePostRunDestinationChain(self => self.LeaveSession("Eclipse menu"))(this);
    }

    public class WeeklyRun : Run
    {
        protected override void HandlePostRunDestination() => global::On.RoR2.WeeklyRun.HandlePostRunDestinationChain(self => self.LeaveSession("Prismatic Trials menu"))(this);
    }

    public class InfiniteTowerRun : Run { }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();

        public class PlayerInfo
        {
            public string userProfileFileName;
            public LocalUser localUser;
            public BodyIndex bodyIndex = BodyIndex.None, originalBodyIndex = BodyIndex.None;
            public int localPlayerIndex = -1;
        }

        public PlayerInfo FindPlayerInfo(LocalUser localUser) => localUser == null ? null : playerInfos.FirstOrDefault(p => p.localUser == localUser);

        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            var report = new RunReport { gameEnding = gameEnding };
            report.playerInfos = NetworkUser.readOnlyInstancesList.Where(u => u).Select(u =>
            {
                CharacterMaster master = u.master;
                SurvivorDef survivor = u.GetSurvivorPreference();
                GameObject body = master && master.bodyPrefab ? master.bodyPrefab : survivor ? survivor.bodyPrefab : null;
                return new PlayerInfo
                {
                    localUser = u.localUser,
                    userProfileFileName = u.localUser?.userProfile?.fileName,
                    localPlayerIndex = u.localUser == null ? -1 : LocalUserManager.readOnlyLocalUsersList.IndexOf(u.localUser),
                    bodyIndex = body ? BodyCatalog.FindBodyIndex(body.name) : BodyIndex.None,
                    originalBodyIndex = run && run.startingBodies.TryGetValue(u, out BodyIndex start) ? start : BodyIndex.None,
                };
            }).ToArray();
            return report;
        }
    }
}
