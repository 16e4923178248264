// Stand-in for the Unity engine UI: layout groups, ContentSizeFitter, LayoutElement, LayoutRebuilder and LayoutUtility (no automatic layout).
using System;
using UnityEngine.EventSystems;
namespace UnityEngine
{
    /// <summary>
    /// Only UpperLeft is defined here. Unity's TextAnchor has nine anchors.
    /// </summary>
    public enum TextAnchor { UpperLeft }
    [Serializable] public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right; public int vertical => top + bottom;
    }
}
namespace UnityEngine.UI
{
    public interface ILayoutElement { float minHeight { get; } int layoutPriority { get; } }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }
    /// <summary>
    /// Layout groups in this stub only hold their settings and never position or size children,
    /// unlike Unity's, which arrange children during layout passes.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis { Horizontal }
        public enum Constraint { FixedColumnCount = 1, FixedRowCount = 2 }
        public Axis startAxis; public Constraint constraint;
        public Vector2 cellSize = new Vector2(100, 100), spacing; public int constraintCount = 2;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode horizontalFit, verticalFit;
    }
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1, m_FlexibleWidth = -1, m_FlexibleHeight = -1;
        [SerializeField] int m_LayoutPriority = 1;
        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both calls do nothing in this stub. In Unity they queue or immediately run a layout
        /// rebuild for the rect.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
        public static void ForceRebuildLayoutImmediate(RectTransform rect) { }
    }
    public static class LayoutUtility
    {
        static float Get(RectTransform r, Func<ILayoutElement, float> f, float fallback)
        {
            if (!r) return 0; float best = fallback; int prio = int.MinValue;
            foreach (var e in r.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled || e is ILayoutIgnorer i && i.ignoreLayout) continue;
                var v = f(e); if (v < 0) continue;
                if (e.layoutPriority > prio) { prio = e.layoutPriority; best = v; } else if (e.layoutPriority == prio && v > best) best = v;
            }
            return best;
        }
        public static float GetMinHeight(RectTransform r) => Get(r, e => e.minHeight, 0);
    }
}
