// Stand-in for the Unity engine: the player loop (frames, messages, coroutines, end-of-frame destroys), Time, and the host calls that drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// Unity's deltaTime is read-only; here setting it sets unscaledDeltaTime, and reading it
        /// scales that value by timeScale.
        /// </summary>
        public static float deltaTime { get => unscaledDeltaTime * timeScale; set => unscaledDeltaTime = value; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal int frame; internal bool done;
    }

    public static class Host
    {
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object o, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Step() => Step(1);
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++; Time.time += Time.deltaTime; Time.unscaledTime += Time.unscaledDeltaTime;
                StartPending();
                foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
                foreach (var c in routines.ToArray()) if (!c.done && Ready(c)) Advance(c);
                foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
                routines.RemoveAll(c => c.done);
                EndOfFrame();
            }
        }
        public static void FixedStep()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            StartPending();
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
        }
        public static void Reset()
        {
            foreach (var o in Object.all.OfType<GameObject>().Where(g => g.transform.parent is null && !g.kept).ToArray()) Object.DestroyImmediate(o);
            doomed.Clear(); routines.Clear(); Exceptions.Clear();
            Time.time = Time.unscaledTime = Time.fixedTime = 0; Time.frameCount = 0; Time.timeScale = 1; Time.unscaledDeltaTime = 1f / 60f; Time.fixedDeltaTime = 0.02f;
        }

        static MonoBehaviour[] Live() => Object.all.OfType<GameObject>().Where(g => !g.destroyed).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
        static void StartPending() { foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); } }
        static void EndOfFrame()
        {
            for (int n = 0; n < 100; n++)
            {
                var due = doomed.Where(d => d.at <= Time.time).ToArray(); if (due.Length == 0) break;
                doomed.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) DestroyNow(d.o);
            }
        }

        internal static MethodInfo Find(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }
        internal static void Send(Object o, string name)
        {
            var m = Find(o.GetType(), name); if (m == null) return;
            try { var r = m.Invoke(o, null); if (r is IEnumerator e && o is MonoBehaviour mb && name == "Start") StartCoroutine(mb, e); }
            catch (TargetInvocationException e) { Exceptions.Add(e.InnerException); Debug.LogException(e.InnerException); }
        }

        internal static Component NewComponent(GameObject g, Type t, bool add = true)
        {
            if (add && typeof(Networking.NetworkBehaviour).IsAssignableFrom(t) && !g.GetComponent<Networking.NetworkIdentity>()) NewComponent(g, typeof(Networking.NetworkIdentity));
            var c = (Component)Activator.CreateInstance(t, true); c.go = g;
            if (add) g.components.Add(c); return c;
        }
        internal static void Activate(GameObject g)
        {
            if (g is null || g.destroyed) return;
            var on = g.activeInHierarchy;
            foreach (var c in g.components.ToArray())
            {
                if (c.destroyed || !(c is MonoBehaviour b)) continue;
                if (on && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
                var want = on && b.enabled && !b.destroyed;
                if (want && !b.enabledState) { b.enabledState = true; Send(b, "OnEnable"); }
                else if (!want && b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
                if (!on) foreach (var r in routines) if (r.owner == b) r.done = true;
            }
            foreach (Transform ch in g.transform.children.ToArray()) Activate(ch.gameObject);
        }
        internal static void QueueDestroy(Object o, float t) { if (!o.destroyQueued || t > 0) { o.destroyQueued = t <= 0; doomed.Add((o, Time.time + t)); } }
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in g.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                g.transform.SetParent(null, false, false);
                g.transform.destroyed = true; g.destroyed = true; Object.all.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c.enabledState) { c.enabledState = false; Send(c, "OnDisable"); }
                if (c.awoken) Send(c, "OnDestroy");
                c.destroyed = true; c.go.components.Remove(c);
                foreach (var r in routines) if (r.owner == c) r.done = true;
            }
            else { if (o is ScriptableObject) { Send(o, "OnDisable"); Send(o, "OnDestroy"); } o.destroyed = true; Object.all.Remove(o); }
        }
        internal static IEnumerable<Object> Scan(Type t, bool inactive)
        {
            foreach (var o in Object.all.ToArray())
            {
                if (o.destroyed) continue;
                if (t.IsInstanceOfType(o) && (inactive || !(o is GameObject g0) || g0.activeInHierarchy)) yield return o;
                if (o is GameObject g && (inactive || g.activeInHierarchy))
                    foreach (var c in g.components.ToArray()) if (!c.destroyed && t.IsInstanceOfType(c) && (inactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            var c = new Coroutine { owner = owner }; if (e == null) { c.done = true; return c; }
            // The first step runs at once, as in Unity. It also runs when the owner is on an
            // inactive GameObject, where Unity logs an error and starts nothing.
            c.stack.Push(e); routines.Add(c); Advance(c); return c;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c, IEnumerator e)
        {
            foreach (var r in routines) if (r.owner == owner && (c == null && e == null || r == c || r.stack.Contains(e))) r.done = true;
        }
        static bool Ready(Coroutine c)
        {
            if (c.frame == Time.frameCount || !c.owner || !c.owner.gameObject.activeInHierarchy) { if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.done = true; return false; }
            // Any yielded value other than a Coroutine, WaitForSeconds included, resumes on the
            // next frame. Unity holds a timed wait until its time has passed.
            return !(c.wait is Coroutine inner) || inner.done;
        }
        static void Advance(Coroutine c)
        {
            c.frame = Time.frameCount;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Exceptions.Add(ex); Debug.LogException(ex); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.wait = y; if (y is Coroutine k && k.done) continue;
                return;
            }
            c.done = true;
        }
    }

}
