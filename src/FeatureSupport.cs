/*
 * Supplies small Unity components and pure decision helpers: a minion marker that reports its own
 * destruction to the plugin, boolean rules for sprinting, chest hiding and reviving, a one-shot
 * restart gate, a cloned main-menu button, a per-chest hider and a component that keeps a restart
 * button's interactable state current. The chest hider asks FeatureRules.HideChest four times a
 * second and records the prior enabled or playing state of everything it switches off, so Restore
 * can put each piece back. QualityPlugin.Instance is the shared state these components read, and
 * every read of it is guarded for absence.
 */
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.UI;
using RoR2.Networking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Networking;
using EntityStates;
using Barrel=EntityStates.Barrel;
using TMPro;

namespace QualityOfRoR2
{
    /// <summary>
    /// Marker placed on a minion's master; Owner is assigned from outside after AddComponent, and
    /// the master/owner pair is handed to QualityPlugin.ForgetMinion when the object is destroyed.
    /// </summary>
    internal sealed class InheritanceRecipient : MonoBehaviour
    {
        internal CharacterMaster Owner;
        private CharacterMaster master;

        /// <summary>
        /// The master is cached in Awake so OnDestroy can still pass it during teardown.
        /// </summary>
        private void Awake() { master=GetComponent<CharacterMaster>(); }

        private void OnDestroy()
        {
            // Skipped when no plugin instance exists, so destroying a marked minion never
            // dereferences a missing plugin.
            if(QualityPlugin.Instance) QualityPlugin.Instance.ForgetMinion(master, Owner);
        }
    }

    /// <summary>Pure sprint entry decision.  The caller supplies prevailing route-specific
    /// movement control; this keeps jetpack/Requiem surface rules distinct without Input access.</summary>
    internal static class FeatureRules
    {
        /// <summary>
        /// Every one of the seven conditions must favour sprinting; a single false, such as walk
        /// held or flying controls active, refuses sprint entry.
        /// </summary>
        internal static bool Sprint(bool enabled, bool alive, bool controlAllowed, bool moving,
            bool walkHeld, bool flyingControls, bool blockingSkill)
        {
            return enabled && alive && controlAllowed && moving && !walkHeld && !flyingControls && !blockingSkill;
        }
        /// <summary>
        /// A chest that is still available for purchase is never hidden; otherwise it hides only
        /// once the delay has elapsed, e.g. with delay 0.75, elapsed 0.5 stays visible and elapsed
        /// 0.75 hides.
        /// </summary>
        internal static bool HideChest(bool enabled, bool opened, bool available, float elapsed, float delay)
        {
            return enabled && opened && !available && elapsed >= delay;
        }
        /// <summary>
        /// True only for a connected teammate who is dead, out of lives and has no extra life
        /// pending.
        /// </summary>
        internal static bool Revive(bool connectedTeammate, bool alive, bool extraLifePending, bool deadAndOutOfLives)
        {
            return connectedTeammate && !alive && !extraLifePending && deadAndOutOfLives;
        }
    }

    /// <summary>
    /// Prevents overlapping restarts: TryBegin succeeds once, and every later call fails until
    /// Finish clears Pending.
    /// </summary>
    internal sealed class RestartGate
    {
        internal bool Pending {get;private set;}
        internal bool TryBegin(bool host,bool hasRun,bool transitioning,bool supportedMode)
        {
            // Only the host of an existing run in a supported mode, outside a scene transition,
            // may begin; the Pending check runs first, so a second request is refused even when
            // all other conditions hold.
            if(Pending || !host || !hasRun || transitioning || !supportedMode) return false;
            Pending=true; return true;
        }
        internal void Finish() { Pending=false; }
    }

    /// <summary>A clone of RoR2's main-menu style button.  Inside a layout group the duplicate
    /// gets its own layout element; other panels reserve a strip on the native button, which is
    /// restored when this component is destroyed.</summary>
    internal sealed class NativeMenuButton : MonoBehaviour
    {
        private RectTransform source;
        private Vector2 oldMin, oldMax;
        private bool reserved;

