/*
 * Shows the picked survivor's name with badges for completed difficulties on the character select
 * screen. Initialize builds a moving container, a label and a thin accent line under this object.
 * Each LateUpdate compares the picked survivor, display name, profile file, clear-history revision
 * and width with cached values. On any change it re-runs Arrange, and only a change of survivor or
 * name starts a 0.65-second reveal animation. Arrange rebuilds the badges and shrinks the font so
 * name and badges fit the width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion {
    internal sealed class HeroTitlePresentation : MonoBehaviour {
        CharacterSelectController owner;
        CharacterSelectBarController bar;
        MPEventSystemLocator locator;
        RectTransform motion, nameRect, accent;
        TextMeshProUGUI label;
        CanvasGroup fade;
        Image underline;
        readonly List<GameObject> badges = new List<GameObject>();
        string bodyName, displayName, profileName;
        /// <summary>
        /// Starts at -1 so the first LateUpdate is likely to see a change and arrange.
        /// </summary>
        int revision = -1;
        /// <summary>
        /// Width used by the last Arrange; at -1 the width check fires on the first frame for any
        /// non-negative width.
        /// </summary>
        float available = -1f;
        bool animating; float started = -1f;
        /// <summary>
        /// Null when there is no locator or its event system is missing.
        /// </summary>
        LocalUser User { get { return locator ? locator.eventSystem?.localUser : null; } }
        /// <summary>
        /// Must run before LateUpdate does anything, since LateUpdate returns while label is null.
        /// The font is copied from the controller's own survivor name when it has one. The
        /// underline starts fully transparent.
        /// </summary>
        internal void Initialize(CharacterSelectController controller, CharacterSelectBarController heroBar) {
            owner = controller; bar = heroBar; locator = controller.GetComponent<MPEventSystemLocator>();
            motion = NativeWidgets.Rect(transform, "Hero title reveal"); NativeWidgets.Stretch(motion, 0, 0, 1, 1);
            fade = motion.gameObject.AddComponent<CanvasGroup>();
            label = NativeWidgets.Text(motion, "Hero name", 36, TextAlignmentOptions.MidlineLeft);
            if (owner.survivorName && owner.survivorName.font) { label.font = owner.survivorName.font; label.fontStyle = owner.survivorName.fontStyle; }
            label.overflowMode = TextOverflowModes.Ellipsis; nameRect = label.rectTransform;
            accent = NativeWidgets.Rect(motion, "Title light sweep");
            underline = accent.gameObject.AddComponent<Image>(); underline.raycastTarget = false; underline.color = new Color(1f, .82f, .38f, 0f);
        }
        /// <summary>
        /// Anchors and pivot sit at the left middle, so x counts from the left edge, with a 2-unit
        /// upward offset.
        /// </summary>
        static void Place(RectTransform rect, float x, float width, float height) {
            rect.anchorMin = rect.anchorMax = new Vector2(0, .5f); rect.pivot = new Vector2(0, .5f);
            rect.sizeDelta = new Vector2(width, height); rect.anchoredPosition = new Vector2(x, 2f);
        }
        /// <summary>
        /// Badge count limit is (width - 160) / 40 clamped to 1..6; width 300 gives 3.5, so 3. With
        /// five clears, the first two plus the last are shown and hidden is 2. needed is then 3 *
        /// 40 + 48 = 168. With a limit of 1 only the last clear is shown.
        /// </summary>
        void Arrange(DifficultyDef[] clears) {
            foreach (var old in badges) if (old) { old.SetActive(false); UnityEngine.Object.Destroy(old); }
            badges.Clear();
            float width = ((RectTransform)transform).rect.width;
            int limit = Math.Max(1, Math.Min(6, (int)((width - 160f) / 40f)));
            DifficultyDef[] value = clears.Length <= limit ? clears :
                clears.Take(limit - 1).Concat(new[] { clears[clears.Length - 1] }).ToArray();
            int hidden = clears.Length - value.Length;
            float needed = value.Length * 40f + (hidden > 0 ? 48f : 0f);
            // Resets to full size first so the measured width is not taken at a size shrunk by an
            // earlier pass.
            label.fontSize = 36f; label.enableWordWrapping = false;
            float preferred = label.GetPreferredValues(label.text, float.PositiveInfinity, 68f).x;
            float usable = Math.Max(80f, width - needed - 16f);
            // Scales by min(1, usable / preferred). With width 300, usable is max(80, 300 - 168 -
            // 16) = 116; a preferred width of 232 gives 36 * 116 / 232 = 18, the lower clamp.
            label.fontSize = Mathf.Clamp(36f * usable / Math.Max(usable, preferred), 18f, 36f);
            // Measured again at the new size, plus 4 of slack, and never wider than usable.
            float textWidth = Math.Min(usable, label.GetPreferredValues(label.text, float.PositiveInfinity, 68f).x + 4f);
            // The accent is a 2-unit strip the width of the name, 23 units below the centre line.
            Place(nameRect, 0f, textWidth, 64f); Place(accent, 0f, textWidth, 2f); accent.anchoredPosition = new Vector2(0f, -23f);
            // Badges start 16 after the name and step by 40, each 32 square.
            float x = textWidth + 16f;
            foreach (var clear in value) {
                var badge = NativeWidgets.Rect(motion, "Completed " + clear.nameToken);
                badges.Add(badge.gameObject); Place(badge, x, 32, 32); x += 40;
                var icon = badge.gameObject.AddComponent<Image>(); icon.sprite = clear.GetIconSprite(); icon.preserveAspect = true;
                var tip = badge.gameObject.AddComponent<TooltipProvider>();
                tip.overrideTitleText = Language.GetString(clear.nameToken);
                tip.overrideBodyText = "Completed with " + displayName + " on this profile.";
                tip.titleColor = clear.color;
            }
            if (hidden > 0) {
                var more = NativeWidgets.Text(motion, "More completed difficulties", 20, TextAlignmentOptions.MidlineLeft);
                // The text receives raycasts so its tooltip can respond to the pointer.
                badges.Add(more.gameObject); Place(more.rectTransform, x, 48, 48); more.text = "+" + hidden; more.raycastTarget = true;
                var tip = more.gameObject.AddComponent<TooltipProvider>();
                tip.overrideTitleText = "Completed difficulties";
                // The tooltip lists every completed difficulty, including those shown as badges.
                tip.overrideBodyText = string.Join("\n", clears.Select(d => Language.GetString(d.nameToken)));
            }
            // Remembered so LateUpdate re-arranges only when the width moves by more than 0.5.
            available = width;
        }
        void LateUpdate() {
            if (!owner || !bar || !label) return;
            // The picked icon's body prefab name keys the clear history; with no picked survivor
            // the controller's own name text is shown instead.
            SurvivorDef survivor = bar.pickedIcon ? bar.pickedIcon.survivorDef : null;
            string body = survivor && survivor.bodyPrefab ? survivor.bodyPrefab.name : null;
            string name = survivor ? Language.GetString(survivor.displayNameToken) : owner.survivorName?.text ?? "";
            string profile = User?.userProfile?.fileName;
            int version = HeroClearHistory.Revision(User);
            // Only identity changes replay the animation; profile, revision or width changes
            // re-arrange silently.
            bool identity = bodyName != body || displayName != name;
            if (identity || profileName != profile || revision != version || Mathf.Abs(available - ((RectTransform)transform).rect.width) > .5f) {
                bodyName = body; displayName = name; profileName = profile; revision = version; label.text = name;
                Arrange(HeroClearHistory.ForHero(User, body));
                if (identity) { started = Time.unscaledTime; animating = true; }
            }
            if (!animating) return;
            // Unscaled time keeps the reveal running when the time scale is zero. k is a cubic
            // ease-out: at t = 0.5, k = 1 - 0.125 = 0.875.
            float t = Mathf.Clamp01((Time.unscaledTime - started) / .65f), k = 1f - Mathf.Pow(1f - t, 3f);
            // Slides in from x -22 and grows from 0.975 to full scale.
            motion.anchoredPosition = new Vector2(-22f * (1f - k), 0f); motion.localScale = Vector3.one * (1f - .025f * (1f - k));
            // Fully opaque by t = 1/3; the underline's alpha follows a sine arch that peaks at
            // 0.85 at t = 0.5.
            fade.alpha = Mathf.Clamp01(t * 3f); underline.color = new Color(1f, .82f, .38f, Mathf.Sin(t * Mathf.PI) * .85f);
            // The accent reaches full width by t = 0.5.
            accent.localScale = new Vector3(Mathf.Clamp01(t * 2f), 1f, 1f);
            // Snaps to exact final values so rounding leaves no offset or faint underline.
            if (t >= 1f) { motion.anchoredPosition = Vector2.zero; motion.localScale = Vector3.one; fade.alpha = 1f; underline.color = Color.clear; animating = false; }
        }
    }
}
