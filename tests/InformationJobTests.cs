/*
 * These tests check the plug-in's Information features through real game UI components: item
 * tooltips, inventory order, scoreboard counts, buff timers, skill details, pickup-picker layout
 * and the master off switch. Each test calls Game.Start and spawns a character with Master. It
 * then builds the HUD, icons or panels in code and reads the text or layout the plug-in left on
 * them. Most tests end by asserting that no exceptions were recorded. The private helpers find
 * plug-in children by their object names, and Facts rebuilds the skill-information block the
 * tooltips are expected to end with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using QualityOfRoR2.Expansion;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace QualityOfRoR2.Tests
{
    public class InformationJobTests
    {
        [Fact]
        public void FullItemTooltipsAndItemSource()
        {
            QualityPlugin plugin = Game.Start();
            CharacterMaster master = Master("CommandoBody");
            master.inventory.GiveItem(Item("Syringe"), 2);
            HUD hud = Hud(master);
            // The Scepter icon is made with a count of one even though the inventory never
            // received it, so its tooltip is built from that count alone.
            ItemIcon syringe = Icon(hud, Item("Syringe"), 2), scepter = Icon(hud, AncientContent.Scepter, 1);
            string full = syringe.tooltipProvider.overrideBodyText;
            Assert.StartsWith(Language.GetString(Item("Syringe").descriptionToken), full);
            // With two stacks held, the tooltip lists the current stack and the next one, at 15
            // percent per stack: 30 percent for two and 45 percent for three.
            Assert.Contains("2 stack(s): +30% attack speed\n3 stack(s): +45% attack speed", full);
            Assert.EndsWith(ItemSourceText.Line("Vanilla"), full);
            string ancient = scepter.tooltipProvider.overrideBodyText;
            Assert.Contains("Ancient upgrade - next copy", ancient);
            Assert.Contains(AncientUpgrades.Explain(AncientContent.Scepter, master.GetBody(), 1), ancient);
            // The source line names the plug-in for its own item, while the Syringe gets
            // "Vanilla".
            Assert.EndsWith(ItemSourceText.Line(plugin.Info.Metadata.Name), ancient);

            Game.Setting<bool>("Information", "FullItemTooltips").Value = false;
            // After the setting is turned off, the icon is set again and the pointer event is
            // replayed so the tooltip is rebuilt under the new value.
            syringe.SetItemIndex(Item("Syringe").itemIndex, 2);
            syringe.GetComponent<InventoryItemTip>().OnPointerEnter(null);
            // With full tooltips off, only the description and the source line remain, with no
            // stack lines.
            Assert.Equal(Language.GetString(Item("Syringe").descriptionToken) + ItemSourceText.Line("Vanilla"), syringe.tooltipProvider.overrideBodyText);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void InventorySort()
        {
            Game.Start();
            CharacterMaster master = Master("CommandoBody");
            ItemDef[] given = { Item("Pearl"), Item("Feather"), Item("Syringe"), Item("Hoof"), Item("CritGlasses") };
            int[] stacks = { 1, 2, 1, 3, 3 };
            for (int i = 0; i < given.Length; i++) master.inventory.GiveItem(given[i], stacks[i]);
            ItemInventoryDisplay display = new GameObject("Inventory", typeof(RectTransform)).AddComponent<ItemInventoryDisplay>();
            display.SetSubscribedInventory(master.inventory);
            ItemIndex[] tied = new[] { Item("Hoof"), Item("CritGlasses") }.Select(d => d.itemIndex).OrderBy(i => (int)i).ToArray();
            // Stack count alone does not set this order: Syringe with one stack comes before
            // Feather with two. The two items tied at three stacks are sorted by ascending item
            // index.
            Assert.Equal(tied.Concat(new[] { Item("Syringe").itemIndex, Item("Feather").itemIndex, Item("Pearl").itemIndex }), Shown(display));
            // The display is re-ordered while the inventory's acquisition order stays as given.
            Assert.Equal(given.Select(d => d.itemIndex), master.inventory.itemAcquisitionOrder);
            master.inventory.GiveItem(Item("Syringe"), 3);
            // Three more Syringes make four, which is more than any other stack, and the display
            // re-orders at once to put Syringe first.
            Assert.Equal(Item("Syringe").itemIndex, Shown(display)[0]);
        }

        [Fact]
        public void ScoreboardItemCounts()
        {
            Game.Start();
            CharacterMaster master = Master("CommandoBody");
            master.inventory.GiveItem(Item("Syringe"), 2);
            master.inventory.GiveItem(Item("Feather"));
            master.inventory.GiveItem(Item("IncreaseHealing"), 3);
            master.inventory.GiveItem(Item("Knurl"));
            ScoreboardStrip strip = new GameObject("Strip", typeof(RectTransform)).AddComponent<ScoreboardStrip>();
            strip.itemCountText = Label(strip.transform, "Count");
            strip.SetMaster(master);
            // Four counts in fixed colour order, one per item group: 2 Syringe, 1 Feather, 3
            // IncreaseHealing and 1 Knurl.
            Assert.Equal("<color=#FFFFFF>2</color> <color=#77FF17>1</color> <color=#E7543A>3</color> <color=#FFEB04>1</color>", strip.itemCountText.text);
            master.inventory.GiveItem(Item("Pearl"), 2);
            strip.UpdateItemCountText();
            // Two Pearls join the one Knurl in the last group, making 3, once UpdateItemCountText
            // is called again.
            Assert.EndsWith("<color=#FFEB04>3</color>", strip.itemCountText.text);
        }

        [Fact]
        public void BuffTimers()
        {
            Game.Start();
            CharacterBody body = Master("CommandoBody").GetBody();
            BuffDisplay buffs = BuffRow(body);
            BuffDef slow = Buff("Slow50");
            body.AddTimedBuff(slow, 12.7f);
            Host.Step(2);
            // A 12.7-second timer shows as the whole number "13", while the smaller values below
            // keep one decimal.
            Assert.Equal("13", TimerText(buffs));
            // The timer falls from 12.7 to 4.2, which is 8.5 seconds over 425 fixed steps, or 0.02
            // seconds per step.
            for (int i = 0; i < 425; i++) Host.FixedStep();
            Host.Step();
            Assert.Equal("4.2", TimerText(buffs));

            // Paused: the frame time stands still, so only a cleared snapshot shows a changed timer.
            Time.timeScale = 0f;
            body.AddTimedBuff(slow, 8f);
            // Creating a Stage is what makes the paused display drop its snapshot and show the new
            // 8-second timer.
            new GameObject("Stage").AddComponent<Stage>();
            Host.Step();
            Assert.Equal("8.0", TimerText(buffs));
            body.AddTimedBuff(slow, 9.5f);
            // A Run created and destroyed at once also clears the snapshot, so the 9.5-second
            // timer appears while still paused.
            UnityEngine.Object.DestroyImmediate(new GameObject("Run").AddComponent<Run>().gameObject);
            Host.Step();
            Assert.Equal("9.5", TimerText(buffs));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SkillDetails()
        {
            Game.Start();
            CharacterBody body = Master("CommandoBody").GetBody();
            // Scaling the live secondary's cooldown checks that the tooltip reads the running
            // skill's recharge rather than only its definition.
            body.skillLocator.secondary.cooldownScale = 0.5f;
            SkillIcon icon = new GameObject("Skill", typeof(RectTransform)).AddComponent<SkillIcon>();
            icon.transform.SetParent(Hud(body.master).transform, false);
            icon.targetSkill = body.skillLocator.secondary;
            icon.tooltipProvider = icon.gameObject.AddComponent<TooltipProvider>();
            Host.Step(2);
            icon.GetComponent<RuntimeSkillTip>().OnPointerEnter(null);
            Assert.Equal(Language.GetString(body.skillLocator.secondary.skillDef.skillDescriptionToken) + Facts("2", 1, "1"), icon.tooltipProvider.overrideBodyText);
            SkillDef swapped = body.skillLocator.special.skillDef;
            body.skillLocator.secondary.SetSkillOverride(body, swapped, GenericSkill.SkillOverridePriority.Upgrade);
            Host.Step();
            // After the override and one step, the same icon describes the swapped skill with that
            // skill's own recharge.
            Assert.Equal(Language.GetString(swapped.skillDescriptionToken) + Facts("6", 1, "1"), icon.tooltipProvider.overrideBodyText);

            BodyIndex engi = BodyCatalog.FindBodyIndex("EngiBody");
            LoadoutPanelController panel = new GameObject("Loadout", typeof(RectTransform)).AddComponent<LoadoutPanelController>();
            panel.SetDisplayData(new LoadoutPanelController.DisplayData { bodyIndex = engi });
            Host.Step();
            // Out of a run, the loadout panel describes Engi's last slot's first variant from its
            // definition, with 12 seconds recharge and 2 charges.
            SkillDef turret = BodyCatalog.GetBodyPrefabSkillSlots(engi).Last().skillFamily.variants[0].skillDef;
            // Single throws unless exactly one tooltip in the panel, including inactive ones,
            // carries the turret's name token.
            TooltipProvider tip = panel.GetComponentsInChildren<TooltipProvider>(true).Single(t => t.titleToken == turret.skillNameToken);
            Assert.Equal(Language.GetString(turret.skillDescriptionToken) + Facts("12", 2, "1"), tip.overrideBodyText);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void PickupPickerTweaks()
        {
            Game.Start();
            CharacterMaster master = Master("CommandoBody");
            master.inventory.GiveItem(Item("Syringe"), 2);
            Game.Setting<int>("Information", "PickerColumns").Value = 4;
            Game.Setting<int>("Information", "PickerIconSize").Value = 80;
            PickupPickerPanel panel = Picker(Hud(master));
            ItemDef[] choices = { Item("Syringe"), Item("Hoof"), Item("CritGlasses"), Item("FlatHealth"), Item("Regen"), Item("Feather") };
            panel.SetPickupOptions(choices.Select(d => new PickupPickerController.Option { pickupIndex = PickupCatalog.FindPickupIndex(d.itemIndex), available = true }).ToArray());
            Assert.Equal(4, panel.gridlayoutGroup.constraintCount);
            // The column and icon-size settings go straight into the grid's constraint count and
            // square cell size.
            Assert.Equal(new Vector2(80f, 80f), panel.gridlayoutGroup.cellSize);
            MPButton[] buttons = panel.gridlayoutGroup.GetComponentsInChildren<MPButton>();
            Assert.Equal(6, buttons.Length);
            Assert.Equal("x2", OwnedCount(buttons[0]));
            // Only owned choices get a count label text: Syringe shows "x2" and Hoof, which is not
            // held, shows an empty string.
            Assert.Equal("", OwnedCount(buttons[1]));
            string tip = buttons[0].GetComponent<TooltipProvider>().overrideBodyText;
            Assert.StartsWith(Language.GetString(Item("Syringe").descriptionToken), tip);
            Assert.Contains("2 stack(s): +30% attack speed", tip);
            Assert.EndsWith(ItemSourceText.Line("Vanilla"), tip);
            // Buttons follow the option order, so the sixth is Feather.
            Assert.Equal(Item("Feather").nameToken, buttons[5].GetComponent<TooltipProvider>().titleToken);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void InformationOffLeavesNativeTextAndTakesItsTextBack()
        {
            Game.Start();
            CharacterMaster master = Master("CommandoBody");
            master.inventory.GiveItem(Item("Feather"));
            master.inventory.GiveItem(Item("Syringe"), 2);
            SkillIcon skill = new GameObject("Skill", typeof(RectTransform)).AddComponent<SkillIcon>();
            skill.targetSkill = master.GetBody().skillLocator.utility;
            skill.tooltipProvider = skill.gameObject.AddComponent<TooltipProvider>();
            Host.Step(2);
            Assert.NotEqual("", skill.tooltipProvider.overrideBodyText);
            ScoreboardStrip strip = new GameObject("Strip", typeof(RectTransform)).AddComponent<ScoreboardStrip>();
            strip.itemCountText = Label(strip.transform, "Count");
            strip.SetMaster(master);

            Game.Setting<bool>("Information", "Enabled").Value = false;
            skill.GetComponent<RuntimeSkillTip>().OnPointerEnter(null);
            // Turning Information off removes the body text the plug-in had written, leaving it
            // empty.
            Assert.Equal("", skill.tooltipProvider.overrideBodyText);
            strip.UpdateItemCountText();
            // Without the plug-in, the strip shows a single total of 3 (one Feather plus two
            // Syringes) instead of coloured group counts.
            Assert.Equal("3", strip.itemCountText.text);
            ItemIcon icon = Icon(Hud(master), Item("Syringe"), 2);
            Assert.Equal("", icon.tooltipProvider.overrideBodyText);
            Assert.Null(icon.GetComponent<InventoryItemTip>());
            ItemInventoryDisplay display = new GameObject("Inventory", typeof(RectTransform)).AddComponent<ItemInventoryDisplay>();
            display.SetSubscribedInventory(master.inventory);
            // Icons stay in acquisition order, Feather then Syringe, with no sorting.
            Assert.Equal(new[] { Item("Feather").itemIndex, Item("Syringe").itemIndex }, Shown(display));
            BuffDisplay buffs = BuffRow(master.GetBody());
            master.GetBody().AddTimedBuff(Buff("Slow50"), 5f);
            // The picker is built without a HUD and with no owned-count data to show.
            PickupPickerPanel panel = Picker(null);
            panel.SetPickupOptions(new[] { new PickupPickerController.Option { pickupIndex = PickupCatalog.FindPickupIndex(Item("Syringe").itemIndex) } });
            Host.Step(2);
            Assert.Null(buffs.GetComponentInChildren<BuffRemainingLabel>(true));
            // The panel keeps a maximum of 5 columns and gets no PickerItemInformation child.
            Assert.Equal(5, panel.maxColumnCount);
            Assert.Null(panel.GetComponentInChildren<PickerItemInformation>(true));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void InventoryIconOrderPutsUndefinedItemsLastAndReadsMissingStacksAsZero()
        {
            Game.Start();
            ItemIndex[] tier1 = ItemCatalog.allItems.Where(i => ItemCatalog.GetItemDef(i).tier == ItemTier.Tier1).Take(2).ToArray();
            InventoryIconOrder order = new GameObject("Order").AddComponent<InventoryIconOrder>();
            // The stacks array ends just before tier1[1]'s index, so its stack is read as zero
            // while tier1[0] has one.
            order.Stacks = new int[(int)tier1[1]];
            order.Stacks[(int)tier1[0]] = 1;
            ItemIndex[] items = { (ItemIndex)9999, tier1[1], ItemIndex.None, Item("Feather").itemIndex, tier1[0] };
            Array.Sort(items, order);
            // The held tier-1 item comes first, then the one counted as zero, then Feather, then
            // None, then an index outside the catalog.
            Assert.Equal(new[] { tier1[0], tier1[1], Item("Feather").itemIndex, ItemIndex.None, (ItemIndex)9999 }, items);
        }

        [Fact]
        public void SkillFactsOmitWhatASkillDoesNotHave()
        {
            Game.Start();
            SkillDef bare = ScriptableObject.CreateInstance<SkillDef>();
            bare.baseRechargeInterval = 0f; bare.baseMaxStock = 0;
            // A skill with no recharge and no stock still shows "0" and 0 charges, with no proc
            // line.
            Assert.Equal(Facts("0", 0, null), SkillFacts.Describe(bare));
            bare.activationState = new SerializableEntityStateType(typeof(EntityStates.Toolbot.AimStunDrone));
            bare.baseRechargeInterval = 1f / 3f; bare.baseMaxStock = 3;
            // One third of a second prints as "0.33", and this state still produces no proc line.
            Assert.Equal(Facts("0.33", 3, null), SkillFacts.Describe(bare));
            bare.activationState = new SerializableEntityStateType(typeof(WholeProcState));
            // WholeProcState gives "0.5", so the float baseProcCoefficient is read, not the int
            // procCoefficient of 1.
            Assert.Equal(Facts("0.33", 3, "0.5"), SkillFacts.Describe(bare));
            // A null skill yields an empty string rather than throwing.
            Assert.Equal("", SkillFacts.Describe(null));
        }

        [Fact]
        public void BuffLabelNeverShowsAnInventedDuration()
        {
            Game.Start();
            CharacterBody body = Master("CommandoBody").GetBody();
            BuffDisplay buffs = BuffRow(body);
            body.AddBuff(Buff("Entangle"));
            body.AddTimedBuff(Buff("Slow50"), 6f);
            // Immune gets a timed entry with a zero timer as well as a plain stack, and no number
            // may appear for it.
            body.timedBuffs.Add(new CharacterBody.TimedBuff { buffIndex = Buff("Immune").buffIndex, timer = 0f });
            body.AddBuff(Buff("Immune"));
            Host.Step(2);
            Dictionary<BuffDef, string> shown = buffs.GetComponentsInChildren<BuffIcon>().ToDictionary(i => i.buffDef, i => Timer(i));
            Assert.Equal(3, shown.Count);
            Assert.Null(shown[Buff("Entangle")]);
            Assert.Null(shown[Buff("Immune")]);
            Assert.Equal("6.0", shown[Buff("Slow50")]);
            // With the timed list gone, every timer label must hide and the step must not throw.
            body.timedBuffs = null;
            Host.Step();
            Assert.All(buffs.GetComponentsInChildren<BuffIcon>(), i => Assert.Null(Timer(i)));
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// Declares both an int procCoefficient and a float baseProcCoefficient so the test can
        /// tell which one SkillFacts reads.
        /// </summary>
        private sealed class WholeProcState : EntityState { public static int procCoefficient = 1; public static float baseProcCoefficient = 0.5f; }

        private static ItemDef Item(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
        private static BuffDef Buff(string name) => BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));

        /// <summary>
        /// Builds the expected block: a blank line, a styled heading, the recharge in seconds and
        /// the charges joined by a middle dot, and a proc line only when proc is not null.
        /// </summary>
        private static string Facts(string recharge, int charges, string proc)
            => "\n\n<style=cIsUtility>Skill information</style>\nRecharge: " + recharge + "s · Charges: " + charges + (proc == null ? "" : "\nProc coefficient: " + proc);

        private static CharacterMaster Master(string body)
        {
            var go = new GameObject("M");
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(body));
            // The master is spawned on the server before its body is made, and one step lets the
            // body come up before the test uses it.
            NetworkServer.Spawn(go);
            master.SpawnBody(Vector3.zero, Quaternion.identity);
            Host.Step();
            return master;
        }

        private static HUD Hud(CharacterMaster master)
        {
            HUD hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>();
            hud.targetMaster = master;
            return hud;
        }

        private static TextMeshProUGUI Label(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        private static ItemIcon Icon(HUD hud, ItemDef item, int count)
        {
            var go = new GameObject("Icon", typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            ItemIcon icon = go.AddComponent<ItemIcon>();
            icon.SetItemIndex(item.itemIndex, count);
            return icon;
        }

        private static ItemIndex[] Shown(ItemInventoryDisplay display)
            => display.GetComponentsInChildren<ItemIcon>().OrderBy(i => i.transform.GetSiblingIndex()).Select(i => i.itemIndex).ToArray();

        private static BuffDisplay BuffRow(CharacterBody body)
        {
            BuffDisplay row = new GameObject("Buffs", typeof(RectTransform)).AddComponent<BuffDisplay>();
            row.source = body;
            return row;
        }

        private static string Timer(BuffIcon icon)
        {
            TMP_Text label = icon.transform.Find("QoR buff timer")?.GetComponent<TMP_Text>();
            // Returns null when the plug-in's timer child is missing or disabled, so a hidden
            // timer is told apart from an empty one.
            return label && label.enabled ? label.text : null;
        }

        /// <summary>
        /// Single throws unless exactly one buff icon is shown.
        /// </summary>
        private static string TimerText(BuffDisplay row) => Timer(row.GetComponentsInChildren<BuffIcon>().Single());

        private static PickupPickerPanel Picker(HUD hud)
        {
            var go = new GameObject("Picker", typeof(RectTransform));
            // Parented only when a HUD is given, so Picker(null) gives a free-standing panel with
            // no owner.
            if (hud) go.transform.SetParent(hud.transform, false);
            PickupPickerPanel panel = go.AddComponent<PickupPickerPanel>();
            var grid = new GameObject("Grid", typeof(RectTransform));
            grid.transform.SetParent(go.transform, false);
            panel.gridlayoutGroup = grid.AddComponent<GridLayoutGroup>();
            return panel;
        }

        /// <summary>
        /// Throws a NullReferenceException when the plug-in has not added the owned-count child.
        /// </summary>
        private static string OwnedCount(MPButton button) => button.transform.Find("QoR owned count").GetComponent<TMP_Text>().text;
    }
}
