/*
 * Implements the debug verbs stage, stages, players, gold and restart as modules. Each module's
 * Name is its verb, and its Execute checks the arguments and the run, then acts and returns the
 * text to show. Refusals come back as that text rather than as exceptions. CommandContext carries
 * the plugin and the calling user into every call. stage and stages share the Allowed filter, so
 * any name stages lists can be passed to stage, and the #id that players prints is the form gold
 * accepts as a target.
 */
using System;
using System.Linq;
using RoR2;

namespace QualityOfRoR2.DebugCommands {
    internal sealed class CommandContext { internal QualityPlugin Plugin; internal NetworkUser Caller; }

    internal sealed class StageCommands : ICommandModule {
        public string Name => "stage";
        internal static bool Allowed(SceneDef scene)
            => scene && !scene.isOfflineScene && (scene.sceneType == SceneType.Stage || scene.sceneType == SceneType.Cutscene);
        public string Execute(CommandContext context, string[] args) {
            if (args.Length != 1) return "Usage: belnelin stage <scene-name>. Use belnelin stages to list names.";
            if (!Run.instance || Run.instance.isGameOverServer) return "Start an active run first.";
            // No second stage change is started while SceneExitController reports a transition in
            // progress.
            if (SceneExitController.isRunning) return "Wait for the stage transition to finish.";
            // Matching ignores letter case on cachedName and looks only among allowed scenes, so a
            // scene that exists but is excluded gets the refusal below.
            var scene = SceneCatalog.allSceneDefs.FirstOrDefault(s => Allowed(s)
                && s.cachedName.Equals(args[0], StringComparison.OrdinalIgnoreCase));
            if (!scene) return "Unknown or non-playable stage. Use belnelin stages.";
            // Asking for the current scene is refused rather than reloading it.
            if (SceneInfo.instance && SceneInfo.instance.sceneDef == scene) return "Already in " + scene.cachedName + ".";
            Run.instance.AdvanceStage(scene);
            return "Moving the whole run to " + scene.cachedName + ". No gold added.";
        }
    }

    internal sealed class StageListCommands : ICommandModule {
        public string Name => "stages";
        public string Execute(CommandContext context, string[] args) {
            if (args.Length > 1) return "Usage: belnelin stages [filter]";
            // The optional filter is a case-insensitive substring test, so a filter of "plains"
            // keeps every allowed name containing plains in any case. The survivors are then
            // sorted.
            var names = SceneCatalog.allSceneDefs.Where(StageCommands.Allowed).Select(s => s.cachedName)
                .Where(n => args.Length == 0 || n.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n).ToArray();
            return names.Length != 0 ? string.Join(", ", names) : "No matching stages.";
        }
    }

    internal sealed class PlayerCommands : ICommandModule {
        public string Name => "players";
        public string Execute(CommandContext context, string[] args) {
            if (args.Length != 0) return "Usage: belnelin players";
            // Only users with a master are listed, so with none the reply is an empty string. The
            // number after # is netId.Value, which gold takes as #id.
            return string.Join("\n", NetworkUser.readOnlyInstancesList.Where(u => u && u.master)
                .Select(u => $"#{u.netId.Value} {u.userName} · {u.master.money:N0} gold"));
        }
    }

    internal sealed class GoldCommands : ICommandModule {
        public string Name => "gold";

        /// <summary>
        /// Resolves self|me, all, #id or a player name among users with a master. Returns the
        /// refusal to show, or null once recipients holds the players to serve.
        /// </summary>
        internal static string Recipients(CommandContext context, string target, out NetworkUser[] recipients) {
            // Users without a master are never recipients, whatever the target.
            var users = NetworkUser.readOnlyInstancesList.Where(u => u && u.master).ToArray();
            if (target.Equals("self", StringComparison.OrdinalIgnoreCase)
                || target.Equals("me", StringComparison.OrdinalIgnoreCase))
                recipients = users.Where(u => u == context.Caller).ToArray();
            else if (target.Equals("all", StringComparison.OrdinalIgnoreCase)) recipients = users;
            else if (target.StartsWith("#") && uint.TryParse(target.Substring(1), out uint id))
                recipients = users.Where(u => u.netId.Value == id).ToArray();
            else
                recipients = users.Where(u => u.userName.Equals(target, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (recipients.Length == 0) return "Player not found. Use belnelin players.";
            // Several users with the same name are refused so gold or items do not go to an
            // unintended player. Only "all" may match many.
            if (recipients.Length > 1 && !target.Equals("all", StringComparison.OrdinalIgnoreCase))
                return "Player name is ambiguous. Use #id from belnelin players.";
            return null;
        }

        public string Execute(CommandContext context, string[] args) {
            if (args.Length < 1 || args.Length > 2 || !CommandText.Amount(args[0], out int amount))
                return "Usage: belnelin gold <1–1000000> [self|all|#id|\"player name\"]";
            if (!Run.instance || Run.instance.isGameOverServer) return "Start an active run first.";
            // With no target, the grant goes to the caller alone.
            string target = args.Length == 2 ? args[1] : "self";
            string refusal = Recipients(context, target, out NetworkUser[] recipients);
            if (refusal != null) return refusal;
            foreach (var user in recipients) {
                // Caps the grant so the balance cannot pass uint.MaxValue. With 4,294,967,000 gold
                // held, a request for 1,000 grants 295, and a full balance grants nothing.
                uint grant = Math.Min((uint)amount, uint.MaxValue - user.master.money);
                if (grant > 0) user.master.GiveMoney(grant, false);
            }
            // The reply states the requested amount for everyone, including players whose grant
            // the cap cut short, which is why it says "up to".
            return "Added up to " + amount.ToString("N0") + " gold each to "
                + string.Join(", ", recipients.Select(u => u.userName)) + ".";
        }
    }

    internal sealed class RestartCommands : ICommandModule {
        public string Name => "restart";
        public string Execute(CommandContext context, string[] args) {
            if (args.Length != 0) return "Usage: belnelin restart";
            return context.Plugin.RequestRestart();
        }
    }

    internal static class OwnerAccess {
        internal const ulong SteamId = 0UL;
        /// <summary>
        /// All three conditions must hold: the account equals SteamId, local is true and host is
        /// true. Any one false refuses.
        /// </summary>
        internal static bool Allows(ulong account, bool local, bool host) => account == SteamId && local && host;
    }

    internal sealed class DebugRequest {
        internal string Verb; internal string[] Arguments = Array.Empty<string>(); internal string Error;
    }
}
