// Stand-in for the Unity engine: UnityAction and UnityEvent (runtime listeners).
using System;
using System.Collections.Generic;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();
        /// <summary>
        /// This stub has no persistent Inspector listeners, unlike Unity, whose RemoveAllListeners
        /// keeps those.
        /// </summary>
        public void RemoveAllListeners() => calls.Clear();
    }
    [Serializable] public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction d in calls.ToArray()) d(); }
    }
    [Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 a) { foreach (UnityAction<T0> d in calls.ToArray()) d(a); }
    }
}
