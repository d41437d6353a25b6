/*
 * Translates between key names, DirectInput scan codes and spoken labels, and builds spoken labels
 * for controller buttons and axes. The name and scan lookups share two dictionaries that are
 * filled from Table the first time one of them is used, so callers need no setup step. Label tries
 * the Special names, digit and function-key patterns first, then asks the active Windows keyboard
 * layout, through Printed, which character the physical key produces. That way letter keys are
 * read as they are engraved on that layout. FromKeyMessage goes the other way, from a key message
 * back to a table name, and every spoken text picks French or English through Lang.T.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ConfigManettesRA
{
    /// <summary>
    /// Noms des touches et leur code de touche (scan DirectInput), et libelles lus a voix haute.
    /// Une lettre est lue selon sa graphie sur la disposition de clavier active, AZERTY inclus.
    /// </summary>
    static class KeyNames
    {
        /// <summary>
        /// Name to scan code, case-insensitive; null until Init runs, which is how Init knows it
        /// has already run.
        /// </summary>
        static Dictionary<string, int> _byName;
        /// <summary>
        /// Scan code back to name, used by FromKeyMessage; only the first name in table order is
        /// kept for a given code.
        /// </summary>
        static Dictionary<int, string> _byScan;

        /// <summary>
        /// Returns the layout handle of the given thread; 0 means the calling thread.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetKeyboardLayout(uint thread);
        /// <summary>
        /// Converts between scan codes and virtual-key codes for a given layout, depending on the
        /// map type.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint MapVirtualKeyEx(uint code, uint mapType, IntPtr hkl);
        /// <summary>
        /// Produces the character a key types for a given layout and keyboard state; a negative
        /// result signals a dead key.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder buf, int size, uint flags, IntPtr hkl);

        /// <summary>
        /// Builds both lookup dictionaries once; every name or scan lookup calls it first.
        /// </summary>
        static void Init()
        {
            if (_byName != null) return;
            _byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _byScan = new Dictionary<int, string>();
            // Walks Table in order: later duplicate names overwrite earlier ones in _byName, while
            // _byScan keeps the first name seen for each code.
            foreach (var entry in Table) {
                _byName[entry.Item1] = entry.Item2;
                if (!_byScan.ContainsKey(entry.Item2)) _byScan[entry.Item2] = entry.Item1;
            }
        }

        /// <summary>
        /// The names are the keys of the case-insensitive dictionary, so each name appears once, in
        /// its table spelling.
        /// </summary>
        public static IEnumerable<string> AllNames { get { Init(); return _byName.Keys; } }

        /// Vrai si le nom figure dans la table des touches.
        public static bool IsKnown(string name) { Init(); return name != null && _byName.ContainsKey(name); }

        /// Scan DirectInput d'un nom (0 s'il est inconnu).
        public static int ScanOf(string name) { Init(); int s; return name != null && _byName.TryGetValue(name, out s) ? s : 0; }

        /// <summary>
        /// Nom d'une touche frappee a partir de son scan code, du bit etendu et du code virtuel,
        /// ou null si aucun nom de la table ne correspond. Pause, Verr. Num et Impr. ecran sont
        /// reconnues par leur code virtuel.
        /// </summary>
        public static string FromKeyMessage(int scan, bool extended, int vk)
        {
            Init();
            // These three keys are matched by virtual code before the scan lookup, as the summary
            // states, so their scan value is never consulted.
            if (vk == 0x13) return "pause";
            if (vk == 0x90) return "numlock";
            if (vk == 0x2C) return "print_screen";
            // The extended bit becomes the 0xE000 prefix used in Table, and only the low byte of
            // the scan is kept; for example scan 0x4D gives "right" (0xE04D) when extended and
            // "keypad6" (0x4D) when not.
            int code = (extended ? 0xE000 : 0) | (scan & 0xFF);
            return _byScan.TryGetValue(code, out string n) ? n : null;
        }

        /// Vrai quand la disposition active est une disposition francaise (France, Belgique, Monaco).
        public static bool IsAzerty()
        {
            // The low 16 bits of the layout handle hold the language identifier; the long cast
            // lets the pointer be masked on both 32- and 64-bit processes.
            int lang = (int)((long)GetKeyboardLayout(0) & 0xFFFF);
            // The three identifiers checked here and on the next line are the French layouts
            // listed in the summary; any other language returns false.
            switch (lang) { case 0x040C: case 0x080C: return true; }
            return lang == 0x180C;
        }

        /// <summary>
        /// Le caractere imprime par la touche physique <paramref name="scan"/> sur la
        /// disposition active, ou null si la touche n'imprime rien. Une touche morte est
        /// appelee une seconde fois pour vider l'etat en attente.
        /// </summary>
        static string Printed(int scan)
        {
            // Any failure in the native calls gives null, so Label falls back to the name itself.
            try {
                var hkl = GetKeyboardLayout(0);
                // Scan to virtual key on the active layout; a result of 0 means the layout has no
                // key for that scan.
                uint vk = MapVirtualKeyEx((uint)scan, 3 /*MAPVK_VSC_TO_VK_EX*/, hkl);
                if (vk == 0) return null;
                // Letter keys are answered from the virtual code alone, which already follows the
                // layout: on AZERTY, scan 0x10 (table name "q") maps to virtual key 'A', so the
                // label is "A".
                if (vk >= 'A' && vk <= 'Z') return ((char)vk).ToString();
                var sb = new StringBuilder(8);
                // The all-zero 256-byte state means no modifier is held, so the unshifted
                // character is returned.
                int n = ToUnicodeEx(vk, (uint)scan, new byte[256], sb, sb.Capacity, 4 /*garde l'etat de la disposition*/, hkl);
                // A negative count marks a dead key, such as the circumflex on AZERTY; the repeat
                // call clears the pending accent so it does not merge with the next translation,
                // and n is set to 1 so the buffer's first character is used.
                if (n < 0) { ToUnicodeEx(vk, (uint)scan, new byte[256], sb, sb.Capacity, 4, hkl); n = 1; }
                // Only the first character is kept, even when the layout yields several.
                return (n > 0 && sb.Length > 0) ? sb.ToString(0, 1) : null;
            } catch { return null; }
        }

        /// <summary>
        /// Libelle lu a voix haute d'un nom de touche: chiffres et pave numerique a
        /// part, ponctuation sur son nom, lettres sur le caractere de la disposition du
        /// clavier. Un nom inconnu est cite litteralement.
        /// </summary>
        public static string Label(string name)
        {
            // An empty or null name is read as "none".
            if (string.IsNullOrEmpty(name)) return Lang.T("aucune", "none");
            // Special comes first because these names have no single printed character, so arrows,
            // modifiers and keypad operators never reach the layout query.
            if (Special.TryGetValue(name, out var sp)) return Lang.T(sp.Item1, sp.Item2);
            // Top-row digits are read as the bare digit ("num7" gives "7") without asking the
            // layout, even though on AZERTY those keys print symbols unshifted.
            var m = Regex.Match(name, @"^num(\d)$");
            if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(name, @"^keypad(\d)$");
            if (m.Success) return Lang.T("pavé numérique ", "keypad ") + m.Groups[1].Value;
            // Function keys: "f12" gives "F12".
            m = Regex.Match(name, @"^f(\d+)$", RegexOptions.IgnoreCase);
            if (m.Success) return "F" + m.Groups[1].Value;
            int scan = ScanOf(name);
            // Extended codes (0xE000 and above) are skipped because those keys print nothing, and
            // so are unknown names, which have scan 0.
            if (scan != 0 && scan < 0xE000) {
                string ch = Printed(scan);
                if (!string.IsNullOrEmpty(ch)) {
                    // The lowercase copy is only used for the tests below; the returned text comes
                    // from ch.
                    char c = char.ToLowerInvariant(ch[0]);
                    // Accented letters such as 'é' count as letters but are in Chars, so they fall
                    // through to their spoken name instead of being uppercased.
                    if (char.IsLetter(c) && !Chars.ContainsKey(c)) return ch.ToUpperInvariant();
                    if (char.IsDigit(c)) return ch;
                    // Punctuation and accented characters are read by name; for example a key
                    // printing ')' is read "parenthèse fermante" or "right parenthesis".
                    if (Chars.TryGetValue(c, out var pc)) return Lang.T(pc.Item1, pc.Item2);
                    // A printed character with no spoken name is returned as is.
                    return ch;
                }
            }
            // A one-character name with no layout result is uppercased; longer unknown names are
            // returned literally.
            if (name.Length == 1) return name.ToUpperInvariant();
            return name;
        }

        /// <summary>
        /// Libelle lu a voix haute d'un bouton de manette, avec le nom du bouton sur une manette Xbox.
        /// </summary>
        public static string PadButtonLabel(string value)
        {
            // "nul" is the value meaning no button assigned.
            if (string.IsNullOrEmpty(value) || value == "nul") return Lang.T("aucun", "none");
            // Hat directions are "h", the hat number, then the direction, e.g. "h0up".
            var m = Regex.Match(value, @"^h(\d+)(up|down|left|right)$");
            if (m.Success) {
                string dir = m.Groups[2].Value == "up" ? Lang.T("haut", "up") : m.Groups[2].Value == "down" ? Lang.T("bas", "down") : m.Groups[2].Value == "left" ? Lang.T("gauche", "left") : Lang.T("droite", "right");
                // Hat 0 is read without its number ("D-pad up"), while other hats keep it:
                // "h1left" gives "D-pad 1 left".
                return Lang.T("croix ", "D-pad ") + (m.Groups[1].Value == "0" ? "" : m.Groups[1].Value + " ") + dir;
            }
            int num;
            // Any integer is accepted, but only 0 to 10 get an Xbox name; "3" gives "button 3 (Y
            // on an Xbox controller)".
            if (int.TryParse(value, out num)) {
                string label = Lang.T("bouton ", "button ") + num;
                // The num >= 0 test keeps a parsed negative value such as "-1" from indexing
                // XboxButtons.
                if (num >= 0 && num < XboxButtons.Length) label += " (" + XboxButtons[num] + Lang.T(" sur une manette Xbox)", " on an Xbox controller)");
                return label;
            }
            // Values that are neither a hat direction nor a number are returned unchanged.
            return value;
        }

        /// <summary>Libelle lu a voix haute d'un axe de manette.</summary>
        public static string PadAxisLabel(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "nul") return Lang.T("aucun", "none");
            // Axis values are a sign followed by the axis number, e.g. "+1" or "-4"; anything else
            // is returned as given.
            var m = Regex.Match(value, @"^([+-])(\d+)$");
            if (!m.Success) return value;
            bool plus = m.Groups[1].Value == "+";
            int axis = int.Parse(m.Groups[2].Value);
            // For example "+1" gives "axis 1 plus", and the hint below appends "(left stick up on
            // an Xbox controller)".
            string label = Lang.T("axe ", "axis ") + axis + (plus ? Lang.T(" plus", " plus") : Lang.T(" moins", " minus"));
            string hint = null;
            switch (axis) {
                case 0: hint = plus ? Lang.T("stick gauche à droite", "left stick right") : Lang.T("stick gauche à gauche", "left stick left"); break;
                case 1: hint = plus ? Lang.T("stick gauche en haut", "left stick up") : Lang.T("stick gauche en bas", "left stick down"); break;
                case 2: hint = plus ? Lang.T("stick droit à droite", "right stick right") : Lang.T("stick droit à gauche", "right stick left"); break;
                case 3: hint = plus ? Lang.T("stick droit en haut", "right stick up") : Lang.T("stick droit en bas", "right stick down"); break;
                // Triggers are only described on their plus side, so "-4" and "-5" get no Xbox
                // hint.
                case 4: if (plus) hint = Lang.T("gâchette gauche", "left trigger"); break;
                case 5: if (plus) hint = Lang.T("gâchette droite", "right trigger"); break;
            }
            // Axes above 5, and the trigger minus sides, have no hint and keep the bare label.
            if (hint != null) label += " (" + hint + Lang.T(" sur une manette Xbox)", " on an Xbox controller)");
            return label;
        }

        /// Vrai si la valeur nomme un bouton de manette (numero ou direction de croix).
        public static bool IsPadButton(string v) { return v != null && Regex.IsMatch(v, @"^(\d+|h\d+(up|down|left|right))$"); }

        /// Vrai si la valeur nomme un axe de manette (signe suivi du numero).
        public static bool IsPadAxis(string v) { return v != null && Regex.IsMatch(v, @"^[+-]\d+$"); }

        /// Noms sans graphie unique et leurs libelles lus a voix haute.
        static readonly Dictionary<string, Tuple<string, string>> Special = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase) {
            { "left", Tuple.Create("flèche gauche", "left arrow") }, { "right", Tuple.Create("flèche droite", "right arrow") }, { "up", Tuple.Create("flèche haut", "up arrow") }, { "down", Tuple.Create("flèche bas", "down arrow") },
            { "enter", Tuple.Create("Entrée", "Enter") }, { "kp_enter", Tuple.Create("Entrée du pavé numérique", "keypad Enter") }, { "tab", Tuple.Create("Tabulation", "Tab") },
            { "insert", Tuple.Create("Inser", "Insert") }, { "del", Tuple.Create("Suppr", "Delete") }, { "end", Tuple.Create("Fin", "End") }, { "home", Tuple.Create("Début", "Home") },
            { "rshift", Tuple.Create("Maj droite", "right Shift") }, { "shift", Tuple.Create("Maj gauche", "left Shift") }, { "ctrl", Tuple.Create("Ctrl gauche", "left Ctrl") }, { "rctrl", Tuple.Create("Ctrl droit", "right Ctrl") },
            { "alt", Tuple.Create("Alt", "left Alt") }, { "ralt", Tuple.Create("Alt Gr", "right Alt") }, { "space", Tuple.Create("Espace", "Space") }, { "escape", Tuple.Create("Échap", "Escape") }, { "backspace", Tuple.Create("Retour arrière", "Backspace") },
            { "add", Tuple.Create("plus du pavé numérique", "keypad plus") }, { "kp_plus", Tuple.Create("plus du pavé numérique", "keypad plus") }, { "subtract", Tuple.Create("moins du pavé numérique", "keypad minus") }, { "kp_minus", Tuple.Create("moins du pavé numérique", "keypad minus") },
            { "multiply", Tuple.Create("étoile du pavé numérique", "keypad multiply") }, { "divide", Tuple.Create("barre oblique du pavé numérique", "keypad divide") }, { "kp_period", Tuple.Create("point du pavé numérique", "keypad period") }, { "kp_equals", Tuple.Create("égal du pavé numérique", "keypad equals") },
            { "pageup", Tuple.Create("Page précédente", "Page up") }, { "pagedown", Tuple.Create("Page suivante", "Page down") }, { "capslock", Tuple.Create("Verr. Maj", "Caps lock") },
            { "numlock", Tuple.Create("Verr. Num", "Num lock") }, { "scroll_lock", Tuple.Create("Arrêt défil", "Scroll lock") }, { "print_screen", Tuple.Create("Impr. écran", "Print screen") }, { "pause", Tuple.Create("Pause", "Pause") },
            { "menu", Tuple.Create("touche Applications", "Applications key") }, { "lsuper", Tuple.Create("Windows gauche", "left Windows") }, { "rsuper", Tuple.Create("Windows droite", "right Windows") }, { "nul", Tuple.Create("aucune", "none") },
        };

        /// Ponctuation et caracteres accentues: noms lus a voix haute.
        static readonly Dictionary<char, Tuple<string, string>> Chars = new Dictionary<char, Tuple<string, string>> {
            { ',', Tuple.Create("virgule", "comma") }, { ';', Tuple.Create("point-virgule", "semicolon") }, { ':', Tuple.Create("deux-points", "colon") }, { '!', Tuple.Create("point d'exclamation", "exclamation mark") },
            { '.', Tuple.Create("point", "period") }, { '/', Tuple.Create("barre oblique", "slash") }, { '\\', Tuple.Create("barre oblique inverse", "backslash") }, { '-', Tuple.Create("moins", "minus") },
            { '=', Tuple.Create("égal", "equals") }, { '[', Tuple.Create("crochet ouvrant", "left bracket") }, { ']', Tuple.Create("crochet fermant", "right bracket") }, { '\'', Tuple.Create("apostrophe", "apostrophe") }, { '`', Tuple.Create("accent grave", "backtick") },
            { '^', Tuple.Create("accent circonflexe", "circumflex") }, { '$', Tuple.Create("dollar", "dollar") }, { '*', Tuple.Create("étoile", "asterisk") }, { 'ù', Tuple.Create("u accent grave", "u grave") },
            { '²', Tuple.Create("exposant deux", "superscript two") }, { '<', Tuple.Create("inférieur", "less than") }, { ')', Tuple.Create("parenthèse fermante", "right parenthesis") }, { '#', Tuple.Create("dièse", "hash") },
            { '+', Tuple.Create("plus", "plus") }, { 'ç', Tuple.Create("c cédille", "c cedilla") }, { 'é', Tuple.Create("e accent aigu", "e acute") }, { 'è', Tuple.Create("e accent grave", "e grave") },
            { 'à', Tuple.Create("a accent grave", "a grave") }, { '&', Tuple.Create("et commercial", "ampersand") }, { '"', Tuple.Create("guillemet", "quote") }, { '(', Tuple.Create("parenthèse ouvrante", "left parenthesis") },
            { '_', Tuple.Create("tiret bas", "underscore") }, { 'µ', Tuple.Create("micro", "micro") }, { '§', Tuple.Create("paragraphe", "section") }, { '~', Tuple.Create("tilde", "tilde") }, { '>', Tuple.Create("supérieur", "greater than") },
        };

        /// <summary>Noms des boutons Xbox, par numero de bouton.</summary>
        static readonly string[] XboxButtons = { "A", "B", "X", "Y", "LB", "RB", "Start", "Back", "L3", "R3", "Xbox" };

        /// <summary>
        /// Nom de touche -> scan DirectInput.
        /// </summary>
        static readonly Tuple<string, int>[] Table = {
            Tuple.Create("a", 0x1E), Tuple.Create("add", 0x4E), Tuple.Create("alt", 0x38), Tuple.Create("app1", 0xE06B), Tuple.Create("app2", 0xE021), Tuple.Create("b", 0x30), Tuple.Create("back", 0xE06A), Tuple.Create("backslash", 0x2B), Tuple.Create("backspace", 0x0E), Tuple.Create("bstop", 0xE068),
            Tuple.Create("c", 0x2E), Tuple.Create("capslock", 0x3A), Tuple.Create("clear", 0x5D), Tuple.Create("comma", 0x33), Tuple.Create("ctrl", 0x1D), Tuple.Create("d", 0x20), Tuple.Create("del", 0xE053), Tuple.Create("divide", 0xE035), Tuple.Create("down", 0xE050),
            Tuple.Create("e", 0x12), Tuple.Create("email", 0xE06C), Tuple.Create("end", 0xE04F), Tuple.Create("enter", 0x1C), Tuple.Create("equals", 0x0D), Tuple.Create("escape", 0x01), Tuple.Create("f", 0x21), Tuple.Create("f1", 0x3B), Tuple.Create("f10", 0x44),
            Tuple.Create("f11", 0x57), Tuple.Create("f12", 0x58), Tuple.Create("f13", 0x64), Tuple.Create("f14", 0x65), Tuple.Create("f15", 0x66), Tuple.Create("f2", 0x3C), Tuple.Create("f3", 0x3D), Tuple.Create("f4", 0x3E), Tuple.Create("f5", 0x3F), Tuple.Create("f6", 0x40),
            Tuple.Create("f7", 0x41), Tuple.Create("f8", 0x42), Tuple.Create("f9", 0x43), Tuple.Create("favorites", 0xE066), Tuple.Create("forward", 0xE069), Tuple.Create("g", 0x22), Tuple.Create("h", 0x23), Tuple.Create("help", 0x63), Tuple.Create("home", 0xE047),
            Tuple.Create("homepage", 0xE032), Tuple.Create("i", 0x17), Tuple.Create("insert", 0xE052), Tuple.Create("j", 0x24), Tuple.Create("k", 0x25), Tuple.Create("keypad0", 0x52), Tuple.Create("keypad1", 0x4F), Tuple.Create("keypad2", 0x50), Tuple.Create("keypad3", 0x51),
            Tuple.Create("keypad4", 0x4B), Tuple.Create("keypad5", 0x4C), Tuple.Create("keypad6", 0x4D), Tuple.Create("keypad7", 0x47), Tuple.Create("keypad8", 0x48), Tuple.Create("keypad9", 0x49), Tuple.Create("kp_enter", 0xE01C), Tuple.Create("kp_period", 0x53),
            Tuple.Create("l", 0x26), Tuple.Create("left", 0xE04B), Tuple.Create("leftbracket", 0x1A), Tuple.Create("lsuper", 0xE05B), Tuple.Create("m", 0x32), Tuple.Create("media", 0xE06D), Tuple.Create("menu", 0xE05D), Tuple.Create("minus", 0x0C), Tuple.Create("multiply", 0x37),
            Tuple.Create("mute", 0xE020), Tuple.Create("n", 0x31), Tuple.Create("next", 0xE019), Tuple.Create("num0", 0x0B), Tuple.Create("num1", 0x02), Tuple.Create("num2", 0x03), Tuple.Create("num3", 0x04), Tuple.Create("num4", 0x05), Tuple.Create("num5", 0x06),
            Tuple.Create("num6", 0x07), Tuple.Create("num7", 0x08), Tuple.Create("num8", 0x09), Tuple.Create("num9", 0x0A), Tuple.Create("numlock", 0x45), Tuple.Create("o", 0x18), Tuple.Create("oem102", 0x56), Tuple.Create("p", 0x19), Tuple.Create("pagedown", 0xE051),
            Tuple.Create("pageup", 0xE049), Tuple.Create("pause", 0xFFFE), Tuple.Create("period", 0x34), Tuple.Create("play", 0xE022), Tuple.Create("prev", 0xE010), Tuple.Create("print_screen", 0xE037), Tuple.Create("q", 0x10), Tuple.Create("quote", 0x28),
            Tuple.Create("r", 0x13), Tuple.Create("ralt", 0xE038), Tuple.Create("rctrl", 0xE01D), Tuple.Create("refresh", 0xE067), Tuple.Create("right", 0xE04D), Tuple.Create("rightbracket", 0x1B), Tuple.Create("rshift", 0x36), Tuple.Create("rsuper", 0xE05C),
            Tuple.Create("s", 0x1F), Tuple.Create("scroll_lock", 0x46), Tuple.Create("search", 0xE065), Tuple.Create("semicolon", 0x27), Tuple.Create("shift", 0x2A), Tuple.Create("slash", 0x35), Tuple.Create("space", 0x39), Tuple.Create("stop", 0xE024),
            Tuple.Create("subtract", 0x4A), Tuple.Create("t", 0x14), Tuple.Create("tab", 0x0F), Tuple.Create("tilde", 0x29), Tuple.Create("u", 0x16), Tuple.Create("up", 0xE048), Tuple.Create("v", 0x2F), Tuple.Create("volumedown", 0xE02E),
            Tuple.Create("volumeup", 0xE030), Tuple.Create("w", 0x11), Tuple.Create("x", 0x2D), Tuple.Create("y", 0x15), Tuple.Create("z", 0x2C),
        };
    }
}
