// Stand-in for the Unity engine: Object lifetime and Unity's null, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> all = new List<Object>();
        internal bool destroyed, destroyQueued;
        readonly int id = --nextId;
        string objName;
        public Object() { if (!(this is Component)) all.Add(this); }
        public string name { get => this is Component c ? c.gameObject?.objName : objName; set { if (this is Component c) c.gameObject.objName = value; else objName = value; } }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) { bool x = Alive(a), y = Alive(b); return x && y ? ReferenceEquals(a, b) : x == y; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (Alive(o)) Host.QueueDestroy(o, t); }
        public static void DestroyImmediate(Object o) { if (Alive(o)) Host.DestroyNow(o); }
        /// <summary>
        /// Marks the root of the hierarchy as kept even when a child is passed; Unity accepts only
        /// a root GameObject or its components and warns for any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { var g = o as GameObject ?? (o as Component)?.gameObject; if (g) g.transform.root.gameObject.kept = true; }
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = (T)Cloner.Clone(original, parent, false, true);
            var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t) { t.position = position; t.rotation = rotation; }
            Host.Activate(t?.gameObject); return c;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Host.Scan(t, false).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Host.Scan(typeof(T), true).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, kept;
        public Transform transform { get; private set; }
        public GameObject() : this(null) { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? "New Game Object";
            var rt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Host.NewComponent(this, rt);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy) && !destroyed;
        public void SetActive(bool value) { if (active == value || destroyed) return; active = value; Host.Activate(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t.IsInstanceOfType(transform)) return null;
                var old = transform; var nt = (Transform)Host.NewComponent(this, t, false);
                nt.TakeOver(old); components.Remove(nt); components[components.IndexOf(old)] = nt; transform = nt; old.destroyed = true; return nt;
            }
            var c = Host.NewComponent(this, t); Host.Activate(this); return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(this, includeInactive, r); return r.ToArray(); }
        static void Collect<T>(GameObject g, bool inactive, List<T> r)
        {
            if (!inactive && !g.activeInHierarchy) return;
            r.AddRange(g.GetComponents<T>());
            foreach (var ch in g.transform.children.ToArray()) Collect(ch.gameObject, inactive, r);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var r = new List<T>();
            for (var t = transform; t is object; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every type but Cube gets a CapsuleCollider, and no primitive gets a MeshFilter;
            // Unity gives Sphere a SphereCollider, Plane and Quad a MeshCollider, and every
            // primitive a MeshFilter.
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<CapsuleCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabledState, started;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; if (go != null) Host.Activate(go); } }
        public bool isActiveAndEnabled => !destroyed && m_Enabled && go != null && go.activeInHierarchy && awoken;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Host.StopCoroutine(this, null, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t) { var s = (ScriptableObject)Activator.CreateInstance(t, true); Host.Send(s, "Awake"); Host.Send(s, "OnEnable"); return s; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldStays, bool deferActivate = false)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var o = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, o, new Dictionary<object, object>()); o.name = original.name + "(Clone)"; return o;
            }
            var map = new Dictionary<object, object>();
            var root = CloneGo(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map.ToArray()) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
            foreach (var kv in map.ToArray()) if (kv.Key is GameObject sg) ((GameObject)kv.Value).active = sg.active;
            root.transform.SetParent(parent, worldStays, false);
            if (!deferActivate) Host.Activate(root);
            return (Object)map[original];
        }
        static GameObject CloneGo(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { active = false };
            map[src] = g;
            if (src.transform.GetType() != typeof(Transform)) g.AddComponent(src.transform.GetType());
            g.transform.CopyFrom(src.transform); map[src.transform] = g.transform;
            foreach (var c in src.components) if (!(c is Transform) && !c.destroyed) map[c] = Host.NewComponent(g, c.GetType());
            foreach (var ch in src.transform.children) CloneGo(ch.gameObject, map).transform.SetParent(g.transform, false, false);
            return g;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly && !fi.IsNotSerialized && (fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && Serial(fi.FieldType)) l.Add(fi);
            return fieldCache[t] = l.ToArray();
        }
        /// <summary>
        /// Any value type passes this test, so a struct without [Serializable] is still copied on
        /// Instantiate; Unity's serializer does not serialize such a struct.
        /// </summary>
        static bool Serial(Type t) => typeof(Events.UnityEventBase).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType
            || t.IsArray && Serial(t.GetElementType()) || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serial(t.GetGenericArguments()[0])
            || t.IsClass && t.IsSerializable && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t) && t != typeof(object);
        static void CopyFields(object src, object dst, Dictionary<object, object> map) { foreach (var f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map)); }
        static object Copy(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a: { var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map), i); return r; }
                case IList l when v.GetType().IsGenericType: { var r = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) r.Add(Copy(x, map)); return r; }
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.IsValueType && t.Namespace == "UnityEngine") return v;
            var n = t.IsValueType ? v : Activator.CreateInstance(t, true);
            CopyFields(v, n, map); return n;
        }
    }
}
