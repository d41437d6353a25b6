/*
 * Builds a layered view of RetroArch controller and keyboard settings for one console, and
 * optionally one game, then lets callers read, change, reset and save those settings. The
 * constructor stacks config files from lowest to highest precedence, and Effective scans that
 * stack from the top down, falling back to built-in defaults. Edits go through Set, Remove and the
 * reset methods, and only go to files whose layer has a Level. Save writes a one-time ".origine"
 * backup beside each changed file and then signals RetroArch. Parsed files are cached statically
 * per path, so every Model instance shares the same CfgFile objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConfigManettesRA
{
    internal sealed class Model
    {
        /// <summary>
        /// Cache of parsed files keyed by path, ignoring case, and shared by every Model. Each
        /// entry holds the editable file, its raw text (null if it did not exist) and the key/value
        /// snapshot that resets restore from. An entry is read only the first time a path is seen,
        /// so a later Model reuses the same CfgFile, including any unsaved edits.
        /// </summary>
        private static readonly Dictionary<string, (CfgFile f, string Text, Dictionary<string, string> orig)> Files =
            new Dictionary<string, (CfgFile f, string Text, Dictionary<string, string> orig)>(StringComparer.OrdinalIgnoreCase);

        public const string SwapKey = "jvpa_pad_swap";
        /// <summary>
        /// Written as the whole content of a ".origine" backup when the file did not exist before
        /// its first save.
        /// </summary>
        public const string Absent = "# absent : fichier cree par ConfigManettes";

        /// <summary>
        /// Ordered from lowest to highest precedence: later entries override earlier ones in
        /// Effective and Describe.
        /// </summary>
        public readonly List<Layer> Layers = new List<Layer>();
        public readonly Context Ctx;
        public readonly ConsoleDef Console;
        public readonly ScriptKeys Scripts;

        public bool Azerty;

        public Model(Context ctx, ConsoleDef console, ScriptKeys scripts, bool azerty)
        {
            Ctx = ctx;
            Console = console;
            Scripts = scripts ?? new ScriptKeys();
            Azerty = azerty;

            // The main config is added first so every other layer overrides it; it gets no Level,
            // so it is read-only here.
            Add(ctx.MainConfig, "RetroArch commun", "shared RetroArch", null);

            for (int i = 0; i < ctx.AppendConfigs.Count; i++)
            {
                // An appended config is treated as the editable collection layer only when its
                // path matches CollectionCfg; any other appended config is read-only.
                bool collection = string.Equals(ctx.AppendConfigs[i], ctx.CollectionCfg,
                    StringComparison.OrdinalIgnoreCase);
                Add(ctx.AppendConfigs[i],
                    collection ? "la collection" : "la session",
                    collection ? "the collection" : "the session",
                    collection ? (Level?)Level.Collection : null);
            }

            if (ctx.AutoOverrides && ctx.ConfigDir != null)
            {
                // Console and game overrides are added last, in that order, so a game value beats
                // a console value, which beats the collection value.
                Add(ctx.CoreOverride(console), "cette console", "this console", Level.Console);

                if (ctx.HasGame)
                {
                    string contentDir = ctx.ContentDirOverride(console);
                    if (contentDir != null)
                        Add(contentDir,
                            "le dossier du jeu", "the game's folder", null);
                    Add(ctx.GameOverride(console), "ce jeu", "this game", Level.Game);
                }
            }
        }

        private void Add(string path, string fr, string en, Level? level)
        {
            // A null or empty path adds no layer, so LayerOf can return null for that level.
            if (string.IsNullOrEmpty(path)) return;

            (CfgFile f, string Text, Dictionary<string, string> orig) data;
            if (!Files.TryGetValue(path, out data))
            {
                string origPath = path + ".origine";
                CfgFile f = new CfgFile(path);
                string text = File.Exists(path)
                    ? File.ReadAllText(path, new UTF8Encoding(false)) : null;
                // The reset snapshot comes from the ".origine" backup when one exists. Otherwise
                // it comes from the current file, so resets return to the state before this
                // program's first save.
                Dictionary<string, string> orig = File.Exists(origPath)
                    ? CfgFile.ReadAll(origPath) : CfgFile.ReadAll(path);
                data = (f, text, orig);
                Files[path] = data;
            }

            Layer layer = new Layer { LabelFr = fr, LabelEn = en, File = data.f, Level = level };
            // Only editable layers keep the original text and snapshot; Save and RestoreKey rely
            // on these.
            if (level != null)
            {
                layer.OriginalText = data.Text;
                layer.Original = data.orig;
            }
            Layers.Add(layer);
        }

        public IEnumerable<Level> Levels
        {
            get
            {
                // Yields levels from most to least specific and skips any level without a layer,
                // so callers can list choices in that order.
                if (Ctx.HasGame && LayerOf(Level.Game) != null) yield return Level.Game;
                if (LayerOf(Level.Console) != null) yield return Level.Console;
                if (LayerOf(Level.Collection) != null) yield return Level.Collection;
            }
        }

        public Layer LayerOf(Level level)
        {
            // Returns the first layer with that level, or null when none was added.
            return Layers.FirstOrDefault(l => l.Level == level);
        }

        public string LevelLabel(Level level)
        {
            switch (level)
            {
                case Level.Game:
                    return Lang.T("Pour ce jeu seulement (", "For this game only (") + Ctx.ContentName + ")";
                case Level.Console:
                    return Lang.T("Pour tous les jeux de cette console (", "For all the games of this console (") + Console.Label + ")";
                default:
                    // The script set's name is preferred over the collection name; if both are
                    // empty, no parentheses are added.
                    string file = Scripts.Name ?? Ctx.CollectionName;
                    return Lang.T("Pour toute la collection", "For the whole collection") +
                        (string.IsNullOrEmpty(file) ? "" : " (" + file + ")");
            }
        }

        public static string KeyOf(string id)
        {
            return "input_player1_" + id;
        }

        public static string BtnOf(string id)
        {
            return "input_player1_" + id + "_btn";
        }

        public static string AxisOf(string id)
        {
            return "input_player1_" + id + "_axis";
        }

        public string Effective(string key, out Layer from)
        {
            // Walks from the top of the stack downward, so the highest layer that defines the key
            // wins and sets from.
            for (int i = Layers.Count - 1; i >= 0; i--)
            {
                string v = Layers[i].File.Get(key);
                if (v != null)
                {
                    from = Layers[i];
                    return v;
                }
            }
            from = null;

            // When no layer sets the key, a plain keyboard key falls back to the built-in table.
            // For example, input_player1_b gives "z", and input_player1_l2, which is not in the
            // table, gives "nul". The _btn and _axis keys have no such fallback.
            if (key.StartsWith("input_player1_") && !key.EndsWith("_btn") && !key.EndsWith("_axis"))
            {
                string def;
                return RaDefaultKeys.TryGetValue(key.Substring("input_player1_".Length), out def) ? def : "nul";
            }
            // Hotkey keys fall back to the Hotkeys table, for example input_menu_toggle gives
            // "f1". Any other unset key returns null.
            foreach (var h in Hotkeys)
                if (key == "input_" + h.Id) return h.Default;
            return null;
        }

        public string Effective(string key)
        {
            Layer from;
            return Effective(key, out from);
        }

        public string At(Level level, string key)
        {
            Layer layer = LayerOf(level);
            return layer == null ? null : layer.File.Get(key);
        }

        public bool HasChanges
        {
            // Only editable layers count, matching what Save writes.
            get { return Layers.Any(l => l.Level != null && l.File.Dirty); }
        }

        /// <summary>
        /// The level must have a layer; LayerOf is used without a null check.
        /// </summary>
        public void Set(Level level, string key, string value)
        {
            LayerOf(level).File.Set(key, value);
        }

        public void Remove(Level level, string key)
        {
            LayerOf(level).File.Remove(key);
        }

        public string KeyboardOf(string id)
        {
            return Effective(KeyOf(id));
        }

        public string PadButtonOf(string id)
        {
            return Effective(BtnOf(id));
        }

        public string PadAxisOf(string id)
        {
            return Effective(AxisOf(id));
        }

        private static bool Empty(string v)
        {
            // "nul" is treated as unbound, the same as a missing or empty value.
            return string.IsNullOrEmpty(v) || v == "nul";
        }

        /// <summary>
        /// Returns the mapping assumed when a button has no explicit pad setting. Bit 1 of swap
        /// exchanges a and b, and bit 2 exchanges x and y, before the lookup. For example, with
        /// swap 1, "a" is looked up as "b" and gives "0". Ids not listed return null.
        /// </summary>
        public static string AutoXInput(string id, int swap)
        {
            if ((swap & 1) != 0) { if (id == "a") id = "b"; else if (id == "b") id = "a"; }
            if ((swap & 2) != 0) { if (id == "x") id = "y"; else if (id == "y") id = "x"; }
            switch (id)
            {
                case "a": return "1";
                case "b": return "0";
                case "x": return "3";
                case "y": return "2";
                case "l": return "4";
                case "r": return "5";
                case "start": return "6";
                case "select": return "7";
                case "l3": return "8";
                case "r3": return "9";
                case "up": return "h0up";
                case "down": return "h0down";
                case "left": return "h0left";
                case "right": return "h0right";
                case "l2": return "+4";
                case "r2": return "+5";
                case "l_x_plus": return "+0";
                case "l_x_minus": return "-0";
                case "l_y_plus": return "-1";
                case "l_y_minus": return "+1";
                case "r_x_plus": return "+2";
                case "r_x_minus": return "-2";
                case "r_y_plus": return "-3";
                case "r_y_minus": return "+3";
                default: return null;
            }
        }

        public int Swap
        {
            get { return SwapMask(Effective(SwapKey)); }
        }

        /// <summary>
        /// Matches substrings after lower-casing. For example, "AB XY" gives 1|2 = 3, while "aucun"
        /// or null gives 0.
        /// </summary>
        public static int SwapMask(string v)
        {
            if (string.IsNullOrEmpty(v)) return 0;
            v = v.ToLowerInvariant();
            return (v.Contains("ab") ? 1 : 0) | (v.Contains("xy") ? 2 : 0);
        }

        public void SetSwap(Level level, int mask)
        {
            var tokens = new List<string>();
            if ((mask & 1) != 0) tokens.Add("ab");
            if ((mask & 2) != 0) tokens.Add("xy");
            // An empty mask writes "aucun" rather than removing the key, so the empty value at
            // this level overrides any swap set in lower layers.
            Set(level, SwapKey, tokens.Count == 0 ? "aucun" : string.Join(" ", tokens));
        }

        /// <summary>
        /// Explicit pad button and axis settings are shown together, joined by "and". Only when
        /// both are unbound does it fall back to the AutoXInput mapping, which is prefixed
        /// "automatic". An id with no such mapping shows "automatic" alone.
        /// </summary>
        public string PadText(string id)
        {
            string b = PadButtonOf(id), a = PadAxisOf(id);
            var parts = new List<string>();
            if (!Empty(b)) parts.Add(KeyNames.PadButtonLabel(b));
            if (!Empty(a)) parts.Add(KeyNames.PadAxisLabel(a));
            if (parts.Count > 0) return string.Join(Lang.T(" et ", " and "), parts);

            string auto = AutoXInput(id, Swap);
            if (auto == null) return Lang.T("automatique", "automatic");
            string label = KeyNames.IsPadAxis(auto)
                ? KeyNames.PadAxisLabel(auto) : KeyNames.PadButtonLabel(auto);
            return Lang.T("automatique, ", "automatic, ") + label;
        }

        public string Describe(string id, Level editing)
        {
            Layer keyLayer, bLayer;
            Effective(KeyOf(id), out keyLayer);
            Effective(BtnOf(id), out bLayer);

            string text = Console.ButtonLabel(id) + Lang.T(" : clavier ", ": keyboard ")
                + KeyNames.Label(KeyboardOf(id))
                + Lang.T(" ; manette : ", "; controller: ")
                + PadText(id);

            Layer own = LayerOf(editing), from = keyLayer;
            // The source shown is whichever of the keyboard and pad-button layers is higher in the
            // stack. The pad axis layer is not considered.
            if (bLayer != null && (from == null || Layers.IndexOf(bLayer) > Layers.IndexOf(from)))
                from = bLayer;

            // A null source means neither value is set in any file and both come from the built-in
            // defaults.
            if (from == null)
                text += Lang.T(" (réglage de RetroArch)", " (RetroArch default)");
            else if (from == own)
                text += Lang.T(" (réglé ici)", " (set here)");
            else
                text += Lang.T(" (vient de ", " (from ") + from.Label + ")";
            return text;
        }

        /// <summary>
        /// Compares each button's effective keyboard value without regard to case. A null except
        /// excludes no button.
        /// </summary>
        public List<string> ButtonsUsingKey(string raKey, string except)
        {
            return Console.Buttons
                .Where(b => b.Id != except &&
                    string.Equals(KeyboardOf(b.Id), raKey, StringComparison.OrdinalIgnoreCase))
                .Select(b => b.Id).ToList();
        }

        public List<string> ButtonsUsingPad(string value, bool axis, string except)
        {
            return Console.Buttons
                .Where(b => b.Id != except &&
                    string.Equals(axis ? PadAxisOf(b.Id) : PadButtonOf(b.Id), value,
                        StringComparison.OrdinalIgnoreCase))
                .Select(b => b.Id).ToList();
        }

        public List<string> HotkeysUsing(string raKey)
        {
            return Hotkeys
                .Where(h => string.Equals(Effective("input_" + h.Id), raKey, StringComparison.OrdinalIgnoreCase))
                .Select(h => Lang.T(h.NameFr, h.NameEn)).ToList();
        }

        public string KeyWarnings(string raKey, string id)
        {
            var warns = new List<string>();
            string label = KeyNames.Label(raKey);

            // Gathers each kind of conflict separately, so the message can list every conflict
            // after a single "Warning" prefix. It returns null when there are none.
            var scriptUses = Scripts.Uses(raKey, Console, Azerty);
            if (scriptUses.Count > 0)
                warns.Add(Lang.T("aux scripts d'accessibilité : ", "by the accessibility scripts: ")
                    + ScriptKeys.Describe(scriptUses, label));

            var hotkeys = HotkeysUsing(raKey);
            if (hotkeys.Count > 0)
                warns.Add(Lang.T("à RetroArch : ", "by RetroArch: ")
                    + string.Join(", ", hotkeys));

            // "j" is always flagged, because with Ctrl it is taken for opening this configuration,
            // whatever this program's own settings hold.
            if (raKey == "j")
                warns.Add(Lang.T("avec Ctrl, à ouvrir cette configuration",
                    "with Ctrl, to open this configuration"));

            if (warns.Count == 0) return null;
            return Lang.T("Attention, ", "Warning, ") + label + Lang.T(" sert déjà ", " is already used ")
                + string.Join(Lang.T(" ; et ", "; and "), warns) + ".";
        }

        public string WhatKeyDoes(string raKey, string mods)
        {
            var uses = new List<string>();
            string label = KeyNames.Label(raKey);

            // Console buttons and hotkeys are compared only for the bare key, because their
            // settings record no modifiers. Scripts are matched with the exact modifiers.
            if (string.IsNullOrEmpty(mods))
                foreach (string otherId in ButtonsUsingKey(raKey, null))
                    uses.Add(Console.ButtonLabel(otherId) + Lang.T(" de la console", " of the console"));

            foreach (var s in Scripts.Exact(raKey, mods, Console, Azerty))
                uses.Add(Lang.T("script : ", "script: ") + s.Text);

            if (string.IsNullOrEmpty(mods))
                foreach (string name in HotkeysUsing(raKey))
                    uses.Add("RetroArch : " + name);

            if (mods == "ctrl" && raKey == "j")
                uses.Add(Lang.T("ouvrir cette configuration des touches",
                    "open this controls configuration"));

            string prefix = ScriptKeys.ModsLabel(mods) + label;
            if (uses.Count == 0)
                return prefix + Lang.T(" : ne sert à rien dans ce jeu", ": does nothing in this game");
            return prefix + Lang.T(" : ", ": ") + string.Join(" ; ", uses);
        }

        public string WhatPadDoes(string value, bool axis)
        {
            var uses = new List<string>();
            foreach (ButtonDef b in Console.Buttons)
            {
                string mine = axis ? PadAxisOf(b.Id) : PadButtonOf(b.Id);
                string other = axis ? PadButtonOf(b.Id) : PadAxisOf(b.Id);
                bool used = string.Equals(mine, value, StringComparison.OrdinalIgnoreCase);
                // A button with neither a pad button nor an axis set is counted under its
                // AutoXInput mapping, but only when the joypad driver is "xinput".
                if (!used && Empty(mine) && Empty(other) && Ctx.JoypadDriver == "xinput")
                    used = string.Equals(AutoXInput(b.Id, Swap), value, StringComparison.OrdinalIgnoreCase);
                if (used) uses.Add(b.Label);
            }
            string label = axis ? KeyNames.PadAxisLabel(value) : KeyNames.PadButtonLabel(value);
            if (uses.Count == 0)
                return Lang.T("Manette, ", "Controller, ") + label +
                    Lang.T(" : ne sert à rien dans ce jeu", ": does nothing in this game");
            return Lang.T("Manette, ", "Controller, ") + label + Lang.T(" : ", ": ")
                + string.Join(" ; ", uses);
        }

        private void RestoreKey(Level level, string key)
        {
            // Restores the value from the original snapshot. If the key was absent there, it
            // removes the key so lower layers show through again.
            Dictionary<string, string> orig = LayerOf(level).Original;
            string v;
            if (orig != null && orig.TryGetValue(key, out v))
                Set(level, key, v);
            else
                Remove(level, key);
        }

        /// <summary>
        /// The keyboard, pad button and pad axis keys of a button; these are the per-button keys
        /// that resets touch.
        /// </summary>
        private static readonly string[] ManagedSuffixes = { "", "_btn", "_axis" };

        public void ResetButton(Level level, string id)
        {
            foreach (string suffix in ManagedSuffixes)
                RestoreKey(level, "input_player1_" + id + suffix);
        }

        public void ResetLevel(Level level)
        {
            // Resets every id in Consoles.AllIds rather than only this console's buttons, then the
            // swap setting.
            foreach (string id in Consoles.AllIds)
                ResetButton(level, id);
            RestoreKey(level, SwapKey);
        }

        public List<string> Save()
        {
            var saved = new List<string>();
            foreach (Layer l in Layers.Where(l => l.Level != null && l.File.Dirty))
            {
                string backup = l.File.Path + ".origine";
                // The backup is written once, before the first overwrite, and holds the text read
                // when the file was first loaded. Later saves keep it, so it stays the restore
                // point that the constructor reads.
                if (!File.Exists(backup))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.WriteAllText(backup,
                        l.OriginalText ?? (Absent + "\r\n"),
                        new UTF8Encoding(false));
                }
                // A file that does not exist yet gets a header naming the level before it is first
                // written.
                if (!l.File.Exists)
                    l.File.AddHeader(Lang.T("Touches réglées avec ConfigManettes (",
                        "Keys set with ConfigManettes (") + LevelLabel(l.Level.Value) + ")");
                // The flag passed to CfgFile.Save is true for every level except Collection.
                l.File.Save(l.Level != Level.Collection);
                saved.Add(l.File.Path);
            }
            // RetroArch is signalled only when at least one file was written.
            if (saved.Count > 0) SignalRetroArch();
            return saved;
        }

        public void SignalRetroArch()
        {
            // Needs a running game and a configured signal path. It writes the current time as a
            // round-trip timestamp, and any write failure is ignored.
            if (!Ctx.HasGame || string.IsNullOrEmpty(Ctx.ReloadSignal)) return;
            try { File.WriteAllText(Ctx.ReloadSignal, DateTime.Now.ToString("o")); }
            catch { }
        }

        internal sealed class Layer
        {
            public string LabelFr, LabelEn;
            public string Label { get { return Lang.T(LabelFr, LabelEn); } }
            public CfgFile File;
            public Level? Level;
            /// <summary>
            /// Null for layers without a Level; RestoreKey then removes the key instead of
            /// restoring it.
            /// </summary>
            public Dictionary<string, string> Original;
            public string OriginalText;
        }

        /// <summary>
        /// Keyboard fallbacks used by Effective for input_player1_ keys that no layer sets; ids
        /// missing here fall back to "nul".
        /// </summary>
        private static readonly Dictionary<string, string> RaDefaultKeys =
            new Dictionary<string, string>
        {
            { "b", "z" }, { "y", "a" }, { "select", "rshift" }, { "start", "enter" },
            { "up", "up" }, { "down", "down" }, { "left", "left" }, { "right", "right" },
            { "a", "x" }, { "x", "s" }, { "l", "q" }, { "r", "w" },
        };

        /// <summary>
        /// Hotkeys checked for conflicts, each with its fallback key and French and English names.
        /// A default of "nul" means the hotkey is unbound unless a layer sets it.
        /// </summary>
        public static readonly (string Id, string Default, string NameFr, string NameEn)[] Hotkeys =
        {
            ("menu_toggle", "f1", "ouvrir le menu de RetroArch", "open the RetroArch menu"),
            ("exit_emulator", "escape", "quitter RetroArch", "quit RetroArch"),
            ("reset", "h", "redémarrer le jeu", "reset the game"),
            ("toggle_fast_forward", "space", "avance rapide (marche ou arrêt)", "fast forward (on or off)"),
            ("hold_fast_forward", "l", "avance rapide (touche tenue)", "fast forward (held)"),
            ("toggle_slowmotion", "nul", "ralenti (marche ou arrêt)", "slow motion (on or off)"),
            ("hold_slowmotion", "e", "ralenti (touche tenue)", "slow motion (held)"),
            ("rewind", "r", "retour en arrière", "rewind"),
            ("pause_toggle", "p", "pause", "pause"),
            ("frame_advance", "k", "image suivante", "frame advance"),
            ("audio_mute", "f9", "couper le son", "mute"),
            ("volume_up", "add", "monter le volume", "volume up"),
            ("volume_down", "subtract", "baisser le volume", "volume down"),
            ("load_state", "f4", "charger l'état", "load state"),
            ("save_state", "f2", "sauvegarder l'état", "save state"),
            ("state_slot_increase", "f7", "emplacement d'état suivant", "next state slot"),
            ("state_slot_decrease", "f6", "emplacement d'état précédent", "previous state slot"),
            ("shader_toggle", "comma", "filtre d'image", "shader toggle"),
            ("shader_next", "m", "filtre d'image suivant", "next shader"),
            ("shader_prev", "n", "filtre d'image précédent", "previous shader"),
            ("cheat_toggle", "u", "codes de triche", "cheats toggle"),
            ("cheat_index_plus", "y", "code de triche suivant", "next cheat"),
            ("cheat_index_minus", "t", "code de triche précédent", "previous cheat"),
            ("screenshot", "f8", "capture d'écran", "screenshot"),
            ("grab_mouse_toggle", "f11", "capturer la souris", "grab mouse"),
            ("game_focus_toggle", "scroll_lock", "mode jeu (clavier au jeu)", "game focus"),
            ("toggle_fullscreen", "f", "plein écran", "fullscreen"),
            ("desktop_menu_toggle", "f5", "menu de bureau", "desktop menu"),
            ("fps_toggle", "f3", "afficher les images par seconde", "show FPS"),
            ("close_content", "nul", "fermer le jeu", "close content"),
            ("disk_eject_toggle", "nul", "éjecter le disque", "eject disc"),
            ("disk_next", "nul", "disque suivant", "next disc"),
            ("enable_hotkey", "nul", "touche des raccourcis", "hotkey enable"),
        };
    }
}
