/*
 * Turns a finished run report into body-and-difficulty clear keys and keeps sets of those keys in
 * a versioned XML file. FromReport yields keys, ReadSaved loads a stored set and Save writes one
 * back. Valid rejects control characters, so the newline inside a key never comes from either
 * part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace QualityOfRoR2.Expansion {
    static class HeroClearRecords {
        internal static string Key(string body, string difficulty) => body + "\n" + difficulty;
        internal static bool Valid(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && !value.Any(char.IsControl);
        internal static XDocument Read(string path) {
            // Loading throws on any DTD, or once the document passes 8 << 20 (8,388,608)
            // characters.
            using(var reader = XmlReader.Create(path, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 8 << 20,
            })) return XDocument.Load(reader);
        }
        internal static IEnumerable<string> FromReport(XElement report, string profile, ISet<string> wins, IDictionary<string, string> difficulties) {
            // Yields nothing for a missing report, an empty profile, an ending absent from wins,
            // or a mode name containing InfiniteTower in any letter case.
            if(report == null || string.IsNullOrEmpty(profile) || !wins.Contains((string)report.Element("gameEnding") ?? "") || ((string)report.Element("gameModeName") ?? "").IndexOf("InfiniteTower", StringComparison.OrdinalIgnoreCase) >= 0)
                yield break;
            string difficulty = null;
            // The first space-separated token found in difficulties wins; if none matches, the
            // last TryGetValue leaves difficulty null and Valid ends the sequence.
            foreach(var rule in ((string)report.Element("ruleBook") ?? "").Split(' '))
                if(difficulties.TryGetValue(rule, out difficulty)) break;
            if(!Valid(difficulty)) yield break;
            foreach(var player in report.Element("playerInfos")?.Elements("PlayerInfo") ?? Enumerable.Empty<XElement>()) {
                var body = (string)player.Element("bodyName");
                if((string)player.Element("userProfileFileName") == profile && int.TryParse((string)player.Element("localPlayerIndex"), out var slot) && slot >= 0 && Valid(body)) yield return Key(body, difficulty);
            }
        }
        internal static HashSet<string> ReadSaved(string path) {
            var root = Read(path).Root;
            // Other roots or versions throw and leave the file untouched; Clear entries with
            // invalid attributes are dropped, and duplicates collapse in the set.
            if(root?.Name != "HeroClears" || (string)root.Attribute("version") != "1") throw new InvalidDataException("Unsupported hero completion file; preserved.");
            return new HashSet<string>(root.Elements("Clear").Where(e => Valid((string)e.Attribute("body")) && Valid((string)e.Attribute("difficulty"))).Select(e => Key((string)e.Attribute("body"), (string)e.Attribute("difficulty"))), StringComparer.Ordinal);
        }
        internal static void Save(string path, IEnumerable<string> keys) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var root = new XElement("HeroClears", new XAttribute("version", "1"));
            // Ordinal sorting gives the same output for the same keys; keys that do not split into
            // two valid parts are skipped.
            foreach(var key in keys.OrderBy(k => k, StringComparer.Ordinal)) { var pair = key.Split('\n'); if(pair.Length == 2 && Valid(pair[0]) && Valid(pair[1])) root.Add(new XElement("Clear", new XAttribute("body", pair[0]), new XAttribute("difficulty", pair[1]))); }
            var tmp = path + ".tmp";
            new XDocument(root).Save(tmp);
            // Content is fully written to the temporary file before it replaces the old file,
            // which is kept as .bak.
            if(File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
        }
    }
}
