// Stand-in: the generated On.RoR2.UI.BuffIcon hooks.
namespace On.RoR2.UI
{
    public static class BuffIcon
    {
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
        public delegate void hook_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// UpdateIconChain.
        /// </summary>
        public static event hook_UpdateIcon UpdateIcon;
        internal static orig_UpdateIcon UpdateIconChain(orig_UpdateIcon body) => global::RoR2.HookChain.Wrap(UpdateIcon, body);
    }
}
