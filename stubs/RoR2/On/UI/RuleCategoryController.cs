// Stand-in: the generated On.RoR2.UI.RuleCategoryController hooks.
namespace On.RoR2.UI
{
    public static class RuleCategoryController
    {
        public delegate void orig_SetData(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);
        public delegate void hook_SetData(orig_SetData orig, global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches no method here; handlers run only when
        /// SetDataChain wraps a call.
        /// </summary>
        public static event hook_SetData SetData;
        internal static orig_SetData SetDataChain(orig_SetData body) => global::RoR2.HookChain.Wrap(SetData, body);
    }
}
