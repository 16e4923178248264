// Stand-in for the Unity engine: Transform and RectTransform (hierarchy, Find by path, sibling order, positions, anchors and rect).
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        internal Vector3 pos; Quaternion rot = Quaternion.identity; Vector3 scale = Vector3.one;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);
        internal void SetParent(Transform p, bool stays, bool activate)
        {
            if (p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            parentT?.children.Remove(this); parentT = p; p?.children.Add(this);
            if (stays) { position = wp; rotation = wr; var ps = p ? p.lossyScale : Vector3.one; localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
            if (activate) Host.Activate(gameObject);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Transform root => parentT ? parentT.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.Find(c => c.name == part); if (t == null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() => parentT?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { if (parentT == null) return; var l = parentT.children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public virtual Vector3 localPosition { get => pos; set => pos = value; }
        public Quaternion localRotation { get => rot; set => rot = value; }
        public Vector3 localScale { get => scale; set => scale = value; }
        public Vector3 position { get => parentT ? parentT.TransformPoint(localPosition) : localPosition; set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => parentT ? parentT.rotation * rot : rot; set => rot = parentT ? Quaternion.Inverse(parentT.rotation) * value : value; }
        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, scale) : scale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) { var l = rot * Vector3.Scale(scale, p) + localPosition; return parentT ? parentT.TransformPoint(l) : l; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = (parentT ? parentT.InverseTransformPoint(p) : p) - localPosition; l = Quaternion.Inverse(rot) * l;
            return new Vector3(Div(l.x, scale.x), Div(l.y, scale.y), Div(l.z, scale.z));
        }
        internal virtual void CopyFrom(Transform o) { pos = o.pos; rot = o.rot; scale = o.scale; }
        internal void TakeOver(Transform old)
        {
            CopyFrom(old); var p = old.parentT;
            if (p) { p.children[p.children.IndexOf(old)] = this; parentT = p; }
            foreach (var c in old.children) { c.parentT = this; children.Add(c); }
            old.children.Clear(); old.parentT = null;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Only Horizontal exists in this stub, while Unity's RectTransform.Axis also has Vertical.
        /// So SetSizeWithCurrentAnchors can only set width here.
        /// </summary>
        public enum Axis { Horizontal }
        Vector2 aMin = new Vector2(.5f, .5f), aMax = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f), size = new Vector2(100, 100), anchored;
        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 offsetMin { get => anchored - Vector2.Scale(size, piv); set { var d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - piv); } }
        public Vector2 offsetMax { get => anchored + Vector2.Scale(size, Vector2.one - piv); set { var d = value - offsetMax; size += d; anchored += Vector2.Scale(d, piv); } }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect { get { var s = Vector2.Scale(ParentSize, aMax - aMin) + size; return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); } }
        Vector2 AnchorRef { get { if (!(parent is RectTransform p)) return Vector2.zero; var r = p.rect; var a = aMin + Vector2.Scale(aMax - aMin, piv); return r.position + Vector2.Scale(r.size, a); } }
        public override Vector3 localPosition { get { var a = AnchorRef + anchored; return new Vector3(a.x, a.y, pos.z); } set { anchored = (Vector2)value - AnchorRef; pos.z = value.z; } }
        public void SetSizeWithCurrentAnchors(Axis axis, float s) { int i = (int)axis; size[i] = s - ParentSize[i] * (aMax[i] - aMin[i]); }
        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect; c[0] = LocalCorner(r.xMin, r.yMin); c[1] = LocalCorner(r.xMin, r.yMax); c[2] = LocalCorner(r.xMax, r.yMax); c[3] = LocalCorner(r.xMax, r.yMin);
        }
        Vector3 LocalCorner(float x, float y) => TransformPoint(new Vector3(x, y, 0));
        internal override void CopyFrom(Transform o) { base.CopyFrom(o); if (o is RectTransform r) { aMin = r.aMin; aMax = r.aMax; piv = r.piv; size = r.size; anchored = r.anchored; } }
    }
}
