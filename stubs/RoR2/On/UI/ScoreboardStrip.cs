// Stand-in: the generated On.RoR2.UI.ScoreboardStrip hooks.
namespace On.RoR2.UI
{
    public static class ScoreboardStrip
    {
        public delegate void orig_SetMaster(global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        public delegate void hook_SetMaster(orig_SetMaster orig, global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing to SetMaster or UpdateItemCountText patches no
        /// method here; handlers run only through SetMasterChain and UpdateItemCountTextChain.
        /// </summary>
        public static event hook_SetMaster SetMaster;
        internal static orig_SetMaster SetMasterChain(orig_SetMaster body) => global::RoR2.HookChain.Wrap(SetMaster, body);
        public delegate void orig_UpdateItemCountText(global::RoR2.UI.ScoreboardStrip self);
        public delegate void hook_UpdateItemCountText(orig_UpdateItemCountText orig, global::RoR2.UI.ScoreboardStrip self);
        public static event hook_UpdateItemCountText UpdateItemCountText;
        internal static orig_UpdateItemCountText UpdateItemCountTextChain(orig_UpdateItemCountText body) => global::RoR2.HookChain.Wrap(UpdateItemCountText, body);
    }
}
