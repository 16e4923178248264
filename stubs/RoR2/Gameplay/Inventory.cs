// Stand-in for the game: Inventory (item stacks by channel: permanent, channeled and temporary; the effective count
// adds them up). Every change raises onInventoryChanged and onInventoryChangedGlobal.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Keeps per-item counts in each channel: integers for permanent and channeled stacks, and
    /// floats for temporary ones, truncated when read. Change clamps counts at zero and skips
    /// updates that alter nothing. Changed keeps itemAcquisitionOrder listing exactly the items
    /// whose effective count is positive, and GetTotalItemCountOfTier sums over that list.
    /// </summary>
    public class Inventory : NetworkBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;
        public event Action onInventoryChanged;
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>(), channeled = new Dictionary<ItemIndex, int>();
        readonly Dictionary<ItemIndex, float> temporary = new Dictionary<ItemIndex, float>();

        static int Count(Dictionary<ItemIndex, int> stacks, ItemIndex index) => stacks.TryGetValue(index, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemIndex index) => Count(permanent, index);
        public int GetItemCountChanneled(ItemIndex index) => Count(channeled, index);
        public int GetItemCountTemp(ItemIndex index) => temporary.TryGetValue(index, out float count) ? (int)count : 0;
        public int GetItemCountEffective(ItemIndex index) => GetItemCountPermanent(index) + GetItemCountChanneled(index) + GetItemCountTemp(index);
        public int GetItemCount(ItemIndex index) => GetItemCountEffective(index);
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        public int GetTotalItemCountOfTier(ItemTier tier) => itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i)?.tier == tier).Sum(GetItemCountEffective);

        public void GiveItem(ItemIndex index, int count = 1) => Change(permanent, index, count);
        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void RemoveItem(ItemIndex index, int count = 1) => Change(permanent, index, -count);
        public void GiveItemChanneled(ItemIndex index, int count) => Change(channeled, index, count);
        public void RemoveItemChanneled(ItemIndex index, int count) => Change(channeled, index, -count);
        public void GiveItemTemp(ItemIndex index, float count)
        {
            if (index == ItemIndex.None || count <= 0) return;
            temporary[index] = (temporary.TryGetValue(index, out float held) ? held : 0) + count; Changed(index);
        }
        void Change(Dictionary<ItemIndex, int> stacks, ItemIndex index, int delta)
        {
            if (index == ItemIndex.None || delta == 0) return;
            int next = Math.Max(0, Count(stacks, index) + delta);
            if (next == Count(stacks, index)) return;
            stacks[index] = next; Changed(index);
        }
        void Changed(ItemIndex index)
        {
            bool held = GetItemCountEffective(index) > 0;
            if (held && !itemAcquisitionOrder.Contains(index)) itemAcquisitionOrder.Add(index);
            else if (!held) itemAcquisitionOrder.Remove(index);
            onInventoryChanged?.Invoke(); onInventoryChangedGlobal?.Invoke(this);
        }
    }
}
