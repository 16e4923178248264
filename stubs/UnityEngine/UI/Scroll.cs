// Stand-in for the Unity engine UI: ScrollRect, Scrollbar, masks, Navigation, Canvas, CanvasGroup and VertexHelper.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting; public int sortingOrder;
    }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1; }
}
namespace UnityEngine.UI
{
    [Serializable] public struct Navigation
    {
        /// <summary>
        /// Only two of Unity's navigation modes are defined here, and they keep Unity's numeric
        /// values.
        /// </summary>
        public enum Mode { Automatic = 3, Explicit = 4 }
        public Mode mode; public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }
    public class RectMask2D : UIBehaviour { }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop = 2 }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        [SerializeField] float m_Value;
        public RectTransform handleRect; public Direction direction;
        public ScrollEvent onValueChanged = new ScrollEvent();
        public void SetValueWithoutNotify(float v) => Set(v, false);
        void Set(float v, bool notify) { v = Mathf.Clamp01(v); if (m_Value == v) return; m_Value = v; if (notify) onValueChanged.Invoke(v); }
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { AutoHide = 1 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1;
        public ScrollbarVisibility horizontalScrollbarVisibility, verticalScrollbarVisibility;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        [SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [SerializeField] Vector2 m_Normalized = new Vector2(0, 1);
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set { Unhook(m_HorizontalScrollbar); m_HorizontalScrollbar = value; Hook(value, 0); } }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set { Unhook(m_VerticalScrollbar); m_VerticalScrollbar = value; Hook(value, 1); } }
        void Hook(Scrollbar b, int axis) { if (!b) return; b.SetValueWithoutNotify(m_Normalized[axis]); b.onValueChanged.AddListener(axis == 0 ? (UnityAction<float>)OnH : OnV); }
        void Unhook(Scrollbar b) { if (b) { b.onValueChanged.RemoveListener(OnH); b.onValueChanged.RemoveListener(OnV); } }
        void OnH(float v) => SetAxis(0, v); void OnV(float v) => SetAxis(1, v);
        void SetAxis(int axis, float v)
        {
            if (movementType == MovementType.Clamped) v = Mathf.Clamp01(v);
            if (m_Normalized[axis] == v) return; m_Normalized[axis] = v;
            var bar = axis == 0 ? m_HorizontalScrollbar : m_VerticalScrollbar; if (bar) bar.SetValueWithoutNotify(v);
            if (content)
            {
                var view = viewport ? viewport : transform as RectTransform; var hidden = content.rect.size[axis] - (view ? view.rect.size[axis] : 0);
                var p = content.anchoredPosition; p[axis] = axis == 0 ? -v * Math.Max(0, hidden) : (1 - v) * Math.Max(0, hidden); content.anchoredPosition = p;
            }
            onValueChanged.Invoke(m_Normalized);
        }
        /// <summary>
        /// Does nothing in this stub. Unity's ScrollRect sets its velocity to zero here.
        /// </summary>
        public void StopMovement() { }
    }
    public class VertexHelper
    {
        public readonly List<Vector3> positions = new List<Vector3>(); public readonly List<Color32> colors = new List<Color32>();
        public readonly List<Vector4> uvs = new List<Vector4>(); public readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }
}
