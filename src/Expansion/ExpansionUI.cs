/*
 * Rearranges game lobby and HUD widgets at runtime and can put them back afterwards. A choice row
 * moves its selectable buttons into a fixed-column grid that wraps to the row width. A scroll
 * viewport reparents a content rect under a masked ScrollRect and records the anchors, size,
 * fitter modes and canvas sorting it changes, so Restore can undo them. RestoreAll walks the live
 * viewports and every DifficultyScroll component. Skill and item helpers build tooltip text:
 * recharge, charges and a reflected proc coefficient, or item descriptions chosen by plugin
 * settings.
 */
using HG;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QualityOfRoR2.Expansion
{
    /// <summary>
    /// Rewraps a lobby choice row: the first Arrange builds the grid and moves the buttons into it,
    /// later calls only recompute columns and height for the new width. Each rect, layout group and
    /// text is passed to state before it is changed here.
    /// </summary>
    internal sealed class LobbyChoiceRow : LobbyRowLayout
    {
        private readonly List<LobbyChoiceHover> hoverHandlers = new List<LobbyChoiceHover>();
        private readonly List<RectTransform> options = new List<RectTransform>();
        /// <summary>
        /// Parallel to options: optionIndexes[i] is the sibling index options[i] had under the
        /// button container, which Cleanup uses to put it back in place.
        /// </summary>
        private readonly List<int> optionIndexes = new List<int>();
        private RectTransform buttons, gridRoot;
        private GridLayoutGroup grid;

        internal override void Arrange(float width)
        {
            if (!buttons) buttons = Row.Find("ButtonContainer") as RectTransform;
            if (!buttons) return;
            state.Rect(buttons);
            foreach (var layout in Row.GetComponents<LayoutGroup>()) state.Disable(layout);
            state.Disable(Row.GetComponent<ContentSizeFitter>());
            foreach (var layout in buttons.GetComponents<LayoutGroup>()) state.Disable(layout);
            state.Disable(buttons.GetComponent<ContentSizeFitter>());
            if (!gridRoot)
            {
                // Indexes are collected in a separate loop before any reparenting, because moving
                // a child out of the container would shift the indexes of the children after it.
                gridRoot = NativeWidgets.Rect(buttons, "QoR wrapped choices");
                grid = gridRoot.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(64f, 64f); grid.spacing = new Vector2(10f, 10f);
                grid.padding = new RectOffset(6, 6, 6, 12);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.childAlignment = TextAnchor.UpperLeft;
                for (var i = 0; i < buttons.childCount; i++)
                {
                    // Children without a Selectable stay in the container and get no recorded
                    // index.
                    if (!(buttons.GetChild(i) is RectTransform option) ||
                        !option.GetComponent<Selectable>()) continue;
                    state.Rect(option); options.Add(option); optionIndexes.Add(i);
                }
                foreach (var option in options)
                {
                    option.SetParent(gridRoot, false);
                    // Only handlers added here go into hoverHandlers, so Cleanup never removes a
                    // LobbyChoiceHover that was already there.
                    if (!option.GetComponent<LobbyChoiceHover>())
                        hoverHandlers.Add(option.gameObject.AddComponent<LobbyChoiceHover>());
                }
            }
            // The 28 subtracted is the horizontal inset around the cells: the container's 6 left
            // and 10 right offsets set below, plus the grid's 6 + 6 padding.
            grid.constraintCount = LobbyLayoutRules.ChoiceColumns(width - 28f, 64f, 10f);
            var height = LobbyLayoutRules.ChoiceHeight(options.Count, grid.constraintCount);
            Size(width, height);
            // The layout groups and fitters disabled above would otherwise resize the row and
            // container against the manual sizes set here.
            state.Disable(Row.Find("Panel")?.GetComponent<Graphic>());
            var label = Row.Find("SlotLabel") as RectTransform;
            if (label)
            {
                state.Rect(label); state.Text(label.GetComponent<TextMeshProUGUI>(), 20f);

                // Pins the label to the top-left, 26 high, inset 8 from the left and 4 from the
                // top, and 16 narrower than the row.
                label.anchorMin = new Vector2(0f, 1f); label.anchorMax = Vector2.one; label.pivot = new Vector2(0f, 1f);
                label.sizeDelta = new Vector2(-16f, 26f); label.anchoredPosition = new Vector2(8f, -4f);
            }
            // The container's top offset of 30 leaves room for the 26-high label plus its 4 inset;
            // the grid then fills the container.
            NativeWidgets.Stretch(buttons); buttons.offsetMin = new Vector2(6f, 0f);
            buttons.offsetMax = new Vector2(-10f, -30f); NativeWidgets.Stretch(gridRoot);
            // Rebuilding now places the cells in this frame instead of the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRoot); state.Mask(Row);
        }

        /// <summary>
        /// Undoes Arrange: added hover handlers go, each option returns to the container at its
        /// recorded index, and the grid root is removed. Options are restored in ascending index
        /// order, so each insertion lands between the non-selectable children that never moved.
        /// </summary>
        protected override void Cleanup()
        {
            foreach (var hover in hoverHandlers) if (hover) Object.Destroy(hover);
            if (buttons) for (var i = 0; i < options.Count; i++)
            {
                if (!options[i]) continue;
                options[i].SetParent(buttons, false); options[i].SetSiblingIndex(optionIndexes[i]);
            }
            // Destroy only takes effect at the end of the frame, so the grid is disabled and its
            // object deactivated first to stop it from laying out or drawing until then.
            if (gridRoot) { grid.enabled = false; gridRoot.gameObject.SetActive(false); Object.Destroy(gridRoot.gameObject); }
        }
    }

    /// <summary>
    /// When the pointer leaves a button that is still the selected object under mouse-and-keyboard
    /// input, clears the selection so the highlight does not stay; gamepad selection is left alone.
    /// </summary>
    internal sealed class LobbyChoiceHover : MonoBehaviour, IPointerExitHandler
    {
        public void OnPointerExit(PointerEventData data)
        {
            var button = GetComponent<HGButton>();
            var events = button ? button.eventSystem : null;
            if (events && events.currentInputSource == MPEventSystem.InputSource.MouseAndKeyboard &&
                ReferenceEquals(events.currentSelectedGameObject, gameObject))
                events.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Scroll wrapper created by Attach on a new parent of a content rect. It keeps the content's
    /// original transform, parent, sibling index, fitter modes and canvas sorting, and every live
    /// instance is listed for RestoreAll.
    /// </summary>
    internal sealed class LobbyScrollViewport : MonoBehaviour
    {
        private static readonly List<LobbyScrollViewport> instances = new List<LobbyScrollViewport>();
        private readonly List<CanvasState> canvasStates = new List<CanvasState>();
        internal RectTransform Content;
        internal ScrollRect Scroll;
        private RectTransform viewport, oldParent;
        private int sibling;
        private Vector2 anchorsMin, anchorsMax, pivot, size, position;
        private Quaternion rotation;
        private Vector3 scale;
        private ContentSizeFitter fitter;
        private bool ownsFitter;
        private ContentSizeFitter.FitMode fitX, fitY;
        private Image hitArea;
        private GameObject selected;
        private bool restored;
        private RectTransform pendingReveal;
        internal bool CenterSelection;
        internal bool CenterShortContent;
        private RectTransform centerTarget;
        private HorizontalLayoutGroup centerLayout;
        private RectOffset originalPadding;
        /// <summary>
        /// Number of LateUpdate passes that re-center even when the viewport width is unchanged;
        /// CenterOn and a size change set it to 2.
        /// </summary>
        private int centerFrames;
        /// <summary>
        /// Starts at -1 so the first pass with a real width always counts as a change.
        /// </summary>
        private float centerWidth = -1f;
        private Vector3 lastPointer;

        /// <summary>
        /// Canvas sorting values and refresher state saved by ClipSelectionCanvases and put back by
        /// Restore.
        /// </summary>
        private sealed class CanvasState
        {
            internal RefreshCanvasDrawOrder Order;
            internal Canvas Canvas;
            internal bool Enabled;
            internal bool Override;
            internal int Sorting;
        }

        /// <summary>
        /// Passing the current target again does nothing, so repeated calls do not restart the
        /// two-frame countdown.
        /// </summary>
        internal void CenterOn(RectTransform target)
        {
            if (ReferenceEquals(centerTarget, target)) return;
            centerTarget = target; centerFrames = 2;
        }

        private void OnRectTransformDimensionsChange()
        { if (centerTarget) centerFrames = 2; }

        /// <summary>
        /// Turns off each draw-order refresher under the content and its canvas's override sorting,
        /// then recalculates clipping on the graphics below it so the viewport mask applies to
        /// them. Orders already recorded are skipped, so this can run again when new children
        /// appear.
        /// </summary>
        internal void ClipSelectionCanvases()
        {
            foreach (var order in Content.GetComponentsInChildren<RefreshCanvasDrawOrder>(true))
            {
                if (canvasStates.Exists(s => ReferenceEquals(s.Order, order))) continue;
                var canvas = order.canvas ? order.canvas : order.GetComponent<Canvas>();
                if (!canvas) continue;
                canvasStates.Add(new CanvasState { Order = order, Canvas = canvas, Enabled = order.enabled,
                    Override = canvas.overrideSorting, Sorting = canvas.sortingOrder });
                order.enabled = false;
                canvas.overrideSorting = false;
                foreach (var graphic in order.GetComponentsInChildren<MaskableGraphic>(true)) graphic.RecalculateClipping();
            }
        }

        /// <summary>
        /// Returns null when content is missing or its parent is not a RectTransform. When the
        /// parent is already a viewport, as on a second call for the same content, it is reused
        /// after clipping any new canvases. Otherwise the viewport takes the content's exact place
        /// and rect, and the content is anchored inside it and sized by a ContentSizeFitter.
        /// </summary>
        internal static LobbyScrollViewport Attach(RectTransform content, bool horizontal, float visibleHeight = 0f)
        {
            if (!content || !(content.parent is RectTransform parent)) return null;
            var existing = content.parent.GetComponent<LobbyScrollViewport>();
            if (existing) { existing.ClipSelectionCanvases(); return existing; }
            // Sibling index and size are read before anything is reparented.
            var index = content.GetSiblingIndex(); var oldSize = content.rect.size;
            var viewport = NativeWidgets.Rect(parent, "QoR scroll viewport · " + content.name);
            viewport.SetSiblingIndex(index);
            var scroll = viewport.gameObject.AddComponent<LobbyScrollViewport>();
            scroll.viewport = viewport; scroll.Content = content; scroll.oldParent = parent; scroll.sibling = index;
            scroll.anchorsMin = content.anchorMin; scroll.anchorsMax = content.anchorMax; scroll.pivot = content.pivot;
            scroll.size = content.sizeDelta; scroll.position = content.anchoredPosition;
            scroll.rotation = content.localRotation; scroll.scale = content.localScale;
            viewport.anchorMin = content.anchorMin; viewport.anchorMax = content.anchorMax; viewport.pivot = content.pivot;
            viewport.sizeDelta = content.sizeDelta; viewport.anchoredPosition = content.anchoredPosition;
            viewport.localRotation = content.localRotation; viewport.localScale = content.localScale;
            // With a visible height, the viewport hangs from the content's top edge: anchors
            // collapse to the top, the pivot moves to the top, and the height becomes fixed. For
            // example, 300 gives a 300-high window placed at the content's offsetMax.y.
            if (visibleHeight > 0f)
            {
                viewport.anchorMin = new Vector2(viewport.anchorMin.x, viewport.anchorMax.y);
                viewport.pivot = new Vector2(viewport.pivot.x, 1f);
                viewport.sizeDelta = new Vector2(viewport.sizeDelta.x, visibleHeight);
                viewport.anchoredPosition = new Vector2(viewport.anchoredPosition.x, content.offsetMax.y);
            }
            // Copies the content's LayoutElement so a parent layout group sizes the viewport as it
            // sized the content.
            var layout = viewport.gameObject.AddComponent<LayoutElement>();
            var source = content.GetComponent<LayoutElement>();
            if (source)
            {
                layout.ignoreLayout = source.ignoreLayout; layout.layoutPriority = source.layoutPriority;
                layout.minWidth = source.minWidth; layout.preferredWidth = source.preferredWidth;
                layout.flexibleWidth = source.flexibleWidth; layout.minHeight = source.minHeight;
                layout.preferredHeight = source.preferredHeight; layout.flexibleHeight = source.flexibleHeight;
            }
            // A fixed visible height overrides the copied heights. A horizontal strip instead gets
            // at least 40 minimum width and takes the spare width.
            if (visibleHeight > 0f)
            {
                layout.minHeight = visibleHeight; layout.preferredHeight = visibleHeight; layout.flexibleHeight = 0f;
            }
            else if (horizontal) { layout.minWidth = Mathf.Max(40f, layout.minWidth); layout.flexibleWidth = 1f; }
            // The transparent image gives the ScrollRect a raycast surface for dragging and wheel
            // input over gaps between children.
            scroll.hitArea = viewport.gameObject.AddComponent<Image>();
            scroll.hitArea.color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.Scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.Scroll.viewport = viewport; scroll.Scroll.content = content;
            scroll.Scroll.horizontal = horizontal; scroll.Scroll.vertical = !horizontal;
            scroll.Scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.Scroll.scrollSensitivity = 30f;
            NativeWidgets.Scrollbar(scroll.Scroll, horizontal);
            content.SetParent(viewport, false); content.localRotation = Quaternion.identity;
            content.localScale = Vector3.one;
            // Horizontal content is anchored to the left edge at full height and keeps its old
            // width; vertical content is anchored to the top at full width and keeps its old
            // height. The fitter below then replaces the size along the scroll axis with the
            // preferred size.
            if (horizontal)
            {
                content.anchorMin = new Vector2(0f, 0f); content.anchorMax = new Vector2(0f, 1f);
                content.pivot = new Vector2(0f, .5f); content.sizeDelta = new Vector2(oldSize.x, 0f);
            }
            else
            {
                content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(.5f, 1f); content.sizeDelta = new Vector2(0f, oldSize.y);
            }
            content.anchoredPosition = Vector2.zero;
            // ownsFitter records whether the fitter was added here, so Restore either destroys it
            // or only puts back its modes.
            scroll.fitter = content.GetComponent<ContentSizeFitter>(); scroll.ownsFitter = !scroll.fitter;
            if (!scroll.fitter) scroll.fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            scroll.fitX = scroll.fitter.horizontalFit; scroll.fitY = scroll.fitter.verticalFit;
            scroll.fitter.horizontalFit = horizontal ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            scroll.fitter.verticalFit = horizontal ? ContentSizeFitter.FitMode.Unconstrained : ContentSizeFitter.FitMode.PreferredSize;
            // Ties the viewport's lifetime to the content through LobbyScrollOwner.
            content.gameObject.AddComponent<LobbyScrollOwner>().Viewport = scroll;
            scroll.ClipSelectionCanvases();
            instances.Add(scroll);
            return scroll;
        }

        /// <summary>
        /// Scrolls just enough to show a child of the content, or centers it when CenterSelection
        /// is set. If the viewport has no real size yet (1 px or less), the child is kept in
        /// pendingReveal and Update retries. Vertical example: viewport yMin -300 and child bottom
        /// -450 gives position.y += 150, clamped to between 0 and the content height minus the view
        /// height.
        /// </summary>
        internal void Reveal(RectTransform child)
        {
            if (!Content || !child || !child.IsChildOf(Content)) return;
            if (viewport.rect.width <= 1f || viewport.rect.height <= 1f)
            { pendingReveal = child; return; }
            pendingReveal = null;
            // Rebuilds the layout so the child's bounds reflect the current layout.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, child);
            var rect = viewport.rect;
            var position = Content.anchoredPosition;
            if (Scroll.horizontal)
            {
                // Centering shifts the content by the gap between the viewport center and the
                // child's center, both in viewport space.
                if (CenterSelection) position.x += rect.center.x - viewport.InverseTransformPoint(
                    child.TransformPoint(child.rect.center)).x;
                else if (bounds.min.x < rect.xMin) position.x += rect.xMin - bounds.min.x;
                else if (bounds.max.x > rect.xMax) position.x -= bounds.max.x - rect.xMax;
                position.x = LobbyLayoutRules.HorizontalPosition(rect.width, Content.rect.width, position.x);
            }
            else
            {
                if (bounds.max.y > rect.yMax) position.y -= bounds.max.y - rect.yMax;
                else if (bounds.min.y < rect.yMin) position.y += rect.yMin - bounds.min.y;
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, Content.rect.height - rect.height));
            }
            // Stopping movement keeps ScrollRect inertia from overwriting the position set here.
            Scroll.StopMovement(); Content.anchoredPosition = position;
        }

        /// <summary>
        /// When centering is active and the width has changed or countdown frames remain, pads the
        /// HorizontalLayoutGroup equally on both sides so end items can reach the center. The
        /// original padding is saved once. Short horizontal content is repositioned each frame with
        /// HorizontalPosition.
        /// </summary>
        private void LateUpdate()
        {
            if (CenterShortContent && Content && Scroll.vertical)
                LobbyContentAlignment.Apply(Content, viewport);
            if (CenterSelection && centerTarget && viewport && viewport.rect.width > 1f)
            {
                var width = viewport.rect.width;
                if (centerWidth != width || centerFrames > 0)
                {
                    centerWidth = width;
                    if (!centerLayout) centerLayout = Content.GetComponent<HorizontalLayoutGroup>();
                    if (centerLayout)
                    {
                        if (originalPadding == null) originalPadding = new RectOffset(
                            centerLayout.padding.left, centerLayout.padding.right,
                            centerLayout.padding.top, centerLayout.padding.bottom);
                        var side = LobbyLayoutRules.CenterPadding(width, centerTarget.rect.width);
                        centerLayout.padding = new RectOffset(side, side, originalPadding.top, originalPadding.bottom);
                    }
                    LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
                    Reveal(centerTarget);
                    if (centerFrames > 0) centerFrames--;
                }
            }
            if (Content && Scroll.horizontal && viewport.rect.width > 1f && Content.rect.width < viewport.rect.width)
            {
                Scroll.StopMovement(); var position = Content.anchoredPosition;
                position.x = LobbyLayoutRules.HorizontalPosition(viewport.rect.width, Content.rect.width, position.x);
                Content.anchoredPosition = position;
            }
        }

        /// <summary>
        /// Input and the ScrollRect follow the content's activeSelf, so hidden content neither
        /// blocks clicks nor scrolls. A newly selected object inside the content is revealed, but
        /// in centering mode only when the pointer has not moved this frame (more than 0.1 px), so
        /// mouse hovering does not recenter the strip.
        /// </summary>
        private void Update()
        {
            if (!Content) return;
            hitArea.raycastTarget = Content.gameObject.activeSelf;
            Scroll.enabled = Content.gameObject.activeSelf;
            if (pendingReveal && viewport.rect.width > 1f && viewport.rect.height > 1f)
                Reveal(pendingReveal);
            var mouse = Input.mousePosition;
            var moved = (mouse - lastPointer).sqrMagnitude > .01f;
            lastPointer = mouse;
            var current = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (!ReferenceEquals(current, selected))
            {
                selected = current;
                if (current)
                {
                    var rect = current.transform as RectTransform;
                    if (!CenterSelection || !moved) Reveal(rect);
                }
            }
        }

        /// <summary>
        /// Iterates a copy because each Restore destroys the viewport and its OnDestroy removes it
        /// from the list. FindObjectsOfTypeAll also reaches inactive DifficultyScroll objects.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (var scroll in instances.ToArray()) if (scroll) scroll.Restore();
            foreach (var scroll in Resources.FindObjectsOfTypeAll<DifficultyScroll>()) if (scroll) scroll.Restore();
        }

        /// <summary>
        /// Runs once. Content is reparented back before the viewport object is destroyed; otherwise
        /// it would be destroyed with the viewport.
        /// </summary>
        internal void Restore()
        {
            if (restored) return; restored = true;
            if (centerLayout && originalPadding != null) centerLayout.padding = originalPadding;
            foreach (var state in canvasStates)
                if (state.Canvas)
                {
                    state.Canvas.overrideSorting = state.Override; state.Canvas.sortingOrder = state.Sorting;
                    if (state.Order) state.Order.enabled = state.Enabled;
                }
            if (Content && oldParent)
            {
                Content.SetParent(oldParent, false); Content.SetSiblingIndex(sibling);
                Content.anchorMin = anchorsMin; Content.anchorMax = anchorsMax; Content.pivot = pivot;
                Content.sizeDelta = size; Content.anchoredPosition = position;
                Content.localRotation = rotation; Content.localScale = scale;
                if (fitter)
                {
                    if (ownsFitter) Destroy(fitter);
                    else { fitter.horizontalFit = fitX; fitter.verticalFit = fitY; }
                }
            }
            Destroy(gameObject);
        }

        private void OnDestroy() => instances.Remove(this);
    }

    /// <summary>
    /// Placed on the content by Attach. When the content is destroyed, it also destroys the
    /// viewport if that is still active in the hierarchy.
    /// </summary>
    internal sealed class LobbyScrollOwner : MonoBehaviour
    {
        internal LobbyScrollViewport Viewport;

        private void OnDestroy()
        { if (Viewport && Viewport.gameObject.activeInHierarchy) Destroy(Viewport.gameObject); }
    }

    /// <summary>
    /// Hides the difficulty panel's side frames and reserves height for it, keeping originals so
    /// Restore, which also runs on destroy, can undo both.
    /// </summary>
    internal sealed class DifficultyScroll : MonoBehaviour
    {
        internal LobbyScrollViewport Viewport;
        private readonly Dictionary<Graphic, bool> shades = new Dictionary<Graphic, bool>();
        private LayoutElement layout;
        private bool ownsLayout, configured;
        private float oldMin, oldPreferred;
        /// <summary>
        /// Records a frame's enabled flag only the first time, so repeated calls still restore the
        /// true original.
        /// </summary>
        internal void RemoveSideShades()
        {
            foreach (var path in new[] { "FrameContainer/FrameLeft", "FrameContainer/FrameRight" })
            {
                var graphic = transform.Find(path)?.GetComponent<Graphic>();
                if (!graphic) continue;
                if (!shades.ContainsKey(graphic)) shades[graphic] = graphic.enabled;
                graphic.enabled = false;
            }
        }

        /// <summary>
        /// The first call after construction or Restore captures the original heights; the reserved
        /// height never drops below them. For example, an original of 80 with a request of 120
        /// gives 120, and a request of 50 gives 80.
        /// </summary>
        internal void ReserveHeight(float height)
        {
            if (!configured)
            {
                configured = true;
                layout = GetComponent<LayoutElement>();
                ownsLayout = !layout;
                if (!layout) layout = gameObject.AddComponent<LayoutElement>();
                oldMin = layout.minHeight; oldPreferred = layout.preferredHeight;
            }
            layout.minHeight = Mathf.Max(oldMin, height);
            layout.preferredHeight = Mathf.Max(oldPreferred, height);
        }

        internal void Restore()
        {
            foreach (var pair in shades) if (pair.Key) pair.Key.enabled = pair.Value;
            shades.Clear();
            if (layout)
            {
                if (ownsLayout) Destroy(layout);
                else { layout.minHeight = oldMin; layout.preferredHeight = oldPreferred; }
            }
            // Clearing configured makes the next ReserveHeight capture the originals again.
            configured = false;
        }

        private void OnDestroy() => Restore();
    }

    internal static class SkillFacts
    {
        /// <summary>
        /// Returns an empty string without a skill def. Live recharge and stock from an active
        /// GenericSkill are used when given, otherwise the def's base values. The entity state's
        /// public static float field procCoefficient, or else baseProcCoefficient, is searched
        /// through base classes, and the search stops at the first float field found. "0.##"
        /// formats 2.5 as "2.5" and 8 as "8".
        /// </summary>
        internal static string Describe(SkillDef def, GenericSkill active = null)
        {
            if (!def) return "";
            var aggregate = new StringBuilder("\n\n<style=cIsUtility>Skill information</style>\nRecharge: ");
            aggregate.Append((active ? active.GetFinalRechargeInterval() : def.baseRechargeInterval).ToString("0.##")).Append("s · Charges: ").Append(active ? active.maxStock : def.baseMaxStock);
            var state = def.activationState.stateType;
            if (state != null) foreach (var name in new[] { "procCoefficient", "baseProcCoefficient" })
            {
                var field = state.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                if (field?.FieldType != typeof(float)) continue;
                try { aggregate.Append("\nProc coefficient: ").Append(((float)field.GetValue(null)).ToString("0.##")); }
                catch (Exception) { }
                break;
            }
            return aggregate.ToString();
        }
    }

    /// <summary>
    /// Rewrites an inventory icon's tooltip body when it is hovered or selected. When information
    /// or item descriptions are off, only source text is appended to the existing body, either the
    /// override or the localized token. Otherwise the body is rebuilt from the item, the owning
    /// master and Count, plus a supplement keyed by the master's body name.
    /// </summary>
    internal sealed class InventoryItemTip : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        internal ItemIcon Icon; internal int Count;
        internal void Refresh()
        {
            var plugin = QualityPlugin.Instance;
            if (!plugin || !Icon || !Icon.tooltipProvider) return;
            var item = ItemCatalog.GetItemDef(Icon.itemIndex);
            if (!item) return;
            if (!plugin.InformationActive || !plugin.ItemDescriptions.Value)
            {
                var tip = Icon.tooltipProvider;
                var body = string.IsNullOrEmpty(tip.overrideBodyText) ? Language.GetString(tip.bodyToken) : tip.overrideBodyText;
                tip.overrideBodyText = ItemSourceText.Append(body, QualityItemDescriptions.Source(item));
                return;
            }
            var hud = GetComponentInParent<HUD>();
            // Uses the enclosing HUD's target master when there is one, otherwise the first local
            // user's master.
            var master = hud ? hud.targetMaster : LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            Icon.tooltipProvider.overrideBodyText = QualityItemDescriptions.Describe(item, master, Count) + QualityItemDescriptions.Supplement(item, master && master.GetBody() ? AncientUpgrades.BodyName(master.GetBody()) : null, master);
            Icon.tooltipProvider.bodyColor = Color.white;
        }
        public void OnPointerEnter(PointerEventData data) => Refresh();
        public void OnSelect(BaseEventData data) => Refresh();
    }
}
