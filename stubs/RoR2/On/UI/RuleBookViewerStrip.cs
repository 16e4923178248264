// Stand-in: the generated On.RoR2.UI.RuleBookViewerStrip hooks.
namespace On.RoR2.UI
{
    public static class RuleBookViewerStrip
    {
        public delegate void orig_SetData(global::RoR2.UI.RuleBookViewerStrip self, global::System.Collections.Generic.List<global::RoR2.RuleChoiceDef> newChoices, int choiceIndex);
        public delegate void hook_SetData(orig_SetData orig, global::RoR2.UI.RuleBookViewerStrip self, global::System.Collections.Generic.List<global::RoR2.RuleChoiceDef> newChoices, int choiceIndex);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing to SetData or UpdatePosition patches no method
        /// here; handlers run only through SetDataChain and UpdatePositionChain.
        /// </summary>
        public static event hook_SetData SetData;
        internal static orig_SetData SetDataChain(orig_SetData body) => global::RoR2.HookChain.Wrap(SetData, body);
        public delegate void orig_UpdatePosition(global::RoR2.UI.RuleBookViewerStrip self);
        public delegate void hook_UpdatePosition(orig_UpdatePosition orig, global::RoR2.UI.RuleBookViewerStrip self);
        public static event hook_UpdatePosition UpdatePosition;
        internal static orig_UpdatePosition UpdatePositionChain(orig_UpdatePosition body) => global::RoR2.HookChain.Wrap(UpdatePosition, body);
    }
}