        /// <summary>
        /// Builds a sibling of the template with the same anchors, pivot, size and position, then
        /// returns its MPButton with the click listener already attached.
        /// </summary>
        internal static MPButton Create(MPButton template, string title, UnityAction click)
        {
            RectTransform original=(RectTransform)template.transform;
            GameObject go=new GameObject("QualityOfRoR2.QuickRestart", typeof(RectTransform));
            RectTransform rt=(RectTransform)go.transform;
            rt.SetParent(original.parent,false);
            rt.anchorMin=original.anchorMin; rt.anchorMax=original.anchorMax; rt.pivot=original.pivot;
            rt.sizeDelta=original.sizeDelta; rt.anchoredPosition=original.anchoredPosition;
            // Taking the original's sibling index puts the clone just before the original in the
            // parent's order, and the original moves down one place.
            rt.SetSiblingIndex(original.GetSiblingIndex());

            NativeMenuButton owner=go.AddComponent<NativeMenuButton>();
            // Without a layout group the parent never repositions children, so the two buttons
            // would overlap; the original's offsets are saved here so OnDestroy can put them back.
            if(!original.parent.GetComponent<LayoutGroup>())
            {
                owner.source=original; owner.oldMin=original.offsetMin; owner.oldMax=original.offsetMax; owner.reserved=true;
                // The native button and the duplicate each keep about half of the original width.
                float reserve=original.rect.width*0.5f+4f;
                // For a 300-wide button the reserve is 300*0.5+4=154: the clone's right edge moves
                // left by 154 and the original's left edge moves right by 154, leaving each 146
                // wide with an 8-unit gap.
                rt.offsetMax-=Vector2.right*reserve;
                original.offsetMin+=Vector2.right*reserve;
            }
            else
            {
                LayoutElement templateLayout=template.GetComponent<LayoutElement>();
                LayoutElement layout=go.AddComponent<LayoutElement>();
                // Without a LayoutElement on the template, the template's current rect width is
                // used.
                layout.preferredWidth=templateLayout ? templateLayout.preferredWidth : original.rect.width;
                // Some panels leave preferredHeight at zero.  Preserve the vertical flex, but
                // never let the other panels drive this extra button to a zero-height layout.
                layout.preferredHeight=templateLayout && templateLayout.preferredHeight>0f
                    ? templateLayout.preferredHeight : Mathf.Max(40f,original.rect.height);
            }

            // The background copies the template image's look only when the template has an image;
            // otherwise it stays a default Image.
            Image background=go.AddComponent<Image>();
            if(template.image)
            {
                background.sprite=template.image.sprite;
                background.material=template.image.material;
                background.type=template.image.type;
                background.color=template.image.color;
                background.pixelsPerUnitMultiplier=template.image.pixelsPerUnitMultiplier;
            }
            // The Image is added first so the button can use it as targetGraphic, and the
            // transition, colors and sprite state are copied so hover and press feedback match the
            // template.
            MPButton button=go.AddComponent<MPButton>();
            button.targetGraphic=background;
            button.transition=template.transition;
            button.colors=template.colors;
            button.spriteState=template.spriteState;
            button.onClick.AddListener(click);

            GameObject label=new GameObject("Label", typeof(RectTransform));
            RectTransform labelRect=(RectTransform)label.transform;
            labelRect.SetParent(rt,false);
            labelRect.anchorMin=Vector2.zero; labelRect.anchorMax=Vector2.one;
            // The label stretches over the whole button, inset 8 units horizontally and 2
            // vertically.
            labelRect.offsetMin=new Vector2(8f,2f); labelRect.offsetMax=new Vector2(-8f,-2f);
            TextMeshProUGUI prototype=template.GetComponentInChildren<TextMeshProUGUI>(true);
            HGTextMeshProUGUI text=label.AddComponent<HGTextMeshProUGUI>();
            text.text=title;
            text.alignment=TextAlignmentOptions.Center;
            // Font preference is the game's language font, then the template label's font, then
            // the TextMeshPro default.
            text.font=HGTextMeshProUGUI.defaultLanguageFont ? HGTextMeshProUGUI.defaultLanguageFont : (prototype ? prototype.font : TMP_Settings.defaultFontAsset);
            text.fontSize=prototype ? prototype.fontSize : 24f;
            // Auto sizing shrinks a long title down to 12 but never grows it past the template's
            // size, or 24 when no template label exists.
            text.enableAutoSizing=true;
            text.fontSizeMin=12f;
            text.fontSizeMax=text.fontSize;
            // The label ignores raycasts so pointer events reach the button background.
            text.raycastTarget=false;
            // Forces the parent layout to rebuild so the new element or changed offsets take
            // effect.
            LayoutRebuilder.MarkLayoutForRebuild(original.parent as RectTransform);
            return button;
        }

        private void OnDestroy()
        {
            // Only a button that reserved a strip, and whose source still exists, writes the saved
            // offsets back.
            if(reserved && source)
            {
                source.offsetMin=oldMin;
                source.offsetMax=oldMax;
            }
        }
    }

    /// <summary>Keeps a losing opened chest hidden, including roulette chests.</summary>
    internal sealed class OpenedChestVisual : MonoBehaviour
    {
        /// <summary>
        /// Each map stores a component switched off by Hide with its prior enabled or playing
        /// state; an existing key means it was already captured, so a second capture keeps the
        /// first recorded state instead of the disabled one.
        /// </summary>
        private readonly Dictionary<Renderer,bool> renderers=new Dictionary<Renderer,bool>();
        private readonly Dictionary<Animator,bool> animators=new Dictionary<Animator,bool>();
        private readonly Dictionary<Collider,bool> colliders=new Dictionary<Collider,bool>();
        private readonly Dictionary<ParticleSystem,bool> particles=new Dictionary<ParticleSystem,bool>();
        private EntityStateMachine machine;
        private PurchaseInteraction purchase;
        private float openedAt, nextCheck;
        private bool hidden;
        private ModelLocator locator;
        private GameObject hiddenModel;
        private bool modelWasActive;

