// Stand-in: the generated On.RoR2.Language hooks.
namespace On.RoR2
{
    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing here; handlers run only when
        /// GetLocalizedStringByTokenChain wraps a call.
        /// </summary>
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken;
        internal static orig_GetLocalizedStringByToken GetLocalizedStringByTokenChain(orig_GetLocalizedStringByToken body) => global::RoR2.HookChain.Wrap(GetLocalizedStringByToken, body);
    }
}
