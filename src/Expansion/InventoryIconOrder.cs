/*
 * Orders item indices by tier ascending, then by stack count descending, then by index ascending.
 * Items with no ItemDef sort after all tiers. Stacks is read directly and must be set before
 * sorting; indices outside it count as 0 stacks.
 */
using System.Collections.Generic; using RoR2; using RoR2.UI;
using UnityEngine; using UnityEngine.UI; using TMPro;

namespace QualityOfRoR2.Expansion {
    internal sealed class InventoryIconOrder : MonoBehaviour, IComparer<ItemIndex> {
        internal int[] Stacks;
        public int Compare(ItemIndex a, ItemIndex b) {
            ItemDef first = ItemCatalog.GetItemDef(a), second = ItemCatalog.GetItemDef(b);
            int tier = (first ? (int)first.tier : int.MaxValue).CompareTo(second ? (int)second.tier : int.MaxValue);
            if (tier != 0) return tier;
            int left = (int)a, right = (int)b;
            int byStacks = (right >= 0 && right < Stacks.Length ? Stacks[right] : 0).CompareTo(left >= 0 && left < Stacks.Length ? Stacks[left] : 0);
            return byStacks == 0 ? left.CompareTo(right) : byStacks;
        }
    }
}
