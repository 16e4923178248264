// Stand-in: the generated On.RoR2.UI.PauseScreenController hooks.
namespace On.RoR2.UI
{
    public static class PauseScreenController
    {
        public delegate void orig_Start(global::RoR2.UI.PauseScreenController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.UI.PauseScreenController self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// StartChain.
        /// </summary>
        public static event hook_Start Start;
        internal static orig_Start StartChain(orig_Start body) => global::RoR2.HookChain.Wrap(Start, body);
    }
}
