// Stand-in: the generated On.RoR2.PreGameRuleVoteController hooks.
namespace On.RoR2
{
    public static class PreGameRuleVoteController
    {
        public delegate void orig_SetVote(global::RoR2.PreGameRuleVoteController self, int ruleIndex, int choiceValue);
        public delegate void hook_SetVote(orig_SetVote orig, global::RoR2.PreGameRuleVoteController self, int ruleIndex, int choiceValue);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing to SetVote or Start patches no method here;
        /// handlers run only through SetVoteChain and StartChain.
        /// </summary>
        public static event hook_SetVote SetVote;
        internal static orig_SetVote SetVoteChain(orig_SetVote body) => global::RoR2.HookChain.Wrap(SetVote, body);

        public delegate void orig_Start(global::RoR2.PreGameRuleVoteController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.PreGameRuleVoteController self);
        public static event hook_Start Start;
        internal static orig_Start StartChain(orig_Start body) => global::RoR2.HookChain.Wrap(Start, body);
    }
}
