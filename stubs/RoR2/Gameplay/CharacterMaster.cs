// Stand-in for the game: CharacterMaster (the persistent side of a character: body spawning and respawning, money,
// team, deployable limits), MinionOwnership with its groups, and PlayerCharacterMasterController (input polling).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Keeps one master per character, listed in a static list while enabled, and owning at most
    /// one body at a time. SpawnBody and Respawn create that body and copy the master's team onto
    /// it. OnBodyDeath marks the body as lost, and IsDeadAndOutOfLivesServer reads that mark.
    /// MinionOwnership groups minions by their owner's network id and drops a group once its last
    /// member leaves. The player controller pushes the local sprint binding into the body's input
    /// bank each frame while it has authority.
    /// </summary>
    public enum DeployableSlot { EngiTurret }

    public class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();
        public GameObject bodyPrefab;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Neutral;
        CharacterBody body;
        bool lostBodyToDeath;
        public uint money { get; set; }
        public TeamIndex teamIndex { get => _teamIndex; set { _teamIndex = value; if (body) body.teamComponent.teamIndex = value; } }
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void Awake()
        {
            if (!GetComponent<NetworkIdentity>()) gameObject.AddComponent<NetworkIdentity>();
            if (!inventory) gameObject.AddComponent<Inventory>();
            if (!minionOwnership) gameObject.AddComponent<MinionOwnership>();
        }
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;
        // Instantiates the body prefab, links it to this master and its team, and spawns it on the network.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyObject.SetActive(true);
            body = bodyObject.GetComponent<CharacterBody>();
            body.masterObject = gameObject; body.teamComponent.teamIndex = teamIndex;
            NetworkServer.Spawn(bodyObject); lostBodyToDeath = false;
            return body;
        }
        // The old body is removed and a new one stands at the given feet position.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) Destroy(body.gameObject);
            body = null; return SpawnBody(footPosition, rotation);
        }
        internal void OnBodyDeath(CharacterBody deadBody) { if (deadBody == body) lostBodyToDeath = true; }
        // The stand-in has no extra-life items, so no revival is ever pending.
        public bool IsExtraLifePendingServer() => false;
        public bool IsDeadAndOutOfLivesServer() => lostBodyToDeath && !(body && body.healthComponent.alive) && !IsExtraLifePendingServer();
        public void GiveMoney(uint amount, bool announce = true) => money += amount;

        public int GetDeployableSameSlotLimit(DeployableSlot slot) => global::On.RoR2.CharacterMaster.GetDeployableSameSlotLimitChain((self, s) => self.GetDeployableSameSlotLimitPlain(s))(this, slot);
        int GetDeployableSameSlotLimitPlain(DeployableSlot slot) => slot == DeployableSlot.EngiTurret ? 2 : 1;
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public class MinionGroup
        {
            static readonly List<MinionGroup> groups = new List<MinionGroup>();
            public readonly NetworkInstanceId ownerId;
            public readonly List<MinionOwnership> members = new List<MinionOwnership>();
            public int memberCount => members.Count;
            MinionGroup(NetworkInstanceId ownerId) { this.ownerId = ownerId; }
            public static MinionGroup FindGroup(NetworkInstanceId ownerId) => groups.Find(g => g.ownerId == ownerId);
            internal static MinionGroup Join(NetworkInstanceId ownerId, MinionOwnership member)
            {
                var group = FindGroup(ownerId);
                if (group == null) groups.Add(group = new MinionGroup(ownerId));
                group.members.Add(member); return group;
            }
            internal void Leave(MinionOwnership member) { members.Remove(member); if (members.Count == 0) groups.Remove(this); }
        }
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;
        public CharacterMaster ownerMaster { get; private set; }
        public MinionGroup group { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            if (ReferenceEquals(newOwnerMaster, ownerMaster)) return;
            group?.Leave(this); ownerMaster = newOwnerMaster;
            group = newOwnerMaster ? MinionGroup.Join(newOwnerMaster.netId, this) : null;
            onMinionOwnerChangedGlobal?.Invoke(this);
        }
        void OnDestroy() { group?.Leave(this); group = null; }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        const int SprintAction = 18;
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();
        public NetworkUser networkUser { get; set; }
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool hasEffectiveAuthority => hasAuthority;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void Update() { if (hasEffectiveAuthority) PollButtonInput(); }
        void PollButtonInput() => global::On.RoR2.PlayerCharacterMasterController.PollButtonInputChain(self => self.PollButtonInputPlain())(this);
        // The local player's sprint binding drives the body's sprint button.
        void PollButtonInputPlain()
        {
            var body = master ? master.GetBody() : null;
            var player = networkUser && networkUser.localUser != null ? networkUser.localUser.inputPlayer : null;
            if (body && body.inputBank && player != null) body.inputBank.sprint.PushState(player.GetButton(SprintAction));
        }
    }
}
