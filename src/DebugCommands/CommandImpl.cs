/*
 * Turns chat or console text into a DebugRequest for the belnelin debug commands by splitting it
 * into whitespace-separated tokens, with quotes grouping words, then mapping the command name and
 * any aliases to a verb plus arguments. TryParse returns false only for blank text or an unknown
 * command name. After the name matches it returns true, and any problem is carried in the
 * request's Error. FromArguments can also be called directly with an already split name and
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.Stats;
using UnityEngine;

namespace QualityOfRoR2.DebugCommands {
    internal static class CommandText {
        internal static bool TryParse(string text, out DebugRequest request) {
            request = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            // A leading slash is dropped, so "/belnelin gold 50" parses the same as "belnelin gold
            // 50".
            if (text.StartsWith("/")) text = text.Substring(1);
            int split = text.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            string name = split < 0 ? text : text.Substring(0, split);
            // The first word is checked before tokenizing. None of the known names contains a
            // quote, so a match guarantees that tokens[0] exists and equals that name.
            if (!Known(name)) return false;
            var tokens = new List<string>();
            var token = new StringBuilder();
            char quote = '\0';
            // Quote characters open and close a group without becoming part of it, so `belnelin
            // gold "Big Al" 50` yields belnelin, gold, Big Al, 50.
            foreach (char c in text) {
                // This runs before the quote handling, so a semicolon or line break rejects the
                // input even inside quotes.
                if (c == ';' || c == '\n' || c == '\r') {
                    request = new DebugRequest { Error = "Use one belnelin command at a time." };
                    return true;
                }
                if (quote != '\0') {
                    if (c == quote) quote = '\0'; else token.Append(c);
                    continue;
                }
                if (c == '"' || c == '\'') {
                    quote = c;
                    continue;
                }
                if (char.IsWhiteSpace(c)) {
                    if (token.Length > 0) {
                        tokens.Add(token.ToString());
                        token.Clear();
                    }
                    continue;
                }
                token.Append(c);
            }
            if (quote != '\0') {
                request = new DebugRequest { Error = "Unclosed player-name quote." };
                return true;
            }
            if (token.Length > 0) tokens.Add(token.ToString());
            request = FromArguments(tokens[0], tokens.Skip(1).ToArray());
            return true;
        }

        /// <summary>
        /// The match ignores case, and plain "belnelin" reaches the default branch in
        /// FromArguments.
        /// </summary>
        private static bool Known(string name) {
            return new[] { "belnelin", "belnelin_gold", "belnelin_blueportal", "belnelin_stage", "belnelin_restart" }
                .Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        internal static DebugRequest FromArguments(string command, string[] args) {
            var request = new DebugRequest();
            // The check is repeated because direct callers bypass TryParse. A null argument is
            // rejected here too.
            if (args.Any(a => a == null || a.IndexOfAny(new[] { ';', '\r', '\n' }) >= 0)) {
                request.Error = "Use one belnelin command at a time.";
                return request;
            }
            switch (command.ToLowerInvariant()) {
                case "belnelin_gold":
                    request.Verb = "gold";
                    request.Arguments = args;
                    break;
                case "belnelin_blueportal":
                    request.Verb = "stage";
                    // Blue portal is a stage request fixed to bazaar. Any extra argument still
                    // sets the verb and arguments, but also sets a usage Error.
                    request.Arguments = args.Length == 0 ? new[] { "bazaar" } : args;
                    if (args.Length != 0) request.Error = "Usage: belnelin_blueportal";
                    break;
                case "belnelin_stage":
                    request.Verb = "stage";
                    request.Arguments = args;
                    break;
                case "belnelin_restart":
                    request.Verb = "restart";
                    request.Arguments = args;
                    break;
                default:
                    // For plain belnelin the first argument is the verb. For example, "belnelin tp
                    // bazaar" gives verb tp and arguments [bazaar], and tp becomes stage below.
                    request.Verb = args.Length == 0 ? "help" : args[0].ToLowerInvariant();
                    request.Arguments = args.Skip(1).ToArray();
                    break;
            }
            // Aliases are applied after the switch, so "belnelin tp" becomes "stage".
            if (request.Verb == "teleport" || request.Verb == "tp") request.Verb = "stage";
            if (request.Verb == "money") request.Verb = "gold";
            return request;
        }

        internal static bool Amount(string text, out int amount) {
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. So "50"
            // passes, while "+50", "0" and "1000001" fail.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount >= 1 && amount <= 1000000;
        }
    }

    internal interface ICommandModule { string Name { get; } string Execute(CommandContext context, string[] args); }
}
