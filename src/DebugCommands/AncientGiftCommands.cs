using System;
using System.Linq;
using QualityOfRoR2.Expansion;
using RoR2;

namespace QualityOfRoR2.DebugCommands {
    internal sealed class AncientGiftCommands : ICommandModule {
        public string Name => "gift";

        public string Execute(CommandContext context, string[] args) {
            bool shard = args.Length > 0 && args[0].Equals("shard", StringComparison.OrdinalIgnoreCase);
            // A second argument that reads as an amount is the count, refused above 1000;
            // otherwise it names the target.
            int count = 1;
            bool counted = args.Length > 1 && CommandText.Amount(args[1], out count);
            if (args.Length < 1 || args.Length > 3 || !(shard || args[0].Equals("scepter", StringComparison.OrdinalIgnoreCase))
                || (counted ? count > 1000 : args.Length == 3))
                return "Usage: belnelin gift <scepter|shard> [1-1000] [self|all|#id|\"player name\"]";
            if (!counted) count = 1;
            ItemDef item = shard ? AncientContent.Shard : AncientContent.Scepter;
            string label = shard ? "Ancient Shard" : "Ancient Scepter";
            // Items left out of the catalog (AncientItems off, or the scepter yielding to the
            // other scepter plug-in) have no index.
            if (!item || item.itemIndex == ItemIndex.None) return label + " is not loaded.";
            if (!Run.instance || Run.instance.isGameOverServer) return "Start an active run first.";
            string target = args.Length > (counted ? 2 : 1) ? args[args.Length - 1] : "self";
            string refusal = GoldCommands.Recipients(context, target, out NetworkUser[] recipients);
            if (refusal != null) return refusal;
            foreach (var user in recipients) user.master.inventory.GiveItem(item, count);
            return "Gave " + count.ToString("N0") + " " + label + " each to "
                + string.Join(", ", recipients.Select(u => u.userName)) + ".";
        }
    }
}
