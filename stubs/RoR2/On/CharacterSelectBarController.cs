// Stand-in: the generated On.RoR2.CharacterSelectBarController hooks.
namespace On.RoR2
{
    public static class CharacterSelectBarController
    {
        public delegate void orig_Build(global::RoR2.CharacterSelectBarController self);
        public delegate void hook_Build(orig_Build orig, global::RoR2.CharacterSelectBarController self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// BuildChain.
        /// </summary>
        public static event hook_Build Build;
        internal static orig_Build BuildChain(orig_Build body) => global::RoR2.HookChain.Wrap(Build, body);
    }
}
