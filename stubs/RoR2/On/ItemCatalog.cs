// Stand-in: the generated On.RoR2.ItemCatalog hooks.
namespace On.RoR2
{
    public static class ItemCatalog
    {
        public delegate global::RoR2.ItemIndex orig_FindItemIndex(string name);
        public delegate global::RoR2.ItemIndex hook_FindItemIndex(orig_FindItemIndex orig, string name);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// FindItemIndexChain.
        /// </summary>
        public static event hook_FindItemIndex FindItemIndex;
        internal static orig_FindItemIndex FindItemIndexChain(orig_FindItemIndex body) => global::RoR2.HookChain.Wrap(FindItemIndex, body);
    }
}
