// Stand-in: the generated On.RoR2.UI.ItemIcon hooks.
namespace On.RoR2.UI
{
    public static class ItemIcon
    {
        public delegate void orig_SetItemIndex_SetItemIndexArgs(global::RoR2.UI.ItemIcon self, global::RoR2.UI.ItemIcon.SetItemIndexArgs args);
        public delegate void hook_SetItemIndex_SetItemIndexArgs(orig_SetItemIndex_SetItemIndexArgs orig, global::RoR2.UI.ItemIcon self, global::RoR2.UI.ItemIcon.SetItemIndexArgs args);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches no method here; handlers run only when
        /// SetItemIndex_SetItemIndexArgsChain wraps a call.
        /// </summary>
        public static event hook_SetItemIndex_SetItemIndexArgs SetItemIndex_SetItemIndexArgs;
        internal static orig_SetItemIndex_SetItemIndexArgs SetItemIndex_SetItemIndexArgsChain(orig_SetItemIndex_SetItemIndexArgs body) => global::RoR2.HookChain.Wrap(SetItemIndex_SetItemIndexArgs, body);
    }
}
