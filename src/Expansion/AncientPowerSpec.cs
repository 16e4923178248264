/*
 * Holds a power's title and detail and turns them into tooltip text. Every number in the detail is
 * highlighted, and the effect strength for the given stack count is appended.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RoR2;

namespace QualityOfRoR2.Expansion;

internal sealed class AncientPowerSpec {
    internal readonly AncientPower Power; internal readonly string Title, Detail;
    internal AncientPowerSpec(AncientPower power, string title, string detail) { Power = power; Title = title; Detail = detail; }
    /// <summary>
    /// Stack counts below 1 display as 1. The strength is printed in invariant culture, so 1.35
    /// shows as "135%".
    /// </summary>
    internal string Explain(int stacks, bool shard) => "<style=cIsUtility>" + Title + "</style>\n" + AncientText.Quantities(Detail) + "\n" + System.Math.Max(1, stacks) + " stack(s): <style=cIsDamage>" + (AncientPowerRules.Strength(stacks, shard) * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%</style> effect strength <style=cStack>(+" + (shard ? 20 : 35) + "% per extra copy)</style>.";
}

internal static class AncientText {
    /// <summary>
    /// Matches numbers not directly preceded by a letter, digit or underscore, with an optional
    /// plus, decimals and a %, m or s unit. In "+35% within 12m" it marks "+35%" and "12m", but in
    /// "x2" it skips the 2.
    /// </summary>
    static readonly Regex quantities = new(@"(?<![A-Za-z0-9_])\+?\d+(?:\.\d+)?(?:%|m|s)?", RegexOptions.CultureInvariant);
    internal static string Quantities(string text) => quantities.Replace(text, match => "<style=cIsDamage>" + match.Value + "</style>");
}