        /// <summary>
        /// The barrel's Opened state is matched by type, the roulette chest's by its full type
        /// name; a null state fails both.
        /// </summary>
        internal static bool IsOpened(EntityState state)
        {
            return state is Barrel.Opened || state?.GetType().FullName=="RoR2.RouletteChestController+Opened";
        }

        /// <summary>
        /// Starts the delay clock on unscaled time, so changes to Time.timeScale do not stretch or
        /// shorten the hide delay.
        /// </summary>
        internal void Opened(EntityStateMachine source)
        {
            machine=source;
            purchase=GetComponent<PurchaseInteraction>();
            locator=GetComponent<ModelLocator>();
            openedAt=Time.unscaledTime;
        }
        /// <summary>
        /// Unhides at once instead of waiting for the next throttled Update check.
        /// </summary>
        internal void Reopening() { if(hidden) Restore(); }

        private void Update()
        {
            // Throttled to one check every 0.25 seconds of unscaled time.
            if(Time.unscaledTime<nextCheck) return;
            nextCheck=Time.unscaledTime+0.25f;
            QualityPlugin p=QualityPlugin.Instance;
            bool opened=machine && IsOpened(machine.state);
            bool available=purchase && purchase.available;
            // Without a plugin instance the feature counts as off and the delay falls back to 0.75
            // seconds.
            bool shouldHide=FeatureRules.HideChest(p && p.isActiveAndEnabled && p.ChestFeature, opened, available,
                Time.unscaledTime-openedAt,p ? p.ChestDelay.Value : 0.75f);
            // Only a change of decision acts, so Hide and Restore each run once per transition.
            if(shouldHide && !hidden) Hide();
            else if(!shouldHide && hidden) Restore();
        }

        private void Hide()
        {
            hidden=true;
            CaptureVisual(gameObject);
            Transform model=locator ? locator.modelTransform : null;
            // A separate model is captured in addition to the root; a model that is the root
            // itself needs no second pass.
            if(model && model!=transform)
            {
                CaptureVisual(model.gameObject);
                // A model that holds a drop pickup is never deactivated.
                if(!model.GetComponentInChildren<GenericPickupController>(true))
                {
                    hiddenModel=model.gameObject;
                    modelWasActive=hiddenModel.activeSelf;
                    // activeSelf is saved so Restore returns the model to its earlier active state
                    // rather than forcing it on.
                    hiddenModel.SetActive(false);
                }
            }
        }

        private void CaptureVisual(GameObject root)
        {
            foreach(Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under a pickup controller stay visible, so an item dropped from the
                // chest is still seen.
                if(r && !r.GetComponentInParent<GenericPickupController>() && !renderers.ContainsKey(r)) { renderers[r]=r.enabled; r.enabled=false; }
            }
            foreach(Animator a in root.GetComponentsInChildren<Animator>(true))
            {
                if(a && !animators.ContainsKey(a)) { animators[a]=a.enabled; a.enabled=false; }
            }
            foreach(Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                // The collider's state is recorded only on first capture, but the collider is
                // disabled on every pass.
                if(c && !c.GetComponentInParent<GenericPickupController>()) { if(!colliders.ContainsKey(c)) colliders[c]=c.enabled; c.enabled=false; }
            }
            foreach(ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particles are stopped and cleared; only whether each was playing is remembered.
                if(particle && !particles.ContainsKey(particle)) { particles[particle]=particle.isPlaying; particle.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear); }
            }
        }

        private void Restore()
        {
            hidden=false;
            // Entries whose component has been destroyed in the meantime fail Unity's null check
            // and are skipped.
            foreach(KeyValuePair<Renderer,bool> pair in renderers) if(pair.Key) pair.Key.enabled=pair.Value;
            foreach(KeyValuePair<Animator,bool> pair in animators) if(pair.Key) pair.Key.enabled=pair.Value;
            foreach(KeyValuePair<Collider,bool> pair in colliders) if(pair.Key) pair.Key.enabled=pair.Value;
            if(hiddenModel) hiddenModel.SetActive(modelWasActive);
            // Only systems that were playing when hidden are restarted.
            foreach(KeyValuePair<ParticleSystem,bool> pair in particles) if(pair.Key && pair.Value) pair.Key.Play(false);
            // The maps are emptied so the next Hide captures fresh state.
            hiddenModel=null; renderers.Clear(); animators.Clear(); colliders.Clear(); particles.Clear();
        }
        /// <summary>
        /// If the component goes away while hiding, everything it disabled is put back first.
        /// </summary>
        private void OnDestroy() { if(hidden) Restore(); }
    }

    internal sealed class RestartMenuButton:MonoBehaviour
    {
        internal MPButton Button;
        private void Update()
        {
            // Interactable only while quick restart is enabled, this instance is the server, a run
            // exists, and no scene exit is under way unless the game is already over.
            if(Button)Button.interactable=QualityPlugin.Instance && QualityPlugin.Instance.QuickRestart.Value &&
                NetworkServer.active && Run.instance && (!SceneExitController.isRunning || Run.instance.isGameOverServer);
        }
    }
}
