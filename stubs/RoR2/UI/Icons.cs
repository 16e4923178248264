// Stand-in for the game's HUD pieces: item, skill and buff icons, the inventory display and the scoreboard strip.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public class ItemIcon : MonoBehaviour
    {
        public struct SetItemIndexArgs { public ItemIndex newItemIndex; public int newItemCount; }
        public TooltipProvider tooltipProvider;
        public ItemIndex itemIndex = ItemIndex.None;
        void Awake() { if (!tooltipProvider) tooltipProvider = GetComponent<TooltipProvider>(); if (!tooltipProvider) tooltipProvider = gameObject.AddComponent<TooltipProvider>(); }
        public void SetItemIndex(ItemIndex newItemIndex, int newItemCount) => SetItemIndex(new SetItemIndexArgs { newItemIndex = newItemIndex, newItemCount = newItemCount });
        public void SetItemIndex(SetItemIndexArgs args) => global::On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgsChain((self, a) => self.SetItemIndexPlain(a))(this, args);
        /// <summary>
        /// Unity-side code is untouched here, but unlike the game's ItemIcon this stub sets no icon
        /// sprite or stack text, and ignores newItemCount entirely.
        /// </summary>
        void SetItemIndexPlain(SetItemIndexArgs args)
        {
            itemIndex = args.newItemIndex;
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            if (!tooltipProvider) return;
            tooltipProvider.titleToken = def ? def.nameToken : "";
            tooltipProvider.bodyToken = def ? def.descriptionToken : "";
            tooltipProvider.overrideTitleText = tooltipProvider.overrideBodyText = "";
        }
    }

    // Follows its skill each frame: icon, stock and the tooltip's tokens.
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public TooltipProvider tooltipProvider;
        void LateUpdate() => global::On.RoR2.UI.SkillIcon.LateUpdateChain(self => self.LateUpdatePlain())(this);
        /// <summary>
        /// Only the tooltip tokens are set here; the game's SkillIcon also updates the icon sprite,
        /// stock count and cooldown display from the skill.
        /// </summary>
        void LateUpdatePlain()
        {
            SkillDef def = targetSkill ? targetSkill.skillDef : null;
            if (tooltipProvider) { tooltipProvider.titleToken = def ? def.skillNameToken : ""; tooltipProvider.bodyToken = def ? def.skillDescriptionToken : ""; }
        }
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        public void UpdateIcon() => global::On.RoR2.UI.BuffIcon.UpdateIconChain(self => self.UpdateIconPlain())(this);
        /// <summary>
        /// Empty in this stub, so buffDef and buffCount never reach the screen; the game's
        /// UpdateIcon sets the icon image and its stack count text from them.
        /// </summary>
        void UpdateIconPlain() { }
    }

    // The HUD's buff row: one icon per buff the source body holds, refreshed when its buff or count changes.
    public class BuffDisplay : MonoBehaviour
    {
        public CharacterBody source;
        public GameObject buffIconPrefab;
        UIElementAllocator<BuffIcon> icons;
        void Update()
        {
            var shown = new List<(BuffDef def, int count)>();
            if (source)
                for (int i = 0; i < BuffCatalog.buffCount; i++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                    int count = source.GetBuffCount((BuffIndex)i);
                    if (def && count > 0) shown.Add((def, count));
                }
            icons ??= new UIElementAllocator<BuffIcon>(transform as RectTransform, buffIconPrefab);
            icons.AllocateElements(shown.Count);
            for (int i = 0; i < shown.Count; i++)
            {
                BuffIcon icon = icons.elements[i];
                if (icon.buffDef == shown[i].def && icon.buffCount == shown[i].count) continue;
                icon.buffDef = shown[i].def; icon.buffCount = shown[i].count;
                icon.UpdateIcon();
            }
        }
    }

    // Shows an inventory's visible items as icons in acquisition order (itemOrder), one per stacked item.
    public class ItemInventoryDisplay : MonoBehaviour
    {
        public GameObject itemIconPrefab;
        ItemIndex[] itemOrder = Array.Empty<ItemIndex>();
        int itemOrderCount;
        int[] itemStacks = Array.Empty<int>();
        UIElementAllocator<ItemIcon> icons;
        Inventory inventory;
        UIElementAllocator<ItemIcon> Icons => icons ??= new UIElementAllocator<ItemIcon>(transform as RectTransform, itemIconPrefab);

        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (inventory) inventory.onInventoryChanged -= OnInventoryChanged;
            inventory = newInventory;
            if (inventory) inventory.onInventoryChanged += OnInventoryChanged;
            OnInventoryChanged();
        }
        void OnInventoryChanged()
        {
            var stacks = new int[ItemCatalog.itemCount];
            foreach (ItemIndex index in ItemCatalog.allItems) stacks[(int)index] = inventory ? inventory.GetItemCount(index) : 0;
            SetItems(inventory ? inventory.itemAcquisitionOrder : new List<ItemIndex>(), stacks);
        }
        public void SetItems(List<ItemIndex> newItemOrder, int[] newItemStacks)
        {
            itemOrderCount = newItemOrder.Count;
            if (itemOrder.Length < itemOrderCount) itemOrder = new ItemIndex[itemOrderCount];
            newItemOrder.CopyTo(itemOrder);
            itemStacks = (int[])newItemStacks.Clone();
            UpdateDisplay();
        }
        public void UpdateDisplay() => global::On.RoR2.UI.ItemInventoryDisplay.UpdateDisplayChain(self => self.UpdateDisplayPlain())(this);
        void UpdateDisplayPlain()
        {
            var shown = new List<ItemIndex>();
            for (int i = 0; i < itemOrderCount; i++)
            {
                ItemIndex index = itemOrder[i];
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def && !def.hidden && (int)index < itemStacks.Length && itemStacks[(int)index] > 0) shown.Add(index);
            }
            Icons.AllocateElements(shown.Count);
            for (int i = 0; i < shown.Count; i++)
            {
                ItemIcon icon = Icons.elements[i];
                icon.transform.SetSiblingIndex(i);
                icon.SetItemIndex(shown[i], itemStacks[(int)shown[i]]);
            }
        }
        void OnDestroy() { if (inventory) inventory.onInventoryChanged -= OnInventoryChanged; }
    }

    // A player's scoreboard row; its count text shows the master's visible item stacks.
    public class ScoreboardStrip : MonoBehaviour
    {
        public CharacterMaster master;
        public TextMeshProUGUI itemCountText;
        public void SetMaster(CharacterMaster newMaster) => global::On.RoR2.UI.ScoreboardStrip.SetMasterChain((self, m) => self.SetMasterPlain(m))(this, newMaster);
        void SetMasterPlain(CharacterMaster newMaster) { master = newMaster; UpdateItemCountText(); }
        public void UpdateItemCountText() => global::On.RoR2.UI.ScoreboardStrip.UpdateItemCountTextChain(self => self.UpdateItemCountTextPlain())(this);
        void UpdateItemCountTextPlain()
        {
            if (!itemCountText) return;
            Inventory inventory = master ? master.inventory : null;
            int total = 0;
            if (inventory)
                foreach (ItemIndex index in ItemCatalog.allItems)
                {
                    ItemDef def = ItemCatalog.GetItemDef(index);
                    if (def && !def.hidden) total += inventory.GetItemCount(index);
                }
            itemCountText.text = total.ToString();
        }
        void Update() { if (master) UpdateItemCountText(); }
    }
}
