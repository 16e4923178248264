// Stand-in: the generated On.RoR2.UI.LoadoutPanelController hooks.
namespace On.RoR2.UI
{
    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// RebuildChain.
        /// </summary>
        public static event hook_Rebuild Rebuild;
        internal static orig_Rebuild RebuildChain(orig_Rebuild body) => global::RoR2.HookChain.Wrap(Rebuild, body);
    }
}
