// Stand-in for the game: the network session (run begin/end), the pre-game lobby with its rule votes, rule books and choice masks, and hosting.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkSession : NetworkBehaviour
    {
        public static NetworkSession instance { get; private set; }
        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        // Server: the lobby closes and a new run of the prefab's kind starts with a copy of the rules and the seed.
        public bool BeginRun(Run runPrefabComponent, RuleBook ruleBook, ulong seed)
        {
            if (!NetworkServer.active || Run.instance || !runPrefabComponent || ruleBook == null) return false;
            if (PreGameController.instance) Destroy(PreGameController.instance.gameObject);
            Run run = Instantiate(runPrefabComponent.gameObject).GetComponent<Run>();
            run.name = runPrefabComponent.name;
            run.gameModeIndex = GameModeCatalog.FindGameModeIndex(runPrefabComponent.name);
            run.SetRuleBookAndSeed(ruleBook, seed);
            run.gameObject.SetActive(true);
            NetworkServer.Spawn(run.gameObject);
            return Run.instance == run;
        }

        // Server: the run object is destroyed at the end of the frame (raising Run.onRunDestroyGlobal and its post-run destination).
        public void EndRun() { if (NetworkServer.active && Run.instance) Destroy(Run.instance.gameObject); }
    }

    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public RuleChoiceMask resolvedRuleChoiceMask = new RuleChoiceMask();
        public RuleBook readOnlyRuleBook { get; } = new RuleBook();

        int knownChoices;
        void OnEnable() { if (!instance) instance = this; EnsureVoteControllers(); ResolveChoices(); }
        void OnDisable() { if (instance == this) instance = null; }
        void Update() { EnsureVoteControllers(); ResolveChoices(); }

        // Server: each network user in the lobby gets its vote controller (kept under the lobby object).
        internal void EnsureVoteControllers()
        {
            if (!NetworkServer.active || instance != this) return;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || PreGameRuleVoteController.FindForUser(user)) continue;
                var go = new GameObject("PreGameRuleVoteController");
                go.transform.SetParent(transform, false);
                go.AddComponent<PreGameRuleVoteController>().networkUserNetworkIdentity = user.GetComponent<NetworkIdentity>();
            }
        }

        // Each rule takes its most voted available choice (ties: the lower index), else its default, else its first available choice.
        internal void ResolveChoices()
        {
            // Choices new to this lobby become available, except those excluded by default outside Eclipse.
            for (bool eclipse = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex) is EclipseRun; knownChoices < RuleCatalog.choiceCount; knownChoices++)
                resolvedRuleChoiceMask[knownChoices] = eclipse || !RuleCatalog.GetChoiceDef(knownChoices).excludeByDefault;
            for (int r = 0; r < RuleCatalog.ruleCount; r++)
            {
                RuleDef rule = RuleCatalog.GetRuleDef(r);
                if (rule.choices.Count == 0) continue;
                var counts = new int[rule.choices.Count];
                foreach (PreGameRuleVoteController votes in PreGameRuleVoteController.instancesList)
                {
                    int vote = votes.GetVote(r);
                    if (vote >= 0 && vote < counts.Length && resolvedRuleChoiceMask[rule.choices[vote].globalIndex]) counts[vote]++;
                }
                int best = counts.Max() > 0 ? Array.IndexOf(counts, counts.Max()) : rule.defaultChoiceIndex;
                if (!resolvedRuleChoiceMask[rule.choices[best].globalIndex]) best = rule.choices.FindIndex(c => resolvedRuleChoiceMask[c.globalIndex]);
                if (best >= 0) readOnlyRuleBook.ApplyChoice(rule.choices[best]);
            }
        }
    }

    public class PreGameRuleVoteController : NetworkBehaviour
    {
        internal static readonly List<PreGameRuleVoteController> instancesList = new List<PreGameRuleVoteController>();
        public NetworkIdentity networkUserNetworkIdentity;
        int[] votes = Array.Empty<int>();

        public static PreGameRuleVoteController FindForUser(NetworkUser networkUser)
        {
            NetworkIdentity identity = networkUser ? networkUser.GetComponent<NetworkIdentity>() : null;
            return identity ? instancesList.FirstOrDefault(v => v && v.networkUserNetworkIdentity == identity) : null;
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void Start() => global::On.RoR2.PreGameRuleVoteController.StartChain(self => self.StartPlain())(this);
        void StartPlain() => SizeVotes();
        // Every rule not yet voted on starts without a vote.
        void SizeVotes() { if (votes.Length < RuleCatalog.ruleCount) { int old = votes.Length; Array.Resize(ref votes, RuleCatalog.ruleCount); for (int i = old; i < votes.Length; i++) votes[i] = -1; } }

        public int GetVote(int ruleIndex) => ruleIndex >= 0 && ruleIndex < votes.Length ? votes[ruleIndex] : -1;

        // choiceValue is the rule's local choice index, or -1 for no vote.
        public void SetVote(int ruleIndex, int choiceValue) => global::On.RoR2.PreGameRuleVoteController.SetVoteChain((self, r, c) => self.SetVotePlain(r, c))(this, ruleIndex, choiceValue);
        void SetVotePlain(int ruleIndex, int choiceValue)
        {
            RuleDef rule = RuleCatalog.GetRuleDef(ruleIndex);
            if (rule == null || choiceValue < -1 || choiceValue >= rule.choices.Count) return;
            SizeVotes();
            votes[ruleIndex] = choiceValue;
            if (PreGameController.instance) PreGameController.instance.ResolveChoices();
        }
    }

    // The selected choice of every rule (local choice indices), defaults until changed.
    public class RuleBook
    {
        int[] ruleValues = Array.Empty<int>();
        int[] Values()
        {
            if (ruleValues.Length < RuleCatalog.ruleCount)
            {
                int old = ruleValues.Length;
                Array.Resize(ref ruleValues, RuleCatalog.ruleCount);
                for (int i = old; i < ruleValues.Length; i++) ruleValues[i] = RuleCatalog.GetRuleDef(i).defaultChoiceIndex;
            }
            return ruleValues;
        }
        public void Copy(RuleBook src) => ruleValues = (int[])src.Values().Clone();
        public void ApplyChoice(RuleChoiceDef choiceDef) => Values()[choiceDef.ruleDef.globalIndex] = choiceDef.localIndex;
        public RuleChoiceDef GetRuleChoice(int ruleIndex) => ruleIndex >= 0 && ruleIndex < RuleCatalog.ruleCount ? RuleCatalog.GetRuleDef(ruleIndex).choices[Values()[ruleIndex]] : null;
        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) => ruleDef == null ? null : GetRuleChoice(ruleDef.globalIndex);
        public IEnumerable<RuleChoiceDef> choices => Enumerable.Range(0, RuleCatalog.ruleCount).Select(GetRuleChoice).ToArray();
    }

    // One flag per rule choice (by global choice index).
    public class RuleChoiceMask
    {
        bool[] bits = Array.Empty<bool>();
        public bool this[int choiceIndex]
        {
            get => choiceIndex >= 0 && choiceIndex < bits.Length && bits[choiceIndex];
            set { if (choiceIndex >= bits.Length) Array.Resize(ref bits, Math.Max(choiceIndex + 1, RuleCatalog.choiceCount)); bits[choiceIndex] = value; }
        }
        public bool this[RuleChoiceDef choiceDef] { get => this[choiceDef.globalIndex]; set => this[choiceDef.globalIndex] = value; }
    }
}

