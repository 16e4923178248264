/*
 * Builds uGUI objects from code. Rect creates a named RectTransform child, and Stretch pins a rect
 * to anchors with zero offsets. Scrollbar assembles a track, sliding area and handle and wires
 * them to a ScrollRect, and Text adds a label in the game's default language font. Every other
 * builder starts from Rect, so each new object is parented with worldPositionStays false and takes
 * its position from the parent's layout space.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion
{
    internal static class NativeWidgets
    {
        internal static RectTransform Rect(Transform parent, string name)
        {
            // Passing typeof(RectTransform) gives the object a RectTransform from creation, which
            // the cast needs.
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static void Stretch(RectTransform rect) => Stretch(rect, 0f, 0f, 1f, 1f);

        internal static void Stretch(RectTransform rect, float minX, float minY, float maxX, float maxY)
        {
            rect.anchorMin = new Vector2(minX, minY); rect.anchorMax = new Vector2(maxX, maxY);
            // Zero offsets put the edges exactly on the anchors, so with anchors 0,0 to 1,1 the
            // rect fills its parent.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        internal static void Scrollbar(ScrollRect scroll, bool horizontal) => Scrollbar(scroll, horizontal, 6f);

        /// <summary>
        /// A thin track on the bottom edge (horizontal) or right edge (vertical) of the scroll
        /// rect, kept out of any layout group and hidden while the content fits.
        /// </summary>
        internal static void Scrollbar(ScrollRect scroll, bool horizontal, float thickness)
        {
            var track = Rect(scroll.transform, horizontal ? "QoR horizontal scrollbar" : "QoR vertical scrollbar");
            // For horizontal, anchors 0,0 to 1,0 span the bottom edge with the pivot at bottom
            // centre, so sizeDelta (0, 6) makes a full-width bar 6 units tall. Vertical does the
            // same on the right edge.
            if (horizontal) { Stretch(track, 0f, 0f, 1f, 0f); track.pivot = new Vector2(.5f, 0f); track.sizeDelta = new Vector2(0f, thickness); }
            else { Stretch(track, 1f, 0f, 1f, 1f); track.pivot = new Vector2(1f, .5f); track.sizeDelta = new Vector2(thickness, 0f); }
            // ignoreLayout stops a layout group on the scroll rect from moving or sizing the
            // track.
            track.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            track.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .35f);
            var area = Rect(track, "Sliding Area"); Stretch(area);
            // The handle starts stretched over the sliding area, and the Scrollbar then sets the
            // handle's anchors from its size and value.
            var handle = Rect(area, "Handle"); Stretch(handle);
            var grip = handle.gameObject.AddComponent<Image>(); grip.color = new Color(.78f, .8f, .85f, .75f);
            var bar = track.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
            bar.handleRect = handle; bar.targetGraphic = grip;
            bar.direction = horizontal ? UnityEngine.UI.Scrollbar.Direction.LeftToRight : UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            if (horizontal) { scroll.horizontalScrollbar = bar; scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide; }
            else { scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide; }
        }

        /// <summary>
        /// The label ignores raycasts; callers that want a tooltip on it switch that back on.
        /// </summary>
        internal static HGTextMeshProUGUI Text(Transform parent, string name, float size, TextAlignmentOptions alignment)
        {
            var text = Rect(parent, name).gameObject.AddComponent<HGTextMeshProUGUI>();
            text.font = HGTextMeshProUGUI.defaultLanguageFont;
            text.fontSize = size; text.alignment = alignment; text.raycastTarget = false;
            return text;
        }
    }
}
