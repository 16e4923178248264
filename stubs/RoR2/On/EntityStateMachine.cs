// Stand-in: the generated On.RoR2.EntityStateMachine hooks.
namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_SetState(global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// SetStateChain.
        /// </summary>
        public static event hook_SetState SetState;
        internal static orig_SetState SetStateChain(orig_SetState body) => global::RoR2.HookChain.Wrap(SetState, body);
    }
}
