using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualityOfRoR2.Expansion
{
    internal sealed class RuntimeSkillTip : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        internal SkillIcon Icon;
        private string written;
        private SkillDef shown;

        internal void Refresh()
        {
            var plugin = QualityPlugin.Instance;
            if (!Icon || !Icon.tooltipProvider) return;
            var skill = Icon.targetSkill;
            shown = skill ? skill.skillDef : null;
            var on = plugin && plugin.InformationActive && plugin.SkillInformation.Value && shown;
            written = Append(Icon.tooltipProvider, written, on ? SkillFacts.Describe(shown, skill) : null);
        }

        /// <summary>
        /// Text written here before is never taken as the base, so refreshing does not stack the
        /// facts. Null facts take the written text back off the tooltip.
        /// </summary>
        internal static string Append(TooltipProvider tip, string written, string facts)
        {
            var own = written != null && tip.overrideBodyText == written;
            if (facts == null) { if (own) tip.overrideBodyText = ""; return null; }
            var body = own || string.IsNullOrEmpty(tip.overrideBodyText) ? Language.GetString(tip.bodyToken) : tip.overrideBodyText;
            return tip.overrideBodyText = body + facts;
        }

        // A replaced skill (an upgrade or a swapped variant) is described again on the frame it
        // changes; recharge and stock changes show on the next hover.
        private void LateUpdate()
        { if (Icon && Icon.targetSkill && Icon.targetSkill.skillDef != shown) Refresh(); }
        public void OnPointerEnter(PointerEventData data) => Refresh();
        public void OnSelect(BaseEventData data) => Refresh();
    }

    internal sealed class LobbySkillFacts : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        internal LoadoutPanelController Owner;
        internal SkillDef Definition;
        private string written;
        private SkillDef shown;

        private void Refresh()
        {
            var plugin = QualityPlugin.Instance;
            var tip = GetComponent<TooltipProvider>();
            if (!tip) return;
            shown = Definition;
            var on = plugin && plugin.InformationActive && plugin.SkillInformation.Value && Owner && Definition;
            written = RuntimeSkillTip.Append(tip, written, on ? SkillFacts.Describe(Definition) : null);
        }

        // The rebuild sets Definition after adding the component, so the facts follow it here.
        private void LateUpdate() { if (Definition != shown) Refresh(); }
        public void OnPointerEnter(PointerEventData data) => Refresh();
        public void OnSelect(BaseEventData data) => Refresh();
    }

    internal static class BuffTimerSnapshot
    {
        private sealed class Entry { internal float Stamp = -1f; internal readonly Dictionary<BuffIndex, float> Next = new Dictionary<BuffIndex, float>(); }
        private static readonly Dictionary<CharacterBody, Entry> bodies = new Dictionary<CharacterBody, Entry>();

        /// <summary>
        /// The body's timed buffs are read once per frame and shared by all of its icons. Only
        /// timers the body really holds count; a body without timer data gives nothing.
        /// </summary>
        internal static bool Next(CharacterBody body, BuffIndex buff, out float remaining)
        {
            remaining = 0f;
            if (!body || body.timedBuffs == null) return false;
            if (!bodies.TryGetValue(body, out var entry)) bodies[body] = entry = new Entry();
            if (entry.Stamp != Time.time)
            {
                entry.Stamp = Time.time; entry.Next.Clear();
                foreach (var timed in body.timedBuffs)
                    if (timed.timer > 0f && (!entry.Next.TryGetValue(timed.buffIndex, out var least) || timed.timer < least))
                        entry.Next[timed.buffIndex] = timed.timer;
            }
            return entry.Next.TryGetValue(buff, out remaining);
        }

        // Stage starts and run ends drop the bodies of the old stage.
        internal static void Clear() => bodies.Clear();
    }

    internal sealed class BuffRemainingLabel : MonoBehaviour
    {
        internal BuffIcon Icon;
        private TextMeshProUGUI label;

        private void LateUpdate()
        {
            var plugin = QualityPlugin.Instance;
            var display = Icon ? Icon.GetComponentInParent<BuffDisplay>() : null;
            var left = 0f;
            var show = plugin && plugin.InformationActive && plugin.BuffTimers.Value && display && Icon.buffDef &&
                BuffTimerSnapshot.Next(display.source, Icon.buffDef.buffIndex, out left);
            if (!label)
            {
                if (!show) return;
                // The timer sits in a strip just below the icon, clear of the native stack count.
                label = NativeWidgets.Text(Icon.transform, "QoR buff timer", 14f, TextAlignmentOptions.Top);
                NativeWidgets.Stretch(label.rectTransform, 0f, -.6f, 1f, 0f);
            }
            label.enabled = show;
            // Under ten seconds one decimal is shown: 4.2 s reads "4.2", 12.7 s reads "13".
            if (show) label.text = left < 10f ? left.ToString("0.0") : left.ToString("0");
        }
    }

    internal sealed class ScoreboardItemCounts : MonoBehaviour
    {
        private ScoreboardStrip strip;
        private CharacterMaster master;

        internal void Bind(ScoreboardStrip owner, CharacterMaster target) { strip = owner; master = target; Refresh(); }

        internal void Refresh()
        {
            if (!strip || !strip.itemCountText) return;
            var inventory = master ? master.inventory : null;
            string Count(ItemTier tier, string color) => "<color=" + color + ">" + (inventory ? inventory.GetTotalItemCountOfTier(tier) : 0) + "</color>";
            strip.itemCountText.text = Count(ItemTier.Tier1, "#FFFFFF") + " " + Count(ItemTier.Tier2, "#77FF17") + " " +
                Count(ItemTier.Tier3, "#E7543A") + " " + Count(ItemTier.Boss, "#FFEB04");
        }
    }

    internal sealed class PickerInformation : MonoBehaviour
    {
        internal PickupPickerController.Option[] Options;
    }

    internal sealed class PickerItemInformation : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        internal PickerInformation Owner; internal int Index; internal MPButton Button;
        private TextMeshProUGUI count;
        private TooltipProvider tip;
        private bool ownsTip;

        /// <summary>
        /// Runs after every option change and on hover or selection. Buttons without a native
        /// tooltip get one carrying the item's own name and description tokens.
        /// </summary>
        internal void Refresh()
        {
            var plugin = QualityPlugin.Instance;
            if (!plugin || !Owner || Owner.Options == null || !Button || Index < 0 || Index >= Owner.Options.Length) return;
            var pickup = PickupCatalog.GetPickupDef(Owner.Options[Index].pickupIndex);
            var item = pickup != null ? ItemCatalog.GetItemDef(pickup.itemIndex) : null;
            var tweaks = plugin.InformationActive && plugin.PickerTweaks.Value;
            var hud = GetComponentInParent<HUD>();
            var master = hud ? hud.targetMaster : LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            var owned = item && master && master.inventory ? master.inventory.GetItemCount(item) : 0;
            if (!count)
            {
                count = NativeWidgets.Text(Button.transform, "QoR owned count", 18f, TextAlignmentOptions.BottomRight);
                NativeWidgets.Stretch(count.rectTransform);
                count.rectTransform.offsetMin = new Vector2(4f, 4f); count.rectTransform.offsetMax = new Vector2(-4f, -4f);
            }
            count.text = tweaks && owned > 0 ? "x" + owned : "";
            if (!item) return;
            if (!tip)
            {
                tip = Button.GetComponent<TooltipProvider>();
                ownsTip = !tip;
                if (!tip) tip = Button.gameObject.AddComponent<TooltipProvider>();
            }
            // A tooltip added here follows the button's current option, as buttons are reused.
            if (ownsTip) { tip.titleToken = item.nameToken; tip.bodyToken = item.descriptionToken; tip.overrideBodyText = ""; }
            if (!tweaks)
            {
                var body = string.IsNullOrEmpty(tip.overrideBodyText) ? Language.GetString(tip.bodyToken) : tip.overrideBodyText;
                tip.overrideBodyText = ItemSourceText.Append(body, QualityItemDescriptions.Source(item));
                return;
            }
            tip.overrideBodyText = QualityItemDescriptions.Describe(item, master, owned) + QualityItemDescriptions.Supplement(item, master && master.GetBody() ? AncientUpgrades.BodyName(master.GetBody()) : null, master);
            tip.bodyColor = Color.white;
        }
        public void OnPointerEnter(PointerEventData data) => Refresh();
        public void OnSelect(BaseEventData data) => Refresh();
    }
}
