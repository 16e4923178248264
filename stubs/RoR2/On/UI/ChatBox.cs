// Stand-in: the generated On.RoR2.UI.ChatBox hooks.
namespace On.RoR2.UI
{
    public static class ChatBox
    {
        public delegate void orig_SubmitChat(global::RoR2.UI.ChatBox self);
        public delegate void hook_SubmitChat(orig_SubmitChat orig, global::RoR2.UI.ChatBox self);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches nothing; handlers run only through
        /// SubmitChatChain.
        /// </summary>
        public static event hook_SubmitChat SubmitChat;
        internal static orig_SubmitChat SubmitChatChain(orig_SubmitChat body) => global::RoR2.HookChain.Wrap(SubmitChat, body);
    }
}
