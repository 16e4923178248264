/*
 * Builds item tooltip text: the localized description, optionally followed by the stats for the
 * current and next stack, an ancient-upgrade note for the scepter and shard, and an item-source
 * line. Stack text comes from a formatter registered through RegisterScaling when one exists,
 * otherwise from a fixed table keyed by internal item name. A formatter that throws yields empty
 * text and logs a warning once per item until it is registered again. Supplement joins the ancient
 * note and the source line.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HG;
using RoR2;
using QualityOfRoR2.Expansion;

namespace QualityOfRoR2
{
    public static class QualityItemDescriptions
    {
        /// <summary>
        /// Maps an item to a formatter given the stack count and the viewing master.
        /// </summary>
        private static readonly Dictionary<ItemDef, Func<int,CharacterMaster,string>> customScaling = new Dictionary<ItemDef,Func<int,CharacterMaster,string>>();
        /// <summary>
        /// Items whose formatter has thrown, kept only so each failure warning is logged once.
        /// </summary>
        private static readonly HashSet<ItemDef> failedScaling = new HashSet<ItemDef>();

        /// <summary>Registers current-count scaling for any QoR or installed base/expansion item.</summary>
        public static void RegisterScaling(ItemDef item, Func<int,CharacterMaster,string> formatter)
        {
            if (!item) throw new ArgumentNullException("item");
            // A null formatter unregisters the item; any registration clears the failed mark so a
            // new failure logs again.
            if (formatter==null) customScaling.Remove(item); else customScaling[item]=formatter;
            failedScaling.Remove(item);
        }

        public static string Describe(ItemDef item, CharacterMaster master, int count)
        {
            // The local function captures item and master; it is called only after the null-item
            // check below.
            string Format(int stacks)
            {
                if(customScaling.TryGetValue(item, out Func<int,CharacterMaster,string> custom))
                {
                    try{return custom(stacks, master); }
                    catch(Exception exception)
                    {
                        if(failedScaling.Add(item)) UnityEngine.Debug.LogWarning("[QualityOfRoR2] Item scaling formatter failed for "+item.name+": "+exception.GetType().Name);
                        return "";
                    }
                }
                return Nominal(item.name, stacks);
            }

            if(!item)return "This item is not currently installed.";
            // Falls back to the pickup token when the description token is invalid.
            string description=Language.GetString(Language.IsTokenInvalid(item.descriptionToken)?item.pickupToken:item.descriptionToken);
            // Clamped to 0..int.MaxValue-1 so current+1 cannot overflow; a count of -3 becomes 0
            // and shows the 0 and 1 stack lines.
            int current=Math.Max(0, Math.Min(int.MaxValue-1, count));
            string now=Format(current), next=Format(current+1);
            // The section appears only when the current-stack text is non-empty; for Syringe at 2
            // it reads "2 stack(s): +30% attack speed" and "3 stack(s): +45% attack speed".
            if(!string.IsNullOrEmpty(now)) description+="\n\n<style=cIsUtility>Base item scaling</style>\n"+current+" stack(s): "+now+"\n"+(current+1)+" stack(s): "+next;
            return description;
        }

        public static string Source(ItemDef item)
        {
            QualityPlugin p=QualityPlugin.Instance;
            // Empty unless a plugin instance exists and its item-source feature is active.
            if(!item || !p || !p.ItemSourceActive) return "";
            return ItemSourceText.Line(ItemOrigins.Name(item));
        }

        public static string Supplement(ItemDef item, string bodyName, CharacterMaster master)
        {
            return AncientSupplement(item, bodyName, master) + Source(item);
        }

        private static string AncientSupplement(ItemDef item, string bodyName, CharacterMaster master)
        {
            QualityPlugin p=QualityPlugin.Instance;
            if(!p || !p.isActiveAndEnabled || !item) return "";
            if(!AncientUpgrades.IsScepter(item) && item != AncientContent.Shard) return "";
            if(!p.AncientActive) return "\n\nQoR ancient upgrades are disabled.";

            CharacterBody body = master ? master.GetBody() : null;
            bool preview = false;
            // The live body is used unless it is missing or bodyName names a different body; then
            // the prefab for bodyName is shown as a preview.
            if(!body || (!string.IsNullOrEmpty(bodyName) && AncientUpgrades.BodyName(body) != bodyName))
            {
                body = BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex(bodyName ?? ""));
                preview = true;
            }
            if(!body) return "\n\nSelect a survivor to check its ancient upgrade.";

            // A preview counts zero copies, so it explains the first copy.
            int current = !preview && master && master.inventory ? master.inventory.GetItemCountEffective(item.itemIndex) : 0;
            return "\n\n<style=cIsUtility>Ancient upgrade - next copy</style>\n" +
                AncientUpgrades.Explain(item, body, current + 1, preview);
        }

        /// <summary>
        /// Multiplying by long keeps large stack counts from overflowing int; Knurl at 3 stacks
        /// gives "+120 maximum health, +4.8 HP/s".
        /// </summary>
        private static string Nominal(string item, int stacks)
        {
            switch(item)
            {
                case "Syringe": return "+"+(15L*stacks)+"% attack speed";
                case "CritGlasses": return "+"+(10L*stacks)+"% critical chance";
                case "Hoof": return "+"+(14L*stacks)+"% movement speed";
                case "FlatHealth": return "+"+(25L*stacks)+" maximum health";
                case "PersonalShield": return (8L*stacks)+"% of maximum health as shield";
                case "SecondarySkillMagazine": return "+"+stacks+" secondary charge(s)";
                case "ArmorPlate": return (5L*stacks)+" flat damage reduction (minimum damage still applies)";
                case "Feather": return "+"+stacks+" jump(s)";
                case "Knurl": return "+"+(40L*stacks)+" maximum health, +"+(1.6*stacks).ToString("0.#")+" HP/s at level 1 (regen increases with level)";
                case "HealWhileSafe": return "+"+(3L*stacks)+" HP/s out of danger at level 1 (increases with level)";
                case "AttackSpeedAndMoveSpeed": return "+"+(7L*stacks)+"% attack and movement speed";
                case "SprintBonus": return "+"+(25L*stacks)+"% base movement speed while sprinting";
                case "SprintOutOfCombat": return "+"+(30L*stacks)+"% movement speed while out of combat";
                case "Pearl": return "+"+(10L*stacks)+"% maximum health";
            }
            // Unlisted names return empty text, which leaves out the scaling section.
            return "";
        }
    }
}
