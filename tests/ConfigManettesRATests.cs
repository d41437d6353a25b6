/*
 * Tests RetroArch controller configuration, mostly end to end through Program.Main with text files
 * in and out. World() builds a RetroArch folder, a SNES collection with its cfg and script
 * shortcuts, and a context file like the one RetroArch writes during a game. It then makes that
 * folder current, so the relative paths in ctx.cfg and the file names used by RunScript resolve
 * there. The remaining tests call CfgFile, Model, Context, ScriptKeys and Program.GameConsole
 * directly. Lang is static, so tests that check text set the language with a flag or Lang.Force
 * first.
 */
using System;
using System.IO;
using System.Linq;
using ConfigManettesRA;
using Xunit;

namespace Tests
{
    public class ConfigManettesRATests
    {
        /// <summary>
        /// A RetroArch folder, a SNES collection with its scripts' shortcuts, and the context file
        /// RetroArch writes during a game, with relative paths; the current folder is its root.
        /// </summary>
        private static string World()
        {
            string root = Files.NewDir();
            // Base RetroArch settings: xinput driver, with A on x and L on l.
            Files.Write(root, "RetroArch/retroarch.cfg",
                "input_joypad_driver = \"xinput\"\ninput_player1_a = \"x\"\ninput_player1_l = \"l\"\n");
            // The collection's own file; the script test checks it is left byte for byte
            // unchanged.
            Files.Write(root, "Jeux/SNES/snes.cfg", "# collection SNES\ninput_player1_b = \"z\"\nvideo_fullscreen = \"true\"\n");
            Files.Write(root, "Jeux/SNES/touches_scripts.cfg",
                "nom = \"Collection SNES\"\nctrl+l = \"lire la vie\"\nv = \"lire le score\"\n[snes9x]\nshift+c = \"carte\"\n");
            // core_path's file name gives the core id snes9x, and the game override goes under
            // config_directory.
            Files.Write(root, "ctx.cfg", "retroarch_exe_dir = \"RetroArch\"\nconfig_path = \"RetroArch/retroarch.cfg\"\n"
                + "config_directory = \"Jeux/SNES/config\"\ncore_path = \"RetroArch/cores/snes9x_libretro.dll\"\n"
                + "core_name = \"Snes9x\"\ncontent_name = \"Mario\"\ncontent_dir_name = \"SNES\"\n"
                + "config_append = \"Jeux/SNES/snes.cfg\"\n");
            // The current folder is process-wide; every test that relies on relative paths sets it
            // again.
            Environment.CurrentDirectory = root;
            return root;
        }

        private static string[] RunScript(params string[] commands)
        {
            File.WriteAllLines("cmds.txt", commands);
            // Script mode reads one command per line and writes each one back as "> command",
            // followed by its answer. An exit code of 0 is expected even when some commands fail.
            Assert.Equal(0, Program.Main(new[] { "--fr", "--contexte", "ctx.cfg", "--script", "cmds.txt", "out.txt" }));
            return File.ReadAllLines("out.txt");
        }

