// Stand-in for the game: network users, local users and their profiles and loadouts, the camera rig, and Rewired's input player.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct NetworkUserId
    {
        public ulong value;
        public NetworkUserId(ulong value) { this.value = value; }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public NetworkUserId id;
        public string userName;
        public LocalUser localUser;
        SurvivorDef survivorPreference;
        // The player's master is the one whose PlayerCharacterMasterController links this user.
        public CharacterMaster master => PlayerCharacterMasterController.instances.FirstOrDefault(p => p && p.networkUser == this)?.master;
        public CameraRigController cameraRigController => localUser?.cameraRigController;
        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        /// <summary>
        /// Unlike the game, which sends the choice to the server as a body preference, this stub
        /// sets the field on this object at once, with no network call.
        /// </summary>
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef) => survivorPreference = survivorDef;
        void OnEnable() { instancesList.Add(this); if (PreGameController.instance) PreGameController.instance.EnsureVoteControllers(); }
        void OnDisable() => instancesList.Remove(this);
        void OnDestroy() { if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null; }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public Rewired.Player inputPlayer = new Rewired.Player();
        public CameraRigController cameraRigController;
        public bool isUIFocused;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
        // Host: signs a profile in as the next local player.
        public static LocalUser AddUser(UserProfile userProfile) { var user = new LocalUser { userProfile = userProfile }; localUsersList.Add(user); return user; }
        public static void ClearUsers() => localUsersList.Clear();
    }

    public class UserProfile
    {
        public string fileName, name;
        public Loadout loadout = new Loadout();
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => variants.TryGetValue((bodyIndex, skillSlot), out uint v) ? v : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => variants[(bodyIndex, skillSlot)] = skillVariant;
        }
    }

    // Control is allowed while the rig is live and the game is not paused.
    public class CameraRigController : MonoBehaviour
    {
        public bool isControlAllowed => isActiveAndEnabled && !PauseManager.isPaused;
    }
}

namespace Rewired
{
    // Stand-in for Rewired's per-player input: the host holds or releases actions by id.
    public class Player
    {
        readonly HashSet<int> held = new HashSet<int>();
        public bool GetButton(int actionId) => held.Contains(actionId);
        /// <summary>
        /// Rewired's own Player reads buttons from mapped input devices and has no SetButton; here
        /// an action counts as held only from SetButton(id, true) until SetButton(id, false).
        /// </summary>
        public void SetButton(int actionId, bool down) { if (down) held.Add(actionId); else held.Remove(actionId); }
    }
}
