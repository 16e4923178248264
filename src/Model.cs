/*
 * Supplies the pieces behind several game conveniences: pure predicates for when sprinting, hiding
 * an opened chest and reviving apply, a gate against overlapping restarts, UI components for a
 * restart button, and a persisted store of per-mode run choices. OpenedChestVisual feeds its own
 * state into FeatureRules.HideChest four times a second and reads its switches from
 * QualityPlugin.Instance, so chests follow setting changes without being registered again.
 * NativeMenuButton builds a button styled after an existing menu button, and RestartMenuButton
 * keeps its interactable flag in step with host and run state. SelectionStore loads once when
 * constructed, collects changes through Remember and writes only when Flush finds them dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using RoR2;
using RoR2.UI;
using RoR2.ConVar;

namespace QualityOfRoR2 {
    internal static class FeatureRules {
        /// <summary>
        /// True only when every condition allows it: the feature is on, and the character is alive,
        /// may act and is moving, with no walk key, flying controls or blocking skill; any single
        /// failing flag vetoes it.
        /// </summary>
        internal static bool Sprint(bool enabled, bool alive, bool controlAllowed, bool moving,
                                    bool walkHeld, bool flyingControls, bool blockingSkill)
            => enabled && alive && controlAllowed && moving && !walkHeld && !flyingControls && !blockingSkill;

        /// <summary>
        /// The test is inclusive: with a delay of 0.75, 0.5 seconds elapsed gives false and 0.75
        /// gives true, provided the chest is opened and no longer purchasable.
        /// </summary>
        internal static bool HideChest(bool enabled, bool opened, bool available,
                                       float elapsed, float delay)
            => enabled && opened && !available && elapsed >= delay;

        /// <summary>
        /// All four must hold: a connected teammate who is dead, has no extra life about to trigger
        /// and has no lives left.
        /// </summary>
        internal static bool Revive(bool connectedTeammate, bool alive, bool extraLifePending, bool deadAndOutOfLives)
            => connectedTeammate && !alive && !extraLifePending && deadAndOutOfLives;
    }

    /// <summary>
    /// Lets one restart proceed at a time: TryBegin claims the gate and Finish releases it, so if
    /// Finish is never called, every later TryBegin returns false.
    /// </summary>
    internal sealed class RestartGate {
        internal bool Pending { get; private set; }
        internal bool TryBegin(bool host, bool hasRun, bool transitioning, bool supportedMode) {
            // Pending is checked first, so a second request fails while one is in flight even when
            // every other condition holds.
            if (Pending || !host || !hasRun || transitioning || !supportedMode) return false;
            Pending = true; return true;
        }
        internal void Finish() => Pending = false;
    }

    internal sealed class NativeMenuButton : MonoBehaviour {
        /// <summary>
        /// The template's transform and original offsets, put back in OnDestroy when reserved is
        /// set.
        /// </summary>
        RectTransform source;
        Vector2 oldMin, oldMax;
        bool reserved;

        /// <summary>
        /// The new object takes the template's sibling index, which pushes the template one place
        /// later, and it copies the template's anchors, size, position, sprite, transition and
        /// colors.
        /// </summary>
        internal static MPButton Create(MPButton template, string title, UnityEngine.Events.UnityAction click) {
            var source = (RectTransform)template.transform;
            var root = new GameObject("QualityOfRoR2.QuickRestart", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(source.parent, false);
            rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot; rect.sizeDelta = source.sizeDelta;
            rect.anchoredPosition = source.anchoredPosition;
            rect.SetSiblingIndex(source.GetSiblingIndex());

            var button = root.AddComponent<NativeMenuButton>();
            if (!source.parent.GetComponent<LayoutGroup>()) {
                // Keep the native grid unchanged: split the occupied column between pixel-equal controls.
                button.source = source; button.oldMin = source.offsetMin; button.oldMax = source.offsetMax;
                button.reserved = true;
                // Each control gives up half the width plus 4: for a 200-wide template the shift
                // is 104, so both end up 96 wide with an 8-unit gap between them.
                float shift = source.rect.width * 0.5f + 4f;
                rect.offsetMax -= Vector2.right * shift; source.offsetMin += Vector2.right * shift;
            } else {
                // Under a layout group, the group places the button, so only a preferred size is
                // given; the height falls back to at least 40 when the template sets none.
                var layout = template.GetComponent<LayoutElement>(); var item = root.AddComponent<LayoutElement>();
                item.preferredWidth = layout ? layout.preferredWidth : source.rect.width;
                item.preferredHeight = layout && layout.preferredHeight > 0f ? layout.preferredHeight : Mathf.Max(40f, source.rect.height);
            }

            var image = root.AddComponent<Image>();
            if (template.image) {
                image.sprite = template.image.sprite; image.material = template.image.material;
                image.type = template.image.type; image.color = template.image.color;
                image.pixelsPerUnitMultiplier = template.image.pixelsPerUnitMultiplier;
            }
            var action = root.AddComponent<MPButton>();
            action.targetGraphic = image; action.transition = template.transition; action.colors = template.colors;
            action.spriteState = template.spriteState;
            action.onClick.AddListener(click);

            var textObject = new GameObject("Label", typeof(RectTransform));
            var textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 2f); textRect.offsetMax = new Vector2(-8f, -2f);
            var prototype = template.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            var text = textObject.AddComponent<HGTextMeshProUGUI>();
            text.text = title; text.alignment = TMPro.TextAlignmentOptions.Center;
            // The font falls back in order: the current language font, then the template label's
            // font, then the TextMeshPro default.
            text.font = HGTextMeshProUGUI.defaultLanguageFont
                ? HGTextMeshProUGUI.defaultLanguageFont
                : prototype ? prototype.font : TMPro.TMP_Settings.defaultFontAsset;
            text.fontSize = prototype ? prototype.fontSize : 24f;
            // Auto-sizing can only shrink the label, from the template's size down to 12, so long
            // titles fit inside the 8-unit side margins.
            text.enableAutoSizing = true; text.fontSizeMin = 12; text.fontSizeMax = text.fontSize;
            // The label ignores raycasts so that clicks reach the button's Image.
            text.raycastTarget = false;
            LayoutRebuilder.MarkLayoutForRebuild(source.parent as RectTransform);
            return action;
        }

        void OnDestroy() {
            // The template gets its offsets back only if this button took space from it and the
            // template still exists.
            if (reserved && source) { source.offsetMin = oldMin; source.offsetMax = oldMax; }
        }
    }

    internal sealed class OpenedChestVisual : MonoBehaviour {
        /// <summary>
        /// These maps record each child component's enabled or playing state before hiding, so
        /// Restore puts back exactly what was there.
        /// </summary>
        readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        readonly Dictionary<Animator, bool> animators = new Dictionary<Animator, bool>();
        readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
        readonly Dictionary<ParticleSystem, bool> particles = new Dictionary<ParticleSystem, bool>();
        EntityStateMachine machine; PurchaseInteraction purchase; float openedAt, nextCheck; bool hidden;

        /// <summary>
        /// Matches barrel-style opened states by type and the roulette chest's nested Opened state
        /// by full type name; a null state yields false.
        /// </summary>
        internal static bool IsOpened(EntityStates.EntityState state)
            => state is EntityStates.Barrel.Opened || state?.GetType().FullName == "RoR2.RouletteChestController+Opened";

        internal void Opened(EntityStateMachine source) {
            machine = source; purchase = GetComponent<PurchaseInteraction>();
            // Unscaled time keeps the hide delay in real seconds even when game time is slowed or
            // paused.
            openedAt = Time.unscaledTime;
        }

        void Update() {
            // Limits the checks to four per second of real time.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            var plugin = QualityPlugin.Instance;
            bool opened = machine && IsOpened(machine.state);
            bool available = purchase && purchase.available;
            // Without a plugin instance the feature counts as off and the delay falls back to
            // 0.75; a chest that becomes purchasable again, or a disabled feature, makes
            // shouldHide false and brings the chest back.
            bool shouldHide = FeatureRules.HideChest(plugin && plugin.isActiveAndEnabled && plugin.ChestFeature,
                                                     opened, available, Time.unscaledTime - openedAt,
                                                     plugin ? plugin.ChestDelay.Value : .75f);
            // The hidden flag makes Hide and Restore run once per change rather than on every
            // check.
            if (shouldHide && !hidden) Hide(); else if (!shouldHide && hidden) Restore();
        }

        void Hide() {
            hidden = true;
            // The search includes inactive children, so objects that are switched on later also
            // have their recorded state restored.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (renderer) { renderers[renderer] = renderer.enabled; renderer.enabled = false; }
            foreach (var animator in GetComponentsInChildren<Animator>(true))
                if (animator) { animators[animator] = animator.enabled; animator.enabled = false; }
            // Leave colliders that belong to a pickup enabled.
            foreach (var collider in GetComponentsInChildren<Collider>(true))
                if (collider && !collider.GetComponentInParent<GenericPickupController>()) {
                    colliders[collider] = collider.enabled; collider.enabled = false;
                }
            foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
                if (particle) { particles[particle] = particle.isPlaying; particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
        }

        void Restore() {
            hidden = false;
            // Components destroyed in the meantime compare false in Unity and are skipped.
            foreach (var pair in renderers) if (pair.Key) pair.Key.enabled = pair.Value;
            foreach (var pair in animators) if (pair.Key) pair.Key.enabled = pair.Value;
            foreach (var pair in colliders) if (pair.Key) pair.Key.enabled = pair.Value;
            foreach (var pair in particles) if (pair.Key && pair.Value) pair.Key.Play(false);
            // Clearing the maps lets the next Hide record fresh state.
            renderers.Clear(); animators.Clear(); colliders.Clear(); particles.Clear();
        }

        /// <summary>
        /// Puts back the state of the chest's components if this component is removed while the
        /// chest is hidden.
        /// </summary>
        void OnDestroy() { if (hidden) Restore(); }
    }

    internal sealed class RestartMenuButton : MonoBehaviour {
        internal MPButton Button;
        void Update() {
            // Checked every frame: the button works only with the restart setting on, on the host,
            // during a run, and not while a scene exit is under way unless the run is already over
            // on the server.
            if (Button) Button.interactable = QualityPlugin.Instance
                && QualityPlugin.Instance.QuickRestart.Value && NetworkServer.active && Run.instance
                && (!SceneExitController.isRunning || Run.instance.isGameOverServer);
        }
    }

    [Serializable] internal sealed class SavedChoice { public string rule, choice; }
    [Serializable] internal sealed class SavedMode { public string mode; public List<SavedChoice> choices = new List<SavedChoice>(); }
    /// <summary>
    /// New documents start at version 2; Read accepts only versions 1 and 2 and upgrades 1 to 2.
    /// </summary>
    [Serializable] internal sealed class SelectionDocument { public int version = 2; public List<SavedMode> modes = new List<SavedMode>(); }

    /// <summary>
    /// Keeps one list of difficulty and artifact choices per game mode; protectedFile blocks every
    /// write once an unsupported version is read, and damagedPrimary makes the next save copy the
    /// unreadable main file aside first.
    /// </summary>
    internal sealed class SelectionStore {
        internal readonly string Path;
        internal SelectionDocument Document { get; private set; }
        internal bool Dirty { get; private set; }
        bool protectedFile;
        bool damagedPrimary;
        internal const string NeutralChoice = "@neutral";
        /// <summary>
        /// Only Difficulty and rules with the Artifacts. prefix are stored; a null rule is
        /// rejected.
        /// </summary>
        internal static bool Relevant(string rule) => rule == "Difficulty" || (rule != null && rule.StartsWith("Artifacts.", StringComparison.Ordinal));
        internal static string ProfileDirectory(string profile) {
            using (var sha = SHA256.Create()) {
                // The 32-byte hash gives 64 hex digits once the dashes are removed; the first 24,
                // lowercased, name the folder, so each profile name maps to a fixed per-user
                // directory.
                string id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile)))
                    .Replace("-", "").Substring(0, 24).ToLowerInvariant();
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Belnelin", "QualityOfRoR2", id);
            }
        }

        internal SelectionStore(string directory) {
            Path = System.IO.Path.Combine(directory, "RunPreferences.json");
            // Falls back to the backup, and then to an empty document, when a file is missing or
            // fails to read.
            Document = Read(Path) ?? Read(Path + ".bak") ?? new SelectionDocument();
        }

        SelectionDocument Read(string file) {
            if (!File.Exists(file)) return null;
            try {
                string json = File.ReadAllText(file);
                var document = JsonUtility.FromJson<SelectionDocument>(json);
                // An unsupported version sets protectedFile before throwing, which stops Remember
                // and Flush, so that file is never overwritten.
                if (document != null && document.version != 1 && document.version != 2) {
                    protectedFile = true;
                    throw new InvalidDataException("Unsupported preferences version; original file preserved.");
                }
                // JsonUtility otherwise returns an empty-looking default for malformed JSON.
                if (document?.modes == null || !json.Contains("\"modes\"")) throw new InvalidDataException("Incomplete preferences document.");
                // Drops null or unnamed modes and keeps the first of any duplicates; the choices
                // are then cut down to relevant rules with a value, again keeping the first per
                // rule.
                document.modes = document.modes.Where(m => m != null && !string.IsNullOrEmpty(m.mode))
                    .GroupBy(m => m.mode).Select(g => g.First()).ToList();
                foreach (var mode in document.modes)
                    mode.choices = (mode.choices ?? new List<SavedChoice>())
                        .Where(c => c != null && Relevant(c.rule) && !string.IsNullOrEmpty(c.choice))
                        .GroupBy(c => c.rule).Select(g => g.First()).ToList();
                // Version-1 artifact choices ending in .Off become NeutralChoice, and Dirty is set
                // so that the upgraded document is written on the next Flush.
                if (document.version == 1) {
                    foreach (var mode in document.modes)
                        foreach (var choice in mode.choices)
                            if (choice.rule.StartsWith("Artifacts.", StringComparison.Ordinal)
                                && choice.choice.EndsWith(".Off", StringComparison.Ordinal))
                                choice.choice = NeutralChoice;
                    document.version = 2;
                    Dirty = true;
                }
                return document;
            } catch (Exception error) {
                // Only a failure of the main file marks it damaged; a bad backup falls through to
                // a new document.
                if (file == Path) damagedPrimary = true;
                Debug.LogWarning("[QualityOfRoR2] Preferences: " + error.Message);
                return null;
            }
        }

        internal SavedChoice[] ForMode(string mode) {
            var saved = Document.modes.FirstOrDefault(m => m.mode == mode);
            // Returns a new array, which is empty for an unknown mode.
            return saved?.choices.ToArray() ?? Array.Empty<SavedChoice>();
        }

        internal void Remember(string modeName, string rule, string choice) {
            // Ignored while the file is protected, and for an empty mode, an irrelevant rule or an
            // empty value.
            if (protectedFile || string.IsNullOrEmpty(modeName) || !Relevant(rule) || string.IsNullOrEmpty(choice)) return;
            var mode = Document.modes.FirstOrDefault(m => m.mode == modeName);
            if (mode == null) { mode = new SavedMode { mode = modeName }; Document.modes.Add(mode); }
            var saved = mode.choices.FirstOrDefault(c => c.rule == rule);
            if (saved == null) { saved = new SavedChoice { rule = rule }; mode.choices.Add(saved); }
            // Storing the same value again leaves Dirty unchanged, so no write follows.
            if (saved.choice == choice) return;
            saved.choice = choice; Dirty = true;
        }

        internal void Flush() {
            if (!Dirty || protectedFile) return;
            try {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                string temporary = Path + ".tmp";
                // The full document goes to a .tmp file first, so a failure partway through leaves
                // the existing file intact.
                File.WriteAllText(temporary, JsonUtility.ToJson(Document, true), new UTF8Encoding(false));
                if (damagedPrimary && File.Exists(Path))
                    File.Copy(Path, Path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"), false);
                // File.Replace swaps in the temporary file and moves the old main file to .bak; on
                // the first save there is nothing to replace, so the temporary file is simply
                // moved.
                if (File.Exists(Path)) File.Replace(temporary, Path, Path + ".bak");
                else File.Move(temporary, Path);
                // Both flags clear only after a successful write; on failure they stay set, and
                // the next Flush tries again.
                Dirty = damagedPrimary = false;
            }
            catch (Exception error) { Debug.LogWarning("[QualityOfRoR2] Could not save preferences: " + error.Message); }
        }
    }
}