        [Fact]
        public void ScriptAnswersEachCommandAndSavesTheGameOverride()
        {
            string root = World();
            string[] o = RunScript("niveau jeu", "clavier a v", "clavier b h", "clavier y inconnue", "clavier x",
                "manette a 3", "manette r xyz", "effacer start", "defaut start", "inverser ab", "quoi l ctrl",
                "quoi-manette 1", "nom f1", "capture-touche 4D 1 27", "frobnique", "enregistrer");
            // Finds the echoed "> command" line and returns the line after it. For example,
            // "niveau jeu" gives "  Pour ce jeu seulement (Mario) -> …".
            Func<string, string> after = cmd => o[Array.IndexOf(o, "> " + cmd) + 1];

            // niveau jeu makes later edits go to the game override.
            Assert.StartsWith("  Pour ce jeu seulement (Mario) -> ", after("niveau jeu"));
            Assert.Equal("  Attention, V sert déjà aux scripts d'accessibilité : V : lire le score.", after("clavier a v"));
            // A warning is shown and the key is still set: the saved file contains
            // input_player1_b, set here to h.
            Assert.Equal("  Attention, H sert déjà à RetroArch : redémarrer le jeu.", after("clavier b h"));
            Assert.Equal("  touche inconnue de RetroArch", after("clavier y inconnue"));
            // A command missing its key gives an ERREUR line, and the commands after it are still
            // answered.
            Assert.StartsWith("  ERREUR ", after("clavier x"));
            // Button numbers are also named as on an Xbox controller, as the joypad driver is
            // xinput.
            Assert.Equal("  A : clavier V ; manette : bouton 3 (Y sur une manette Xbox) (réglé ici)", after("manette a 3"));
            Assert.Equal("  valeur invalide", after("manette r xyz"));
            Assert.Contains("clavier aucune", after("effacer start"));
            // defaut undoes the preceding effacer, so the value falls back to RetroArch's own, and
            // start is not saved.
            Assert.Equal("  Start : clavier Entrée ; manette : automatique, bouton 6 (Start sur une manette Xbox) (réglage de RetroArch)", after("defaut start"));
            // The swap value 1 is saved as jvpa_pad_swap.
            Assert.Equal("  inversion en vigueur : 1", after("inverser ab"));
            // Ctrl + L matches the shortcut from the general section of touches_scripts.cfg.
            Assert.Equal("  Ctrl + L : script : lire la vie", after("quoi l ctrl"));
            // With A and B swapped, B answers to the Xbox controller's B button.
            Assert.Equal("  Manette, bouton 1 (B sur une manette Xbox) : B", after("quoi-manette 1"));
            Assert.Equal("  F1", after("nom f1"));
            Assert.Equal("  right", after("capture-touche 4D 1 27"));
            // An unknown command is answered, not fatal.
            Assert.Equal("  commande inconnue", after("frobnique"));

            // The override path is config_directory, then the core name, then the content name
            // plus .cfg.
            string game = Path.Combine(root, "Jeux/SNES/config/Snes9x/Mario.cfg");
            Assert.EndsWith("Mario.cfg", after("enregistrer"));
            Assert.StartsWith("# Touches réglées avec ConfigManettes (Pour ce jeu seulement (Mario))", File.ReadAllText(game));
            var saved = CfgFile.ReadAll(game);
            // Only keys edited at this level are written: a and a_btn, b, and the swap.
            Assert.Equal(new[] { "input_player1_a", "input_player1_a_btn", "input_player1_b", "jvpa_pad_swap" }, saved.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("v", saved["input_player1_a"]);
            // Mario.cfg did not exist before, and its .origine companion begins with Model.Absent.
            Assert.StartsWith(Model.Absent, File.ReadAllText(game + ".origine"));
            Assert.Equal("# collection SNES\ninput_player1_b = \"z\"\nvideo_fullscreen = \"true\"\n", File.ReadAllText(Path.Combine(root, "Jeux/SNES/snes.cfg")));

            o = RunScript("niveau jeu", "tout-defaut", "enregistrer");
            // After tout-defaut the override has no setting left, so saving deletes it and reports
            // why.
            Assert.EndsWith("Mario.cfg (supprime : vide)", o.Last());
            Assert.False(File.Exists(game));
            // The .origine file stays; it is what ResetButton and ResetLevel read in the Model
            // test.
            Assert.True(File.Exists(game + ".origine"));
        }

        [Fact]
        public void ListingFromACollectionShowsTheChosenConsoleAndItsLevels()
        {
            World();
            // Started from a collection with no game: --consoles filters the console list and
            // --console picks mgba.
            Assert.Equal(0, Program.Main(new[] { "--en", "--collection", "Jeux/SNES/snes.cfg", "--retroarch", "RetroArch",
                "--consoles", "snes9x,mgba", "--console", "mgba", "--liste", "list.txt" }));
            string[] o = File.ReadAllLines("list.txt");
            Assert.Equal("CONSOLE mgba / mGBA / Game Boy Advance", o[0]);
            // The count of three includes the [snes9x] shortcut even though the listing is for
            // mgba.
            Assert.EndsWith("touches_scripts.cfg : 3 raccourcis, AZERTY=False", o[1]);
            // Without a game there is no game level, only console and collection.
            Assert.Equal(new[] { "NIVEAU Console : For all the games of this console (Game Boy Advance)",
                "NIVEAU Collection : For the whole collection (Collection SNES)" }, o.Where(l => l.StartsWith("NIVEAU")));
            // Each entry ends with its raw values, with "-" for an unset button or axis.
            Assert.Contains("  B: keyboard Z; controller: automatic, button 0 (A on an Xbox controller) (set here)   <input_player1_b=z btn=- axis=->", o);
            Assert.Contains("    ! Warning, L is already used by the accessibility scripts: Ctrl + L: lire la vie; and by RetroArch: fast forward (held).", o);
        }

        [Fact]
        public void CollectionStartChoosesTheFirstConsoleOfItsListAndNeedsAContext()
        {
            World();
            Assert.Equal(0, Program.Main(new[] { "--en", "--collection", "Jeux/SNES/snes.cfg", "--retroarch", "RetroArch",
                "--consoles", "MGBA;snes9x", "--liste", "list.txt" }));
            Assert.Equal("CONSOLE snes9x / Snes9x / Super Nintendo", File.ReadLines("list.txt").First());
            // With neither --contexte nor --collection, Main returns 2.
            Assert.Equal(2, Program.Main(new[] { "--en", "--liste", "list.txt" }));
        }

        [Fact]
        public void TableListsEveryConsoleAndKeyName()
        {
            World();
            Assert.Equal(0, Program.Main(new[] { "--en", "--table", "table.txt" }));
            string[] o = File.ReadAllLines("table.txt");
            // The "## Touches" heading opens the key-name table, so it is left out of the count of
            // console sections.
            Assert.Equal(7, o.Count(l => l.StartsWith("## ") && !l.StartsWith("## Touches")));
            int megaDrive = Array.IndexOf(o, "## genesis_plus_gx (Genesis Plus GX) : Mega Drive");
            // The first lines under a console map RetroArch button ids to that console's own
            // labels.
            Assert.Equal(new[] { "   b = B", "   y = A" }, o.Skip(megaDrive + 1).Take(2));
            Assert.Contains("## Touches (nom RetroArch -> nom lu, disposition autre)", o);
            Assert.Contains("   left -> left arrow", o);
        }

        [Fact]
        public void CfgFileKeepsTheLinesItDidNotEditAndDeletesAnEmptiedOverride()
        {
            string path = Files.Write(Files.NewDir(), "a.cfg",
                "# mine\r\ninput_player1_a = \"x\"\r\n\r\nvideo_smooth = true\r\ninput_player1_b = \"z\"\r\n");
            var f = new CfgFile(path);
            // Get also reads a value written without quotes.
            Assert.Equal("true", f.Get("video_smooth"));
            f.Set("input_player1_a", "c");
            f.Remove("input_player1_b");
            f.Set("input_player1_y", "q");
            f.Save(true);
            Assert.False(f.Dirty);
            // Edited lines stay in place and keep CRLF, the removed line goes, the new key is
            // appended at the end, and written values are quoted.
            Assert.Equal("# mine\r\ninput_player1_a = \"c\"\r\n\r\nvideo_smooth = true\r\ninput_player1_y = \"q\"\r\n", File.ReadAllText(path));

            foreach (string name in new[] { "input_player1_a", "video_smooth", "input_player1_y" }) f.Remove(name);
            // The collection's own file stays, even with no setting left; an override goes.
            f.Save(false);
            // Only the comment and the blank line remain.
            Assert.Equal("# mine\r\n\r\n", File.ReadAllText(path));
            f.Save(true);
            Assert.False(File.Exists(path));
            // A missing path and a null path both read as no settings.
            Assert.Empty(CfgFile.ReadAll(path));
            Assert.Empty(CfgFile.ReadAll(null));
        }

        [Fact]
        public void ModelLayersTheFilesAndResetsToTheOriginValues()
        {
            // true selects French, which the Describe check below relies on.
            Lang.Force(true);
            string root = World();
            // config_append lists several files separated by |; the first is the collection file,
            // and session.cfg follows it.
            Files.Write(root, "ctx.cfg", File.ReadAllText("ctx.cfg").Replace("snes.cfg\"", "snes.cfg|session.cfg\""));
            Files.Write(root, "session.cfg", "input_player1_b = \"n\"\n");
            Files.Write(root, "Jeux/SNES/config/Snes9x/Snes9x.cfg", "input_player1_a = \"c\"\n");
            Files.Write(root, "Jeux/SNES/config/Snes9x/Mario.cfg", "input_player1_a = \"g\"\n");
            // The game override, and its .origine file holding the values it is reset to.
            Files.Write(root, "Jeux/SNES/config/Snes9x/Mario.cfg.origine", "input_player1_a = \"o\"\ninput_player1_x = \"s\"\n");
            Context ctx = Context.FromRetroArch("ctx.cfg");
            var m = new Model(ctx, Program.GameConsole(ctx), ScriptKeys.Load(ctx.ScriptsFile), false);

            // Editable levels, from highest priority to lowest.
            Assert.Equal(new[] { Level.Game, Level.Console, Level.Collection }, m.Levels.ToArray());
            Assert.Null(m.Layers.Single(l => l.Label == "la session").Level);
            Assert.Equal("g", m.KeyboardOf("a"));
            // Describing "a" at console level notes that the value in force comes from the game
            // level.
            Assert.EndsWith("(vient de ce jeu)", m.Describe("a", Level.Console));
            // The session's file, read-only, still comes over the collection's.
            Assert.Equal("n", m.KeyboardOf("b"));
            // No file sets start, so RetroArch's own default, enter, applies.
            Assert.Equal("enter", m.KeyboardOf("start"));
            // No layer gives a controller button for a, so the result is null.
            Assert.Null(m.PadButtonOf("a"));
            m.Remove(Level.Game, Model.KeyOf("a"));
            // Removing the game's a reveals the console override's c.
            Assert.Equal("c", m.KeyboardOf("a"));

            m.SetSwap(Level.Game, 3);
            m.ResetButton(Level.Game, "a");
            // ResetButton restores the .origine value o instead of just removing the key.
            Assert.Equal("o", m.At(Level.Game, Model.KeyOf("a")));
            m.ResetLevel(Level.Game);
            Assert.Equal("s", m.At(Level.Game, Model.KeyOf("x")));
            // ResetLevel replaces the whole level with .origine: x = s appears, and the swap set
            // just above is gone because .origine lacks it.
            Assert.Null(m.At(Level.Game, Model.SwapKey));
        }

        [Fact]
        public void ContextReadsRetroArchsFileAndTheCollectionsStart()
        {
            string root = Files.NewDir();
            Environment.CurrentDirectory = root;
            Files.Write(root, "ctx.cfg", "retroarch_exe_dir = \"RA\"\nconfig_directory = \"RA/config\"\n"
                + "config_append = \"Col/x.cfg|other.cfg\"\ndesc_b = \"Fire\"\nauto_overrides_enable = \"false\"\n"
                + "retroarch_pid = \"abc\"\njoypad_driver = \"\"\n");
            Context c = Context.FromRetroArch("ctx.cfg");
            Assert.True(c.HasGame);
            Assert.Equal(2, c.AppendConfigs.Count);
            // The first appended file is the collection file; the scripts file and the collection
            // name come from its folder, Col.
            Assert.Equal(c.AppendConfigs[0], c.CollectionCfg);
            Assert.EndsWith("/Col/touches_scripts.cfg", Files.Slashes(c.ScriptsFile));
            Assert.Equal("Col", c.CollectionName);
            // An empty driver falls back to xinput.
            Assert.Equal("xinput", c.JoypadDriver);
            Assert.False(c.AutoOverrides);
            Assert.Equal("Fire", c.Descriptors["b"]);
            // A pid that does not parse gives 0.
            Assert.Equal(0, c.RetroArchPid);
            // This context has no core or content name, and GameOverride gives null.
            Assert.Null(c.GameOverride(Consoles.All[0]));

            Files.Write(root, "RA/retroarch.cfg", "input_joypad_driver = \"dinput\"\nauto_overrides_enable = \"false\"\n");
            Files.Write(root, "Col/x.cfg", "input_joypad_driver = \"sdl2\"\n");
            // The console list may be split by ";" or "," with spaces, as ConsoleFilter shows.
            c = Context.FromCollection("Col/x.cfg", null, "RA", "snes9x; mgba,fceumm");
            Assert.False(c.HasGame);
            // Without a game, the config folder is the collection's folder plus config.
            Assert.EndsWith("/Col/config", Files.Slashes(c.ConfigDir));
            Assert.Equal(new[] { "snes9x", "mgba", "fceumm" }, c.ConsoleFilter);
            // The collection's sdl2 wins over retroarch.cfg's dinput, while auto_overrides_enable
            // is still read from retroarch.cfg.
            Assert.Equal("sdl2", c.JoypadDriver);
            Assert.False(c.AutoOverrides);
        }

        [Fact]
        public void ScriptKeysReadModifiersConsolesAndAzertyKeys()
        {
            string path = Files.Write(Files.NewDir(), "touches_scripts.cfg", "# scripts\nnom = \"Ma collection\"\n"
                + "ctrl+shift+l = \"lire la vie\"\nShift+Ctrl+K = \"carte\"\na = \"attaque\"\nm = \"menu\"\n; = \"pause\"\n"
                + "[snes9x]\nf = \"fuir\"\n");
            ScriptKeys keys = ScriptKeys.Load(path);
            ConsoleDef snes = Consoles.All.Single(c => c.CoreId == "snes9x"), gba = Consoles.All.Single(c => c.CoreId == "mgba");
            Assert.Equal("Ma collection", keys.Name);
            // Exact needs the same modifiers in any order ("shift+ctrl" matches "ctrl+shift+l"),
            // while Uses matches the key with any modifiers.
            Assert.Equal("lire la vie", keys.Exact("l", "shift+ctrl", snes, false).Single().Text);
            Assert.Empty(keys.Exact("l", "ctrl", snes, false));
            Assert.Single(keys.Uses("l", snes, false));
            Assert.Equal("carte", keys.Exact("k", "ctrl+shift", snes, false).Single().Text);
            // AZERTY prints a on RetroArch's q, and m on its semicolon.
            Assert.Equal("attaque", keys.Uses("q", snes, true).Single().Text);
            Assert.Empty(keys.Uses("a", snes, true));
            Assert.Equal("attaque", keys.Uses("a", snes, false).Single().Text);
            Assert.Equal("menu", keys.Uses("semicolon", snes, true).Single().Text);
            Assert.Equal("pause", keys.Uses("semicolon", snes, false).Single().Text);
            // A shortcut under [snes9x] applies to snes9x, and the next check shows it does not
            // apply to mgba.
            Assert.Single(keys.Exact("f", "", snes, false));
            Assert.Empty(keys.Uses("f", gba, false));
            Lang.Force(true);
            Assert.Equal("Ctrl + Maj + L : lire la vie", ScriptKeys.Describe(keys.Uses("l", snes, false), "L"));
            Lang.Force(false);
            // Modifiers come out as Alt, then Shift, whatever order they are given in, each
            // followed by " + " so a key name can follow.
            Assert.Equal("Alt + Shift + ", ScriptKeys.ModsLabel("shift+alt"));
            // A missing file still loads, with a null Path.
            Assert.Null(ScriptKeys.Load(Path.Combine(Files.NewDir(), "none.cfg")).Path);
        }

        [Fact]
        public void GameConsoleOfACoreOutsideTheTableComesFromItsDescriptors()
        {
            string root = Files.NewDir();
            Environment.CurrentDirectory = root;
            Files.Write(root, "ctx.cfg", "config_directory = \"cfg\"\ncore_path = \"cores/stella_libretro.dll\"\n"
                + "core_name = \"Stella\"\ncontent_name = \"Pitfall\"\ndesc_b = \"Fire\"\ndesc_up = \"Up\"\n");
            Context ctx = Context.FromRetroArch("ctx.cfg");
            ConsoleDef c = Program.GameConsole(ctx);
            // The core id is the core file name without _libretro and the extension, and the label
            // comes from core_name.
            Assert.Equal("stella", c.CoreId);
            Assert.Equal("Stella", c.Label);
            // Buttons follow the desc_ entries in file order.
            Assert.Equal(new[] { "b", "up" }, c.Buttons.Select(b => b.Id));
            Assert.Equal("Fire", c.ButtonLabel("b"));
            Assert.Null(c.Button("a"));
            // An unknown button has no definition, but its label falls back to the id itself.
            Assert.Equal("a", c.ButtonLabel("a"));
            Assert.EndsWith("/cfg/Stella/Pitfall.cfg", Files.Slashes(ctx.GameOverride(c)));

            ctx.CoreFile = "cores/snes9x_libretro.so";
            // A .so core file gives the same id as a .dll.
            Assert.Equal("snes9x", Program.GameConsole(ctx).CoreId);
            ctx.CoreFile = "";
            ctx.LibraryName = "mGBA";
            // With no core file, the id comes from the library name in lower case.
            Assert.Equal("mgba", Program.GameConsole(ctx).CoreId);
        }
    }
}
