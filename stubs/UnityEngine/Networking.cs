// Stand-in for the Unity engine: the UNet networking layer (server state, NetworkBehaviour, NetworkIdentity).
using System;
namespace UnityEngine.Networking
{
    [Serializable] public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint next;
        /// <summary>
        /// Each identity takes a new nonzero id when it is constructed; UNet leaves netId at zero
        /// until the object is spawned.
        /// </summary>
        readonly NetworkInstanceId id = new NetworkInstanceId(++next);
        public NetworkInstanceId netId => id;
        public bool hasAuthority { get; set; } = true;
        public bool isLocalPlayer { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity Identity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => Identity ? Identity.netId : default;
        public bool hasAuthority => !Identity || Identity.hasAuthority;
        public bool isLocalPlayer => Identity && Identity.isLocalPlayer;
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
        /// <summary>
        /// Does nothing here; UNet's Spawn sends the object to clients.
        /// </summary>
        public static void Spawn(GameObject g) { }
        public static void Destroy(GameObject g) => Object.Destroy(g);
        public static void SetAllClientsNotReady() { }
    }
}
