// Stand-in: the generated On.RoR2.WeeklyRun hooks.
namespace On.RoR2
{
    public static class WeeklyRun
    {
        public delegate void orig_HandlePostRunDestination(global::RoR2.WeeklyRun self);
        public delegate void hook_HandlePostRunDestination(orig_HandlePostRunDestination orig, global::RoR2.WeeklyRun self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing here; handlers run only through
        /// HandlePostRunDestinationChain.
        /// </summary>
        public static event hook_HandlePostRunDestination HandlePostRunDestination;
        internal static orig_HandlePostRunDestination HandlePostRunDestinationChain(orig_HandlePostRunDestination body) => global::RoR2.HookChain.Wrap(HandlePostRunDestination, body);
    }
}
