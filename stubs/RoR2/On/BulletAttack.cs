// Stand-in: the generated On.RoR2.BulletAttack hooks.
namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_Fire_FireArgs(global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        public delegate void hook_Fire_FireArgs(orig_Fire_FireArgs orig, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing here; handlers run only when
        /// Fire_FireArgsChain wraps a call.
        /// </summary>
        public static event hook_Fire_FireArgs Fire_FireArgs;
        internal static orig_Fire_FireArgs Fire_FireArgsChain(orig_Fire_FireArgs body) => global::RoR2.HookChain.Wrap(Fire_FireArgs, body);
    }
}
