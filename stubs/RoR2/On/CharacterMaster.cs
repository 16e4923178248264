// Stand-in: the generated On.RoR2.CharacterMaster hooks.
namespace On.RoR2
{
    public static class CharacterMaster
    {
        public delegate int orig_GetDeployableSameSlotLimit(global::RoR2.CharacterMaster self, global::RoR2.DeployableSlot slot);
        public delegate int hook_GetDeployableSameSlotLimit(orig_GetDeployableSameSlotLimit orig, global::RoR2.CharacterMaster self, global::RoR2.DeployableSlot slot);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches no method here; handlers run only when
        /// GetDeployableSameSlotLimitChain wraps a call.
        /// </summary>
        public static event hook_GetDeployableSameSlotLimit GetDeployableSameSlotLimit;
        internal static orig_GetDeployableSameSlotLimit GetDeployableSameSlotLimitChain(orig_GetDeployableSameSlotLimit body) => global::RoR2.HookChain.Wrap(GetDeployableSameSlotLimit, body);
    }
}
