/*
 * Tests BizHawk controller configuration against a fresh folder built by BizHawk(). That helper
 * also sets Program.BizHawkDir and clears Program.ConfigOverride, so it must run before
 * GameInfo.Load, which takes no path. The tests check the controller catalog and how a game file
 * narrows it. They check how ConfigStore edits, exports, saves, merges and backs up bindings while
 * keeping unrelated settings. They also cover the analog fields and the labels built from BizHawk
 * binding tokens.
 */
using System;
using System.IO;
using System.Linq;
using BizHawkPadConfig;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class BizHawkPadConfigTests
    {
        private const string Nes = "NES Controller";

        /// <summary>
        /// One analog binding, with %P replaced by the JSON for ButtonBindPositive: "Right" in
        /// defctrl.json and null in config.ini, so resetting to the default changes it.
        /// </summary>
        private const string AxisX = "{ \"Value\": \"X1 LeftThumbX Axis\", \"Mult\": 1.0, \"Deadzone\": 0.1, \"ButtonBindPositive\": %P, \"ButtonBindNegative\": null }";

        /// <summary>
        /// A BizHawk folder: defaults and a config.ini with two players, a console button and an
        /// analog axis; Program.BizHawkDir points at it.
        /// </summary>
        private static string BizHawk()
        {
            string dir = Files.NewDir();
            Files.Write(dir, "defctrl.json", "{ \"AllTrollers\": { \"NES Controller\": { \"P1 Up\": \"Up\", \"P1 A\": \"X\", \"P1 B\": \"Z\", "
                + "\"P2 A\": \"J1 B1\", \"Reset\": \"\" }, \"N64 Controller\": { \"P1 A Button\": \"X\" } }, "
                + "\"AllTrollersAnalog\": { \"N64 Controller\": { \"P1 X Axis\": " + AxisX.Replace("%P", "\"Right\"") + " } } }");
            // config.ini deliberately differs from the defaults. P1 Up carries two bindings, and
            // P1 Select and GBA Controller exist only here. LastDate and Volume are unrelated
            // settings whose survival the save test checks.
            Files.Write(dir, "config.ini", "{\n  \"LastDate\": \"2024-01-01\",\n  \"Volume\": 0.5,\n  \"AllTrollers\": { \"NES Controller\": { "
                + "\"P1 Up\": \"W, X1 DpadUp\", \"P1 A\": \"X\", \"P1 B\": \"Z\", \"P2 A\": \"J1 B1\", \"Reset\": \"\", \"P1 Select\": \"Space\" }, "
                + "\"GBA Controller\": { \"P1 A\": \"X\" } },\n  \"AllTrollersAnalog\": { \"N64 Controller\": { \"P1 X Axis\": "
                + AxisX.Replace("%P", "null") + " } }\n}");
            Program.BizHawkDir = dir;
            // Cleared so an override set earlier in the same process does not redirect what
            // ConfigStore reads.
            Program.ConfigOverride = null;
            return dir;
        }

        private static JObject ReadJson(string path)
        {
            return JObject.Parse(File.ReadAllText(path));
        }

        [Fact]
        public void CatalogListsEveryControllerOrOnlyTheGamesOne()
        {
            string dir = BizHawk();
            var pads = Catalog.Build(new ConfigStore(dir), GameInfo.Load());
            // The expected order lists defctrl.json's controllers first, then GBA Controller,
            // which only config.ini has.
            Assert.Equal(new[] { Nes, "N64 Controller", "GBA Controller" }, pads.Select(p => p.Name));
            Assert.Equal(new[] { "NES", "Nintendo 64", "Game Boy Advance" }, pads.Select(p => p.Console));
            // P1 Select has no default yet is listed, and Reset is listed although its binding is
            // empty.
            Assert.Equal(new[] { "P1 Up", "P1 A", "P1 B", "P2 A", "Reset", "P1 Select" }, pads[0].Buttons);
            Assert.Equal(new[] { "P1 X Axis" }, pads[1].Axes);

            // Axis absent or false marks a button, true an axis. P1 X Axis is kept even though the
            // NES controller has no such axis.
            Files.Write(dir, "ConfigManettes_jeu.json", "{ \"Pad\": \"NES Controller\", \"Controls\": [ { \"Name\": \"P1 A\" }, "
                + "{ \"Name\": \"P1 B\", \"Axis\": false }, { \"Name\": \"P1 X Axis\", \"Axis\": true } ] }");
            // Single() asserts that a game file cuts the catalog down to the controller it names.
            PadDef only = Catalog.Build(new ConfigStore(dir), GameInfo.Load()).Single();
            Assert.Equal(Nes, only.Name);
            Assert.Equal(new[] { "P1 A", "P1 B" }, only.Buttons);
            Assert.Equal(new[] { "P1 X Axis" }, only.Axes);
        }

        [Fact]
        public void KeysReplacedAddedClearedAndResetAreSavedWithABackup()
        {
            string dir = BizHawk();
            string config = Path.Combine(dir, "config.ini"), before = File.ReadAllText(config);
            var store = new ConfigStore(dir);
            store.SetButton(Nes, "P1 A", new[] { "C" });
            // Appending reads the current list back and concatenates, giving C then X1 A.
            store.SetButton(Nes, "P1 A", store.GetButton(Nes, "P1 A").Concat(new[] { "X1 A" }));
            store.SetButton(Nes, "P1 B", new string[0]);
            // DefaultButton comes from defctrl.json, so P1 Up goes from "W, X1 DpadUp" back to
            // "Up".
            store.SetButton(Nes, "P1 Up", store.DefaultButton(Nes, "P1 Up"));
            Assert.True(store.HasChanges);

            // Save returns the backup path; that backup must hold config.ini exactly as it was
            // before the save.
            string backup = store.Save();
            Assert.False(store.HasChanges);
            Assert.Equal(before, File.ReadAllText(backup));
            // Checked on the raw text, because Json.NET reads date-like strings as dates by
            // default and could write them back in another form.
            Assert.Contains("\"LastDate\": \"2024-01-01\"", File.ReadAllText(config));
            JObject saved = ReadJson(config);
            Assert.Equal(0.5m, (decimal)saved["Volume"]);
            JToken nes = saved["AllTrollers"][Nes];
            // Several bindings are joined with ", ", the same form config.ini uses for "W, X1
            // DpadUp".
            Assert.Equal("C, X1 A", (string)nes["P1 A"]);
            // An emptied binding is saved as an empty string rather than removed.
            Assert.Equal("", (string)nes["P1 B"]);
            Assert.Equal("Up", (string)nes["P1 Up"]);
            // Entries and controllers that were not edited must come through the save unchanged.
            Assert.Equal("Space", (string)nes["P1 Select"]);
            Assert.Equal("X", (string)saved["AllTrollers"]["GBA Controller"]["P1 A"]);
        }

        [Fact]
        public void LiveSendExportsOnlyTheChanges()
        {
            string dir = BizHawk();
            string before = File.ReadAllText(Path.Combine(dir, "config.ini"));
            var store = new ConfigStore(dir);
            store.SetButton(Nes, "P1 A", new[] { "C" });
            // Only the one edited binding is exported, nested under AllTrollers and the controller
            // name; DeepEquals ignores layout.
            Assert.True(JToken.DeepEquals(JObject.Parse("{ \"AllTrollers\": { \"NES Controller\": { \"P1 A\": \"C\" } } }"), store.ExportChanges()));
            // MarkApplied clears HasChanges but keeps the edit in memory, and config.ini is not
            // written.
            store.MarkApplied();
            Assert.False(store.HasChanges);
            Assert.Equal(new[] { "C" }, store.GetButton(Nes, "P1 A"));
            Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "config.ini")));
        }

        [Fact]
        public void SaveMergesAFileChangedOnDiskAndKeepsFiveBackups()
        {
            string dir = BizHawk();
            string config = Path.Combine(dir, "config.ini");
            // Six older backups stamped 20200101 to 20200106; the save adds a seventh, and keeping
            // five drops the two oldest, 01 and 02.
            for (int day = 1; day <= 6; day++) Files.Write(dir, "config.ini.avant_manettes_2020010" + day + "_000000", "{}");
            var store = new ConfigStore(dir);
            store.SetButton(Nes, "P1 A", new[] { "C" });
            JObject changed = ReadJson(config);
            changed["NewKey"] = true;
            changed["AllTrollers"][Nes]["P1 B"] = "Q";
            // Simulates BizHawk rewriting config.ini after the store read it: a new top-level key
            // and a changed P1 B.
            File.WriteAllText(config, changed.ToString());

            // Save must keep both changes made on disk and apply only the store's own edit to P1
            // A.
            store.Save();
            JObject saved = ReadJson(config);
            Assert.True((bool)saved["NewKey"]);
            Assert.Equal("Q", (string)saved["AllTrollers"][Nes]["P1 B"]);
            Assert.Equal("C", (string)saved["AllTrollers"][Nes]["P1 A"]);
            var backups = Directory.GetFiles(dir, "config.ini.avant_manettes_*").Select(Path.GetFileName).ToList();
            Assert.Equal(5, backups.Count);
            Assert.DoesNotContain("config.ini.avant_manettes_20200101_000000", backups);
            Assert.DoesNotContain("config.ini.avant_manettes_20200102_000000", backups);
        }

        [Fact]
        public void AnalogFieldsTakeEmptyValuesAndDefaults()
        {
            string dir = BizHawk();
            var store = new ConfigStore(dir);
            const string n64 = "N64 Controller";
            store.SetAnalog(n64, "P1 X Axis", "Value", "");
            store.SetAnalog(n64, "P1 X Axis", "ButtonBindPositive", store.DefaultAnalog(n64, "P1 X Axis", "ButtonBindPositive"));
            // P1 Y Axis exists in neither file, so this edit creates the axis.
            store.SetAnalog(n64, "P1 Y Axis", "ButtonBindNegative", "");
            Assert.Equal("", store.GetAnalog(n64, "P1 X Axis", "Value"));
            Assert.Equal("Right", store.GetAnalog(n64, "P1 X Axis", "ButtonBindPositive"));
            // Get gives "" both for an empty Value and for an emptied bind.
            Assert.Equal("", store.GetAnalog(n64, "P1 Y Axis", "ButtonBindNegative"));
            JToken sent = store.ExportChanges()[ConfigStore.Analog][n64];
            Assert.Equal(JTokenType.String, sent["P1 X Axis"]["Value"].Type);
            // Exported, an empty Value stays a string, but an empty ButtonBindNegative is sent as
            // JSON null.
            Assert.Equal(JTokenType.Null, sent["P1 Y Axis"]["ButtonBindNegative"].Type);
            // An axis that neither file has starts from a full, neutral set of fields.
            Assert.Equal(1.0m, (decimal)sent["P1 Y Axis"]["Mult"]);
            Assert.Equal(0.1m, (decimal)sent["P1 Y Axis"]["Deadzone"]);
        }

        [Fact]
        public void GameInfoNeedsAControllerAndMarksOnlyExplicitAxes()
        {
            string dir = BizHawk();
            // Without a game file, Load gives null and LastWrite gives DateTime.MinValue.
            Assert.Null(GameInfo.Load());
            Assert.Equal(DateTime.MinValue, GameInfo.LastWrite());
            // A file without Pad gives null, and so does truncated JSON (next step), rather than
            // an exception.
            Files.Write(dir, "ConfigManettes_jeu.json", "{ \"Controls\": [ { \"Name\": \"P1 A\" } ] }");
            Assert.Null(GameInfo.Load());
            Files.Write(dir, "ConfigManettes_jeu.json", "{ \"Pad\": ");
            Assert.Null(GameInfo.Load());
            // An Axis of null counts as a button, a control with an empty Name is dropped, and
            // only Axis true makes an axis.
            Files.Write(dir, "ConfigManettes_jeu.json", "{ \"Pad\": \"P\", \"Controls\": [ { \"Name\": \"A\", \"Axis\": null }, "
                + "{ \"Name\": \"\" }, { \"Name\": \"X Axis\", \"Axis\": true } ] }");
            GameInfo g = GameInfo.Load();
            Assert.Equal(new[] { "A" }, g.Buttons);
            Assert.Equal(new[] { "X Axis" }, g.Axes);
            Assert.NotEqual(DateTime.MinValue, GameInfo.LastWrite());
        }

        [Fact]
        public void LabelsReadBizHawksTokens()
        {
            // Lang is process-wide, so the test sets French for the labels below and switches to
            // English at the end.
            Lang.Detect("fr");
            Assert.Equal("manette Xbox 1 croix haut", Labels.Key("X1 DpadUp"));
            Assert.Equal("manette 2 croix haut", Labels.Key("J2 POV1U"));
            Assert.Equal("manette 1 bouton 3", Labels.Key("J1 B3"));
            Assert.Equal("manette 1 axe RZ moins", Labels.Key("J1 RZ-"));
            Assert.Equal("Alt + Maj", Labels.Key("Alt+Shift"));
            Assert.Equal("5", Labels.Key("Number5"));
            Assert.Equal("aucune touche", Labels.KeyList(new string[0]));
            // Device is chosen by token: an X1 prefix names the Xbox controller, WMouse the mouse,
            // and anything else the keyboard.
            Assert.Equal(new[] { "X1", "souris", "clavier" }, new[] { "X1 A", "WMouse L", "Z" }.Select(Labels.Device));
            Assert.Equal("Stick analogique haut", Labels.Button("A Up"));
            Assert.Equal("Bouton L2", Labels.Button("L2"));
            // An axis entry is labelled with the axis, its direction and "touche", the key bound
            // to that direction.
            Assert.Equal("Stick horizontal, sens plus, touche", Labels.Entry(new Entry { Kind = EntryKind.AxisPlus, Name = "P1 X Axis" }));
            Lang.Detect("en");
            Assert.Equal("Left trigger", Labels.Button("Left Trigger"));
        }

        [Fact]
        public void CatalogFindsPlayersAndAxisEntries()
        {
            // The number after P may have several digits; a name without the prefix belongs to
            // player 0.
            Assert.Equal(12, Catalog.PlayerOf("P12 Start"));
            Assert.Equal(0, Catalog.PlayerOf("Reset"));
            Assert.Equal("Start", Catalog.BaseOf("P2 Start"));
            Assert.Equal("Reset", Catalog.BaseOf("Reset"));
            var pad = new PadDef { Name = "N64 Controller" };
            pad.Buttons.AddRange(new[] { "P2 A", "Reset", "P1 A Button" });
            pad.Axes.Add("P1 X Axis");
            // Players lists 0 for console-wide buttons such as Reset, then each numbered player,
            // in ascending order.
            Assert.Equal(new[] { 0, 1, 2 }, pad.Players());
            var entries = pad.EntriesFor(1);
            // Buttons come first; each axis then gives three entries, the axis itself and its plus
            // and minus directions.
            Assert.Equal(new[] { EntryKind.Button, EntryKind.Axis, EntryKind.AxisPlus, EntryKind.AxisMinus }, entries.Select(e => e.Kind).ToArray());
            Assert.Equal(new[] { "P1 A Button", "P1 X Axis", "P1 X Axis", "P1 X Axis" }, entries.Select(e => e.Name));
            // BaseName drops the player prefix, so "P1 X Axis" becomes "X Axis".
            Assert.Equal("X Axis", entries[1].BaseName);
            Assert.Equal(new[] { "Reset" }, pad.EntriesFor(0).Select(e => e.Name));
        }
    }
}
