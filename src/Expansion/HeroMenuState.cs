/*
 * Records the original state of menu UI objects before they are changed, and puts all of it back
 * when Restore is called. Save and Layout capture a RectTransform's parent, sibling index and
 * geometry, and detach any UIJuice panning that points at it. Disable, Tint, Target and Button
 * change a value but keep only the first original they see, so calling them again on the same
 * object never overwrites the saved original. Own lists objects to destroy on Restore. Restore
 * replays poses first, then colors, button colors, targets and pans, then enabled flags, and
 * destroys owned objects last.
 */
using System.Collections.Generic;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion {
    internal sealed class HeroMenuState {
        /// <summary>
        /// Kept in save order; Restore walks it from the end, so later saves are undone before
        /// earlier ones.
        /// </summary>
        readonly List<Pose> poses = new List<Pose>();
        readonly Dictionary<Behaviour, bool> enabled = new Dictionary<Behaviour, bool>();
        readonly Dictionary<Graphic, Color> colors = new Dictionary<Graphic, Color>();
        readonly Dictionary<Selectable, ColorBlock> buttonColors = new Dictionary<Selectable, ColorBlock>();
        readonly Dictionary<Selectable, Graphic> targets = new Dictionary<Selectable, Graphic>();
        readonly Dictionary<UIJuice, RectTransform> nativePans = new Dictionary<UIJuice, RectTransform>();
        readonly List<GameObject> owned = new List<GameObject>();
        /// <summary>
        /// A repeated rect returns early, so its first pose is the one kept. restoreParent, when
        /// given, is where Restore puts the rect back instead of its current parent. A UIJuice on
        /// the rect whose panningRect is this rect is cleared here and remembered in nativePans
        /// until Restore.
        /// </summary>
        internal void Save(RectTransform rect, Transform restoreParent = null) {
            if (!rect || poses.Exists(p => p.Rect == rect)) return;
            poses.Add(new Pose {
                Rect = rect, Parent = restoreParent ? restoreParent : rect.parent, Index = rect.GetSiblingIndex(), Min = rect.anchorMin, Max = rect.anchorMax,
                Pivot = rect.pivot, Size = rect.sizeDelta, Position = rect.anchoredPosition, Rotation = rect.localRotation, Scale = rect.localScale
            });
            foreach (var juice in rect.GetComponents<UIJuice>())
                if (juice.panningRect == rect) { nativePans[juice] = juice.panningRect; juice.panningRect = null; }
        }
        /// <summary>
        /// Null is ignored; the enabled flag is recorded only on the first call, so disabling twice
        /// still restores the original.
        /// </summary>
        internal void Disable(Behaviour value) { if (!value) return; if (!enabled.ContainsKey(value)) enabled[value] = value.enabled; value.enabled = false; }
        /// <summary>
        /// Saves the pose, then disables the layout groups and size fitter so they stop resizing
        /// and moving the rect after it is placed by hand.
        /// </summary>
        internal void Layout(RectTransform rect) {
            if (!rect) return;
            Save(rect);
            foreach (var group in rect.GetComponents<LayoutGroup>()) Disable(group);
            Disable(rect.GetComponent<ContentSizeFitter>());
        }
        /// <summary>
        /// No null check here; Restore skips entries already destroyed.
        /// </summary>
        internal void Own(GameObject value) { owned.Add(value); }
        /// <summary>
        /// The button's first targetGraphic is kept so Restore can return it.
        /// </summary>
        internal void Target(Selectable button, Graphic graphic) { if (!targets.ContainsKey(button)) targets[button] = button.targetGraphic; button.targetGraphic = graphic; }
        internal void Tint(Graphic value, Color color) { if (!value) return; if (!colors.ContainsKey(value)) colors[value] = value.color; value.color = color; }
        /// <summary>
        /// Keeps the original ColorBlock, disables ButtonSkinController components on the button,
        /// and applies a fixed palette. Selected uses the highlighted color. The target graphic
        /// goes to white through Tint, so its own color is also put back on Restore.
        /// </summary>
        internal void Button(Selectable button) {
            if (!button) return;
            if (!buttonColors.ContainsKey(button)) buttonColors[button] = button.colors;
            foreach (var skin in button.GetComponents<ButtonSkinController>()) Disable(skin);
            var colors = button.colors;
            colors.normalColor = new Color(0.2f, 0.23f, 0.26f, 1f); colors.highlightedColor = new Color(0.48f, 0.45f, 0.33f, 1f);
            colors.selectedColor = colors.highlightedColor; colors.pressedColor = new Color(0.65f, 0.53f, 0.25f, 1f);
            colors.disabledColor = new Color(0.36f, 0.34f, 0.26f, 1f); colors.colorMultiplier = 1f; colors.fadeDuration = 0.12f;
            button.colors = colors; Tint(button.targetGraphic, Color.white);
        }
        /// <summary>
        /// Entries whose objects were destroyed are skipped. SetParent with false keeps local
        /// values, and the saved anchors, size, position, rotation and scale are then set
        /// explicitly. Owned objects are deactivated before Destroy because Unity only destroys
        /// them at the end of the frame.
        /// </summary>
        internal void Restore() {
            for (int i = poses.Count - 1; i >= 0; i--) { var p = poses[i]; if (!p.Rect || !p.Parent) continue; p.Rect.SetParent(p.Parent, false); p.Rect.SetSiblingIndex(p.Index); p.Rect.anchorMin = p.Min; p.Rect.anchorMax = p.Max; p.Rect.pivot = p.Pivot; p.Rect.sizeDelta = p.Size; p.Rect.anchoredPosition = p.Position; p.Rect.localRotation = p.Rotation; p.Rect.localScale = p.Scale; }
            foreach (var kv in colors) if (kv.Key) kv.Key.color = kv.Value;
            foreach (var kv in buttonColors) if (kv.Key) kv.Key.colors = kv.Value;
            foreach (var kv in targets) if (kv.Key) kv.Key.targetGraphic = kv.Value;
            foreach (var kv in nativePans) if (kv.Key) kv.Key.panningRect = kv.Value;
            foreach (var kv in enabled) if (kv.Key) kv.Key.enabled = kv.Value;
            foreach (var value in owned) if (value) { value.SetActive(false); UnityEngine.Object.Destroy(value); }
        }
        /// <summary>
        /// Snapshot of one rect's parent, sibling index and geometry.
        /// </summary>
        sealed class Pose { internal RectTransform Rect; internal Transform Parent; internal int Index; internal Vector2 Min, Max, Pivot, Size, Position; internal Quaternion Rotation; internal Vector3 Scale; }
    }
}
