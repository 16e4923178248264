// Stand-in for the Unity engine: renderers, colliders, animators, particle systems, Physics (no world), Input, Application, JsonUtility, RectTransformUtility.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
namespace UnityEngine
{
    public enum PrimitiveType { Cylinder = 2, Cube = 3 }
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true; [SerializeField] Material m_Material;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
    }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[2];
        public bool useWorldSpace = true, loop; public float widthMultiplier = 1; public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }
    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class Animator : Behaviour { }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public class ParticleSystem : Component
    {
        [SerializeField] bool playing = true;
        public bool isPlaying => playing;
        public void Play(bool withChildren) { playing = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { playing = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = false; }
    }

    public enum QueryTriggerInteraction { Ignore = 1 }
    [Serializable] public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
    }
    public struct RaycastHit { public Vector3 point; }
    public static class Physics
    {
        /// <summary>
        /// Both overloads always report no hit, since this stub has no physics world; Unity's
        /// Raycast tests against the scene's colliders.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) { hit = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) { hit = default; return false; }
    }

    /// <summary>
    /// Unity's mousePosition is read-only and follows the real pointer; here it only returns what
    /// was last assigned.
    /// </summary>
    public static class Input { public static Vector3 mousePosition { get; set; } }
    public static class Application
    {
        static string data;
        /// <summary>
        /// Unity's dataPath is read-only and points at the game's data folder; this stub can be
        /// assigned and otherwise creates a folder under the system temp path.
        /// </summary>
        public static string dataPath { get => data ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UnityStandIn", "Data")).FullName; set => data = value; }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);
        static JsonSerializerOptions Options(bool indent) => new JsonSerializerOptions
        {
            IncludeFields = true, WriteIndented = indent,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };
        static void FieldsOnly(JsonTypeInfo t)
        {
            if (t.Kind != JsonTypeInfoKind.Object) return;
            foreach (var p in t.Properties.ToArray())
                if (!(p.AttributeProvider is System.Reflection.FieldInfo f) || f.IsStatic || f.IsNotSerialized || !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) t.Properties.Remove(p);
                else if (!f.IsPublic) { p.Get = f.GetValue; p.Set = f.SetValue; }
        }
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, compact);
    }

    public static class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false); if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var c = new Vector3[4]; Bounds? b = null;
            foreach (var r in rects)
            {
                r.GetWorldCorners(c);
                foreach (var w in c) { var p = root.InverseTransformPoint(w); if (b == null) b = new Bounds(p, Vector3.zero); else { var x = b.Value; x.Encapsulate(p); b = x; } }
            }
            return b.Value;
        }
    }
}
