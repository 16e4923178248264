/*
 * Builds the small "item from" line added to item descriptions and keeps only one copy in a body.
 * SafeName trims the name, drops control characters and turns angle brackets into square ones so
 * the name cannot open rich-text tags; a blank result becomes "Unknown mod". Append strips every
 * earlier Marker-to-Ending block before adding the new line, so "Heals." plus an old line for A,
 * appended with B, becomes "Heals." followed by B's line only.
 */
using System;
using System.Text;

namespace QualityOfRoR2.Expansion {
    internal static class ItemSourceText {
        internal const string Marker = "\n\n<size=85%><color=#BFC3CA>item from: ";
        const string Ending = "</color></size>";
        internal static string SafeName(string name) {
            if (string.IsNullOrWhiteSpace(name)) return "Unknown mod";
            var result = new StringBuilder(); string value = name.Trim();
            for (int i = 0; i < value.Length; i++) {
                char character = value[i];
                if (!char.IsControl(character)) result.Append(character == '<' ? '[' : character == '>' ? ']' : character);
            }
            return result.Length == 0 ? "Unknown mod" : result.ToString();
        }
        internal static string Line(string name) { return Marker + SafeName(name) + Ending; }
        internal static string Append(string body, string source) {
            body = body ?? "";
            int start;
            while ((start = body.IndexOf(Marker, StringComparison.Ordinal)) >= 0) {
                int end = body.IndexOf(Ending, start + Marker.Length, StringComparison.Ordinal);
                // A marker with no closing Ending is left in place and removal stops there.
                if (end < 0) break;
                body = body.Remove(start, end + Ending.Length - start);
            }
            return body + source;
        }
    }
}
