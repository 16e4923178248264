// Stand-in: the generated On.RoR2.UI.PickupPickerPanel hooks.
namespace On.RoR2.UI
{
    public static class PickupPickerPanel
    {
        public delegate void orig_SetPickupOptions(global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing to SetPickupOptions or OnCreateButton patches no
        /// method here; handlers run only when SetPickupOptionsChain or OnCreateButtonChain wraps a
        /// call.
        /// </summary>
        public static event hook_SetPickupOptions SetPickupOptions;
        internal static orig_SetPickupOptions SetPickupOptionsChain(orig_SetPickupOptions body) => global::RoR2.HookChain.Wrap(SetPickupOptions, body);
        public delegate void orig_OnCreateButton(global::RoR2.UI.PickupPickerPanel self, int index, global::RoR2.UI.MPButton button);
        public delegate void hook_OnCreateButton(orig_OnCreateButton orig, global::RoR2.UI.PickupPickerPanel self, int index, global::RoR2.UI.MPButton button);
        public static event hook_OnCreateButton OnCreateButton;
        internal static orig_OnCreateButton OnCreateButtonChain(orig_OnCreateButton body) => global::RoR2.HookChain.Wrap(OnCreateButton, body);
    }
}
