// Stand-in: the generated On.RoR2.CharacterBody hooks.
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// RecalculateStatsChain.
        /// </summary>
        public static event hook_RecalculateStats RecalculateStats;
        internal static orig_RecalculateStats RecalculateStatsChain(orig_RecalculateStats body) => global::RoR2.HookChain.Wrap(RecalculateStats, body);
    }
}
