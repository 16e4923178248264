// Stand-in: the generated On.RoR2.UI.GameEndReportPanelController hooks.
namespace On.RoR2.UI
{
    public static class GameEndReportPanelController
    {
        public delegate void orig_SetContinueButtonAction(global::RoR2.UI.GameEndReportPanelController self, global::UnityEngine.Events.UnityAction action);
        public delegate void hook_SetContinueButtonAction(orig_SetContinueButtonAction orig, global::RoR2.UI.GameEndReportPanelController self, global::UnityEngine.Events.UnityAction action);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches no method here; handlers run only when
        /// SetContinueButtonActionChain wraps a call.
        /// </summary>
        public static event hook_SetContinueButtonAction SetContinueButtonAction;
        internal static orig_SetContinueButtonAction SetContinueButtonActionChain(orig_SetContinueButtonAction body) => global::RoR2.HookChain.Wrap(SetContinueButtonAction, body);
    }
}
