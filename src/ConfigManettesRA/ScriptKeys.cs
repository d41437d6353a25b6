using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ConfigManettesRA
{
    /// <summary>
    /// The keyboard shortcuts of the collection's accessibility scripts, read from
    /// touches_scripts.cfg in the collection's folder, in the .cfg style:
    ///   nom = "Ma collection"           the collection's name
    ///   ctrl+l = "lire la vie"          a shortcut: modifiers ctrl, alt, shift joined by +, then the key
    ///   [snes9x]                        the lines after it are for that console only
    /// The scripts hear keys as typed, so a key is written as its character or a RetroArch key
    /// name.
    /// </summary>
    internal sealed class ScriptKeys
    {
        internal sealed class Entry
        {
            /// <summary>The modifiers in the order ctrl, alt, shift, joined by +; "" for none.</summary>
            public string Mods;
            /// <summary>The key as a RetroArch name, lowercase.</summary>
            public string Key;
            /// <summary>The console's core id, or null for every console.</summary>
            public string Console;
            public string Text;
        }

        private static readonly Regex Line = new Regex(@"^\s*(\S+)\s*=\s*""?(.*?)""?\s*$");
        private static readonly string[] ModOrder = { "ctrl", "alt", "shift" };

        /// <summary>What an AZERTY keyboard prints on RetroArch's (QWERTY) keys.</summary>
        private static readonly Dictionary<string, string> Azerty = new Dictionary<string, string>
        {
            { "q", "a" }, { "a", "q" }, { "w", "z" }, { "z", "w" }, { "semicolon", "m" },
        };

        /// <summary>Characters written in the file, and the RetroArch key that types them.</summary>
        private static readonly Dictionary<char, string> CharKeys = new Dictionary<char, string>
        {
            { ',', "comma" }, { '.', "period" }, { ';', "semicolon" }, { '/', "slash" }, { '\\', "backslash" },
            { '-', "minus" }, { '=', "equals" }, { '\'', "quote" }, { '[', "leftbracket" }, { ']', "rightbracket" },
            { '`', "tilde" }, { ' ', "space" },
        };

        public string Path { get; private set; }
        /// <summary>The collection's name, null when the file gives none.</summary>
        public string Name { get; private set; }
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>Without a file, an empty set whose Path is null.</summary>
        public static ScriptKeys Load(string path)
        {
            var keys = new ScriptKeys();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return keys;
            keys.Path = path;
            string console = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    console = line.Substring(1, line.Length - 2).Trim();
                    if (console.Length == 0) console = null;
                    continue;
                }
                Match m = Line.Match(line);
                if (!m.Success) continue;
                string shortcut = m.Groups[1].Value;
                if (shortcut == "nom") { keys.Name = m.Groups[2].Value; continue; }
                // The key is what follows the last +, unless the key is + itself ("ctrl++").
                int plus = shortcut.Length > 1 ? shortcut.LastIndexOf('+', shortcut.Length - 2) : -1;
                keys.Entries.Add(new Entry
                {
                    Mods = plus < 0 ? "" : NormMods(shortcut.Substring(0, plus)),
                    Key = KeyName(shortcut.Substring(plus + 1)),
                    Console = console,
                    Text = m.Groups[2].Value,
                });
            }
            return keys;
        }

        private static string NormMods(string mods)
        {
            var parts = (mods ?? "").ToLowerInvariant().Split('+');
            return string.Join("+", ModOrder.Where(parts.Contains));
        }

        /// <summary>A key as written in the file: a character is turned into its RetroArch name.</summary>
        private static string KeyName(string key)
        {
            key = key.ToLowerInvariant();
            string name;
            if (key.Length == 1 && CharKeys.TryGetValue(key[0], out name)) return name;
            if (key.Length == 1 && char.IsDigit(key[0])) return "num" + key;
            return key;
        }

        /// <summary>What the scripts hear when the RetroArch key is pressed.</summary>
        private static string Typed(string raKey, bool azerty)
        {
            string key = (raKey ?? "").ToLowerInvariant(), printed;
            return azerty && Azerty.TryGetValue(key, out printed) ? printed : key;
        }

        private IEnumerable<Entry> On(string raKey, ConsoleDef console, bool azerty)
        {
            string typed = Typed(raKey, azerty);
            return Entries.Where(e => e.Key == typed
                && (e.Console == null || (console != null && string.Equals(e.Console, console.CoreId, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>The entries on that key, whatever the modifiers.</summary>
        public List<Entry> Uses(string raKey, ConsoleDef console, bool azerty)
        {
            return On(raKey, console, azerty).ToList();
        }

        /// <summary>The entries on that key with exactly those modifiers.</summary>
        public List<Entry> Exact(string raKey, string mods, ConsoleDef console, bool azerty)
        {
            string wanted = NormMods(mods);
            return On(raKey, console, azerty).Where(e => e.Mods == wanted).ToList();
        }

        /// <summary>Each use as its modifiers, the key's label and what it does.</summary>
        public static string Describe(List<Entry> uses, string label)
        {
            return string.Join(", ", uses.Select(e => ModsLabel(e.Mods) + label + Lang.T(" : ", ": ") + e.Text));
        }

        /// <summary>"Ctrl + " for "ctrl", "" for none.</summary>
        public static string ModsLabel(string mods)
        {
            var names = NormMods(mods).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m == "ctrl" ? "Ctrl" : m == "alt" ? "Alt" : Lang.T("Maj", "Shift"));
            return string.Concat(names.Select(n => n + " + "));
        }
    }
}