namespace RoR2.Networking
{
    // The host's side of hosting: starts a session with a pre-game lobby and adds players (local or remote) with their account ids.
    public static class NetworkManagerSystem
    {
        public static PreGameController StartHost(string gameModeName = "ClassicRun")
        {
            NetworkServer.active = true;
            if (!NetworkSession.instance) new GameObject("NetworkSession").AddComponent<NetworkSession>();
            if (PreGameController.instance || Run.instance) return PreGameController.instance;
            var go = new GameObject("PreGameController");
            go.SetActive(false);
            go.AddComponent<PreGameController>().gameModeIndex = GameModeCatalog.FindGameModeIndex(gameModeName);
            go.SetActive(true);
            return PreGameController.instance;
        }

        public static NetworkUser AddPlayer(LocalUser localUser, ulong accountId) => AddPlayer(localUser, localUser?.userProfile?.name ?? "Player", accountId);
        public static NetworkUser AddPlayer(string userName, ulong accountId) => AddPlayer(null, userName, accountId);
        static NetworkUser AddPlayer(LocalUser localUser, string userName, ulong accountId)
        {
            if (accountId == 0) throw new ArgumentException("Account id 0 is never given to a player.", nameof(accountId));
            var go = new GameObject("NetworkUser");
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>().isLocalPlayer = localUser != null;
            NetworkUser user = go.AddComponent<NetworkUser>();
            user.id = new NetworkUserId(accountId);
            user.userName = userName;
            if (localUser != null)
            {
                user.localUser = localUser;
                localUser.currentNetworkUser = user;
                if (!localUser.cameraRigController) localUser.cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>();
            }
            NetworkServer.Spawn(go);
            go.SetActive(true);
            return user;
        }
    }
}

namespace RoR2.Stats
{
    // The plug-in imports this namespace without naming a type from it; this keeps the import valid.
    internal static class StatsNamespace { }
}
