// Stand-in for the game: the stage and scene info of the current scene, scene exits, chat, the pause screen, instance tracking and the run RNG.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Holds the scene's session state in static members: Stage and SceneInfo expose their latest
    /// enabled instance, which is cleared on disable only if it is still that object. When a Stage
    /// starts on the server, it respawns each player's master that has a body prefab at the stage's
    /// position, then raises onStageStartGlobal. Exits count down teleportOutDuration seconds after
    /// Begin, then advance the run. Chat keeps a plain string log, and the game counts as paused
    /// while a pause screen object exists.
    /// </summary>
    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        // Server: every player's master gets a fresh body for the new stage.
        void Start()
        {
            if (NetworkServer.active)
                foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
                    if (player && player.master && player.master.bodyPrefab) player.master.Respawn(transform.position, Quaternion.identity);
            onStageStartGlobal?.Invoke(this);
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    // A stage exit (teleporter, portal): once begun it runs teleportOutDuration seconds, then the run advances to destinationScene.
    public class SceneExitController : MonoBehaviour
    {
        public enum ExitState { Idle, TeleportOut, Finished }
        static readonly List<SceneExitController> instancesList = new List<SceneExitController>();
        public static bool isRunning => instancesList.Any(c => c && c.exitState == ExitState.TeleportOut);
        public SceneDef destinationScene;
        public float teleportOutDuration = 2f;
        public ExitState exitState { get; private set; }
        float finishTime;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        public void Begin()
        {
            if (!NetworkServer.active || exitState != ExitState.Idle) return;
            exitState = ExitState.TeleportOut;
            finishTime = Time.time + teleportOutDuration;
        }
        void Update()
        {
            if (exitState != ExitState.TeleportOut || Time.time < finishTime) return;
            exitState = ExitState.Finished;
            if (Run.instance && destinationScene) Run.instance.AdvanceStage(destinationScene);
        }
    }

    public abstract class ChatMessageBase { public abstract string ConstructChatString(); }

    // The chat log as players read it, newest last.
    public static class Chat
    {
        static readonly List<string> log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();
        public static void AddMessage(string message) => log.Add(message);
        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());
        // Server: the message goes to every client, the host's own chat included.
        public static void SendBroadcastChat(ChatMessageBase message) { if (NetworkServer.active) AddMessage(message); }
        public static void Clear() => log.Clear();

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        // A player's typed line, shown after the sender's name.
        public class UserChatMessage : ChatMessageBase
        {
            public GameObject sender;
            public string text;
            public override string ConstructChatString() => (sender && sender.GetComponent<NetworkUser>() is NetworkUser user && user ? user.userName : "???") + ": " + text;
        }
    }

    // The host opens the pause menu by setting pauseScreenInstance; the game is paused while it exists.
    public static class PauseManager
    {
        public static GameObject pauseScreenInstance;
        public static bool isPaused => pauseScreenInstance;
        public static void ClosePauseScreen(bool shouldResume)
        {
            if (pauseScreenInstance) UnityEngine.Object.Destroy(pauseScreenInstance);
            pauseScreenInstance = null;
            if (shouldResume) Time.timeScale = 1f;
        }
    }

    public static class InstanceTracker
    {
        static class Store<T> { internal static readonly List<T> list = new List<T>(); }
        public static void Add<T>(T instance) where T : MonoBehaviour => Store<T>.list.Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { Store<T>.list.RemoveAll(x => !x); return Store<T>.list; }
    }

    // xoroshiro128+ seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) { s0 = SplitMix(ref seed); s1 = SplitMix(ref seed); }
        static ulong SplitMix(ref ulong x) { ulong z = x += 0x9E3779B97F4A7C15UL; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a; s0 = (a << 24 | a >> 40) ^ b ^ (b << 16); s1 = b << 37 | b >> 27;
                return result;
            }
        }
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)((long)maxExclusive - minInclusive));
    }
}
