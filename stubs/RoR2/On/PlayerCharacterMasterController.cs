// Stand-in: the generated On.RoR2.PlayerCharacterMasterController hooks.
namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_PollButtonInput(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollButtonInput(orig_PollButtonInput orig, global::RoR2.PlayerCharacterMasterController self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing here; handlers run only through
        /// PollButtonInputChain.
        /// </summary>
        public static event hook_PollButtonInput PollButtonInput;
        internal static orig_PollButtonInput PollButtonInputChain(orig_PollButtonInput body) => global::RoR2.HookChain.Wrap(PollButtonInput, body);
    }
}
