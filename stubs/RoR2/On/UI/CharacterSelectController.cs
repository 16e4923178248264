// Stand-in: the generated On.RoR2.UI.CharacterSelectController hooks.
namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_Awake(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CharacterSelectController self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing to Awake or RebuildLocal patches no method here;
        /// handlers run only through AwakeChain and RebuildLocalChain.
        /// </summary>
        public static event hook_Awake Awake;
        internal static orig_Awake AwakeChain(orig_Awake body) => global::RoR2.HookChain.Wrap(Awake, body);
        public delegate void orig_RebuildLocal(global::RoR2.UI.CharacterSelectController self, bool deselectButtons);
        public delegate void hook_RebuildLocal(orig_RebuildLocal orig, global::RoR2.UI.CharacterSelectController self, bool deselectButtons);
        public static event hook_RebuildLocal RebuildLocal;
        internal static orig_RebuildLocal RebuildLocalChain(orig_RebuildLocal body) => global::RoR2.HookChain.Wrap(RebuildLocal, body);
    }
}
