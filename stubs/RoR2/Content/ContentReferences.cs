// Stand-in for the game's static content references (RoR2Content, DLC1Content..DLC4Content), filled from the loaded catalogs by name.
using System.Reflection;

namespace RoR2
{
    /// <summary>
    /// This stub declares only the items, buffs and survivors listed here; the game's content
    /// classes hold many more fields.
    /// </summary>
    public static class RoR2Content
    {
        public static class Items { public static ItemDef Syringe, CritGlasses, Hoof, FlatHealth, HealWhileSafe, Regen, ArmorPlate, PersonalShield, SprintBonus, SecondarySkillMagazine, SprintArmor, Feather, SprintOutOfCombat, IncreaseHealing, Knurl, Pearl; }
        public static class Buffs { public static BuffDef Immune, Slow50, Entangle, MercExpose; }
        public static class Survivors { public static SurvivorDef Commando, Huntress, Bandit2, Toolbot, Engi, Mage, Merc, Treebot, Loader, Croco, Captain; }
    }
    public static class DLC1Content
    {
        public static class Items { public static ItemDef AttackSpeedAndMoveSpeed; }
        public static class Survivors { public static SurvivorDef Railgunner, VoidSurvivor; }
    }
    public static class DLC2Content
    {
        public static class Buffs { public static BuffDef CookingOiled; }
        public static class Survivors { public static SurvivorDef Seeker, Chef, FalseSon; }
    }
    public static class DLC3Content { public static class Survivors { public static SurvivorDef DroneTech, Drifter; } }
    public static class DLC4Content { public static class Survivors { public static SurvivorDef Acolyte, Enforcer2; } }

    internal static class ContentReferences
    {
        internal static void Fill()
        {
            foreach (var owner in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) })
                foreach (var group in owner.GetNestedTypes())
                    foreach (var field in group.GetFields(BindingFlags.Public | BindingFlags.Static))
                        field.SetValue(null, group.Name switch
                        {
                            "Items" => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(field.Name)),
                            "Buffs" => BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(field.Name)),
                            _ => (object)SurvivorCatalog.FindSurvivorDef(field.Name),
                        });
        }
    }
}
