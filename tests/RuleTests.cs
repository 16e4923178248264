/*
 * Unit tests for the pure rule and parsing helpers behind the plugin: feature conditions, the
 * restart gate, run preference storage and migration, debug command text, ancient item and power
 * formulas, item source text, lobby and hero menu layout math, and hero clear records. Each test
 * feeds fixed inputs and checks exact outputs, so the numbers double as worked examples of each
 * rule. Temporary folders keep the file tests apart from each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QualityOfRoR2;
using QualityOfRoR2.DebugCommands;
using QualityOfRoR2.Expansion;
using Xunit;

namespace QualityOfRoR2.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// `Sprint` is true only when the first four flags are true and the last three false;
        /// flipping any one breaks it. For `HideChest`, the third flag must be false and the fourth
        /// value must reach the fifth, with 0.75 against 0.75 passing and 0.5 failing. For
        /// `Revive`, the second and third flags must be false.
        /// </summary>
        [Fact]
        public void FeatureRulesNeedEveryCondition()
        {
            Assert.True(FeatureRules.Sprint(true, true, true, true, false, false, false));
            Assert.False(FeatureRules.Sprint(true, true, true, true, true, false, false));
            Assert.False(FeatureRules.Sprint(true, true, true, true, false, true, false));
            Assert.False(FeatureRules.Sprint(true, true, true, true, false, false, true));
            Assert.False(FeatureRules.Sprint(true, true, true, false, false, false, false));
            Assert.True(FeatureRules.HideChest(true, true, false, 0.75f, 0.75f));
            Assert.False(FeatureRules.HideChest(true, true, true, 5f, 0.75f));
            Assert.False(FeatureRules.HideChest(true, true, false, 0.5f, 0.75f));
            Assert.True(FeatureRules.Revive(true, false, false, true));
            Assert.False(FeatureRules.Revive(true, false, true, true));
            Assert.False(FeatureRules.Revive(true, true, false, true));
        }

        /// <summary>
        /// `TryBegin` is refused when the first flag is false, the third is true or the fourth is
        /// false, and a refusal leaves nothing pending. After one success, further starts are
        /// refused until `Finish`.
        /// </summary>
        [Fact]
        public void RestartGateAllowsOneRestartAtATime()
        {
            var gate = new RestartGate();
            Assert.False(gate.TryBegin(false, true, false, true));
            Assert.False(gate.TryBegin(true, true, true, true));
            Assert.False(gate.TryBegin(true, true, false, false));
            Assert.False(gate.Pending);
            Assert.True(gate.TryBegin(true, true, false, true));
            Assert.False(gate.TryBegin(true, true, false, true));
            gate.Finish();
            Assert.True(gate.TryBegin(true, true, false, true));
        }

        [Fact]
        public void SelectionStoreMigratesVersionOneAndDropsIrrelevantRules()
        {
            string folder = Temp.Folder();
            File.WriteAllText(Path.Combine(folder, "RunPreferences.json"),
                "{\"version\":1,\"modes\":[{\"mode\":\"ClassicRun\",\"choices\":[{\"rule\":\"Artifacts.Command\",\"choice\":\"Artifacts.Command.Off\"},{\"rule\":\"Misc.Starting\",\"choice\":\"x\"},{\"rule\":\"Difficulty\",\"choice\":\"Difficulty.Hard\"}]},{\"mode\":\"ClassicRun\",\"choices\":[]}]}");
            var store = new SelectionStore(folder);
            Assert.True(store.Dirty);
            Assert.Equal(new[] { "Artifacts.Command=@neutral", "Difficulty=Difficulty.Hard" }, store.ForMode("ClassicRun").Select(c => c.rule + "=" + c.choice));
            store.Flush();
            Assert.False(store.Dirty);
            Assert.Equal(2, new SelectionStore(folder).Document.version);
            Assert.Empty(store.ForMode("EclipseRun"));
        }

        /// <summary>
        /// An unreadable file is moved aside to exactly one "RunPreferences.json.invalid-*" copy
        /// when a new file is flushed. A file from version 3 is left byte-for-byte unchanged even
        /// after a remember and flush.
        /// </summary>
        [Fact]
        public void SelectionStoreKeepsDamagedAndUnsupportedFiles()
        {
            string damaged = Temp.Folder();
            string file = Path.Combine(damaged, "RunPreferences.json");
            File.WriteAllText(file, "{ not json");
            var store = new SelectionStore(damaged);
            store.Remember("ClassicRun", "Difficulty", "Difficulty.Easy");
            store.Flush();
            Assert.Single(Directory.GetFiles(damaged, "RunPreferences.json.invalid-*"));
            Assert.Equal("Difficulty.Easy", new SelectionStore(damaged).ForMode("ClassicRun").Single().choice);

            string future = Temp.Folder();
            string text = "{\"version\":3,\"modes\":[]}";
            File.WriteAllText(Path.Combine(future, "RunPreferences.json"), text);
            var protectedStore = new SelectionStore(future);
            protectedStore.Remember("ClassicRun", "Difficulty", "Difficulty.Easy");
            protectedStore.Flush();
            Assert.Equal(text, File.ReadAllText(Path.Combine(future, "RunPreferences.json")));
        }

        /// <summary>
        /// Text without the command word is refused outright. "/belnelin" is accepted, "money"
        /// becomes "gold", "tp" becomes "stage", and a quoted name stays one argument. Two commands
        /// joined by ';' and an unclosed quote still parse, but carry an error. For the console
        /// form, bare "belnelin" means "help", "belnelin_blueportal" defaults to "bazaar" and
        /// rejects extra arguments, and a newline in an argument is an error. `Amount` takes plain
        /// positive digits only.
        /// </summary>
        [Fact]
        public void CommandTextParsesQuotesAliasesAndRefusals()
        {
            Assert.False(CommandText.TryParse("hello there; friends", out _));
            Assert.True(CommandText.TryParse("/belnelin money 50 \"Two Words\"", out DebugRequest request));
            Assert.Equal("gold", request.Verb);
            Assert.Equal(new[] { "50", "Two Words" }, request.Arguments);
            Assert.True(CommandText.TryParse("belnelin tp bazaar", out request));
            Assert.Equal("stage", request.Verb);
            Assert.True(CommandText.TryParse("belnelin gold 5; belnelin gold 5", out request));
            Assert.Equal("Use one belnelin command at a time.", request.Error);
            Assert.True(CommandText.TryParse("belnelin gold 5 \"open", out request));
            Assert.Equal("Unclosed player-name quote.", request.Error);
            Assert.Equal("help", CommandText.FromArguments("belnelin", new string[0]).Verb);
            Assert.Equal(new[] { "bazaar" }, CommandText.FromArguments("belnelin_blueportal", new string[0]).Arguments);
            Assert.Equal("Usage: belnelin_blueportal", CommandText.FromArguments("belnelin_blueportal", new[] { "x" }).Error);
            Assert.NotNull(CommandText.FromArguments("belnelin_gold", new[] { "1\n2" }).Error);
            Assert.True(CommandText.Amount("1000000", out int amount) && amount == 1000000);
            Assert.False(CommandText.Amount("1,000", out _));
            Assert.False(CommandText.Amount("+5", out _));
            Assert.False(CommandText.Amount("0", out _));
        }

        /// <summary>
        /// Inherited 5 × 0.5 = 2.5 gives 3, so shares round up; likewise 10 × 0.1 = 1. The third
        /// and fourth arguments each cap the result (2 and 1), NaN gives 0, and a fraction of 4
        /// still gives no more than the 5 owned. `AdapterCooldown(3)` is 1/1.4, the inverse of
        /// `Strength(3, true)`. `SalvageDrops` stops at 12, even at `int.MaxValue`. `CanonicalBody`
        /// strips "(Clone)", and an infinite third value stops `CanProc`.
        /// </summary>
        [Fact]
        public void AncientRulesScaleAndCap()
        {
            Assert.Equal(3, AncientRules.Inherited(5, 0.5f, 10, 10));
            Assert.Equal(2, AncientRules.Inherited(5, 0.5f, 2, 10));
            Assert.Equal(1, AncientRules.Inherited(5, 0.5f, 10, 1));
            Assert.Equal(0, AncientRules.Inherited(5, float.NaN, 10, 10));
            Assert.Equal(5, AncientRules.Inherited(5, 4f, 10, 10));
            Assert.Equal(1, AncientRules.Inherited(10, 0.1f, 10, 10));
            Assert.Equal(1.7f, AncientPowerRules.Strength(3, false), 3);
            Assert.Equal(1.4f, AncientPowerRules.Strength(3, true), 3);
            Assert.Equal(0f, AncientPowerRules.Strength(0, false));
            Assert.Equal(1f / 1.4f, AncientPowerRules.AdapterCooldown(3), 3);
            Assert.Equal(4, AncientPowerRules.ExtraTurrets(9));
            Assert.Equal(10, AncientPowerRules.SalvageDrops(3));
            Assert.Equal(12, AncientPowerRules.SalvageDrops(int.MaxValue));
            Assert.Equal("EngiBody", AncientPowerRules.CanonicalBody("EngiBody(Clone)"));
            Assert.False(AncientPowerRules.CanProc(1f, false, float.PositiveInfinity));
            Assert.True(AncientPowerRules.CanProc(1f, false, 10f));
            Assert.True(AncientPowerRules.IsFan(AncientPower.ClusterFan));
            Assert.False(AncientPowerRules.OnCast(AncientPower.Prism));
        }

        /// <summary>
        /// `SafeName` trims the name, turns '&lt;' into '[' and removes '&gt;' and control
        /// characters; a name made only of control characters becomes "Unknown mod". `Append`
        /// replaces an earlier source line instead of adding a second one. When the text holds the
        /// marker but no complete line, the new text is just concatenated.
        /// </summary>
        [Fact]
        public void ItemSourceTextIsSafeAndNeverStacks()
        {
            Assert.Equal("[b]Mod", ItemSourceText.SafeName(" <b>Mod\u0007 "));
            Assert.Equal("Unknown mod", ItemSourceText.SafeName("\u0001"));
            string once = ItemSourceText.Append("Body", ItemSourceText.Line("A"));
            Assert.Equal("Body" + ItemSourceText.Line("B"), ItemSourceText.Append(once, ItemSourceText.Line("B")));
            string broken = "Body" + ItemSourceText.Marker + "open";
            Assert.Equal(broken + "x", ItemSourceText.Append(broken, "x"));
        }

        /// <summary>
        /// 220 matches 3 × 64 + 2 × 10 + 8; 118 is (300 − 64) / 2; and a NaN difficulty height
        /// falls back to 96. For `HorizontalPosition`, -500 is pulled back to -100, which is 200 −
        /// 300. With 9 columns at width 800, 9 heroes fill one row. Tab length shrinks as tabs are
        /// added, down to 48 for 20 tabs.
        /// </summary>
        [Fact]
        public void LobbyAndHeroLayoutsFollowTheirExamples()
        {
            Assert.Equal(220f, LobbyLayoutRules.GridHeight(3, 64, 10, 8));
            Assert.Equal(98f, LobbyLayoutRules.SkillRowHeight(64, 28, 54));
            Assert.Equal(96f, LobbyLayoutRules.DifficultyHeight(float.NaN));
            Assert.Equal(118, LobbyLayoutRules.CenterPadding(300, 64));
            Assert.Equal(4, LobbyLayoutRules.ChoiceColumns(300));
            Assert.Equal(186f, LobbyLayoutRules.ChoiceHeight(5, 4));
            Assert.Equal(50f, LobbyLayoutRules.HorizontalPosition(200, 100, -30));
            Assert.Equal(-100f, LobbyLayoutRules.HorizontalPosition(200, 300, -500));
            Assert.Equal(9, HeroMenuLayout.Columns(800));
            Assert.Equal(522f, HeroMenuLayout.HeroContentWidth(12, 800));
            Assert.Equal(1, HeroMenuLayout.HeroRows(9, 800));
            Assert.Equal(132f, HeroMenuLayout.TabLength(3, 600));
            Assert.Equal(48f, HeroMenuLayout.TabLength(20, 600));
        }

        [Fact]
        public void HeroClearRecordsReadReportsAndRoundTrip()
        {
            // Only `MainEnding` counts as a win, and "Difficulty.Hard" is named through the map,
            // so the expected key uses "Monsoon".
            var wins = new HashSet<string> { "MainEnding" };
            var difficulties = new Dictionary<string, string> { ["Difficulty.Hard"] = "Monsoon" };
            XElement Report(string ending, string mode) => XElement.Parse(
                "<RunReport><gameEnding>" + ending + "</gameEnding><gameModeName>" + mode + "</gameModeName><ruleBook>Artifacts.Command.Off Difficulty.Hard</ruleBook><playerInfos>" +
                "<PlayerInfo><bodyName>CommandoBody</bodyName><userProfileFileName>p1</userProfileFileName><localPlayerIndex>0</localPlayerIndex></PlayerInfo>" +
                "<PlayerInfo><bodyName>MageBody</bodyName><userProfileFileName>p1</userProfileFileName><localPlayerIndex>-1</localPlayerIndex></PlayerInfo>" +
                "<PlayerInfo><bodyName>HuntressBody</bodyName><userProfileFileName>p2</userProfileFileName><localPlayerIndex>1</localPlayerIndex></PlayerInfo></playerInfos></RunReport>");
            // Only p1's entry with local index 0 counts. The Mage entry with index -1 and player
            // p2 are skipped, and losses and `InfiniteTowerRun` wins give nothing.
            Assert.Equal(new[] { HeroClearRecords.Key("CommandoBody", "Monsoon") }, HeroClearRecords.FromReport(Report("MainEnding", "ClassicRun"), "p1", wins, difficulties));
            Assert.Empty(HeroClearRecords.FromReport(Report("StandardLoss", "ClassicRun"), "p1", wins, difficulties));
            Assert.Empty(HeroClearRecords.FromReport(Report("MainEnding", "InfiniteTowerRun"), "p1", wins, difficulties));

            string path = Path.Combine(Temp.Folder(), "HeroClears.xml");
            // The first save includes a malformed key and one with a control character. The second
            // save must leave a ".bak" copy, and reading returns exactly the second set.
            HeroClearRecords.Save(path, new[] { HeroClearRecords.Key("MageBody", "Rainstorm"), "broken", HeroClearRecords.Key("Bad\u0001", "Drizzle") });
            HeroClearRecords.Save(path, new[] { HeroClearRecords.Key("MageBody", "Rainstorm"), HeroClearRecords.Key("EngiBody", "Drizzle") });
            Assert.True(File.Exists(path + ".bak"));
            Assert.Equal(new[] { HeroClearRecords.Key("EngiBody", "Drizzle"), HeroClearRecords.Key("MageBody", "Rainstorm") }, HeroClearRecords.ReadSaved(path).OrderBy(k => k, StringComparer.Ordinal));
            // A root other than `HeroClears` raises `InvalidDataException`, and a document with a
            // DTD is refused with an `XmlException`.
            File.WriteAllText(path, "<Other version=\"1\"/>");
            Assert.Throws<InvalidDataException>(() => HeroClearRecords.ReadSaved(path));
            File.WriteAllText(path, "<!DOCTYPE x [<!ENTITY a \"b\">]><HeroClears version=\"1\"/>");
            Assert.ThrowsAny<System.Xml.XmlException>(() => HeroClearRecords.ReadSaved(path));
        }
    }
}
