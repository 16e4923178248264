// Stand-in: the generated On.RoR2.UI.SkillIcon hooks.
namespace On.RoR2.UI
{
    public static class SkillIcon
    {
        public delegate void orig_LateUpdate(global::RoR2.UI.SkillIcon self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, global::RoR2.UI.SkillIcon self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// LateUpdateChain.
        /// </summary>
        public static event hook_LateUpdate LateUpdate;
        internal static orig_LateUpdate LateUpdateChain(orig_LateUpdate body) => global::RoR2.HookChain.Wrap(LateUpdate, body);
    }
}
