// Stand-in: the generated On.RoR2.UI.ItemInventoryDisplay hooks.
namespace On.RoR2.UI
{
    public static class ItemInventoryDisplay
    {
        public delegate void orig_UpdateDisplay(global::RoR2.UI.ItemInventoryDisplay self);
        public delegate void hook_UpdateDisplay(orig_UpdateDisplay orig, global::RoR2.UI.ItemInventoryDisplay self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// UpdateDisplayChain.
        /// </summary>
        public static event hook_UpdateDisplay UpdateDisplay;
        internal static orig_UpdateDisplay UpdateDisplayChain(orig_UpdateDisplay body) => global::RoR2.HookChain.Wrap(UpdateDisplay, body);
    }
}
