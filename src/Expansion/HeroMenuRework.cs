/*
 * Reshapes the Character Select screen in place. On the first LateUpdate where the safe area is at
 * least 500 by 400, it finds the native panels, the header navigation and the survivor icon grid.
 * It records their layout through two shared state objects, then adds a run-settings tab, a
 * scrolling vertical tab rail, an action bar and a hero title. Later frames rerun the full
 * arrangement only when the screen is marked dirty, the header count changes or the safe area
 * moves by half a unit or more. Any layout exception, or RestoreAll, calls Restore, which undoes
 * the recorded changes and removes the component.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HG;
using RoR2;
using RoR2.Networking;
using RoR2.Stats;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QualityOfRoR2.Expansion
{
    // Presentation-only Character Select rework. Runtime creates native game
    // objects only, so no hero-menu prefab or embedded resource is shipped.
    // Gameplay settings remain the vanilla RuleBook widgets.
    internal sealed class HeroMenuRework : MonoBehaviour
    {
        /// <summary>
        /// Name of the added settings header. Restore removes every header carrying this name, and
        /// LateUpdate and Restore compare against it to find the current tab.
        /// </summary>
        private const string SettingsHeader = "QoR.RunSettings";
        /// <summary>
        /// Receives every rect, graphic, button and owned object touched by the rework. Restore
        /// hands all of them back in one state.Restore call.
        /// </summary>
        private readonly HeroMenuState state = new HeroMenuState();
        /// <summary>
        /// Kept apart from state for the tab mask and the hero-grid filler elements. Restore clears
        /// it before state.
        /// </summary>
        private readonly LobbyRowState fillerState = new LobbyRowState();
        /// <summary>
        /// Holds the first navigation seen for each selectable. The ContainsKey checks keep the
        /// pre-rework value even when LinkActions or ArrangeHeroes run many times.
        /// </summary>
        private readonly Dictionary<Selectable, Navigation> oldNavigation = new Dictionary<Selectable, Navigation>();
        /// <summary>
        /// Every attached instance, so RestoreAll can reach them. Attach adds to it and OnDestroy
        /// removes from it.
        /// </summary>
        private static readonly List<HeroMenuRework> instances = new List<HeroMenuRework>();
        /// <summary>
        /// Reflection handle to a non-public controller field. It is null if the field does not
        /// exist, and the null-conditional write in OpenInitialDetails then does nothing.
        /// </summary>
        private static readonly FieldInfo rebuildRequested = typeof(CharacterSelectController).GetField("shouldRebuild", BindingFlags.Instance | BindingFlags.NonPublic);
        private CharacterSelectController owner;
        private HGHeaderNavigationController navigation;
        private CharacterSelectBarController bar;
        /// <summary>
        /// Found or created in Initialize. safe is the root every arranged panel is boxed into, and
        /// left, active, headers and content are the native panel chain.
        /// </summary>
        private RectTransform safe, left, active, content, headers, right, heroPanel, actionBar, readySlot;
        private RectTransform settings, readyStatus, back, load, chat, footer, tabViewport, tabContent;
        private HeroTitlePresentation heroTitle;
        private ScrollRect tabScroll;
        private LobbyScrollViewport heroViewport;
        private GridLayoutGroup grid;
        /// <summary>
        /// The grid's original cell, spacing, padding, constraint, axis and alignment, restored in
        /// Restore only if capturedGrid is set.
        /// </summary>
        private Vector2 oldCell, oldSpace;
        private RectOffset oldPadding;
        private GridLayoutGroup.Constraint oldConstraint;
        private int oldConstraintCount;
        private GridLayoutGroup.Axis oldAxis;
        private TextAnchor oldAlign;
        private GameObject settingsButton;
        /// <summary>
        /// dirty starts true so the first initialized frame lays everything out. wasReady mirrors
        /// whether the unready button was active at the last link pass.
        /// </summary>
        private bool initialized, restored, capturedGrid, dirty = true, wasReady, reportedReady;
        private bool detailsOpened, originalDetailsVisible, capturedDetailsVisibility;
        /// <summary>
        /// -1 sentinels. A revealedTab of -1 makes the next RevealTab scroll, and a headerCount of
        /// -1 means tabs were never arranged, so the header-change check in LateUpdate is skipped.
        /// </summary>
        private int revealedTab = -1, headerCount = -1;
        /// <summary>
        /// width and height start at -1 so the first size comparison always differs. nextLoadLookup
        /// is the unscaled time of the next load-button poll.
        /// </summary>
        private float width = -1, height = -1, nextLoadLookup;
        /// <summary>
        /// Tooltips this component added, the only ones Restore destroys.
        /// </summary>
        private readonly List<TooltipProvider> ownedTips = new List<TooltipProvider>();
        private string lastHeaderName;

        /// <summary>
        /// Returns the component already on the controller if there is one, so repeated calls
        /// attach at most one. A missing controller returns null.
        /// </summary>
        internal static HeroMenuRework Attach(CharacterSelectController controller)
        {
            if (!controller) return null;
            HeroMenuRework existing = controller.GetComponent<HeroMenuRework>();
            if (existing) return existing;
            HeroMenuRework created = controller.gameObject.AddComponent<HeroMenuRework>();
            created.owner = controller;
            instances.Add(created);
            return created;
        }

        /// <summary>
        /// Only marks the layout stale. The actual rearrangement waits for the next LateUpdate.
        /// </summary>
        internal void Invalidate() { dirty = true; }

        /// <summary>
        /// Each time the screen is re-enabled, the details panel may be opened again and a full
        /// layout pass runs.
        /// </summary>
        private void OnEnable()
        {
            detailsOpened = false;
            dirty = true;
        }

        /// <summary>
        /// Runs at most once per enable, only after Initialize succeeded. It also waits until the
        /// local user's network user has a survivor preference, returning early and retrying each
        /// frame until then.
        /// </summary>
        private void OpenInitialDetails()
        {
            if (detailsOpened || !initialized) return;
            MPEventSystemLocator locator = owner.GetComponent<MPEventSystemLocator>();
            LocalUser user = locator ? locator.eventSystem?.localUser : null;
            if (user?.userProfile == null || !user.currentNetworkUser || !user.currentNetworkUser.GetSurvivorPreference()) return;
            detailsOpened = true;
            // The panel's original visibility is captured only the first time, so Restore returns
            // it to its pre-rework state rather than to the one this method set.
            if (!capturedDetailsVisibility)
            {
                originalDetailsVisible = owner.activeSurvivorInfoPanel.activeSelf;
                capturedDetailsVisibility = true;
            }
            owner.SetSurvivorInfoPanelActive(true);
            // Re-chooses the header that is already current, after the info panel was activated,
            // and then sets the private rebuild field so the controller rebuilds on its side.
            HGHeaderNavigationController.Header header = navigation.headers[navigation.currentHeaderIndex];
            navigation.ChooseHeader(header.headerName);
            rebuildRequested?.SetValue(owner, true);
            dirty = true;
        }

        /// <summary>
        /// Creates a child rect and registers it as owned, so state.Restore can deal with it at
        /// teardown.
        /// </summary>
        private RectTransform Own(Transform parent, string name)
        {
            RectTransform rect = NativeWidgets.Rect(parent, name);
            state.Own(rect.gameObject);
            return rect;
        }

        /// <summary>
        /// Both anchors go to one point, so sizeDelta is the absolute size. For example, an anchor
        /// and pivot of (1, 0) with a position of (-12, 20) puts the rect's bottom-right corner 12
        /// units left of and 20 above the parent's bottom-right. The rect is saved before any
        /// change and reparented only when its parent differs.
        /// </summary>
        private void Box(RectTransform rect, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 size, Vector2 position)
        {
            if (!rect) return;
            state.Save(rect);
            if (parent && rect.parent != parent) rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
        }

        /// <summary>
        /// Stretches the rect over its parent with inward insets. Right and top are negated, so
        /// Fill(content, active, 12, 8, 12, 8) leaves 12 units on each side and 8 at top and
        /// bottom.
        /// </summary>
        private void Fill(RectTransform rect, Transform parent, float l = 0, float b = 0, float r = 0, float t = 0)
        {
            if (!rect) return;
            state.Save(rect);
            if (parent && rect.parent != parent) rect.SetParent(parent, false);
            rect.pivot = new Vector2(0, 1);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            NativeWidgets.Stretch(rect, 0, 0, 1, 1);
            rect.offsetMin = new Vector2(l, b);
            rect.offsetMax = new Vector2(-r, -t);
        }

        /// <summary>
        /// Returns false, to be retried next frame, until the safe area, the info panel, the
        /// loadout navigation, the bar grid and the right-hand panel all exist and the safe area is
        /// large enough. Once it returns true, LateUpdate never calls it again.
        /// </summary>
        private bool Initialize()
        {
            if (!owner) owner = GetComponent<CharacterSelectController>();
            safe = transform.Find("SafeArea") as RectTransform;
            if (!safe || !owner || !owner.activeSurvivorInfoPanel || safe.rect.width < 500 || safe.rect.height < 400) return false;
            // Picks the header navigation whose headers include the loadout header button, because
            // the controller does not reference it directly.
            navigation = GetComponentsInChildren<HGHeaderNavigationController>(true).FirstOrDefault(n => n.headers != null && n.headers.Any(h => h.headerButton && h.headerButton.gameObject == owner.loadoutHeaderButton));
            bar = GetComponentInChildren<CharacterSelectBarController>(true);
            right = safe.Find("RightHandPanel") as RectTransform;
            if (!navigation || !bar || !bar.iconContainerGrid || !right) return false;
            active = owner.activeSurvivorInfoPanel.transform as RectTransform;
            left = active.parent as RectTransform;
            headers = navigation.transform as RectTransform;
            // The content panel is taken as the parent of the first header that has a root.
            content = navigation.headers.First(h => h.headerRoot).headerRoot.transform.parent as RectTransform;

            // safe is saved before it is stretched, so restoring brings back its original anchors.
            state.Save(safe);
            NativeWidgets.Stretch(safe, 0, 0, 1, 1);
            grid = bar.iconContainerGrid;
            // An existing resize layer must end before its native grid is wrapped.
            // The parent's transform capture then preserves their original size
            // rather than resurrecting and fighting their runtime resize.
            LobbyScrollViewport existingViewport = grid.GetComponentInParent<LobbyScrollViewport>();
            if (existingViewport) existingViewport.Restore();
            heroPanel = grid.transform.parent as RectTransform;
            // Grid values are read only after any earlier viewport was restored. Otherwise an old
            // rework's cell size would be captured as the original.
            oldCell = grid.cellSize;
            oldSpace = grid.spacing;
            oldPadding = grid.padding;
            oldConstraint = grid.constraint;
            oldConstraintCount = grid.constraintCount;
            oldAxis = grid.startAxis;
            oldAlign = grid.childAlignment;
            capturedGrid = true;
            state.Layout(left);
            state.Layout(active);
            state.Layout(headers);
            state.Layout(content);
            state.Layout(heroPanel);
            state.Save((RectTransform)grid.transform);
            MakePanelTransparent();
            // Turns off the grid's automatic cell sizing and layout element, so the fixed cell
            // size set in ArrangeHeroes is not overwritten.
            state.Disable(grid.GetComponent<AdjustGridLayoutCellSize>());
            state.Disable(grid.GetComponent<LayoutElement>());

            actionBar = Own(safe, "QoR lobby actions");
            readySlot = Own(actionBar, "Ready slot");
            RectTransform identity = Own(safe, "QoR hero identity");
            heroTitle = identity.gameObject.AddComponent<HeroTitlePresentation>();
            heroTitle.Initialize(owner, bar);
            // The native survivor name is hidden, and the hero title created above takes over its
            // role.
            state.Disable(owner.survivorName);
            readyStatus = safe.Find("ReadyPanel") as RectTransform;
            back = safe.Find("FooterPanel/NakedButton (Quit)") as RectTransform;
            footer = safe.Find("FooterPanel") as RectTransform;
            chat = safe.Find("ChatboxPanel") as RectTransform;
            AddSettings();
            tabViewport = Own(headers, "QoR tab viewport");
            Fill(tabViewport, headers);
            // A clear Image gives the viewport a raycast target, so drags and wheel input over
            // empty rail space reach the ScrollRect.
            tabViewport.gameObject.AddComponent<Image>().color = Color.clear;
            tabViewport.gameObject.AddComponent<RectMask2D>();
            tabContent = Own(tabViewport, "QoR vertical tabs");
            tabScroll = tabViewport.gameObject.AddComponent<ScrollRect>();
            tabScroll.viewport = tabViewport;
            tabScroll.content = tabContent;
            tabScroll.horizontal = false;
            tabScroll.vertical = true;
            tabScroll.movementType = ScrollRect.MovementType.Clamped;
            tabScroll.scrollSensitivity = 48;
            NativeWidgets.Scrollbar(tabScroll, false, 3);
            heroViewport = LobbyScrollViewport.Attach((RectTransform)grid.transform, true, 176);
            // A failed wrap throws. LateUpdate catches the exception and restores everything set
            // up so far.
            if (!heroViewport) throw new InvalidOperationException("Native hero grid cannot be wrapped.");
            // The size fitter is disabled because ArrangeHeroes sets the grid's width explicitly.
            state.Disable(grid.GetComponent<ContentSizeFitter>());
            initialized = true;
            dirty = true;
            return true;
        }

        /// <summary>
        /// Disables backgrounds through state rather than destroying them, so Restore can bring
        /// them back.
        /// </summary>
        private void MakePanelTransparent()
        {
            state.Disable(left.GetComponent<Graphic>());
            state.Disable(active.GetComponent<Graphic>());
            state.Disable(content.GetComponent<Graphic>());
            state.Disable(headers.GetComponent<Graphic>());
            foreach(string name in new[]{"BlurPanel","BorderImage"})
                state.Disable(left.Find(name)?.GetComponent<Graphic>());
        }

        /// <summary>
        /// Builds the settings tab by cloning the loadout header button and registering a new
        /// header whose root holds the vanilla right-hand rule panel. The clone is owned, so
        /// teardown can remove it.
        /// </summary>
        private void AddSettings()
        {
            HGHeaderNavigationController.Header model = navigation.headers.First(h => h.headerButton && h.headerButton.gameObject == owner.loadoutHeaderButton);
            settings = Own(content, "QoR run settings");
            Fill(settings, content);
            settings.gameObject.SetActive(false);
            state.Save(right);
            // right is saved before the move, so Restore can return it to its native parent.
            right.SetParent(settings, false);
            settingsButton = Instantiate(model.headerButton.gameObject, headers, false);
            state.Own(settingsButton);
            settingsButton.name = "QoR settings tab";
            if (navigation.headerHighlightObject)
            {
                Transform copied = settingsButton.transform.Find(navigation.headerHighlightObject.name);
                // Deactivated first because Destroy only takes effect at the end of the frame, and
                // the highlight should not show until then.
                if (copied) { copied.gameObject.SetActive(false); Destroy(copied.gameObject); }
            }
            // Disabled so localization does not replace the fixed label set below.
            foreach (LanguageTextMeshController language in settingsButton.GetComponentsInChildren<LanguageTextMeshController>(true)) language.enabled = false;
            foreach (ViewableTag tag in settingsButton.GetComponentsInChildren<ViewableTag>(true)) Destroy(tag);
            MPButton button = settingsButton.GetComponent<MPButton>();
            button.interactable = true;
            settingsButton.SetActive(true);
            // A fresh event drops the listeners copied from the loadout button, so clicking this
            // tab does not also act as the loadout header.
            button.onClick = new Button.ButtonClickedEvent();
            TMPro.TextMeshProUGUI label = settingsButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            label.text = "Run settings";
            // Appended at the end of the header list, which makes it the last tab in the rail.
            navigation.headers.Add(new HGHeaderNavigationController.Header
            {
                headerName = SettingsHeader,
                headerButton = button,
                tmpHeaderText = label,
                headerRoot = settings.gameObject,
                AreConsolePlatformsSupported = true,
                isPrimaryPlayerOnly = model.isPrimaryPlayerOnly
            });
            button.onClick.AddListener(() => navigation.ChooseHeader(SettingsHeader));
        }

        /// <summary>
        /// Stacks every header button down a vertical rail. Each tab is sized tabLength by TabWidth
        /// and rotated 90 degrees, so it stands tabLength tall. With a tabLength of 100, tab 0
        /// centres at y -58 and tab 1 at -166, with 8 units between tabs.
        /// </summary>
        private void ArrangeTabs(float available)
        {
            float tabLength = HeroMenuLayout.TabLength(navigation.headers.Count, available);
            Box(tabContent, tabViewport, Vector2.up, Vector2.up, new Vector2(HeroMenuLayout.RailWidth, HeroMenuLayout.TabStackHeight(navigation.headers.Count, available)), Vector2.zero);
            for (int i = 0; i < navigation.headers.Count; ++i)
            {
                HGHeaderNavigationController.Header header = navigation.headers[i];
                if (!header.headerButton) continue;
                RectTransform tab = (RectTransform)header.headerButton.transform;
                // The tab is saved with its original parent, headers, before Box moves it into the
                // scroll content.
                state.Save(tab, headers);
                state.Layout(tab);
                Box(tab, tabContent, new Vector2(.5f, 1), new Vector2(.5f, .5f), new Vector2(tabLength, HeroMenuLayout.TabWidth), new Vector2(-2, -8 - tabLength * .5f - i * (tabLength + 8)));
                tab.localRotation = Quaternion.Euler(0, 0, 90);
                state.Button(header.headerButton);
                if (header.headerRoot) Fill((RectTransform)header.headerRoot.transform, content);
            }
            // Disables glyph graphics left directly under the header object, which the rotated
            // rail no longer uses.
            foreach (Transform child in headers)
                if (child.name.StartsWith("GenericGlyph", StringComparison.Ordinal))
                    foreach (Graphic graphic in child.GetComponentsInChildren<Graphic>(true)) state.Disable(graphic);
            // Stored so LateUpdate can detect headers added or removed later. revealedTab is reset
            // so the next RevealTab scrolls again.
            headerCount = navigation.headers.Count;
            fillerState.Mask(tabContent);
            revealedTab = -1;
        }

        /// <summary>
        /// Scrolls the rail only when the selected header index changed. It measures the selected
        /// button in viewport space and shifts the content by the overflow. For example, with a
        /// 300-high viewport, 500-high content and a button 40 below the bottom edge, y grows by 40
        /// and is clamped to between 0 and 200.
        /// </summary>
        private void RevealTab()
        {
            if (!tabScroll || navigation.currentHeaderIndex == revealedTab || navigation.currentHeaderIndex < 0 || navigation.currentHeaderIndex >= navigation.headers.Count) return;
            revealedTab = navigation.currentHeaderIndex;
            MPButton button = navigation.headers[revealedTab].headerButton;
            if (!button) return;
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(tabViewport, button.transform);
            Vector2 position = tabContent.anchoredPosition;
            if (bounds.max.y > tabViewport.rect.yMax) position.y -= bounds.max.y - tabViewport.rect.yMax;
            else if (bounds.min.y < tabViewport.rect.yMin) position.y += tabViewport.rect.yMin - bounds.min.y;
            position.y = Mathf.Clamp(position.y, 0, Mathf.Max(0, tabContent.rect.height - tabViewport.rect.height));
            tabScroll.StopMovement();
            tabContent.anchoredPosition = position;
        }

        /// <summary>
        /// Callable from outside the class. It does nothing once the rework has been restored, and
        /// its tints go through state so they can be undone.
        /// </summary>
        internal void StyleCategory(RuleCategoryController category)
        {
            if (restored || !category) return;
            foreach (Image image in category.headerColorImages) state.Tint(image, new Color(.20f, .23f, .26f, 1));
            if (category.editCategoryButtonObject) state.Button(category.editCategoryButtonObject.GetComponent<MPButton>());
        }

        /// <summary>
        /// Fits the vanilla rule widgets inside the settings tab. The rule list's top inset of 56
        /// leaves room under the 44-high misc panel pinned at the top.
        /// </summary>
        private void ArrangeRules()
        {
            Fill(right, settings, 10, 8, 10, 8);
            RectTransform rules = right.Find("RuleVerticalLayout") as RectTransform;
            RectTransform misc = right.Find("MiscPanel") as RectTransform;
            if (misc) Box(misc, right, Vector2.up, Vector2.up, new Vector2(right.rect.width, 44), Vector2.zero);

            if (rules)
            {
                state.Layout(rules);
                Fill(rules, right, 0, 0, 0, 56);
                RectTransform viewer = rules.Find("RuleBookViewerVertical") as RectTransform;
                if (viewer) Fill(viewer, rules, 0, 28, 12, 0);
                RectTransform force = rules.Find("ForceGoPanel") as RectTransform;
                if (force) Box(force, rules, Vector2.zero, Vector2.zero, new Vector2(360, 24), Vector2.zero);
                foreach (string name in new[]{"BlurPanel","BorderImage"}) state.Disable(rules.Find(name)?.GetComponent<Graphic>());
                // Only buttons whose names contain Header or Category get the rework button style.
                foreach (HGButton button in rules.GetComponentsInChildren<HGButton>(true))
                    if (button.name.IndexOf("Header", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        button.name.IndexOf("Category", StringComparison.OrdinalIgnoreCase) >= 0) state.Button(button);
                foreach (RuleCategoryController category in rules.GetComponentsInChildren<RuleCategoryController>(true)) StyleCategory(category);
            }

            RectTransform description = right.Find("RuleLayoutActive (Layer: Tertiary)/DescriptionPanel") as RectTransform;
            // Anchored to the parent's top-right with a top-left pivot, so the description opens
            // outside the panel, 16 to the right and 40 down.
            if (description) Box(description, description.parent, Vector2.one, new Vector2(0, 1), new Vector2(360, 0), new Vector2(16, -40));
            RectTransform popout = right.Find("PopoutPanelContainer") as RectTransform;
            // Anchored at the right-middle with a left pivot, so the popout sits beside the rules
            // panel.
            if (popout) Box(popout, right, new Vector2(1, .5f), new Vector2(0, .5f), new Vector2(620, 620), new Vector2(16, 0));
        }

        /// <summary>
        /// Turns a text button into a square icon button. The first text is read as the tooltip
        /// title before all texts are disabled. The icon-child check means repeated layout passes
        /// add the backdrop, glyph and tooltip only once.
        /// </summary>
        private void IconAction(RectTransform rect, bool isLoad)
        {
            if (!rect) return;
            MPButton button = rect.GetComponent<MPButton>();
            if (!button) return;
            string tipTitle = rect.GetComponentInChildren<TMPro.TextMeshProUGUI>(true)?.text;
            foreach (TMPro.TextMeshProUGUI text in rect.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)) state.Disable(text);
            if (!rect.Find("QoR action icon"))
            {
                RectTransform background = Own(rect, "QoR action background");
                Fill(background, rect);
                background.SetAsFirstSibling();
                Image backdrop = background.gameObject.AddComponent<Image>();
                backdrop.raycastTarget = true;
                // Copies the sprite and type of the first header button's Image, so the icon
                // buttons match the tab style.
                Image style = navigation.headers.FirstOrDefault(h => h.headerButton)?.headerButton.targetGraphic as Image;
                if (style)
                {
                    backdrop.sprite = style.sprite;
                    backdrop.type = style.type;
                }
                state.Target(button, backdrop);
                RectTransform iconRect = Own(rect, "QoR action icon");
                Fill(iconRect, rect, 14, 14, 14, 14);
                HeroActionGlyph glyph = iconRect.gameObject.AddComponent<HeroActionGlyph>();
                glyph.Load = isLoad;
                glyph.color = Color.white;
                glyph.raycastTarget = false;
                // A tooltip is added only when none exists. Only the ones added here are tracked
                // for removal.
                if (!rect.GetComponent<TooltipProvider>())
                {
                    TooltipProvider tip = rect.gameObject.AddComponent<TooltipProvider>();
                    ownedTips.Add(tip);
                    tip.overrideTitleText = string.IsNullOrEmpty(tipTitle) ? (isLoad ? "Load run" : "Back") : tipTitle;
                    tip.overrideBodyText = isLoad ? "Load your saved run." : "Return to the previous menu.";
                }
            }
            state.Button(button);
        }

        /// <summary>
        /// Sets explicit left, right and down targets. The up target stays as it was. The
        /// first-seen navigation is recorded for Restore.
        /// </summary>
        private void LinkAction(MPButton button, Selectable leftButton, Selectable rightButton, Selectable downButton)
        {
            if (!button) return;
            if (!oldNavigation.ContainsKey(button)) oldNavigation[button] = button.navigation;
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = leftButton;
            navigation.selectOnRight = rightButton;
            navigation.selectOnDown = downButton;
            button.navigation = navigation;
        }

        /// <summary>
        /// Links back, load and whichever ready button is visible. When load is absent, back's
        /// right target falls back to the ready button, and the ready buttons' left target falls
        /// back to back.
        /// </summary>
        private void LinkActions()
        {
            MPButton ready = owner.unreadyButton.gameObject.activeSelf ? owner.unreadyButton : owner.readyButton;
            MPButton previous = back ? back.GetComponent<MPButton>() : null;
            MPButton next = load ? load.GetComponent<MPButton>() : null;
            HGButton host = bar.pickedIcon ? bar.pickedIcon.hgButton : null;
            LinkAction(previous, ready, next ? next : ready, host);
            LinkAction(next, previous, ready, host);
            LinkAction(owner.readyButton, next ? next : previous, previous, host);
            LinkAction(owner.unreadyButton, next ? next : previous, previous, host);
            // Recorded so LateUpdate relinks as soon as the ready and unready buttons swap
            // visibility.
            wasReady = owner.unreadyButton.gameObject.activeSelf;
        }

        private void ArrangeActions(float ribbon)
        {
            // The 376-wide bar holds back at x 0, load at x 76 (64 plus a 12 gap) and the 220-wide
            // ready slot at the right edge. It sits 12 above the hero ribbon.
            Box(actionBar, safe, new Vector2(1, 0), new Vector2(1, 0), new Vector2(376, 68), new Vector2(-12, ribbon + 12));
            Box(readySlot, actionBar, Vector2.one, Vector2.one, new Vector2(220, 64), Vector2.zero);
            Box((RectTransform)owner.readyButton.transform, readySlot, Vector2.one, Vector2.one, new Vector2(220, 64), Vector2.zero);
            Box((RectTransform)owner.unreadyButton.transform, readySlot, Vector2.one, Vector2.one, new Vector2(220, 64), Vector2.zero);
            // The load button may appear later. It is looked up here, and LateUpdate polls for it
            // every half second until it is found.
            if (!load) load = safe.Find("FooterPanel/[ProperSave] Load") as RectTransform;
            Box(back, actionBar, new Vector2(0, 1), new Vector2(0, 1), new Vector2(64, 64), Vector2.zero);
            IconAction(back, false);
            Box(load, actionBar, new Vector2(0, 1), new Vector2(0, 1), new Vector2(64, 64), new Vector2(76, 0));
            IconAction(load, true);
            // At ribbon plus 88, just above the 68-high action bar and its 12 offset.
            if (readyStatus) Box(readyStatus, safe, new Vector2(1, 0), new Vector2(1, 0), new Vector2(300, 0), new Vector2(-12, ribbon + 88));
            if (footer) Box(footer, safe, new Vector2(1, 1), new Vector2(1, 1), new Vector2(340, 28), new Vector2(-12, -12));
            LinkActions();
        }

        /// <summary>
        /// Lays the icons out in a fixed number of rows that grow sideways inside the scroll
        /// viewport, then rebuilds explicit navigation. Row count and content width come from the
        /// icon count, including inactive icons, but navigation uses only active icons.
        /// </summary>
        private void ArrangeHeroes(float ribbon)
        {
            int count = grid.GetComponentsInChildren<SurvivorIconController>(true).Count(i => i.survivorDef);
            int rows = HeroMenuLayout.HeroRows(count, safe.rect.width);
            grid.cellSize = new Vector2(HeroMenuLayout.CellWidth, HeroMenuLayout.CellHeight);
            grid.spacing = new Vector2(HeroMenuLayout.Gap, HeroMenuLayout.Gap);
            grid.padding = new RectOffset(6, 6, 8, 12);
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
            grid.constraintCount = rows;
            grid.childAlignment = TextAnchor.UpperLeft;
            Fill(heroPanel, safe);
            heroPanel.anchorMax = new Vector2(1, 0);
            heroPanel.pivot = Vector2.zero;
            heroPanel.sizeDelta = new Vector2(0, ribbon);
            heroPanel.anchoredPosition = Vector2.zero;
            Fill((RectTransform)heroViewport.transform, heroPanel, 6, 4, 6, 4);
            heroViewport.Scroll.scrollSensitivity = HeroMenuLayout.HeroWheelSensitivity;
            ((RectTransform)grid.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, HeroMenuLayout.HeroContentWidth(count, safe.rect.width));
            // Non-icon children are excluded from layout and their graphics disabled, so they take
            // no grid cells.
            foreach (Transform child in grid.transform)
                if (!child.GetComponent<SurvivorIconController>())
                {
                    if (child is RectTransform rect) { LayoutElement element = fillerState.Element(rect); element.enabled = true; element.ignoreLayout = true; }
                    foreach (Graphic graphic in child.GetComponentsInChildren<Graphic>(true)) state.Disable(graphic);
                }
            // The rebuild happens before navigation and Reveal, so icon positions are current.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)grid.transform);
            heroViewport.ClipSelectionCanvases();
            SurvivorIconController[] icons = grid.GetComponentsInChildren<SurvivorIconController>(false)
                .Where(i => i.survivorDef && i.hgButton).ToArray();
            // Rows are filled left to right. With 7 icons in 2 rows, columnsNow is 4, so the
            // second row holds icons 4 to 6.
            int columnsNow = Mathf.CeilToInt(icons.Length / (float)rows);
            for (int i = 0; i < icons.Length; ++i)
            {
                HGButton button = icons[i].hgButton;
                if (!oldNavigation.ContainsKey(button)) oldNavigation[button] = button.navigation;
                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // Icons fill rows of columnsNow cells. With 10 icons in 2 rows, columnsNow is 5 and
                // icon 7 gets a row start of 5 and a row end of 9.
                int rowStart = i / columnsNow * columnsNow;
                int rowEnd = Math.Min(rowStart + columnsNow, icons.Length) - 1;
                // Left and right wrap within the icon's own row. Up from the first row goes to the
                // visible ready button. Down from the last row stays on the same icon.
                navigation.selectOnLeft = icons[i > rowStart ? i - 1 : rowEnd].hgButton;
                navigation.selectOnRight = icons[i < rowEnd ? i + 1 : rowStart].hgButton;
                navigation.selectOnUp = i >= columnsNow ? icons[i - columnsNow].hgButton : owner.unreadyButton.gameObject.activeSelf ? owner.unreadyButton : owner.readyButton;
                navigation.selectOnDown = i + columnsNow < icons.Length ? icons[i + columnsNow].hgButton : button;
                button.navigation = navigation;
            }
            // Scrolls the ribbon so the selected survivor is in view.
            if (bar.pickedIcon) heroViewport.Reveal((RectTransform)bar.pickedIcon.transform);
        }

        /// <summary>
        /// Each frame checks the header state, opening details, ready relinks and the load poll.
        /// The full layout pass runs only when something changed.
        /// </summary>
        private void LateUpdate()
        {
            if (restored) return;
            try
            {
                if (!initialized && !Initialize()) return;
                // When the header count changes, the tab that was last selected is chosen again by
                // name, so the current index does not jump to another tab.
                if (headerCount >= 0 && headerCount != navigation.headers.Count && lastHeaderName != null &&
                    navigation.headers.Any(h => h.headerName == lastHeaderName))
                    navigation.ChooseHeader(lastHeaderName);
                // Guards against a stale index, for example after a header was removed.
                if (navigation.currentHeaderIndex < 0 || navigation.currentHeaderIndex >= navigation.headers.Count)
                    navigation.ChooseFirstHeader();
                if (navigation.headers.Count == 0) return;
                OpenInitialDetails();
                if (navigation.headers.Count > 0)
                    lastHeaderName = navigation.headers[navigation.currentHeaderIndex].headerName;
                if (wasReady != owner.unreadyButton.gameObject.activeSelf) LinkActions();
                RevealTab();
                if (!load && Time.unscaledTime > nextLoadLookup)
                {
                    nextLoadLookup = Time.unscaledTime + .5f;
                    if (safe.Find("FooterPanel/[ProperSave] Load")) dirty = true;
                }
                // Skips the pass when nothing is dirty, the header count matches and the size
                // moved less than half a unit.
                if (!dirty && headerCount == navigation.headers.Count && Mathf.Abs(width - safe.rect.width) < .5f && Mathf.Abs(height - safe.rect.height) < .5f) return;
                width = safe.rect.width; height = safe.rect.height;
                // dirty stays set when the area is too small, so the pass retries each frame until
                // it fits.
                if (width < 500 || height < 400) return;
                dirty = false;
                int count = grid.GetComponentsInChildren<SurvivorIconController>(true).Count(i => i.survivorDef);
                float ribbon = HeroMenuLayout.RibbonHeight(count, width);
                // The panel never exceeds the safe width minus 24.
                float panel = Math.Min(width - 24, HeroMenuLayout.PanelWidth(width));
                float menuHeight = HeroMenuLayout.MenuHeight(navigation.headers.Count, height, ribbon);
                float top = HeroMenuLayout.MenuTop(height);
                // The bottom is placed at top minus menuHeight, so the panel's top edge lands at
                // MenuTop. The rail beside it starts at x 4, and the panel at x 82.
                Box(left, safe, Vector2.zero, Vector2.zero, new Vector2(panel, menuHeight), new Vector2(82, top - menuHeight));
                Fill(active, left);
                Box(headers, safe, Vector2.zero, Vector2.zero, new Vector2(HeroMenuLayout.RailWidth, menuHeight), new Vector2(4, top - menuHeight));
                Fill(content, active, 12, 8, 12, 8);
                Box((RectTransform)heroTitle.transform, safe, Vector2.zero, Vector2.zero,
                    new Vector2(Math.Max(160, width - 424), 68), new Vector2(16, ribbon + 12));
                // Tabs come first because the rules and the actions rely on headers and button
                // positions already being set.
                ArrangeTabs(menuHeight); ArrangeRules(); ArrangeHeroes(ribbon); ArrangeActions(ribbon);
                if (!reportedReady)
                {
                    reportedReady = true;
                    Debug.Log("[QualityOfRoR2] Hero menu ready: " + count + " survivors; finite ribbon width " + ((RectTransform)grid.transform).rect.width + ".");
                }
                // Called again because ArrangeTabs reset revealedTab to -1.
                RevealTab();
                if (chat) Box(chat, safe, new Vector2(1, 0), new Vector2(1, 0), new Vector2(340, 148), new Vector2(-12, ribbon + 172));
            }
            catch (Exception e) { Debug.LogWarning("[QualityOfRoR2] Hero menu rework restored after layout failure: " + e); Restore(); }
        }

        /// <summary>
        /// Iterates a copy, so changes to instances during the loop cannot disturb it.
        /// </summary>
        internal static void RestoreAll() { foreach (HeroMenuRework rework in instances.ToArray()) if (rework) rework.Restore(); }

        /// <summary>
        /// Undoes everything in order: the settings header is removed first, the hero viewport
        /// before the grid values, then navigation, tooltips, filler and shared state, and the
        /// details panel. The restored flag makes repeat calls and later LateUpdates do nothing.
        /// </summary>
        private void Restore()
        {
            if (restored) return;
            restored = true;
            if (navigation && settings)
            {
                bool wasActive = navigation.currentHeaderIndex >= 0 && navigation.currentHeaderIndex < navigation.headers.Count && navigation.headers[navigation.currentHeaderIndex].headerName == SettingsHeader;
                navigation.headers.RemoveAll(h => h.headerName == SettingsHeader);
                // The first header is chosen if the settings tab was current or the index now
                // points past the list.
                if (wasActive || navigation.currentHeaderIndex >= navigation.headers.Count) navigation.ChooseFirstHeader();
            }
            if (heroViewport) heroViewport.Restore();
            if (grid && capturedGrid)
            {
                grid.cellSize = oldCell; grid.spacing = oldSpace; grid.padding = oldPadding;
                grid.constraint = oldConstraint; grid.constraintCount = oldConstraintCount;
                grid.startAxis = oldAxis; grid.childAlignment = oldAlign;
            }
            foreach (KeyValuePair<Selectable, Navigation> pair in oldNavigation) if (pair.Key) pair.Key.navigation = pair.Value;
            foreach (TooltipProvider tip in ownedTips) if (tip) Destroy(tip);
            fillerState.Restore();
            state.Restore();
            if (owner && capturedDetailsVisibility) owner.SetSurvivorInfoPanelActive(originalDetailsVisible);
            // The component removes itself, and OnDestroy then drops it from instances.
            Destroy(this);
        }

        private void OnDestroy() { instances.Remove(this); }
    }
}
