/*
 * Turns BizHawk's internal input names into readable labels in the current application language,
 * choosing French or English through Lang.T at every lookup. Button and Entry describe what a pad
 * control does: they first try fixed direction and axis patterns, then short button names, and
 * finally translate word by word through the Words table. Key and KeyList describe physical
 * bindings. A token is looked up in the Keys table, then parsed as an XInput pad ("X1 …") using
 * PadParts, a generic joystick ("J1 …") using JoyPart, or a digit key. The tables are read-only
 * and built once, so every method depends only on its argument and the language flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BizHawk.Bizware.Input;

namespace BizHawkPadConfig
{
    // Libellés lisibles des joueurs, boutons, touches et périphériques.
    internal static class Labels
    {
        /// <summary>
        /// Short alias so each label is written as a French/English pair. The choice is made at
        /// call time, so labels follow Lang.French as it stands when called, not as it stood when
        /// the class was loaded.
        /// </summary>
        private static string T(string fr, string en) { return Lang.T(fr, en); }

        // Nom d'un joueur ; le joueur 0 porte les boutons de la console.
        public static string Player(int player)
        {
            // Any other number, including a negative one, is appended as is; for example 2 gives
            // "Player 2" in English.
            if (player == 0) return T("Boutons de la console", "Console buttons");
            return T("Joueur ", "Player ") + player;
        }

        // Mots de BizHawk ("Up", "DPad") dans leur langue.
        private static readonly Dictionary<string, (string fr, string en)> Words =
            new Dictionary<string, (string fr, string en)>(StringComparer.OrdinalIgnoreCase)
        {
            {"Up", ("haut", "up")},
            {"Down", ("bas", "down")},
            {"Left", ("gauche", "left")},
            {"Right", ("droite", "right")},
            {"DPad", ("croix", "D-pad")},
            {"D-Pad", ("croix", "D-pad")},
            {"Button", ("bouton", "button")},
            {"Trigger", ("gâchette", "trigger")},
            {"Stick", ("stick", "stick")},
            {"Thumb", ("stick", "stick")},
            {"Axis", ("axe", "axis")},
            {"Horizontal", ("horizontal", "horizontal")},
            {"Vertical", ("vertical", "vertical")},
            {"Shoulder", ("tranche", "shoulder")},
            {"Mouse", ("souris", "mouse")},
            {"Lightgun", ("pistolet", "light gun")},
            {"Light", ("pistolet", "light")},
            {"Gun", ("", "gun")},
            {"Paddle", ("paddle", "paddle")},
            {"Wheel", ("volant", "wheel")},
            {"Key", ("touche", "key")},
            {"Reset", ("Reset", "Reset")},
            {"Power", ("allumer", "Power")},
            {"Pause", ("pause", "pause")},
            {"Touch", ("écran tactile", "touch screen")},
            {"Tilt", ("inclinaison", "tilt")},
            {"Throttle", ("accélérateur", "throttle")},
            {"Center", ("centre", "center")},
            {"Middle", ("milieu", "middle")},
            {"Fire", ("tir", "fire")},
            {"Jump", ("saut", "jump")},
            {"Use", ("utiliser", "use")},
            {"Strafe", ("pas de côté", "strafe")},
            {"Turn", ("tourner", "turn")},
            {"Speed", ("vitesse", "speed")},
            {"Run", ("courir", "run")},
            {"Weapon", ("arme", "weapon")},
            {"Select", ("Select", "Select")},
            {"Start", ("Start", "Start")},
            {"Mode", ("Mode", "Mode")},
            {"Pointer", ("pointeur", "pointer")},
            {"Circle", ("cercle", "circle")},
            {"Pad", ("pad", "pad")},
            {"Thumbstick", ("stick", "stick")},
            {"Cursor", ("curseur", "cursor")},
            {"LStick", ("stick gauche", "left stick")},
            {"RStick", ("stick droit", "right stick")},
            {"Cross", ("croix (×)", "cross (×)")},
            {"Square", ("carré", "square")},
            {"Triangle", ("triangle", "triangle")},
            {"Analog", ("analogique", "analog")},
            {"Position", ("position", "position")},
            {"Screen", ("écran", "screen")},
            {"Flight", ("manche de vol", "flight stick")},
        };

        // Noms courts de bouton ("A", "L2", "ZR", "III").
        private static readonly Regex Short = new Regex("^([A-Z]|[LRZ]\\d?|ZL|ZR|[XYABC]\\d|L\\d|R\\d|I|II|III|IV|V|VI|\\d)$");

        /// <summary>
        /// Unknown words pass through unchanged. Lookup ignores case because Words uses
        /// OrdinalIgnoreCase, so "dpad" and "DPad" both give "croix" in French. A word may map to
        /// an empty string ("Gun" in French), which Button then drops, so "Light Gun" becomes
        /// "pistolet".
        /// </summary>
        private static string ButtonWord(string w)
        {
            return Words.TryGetValue(w, out var e) ? T(e.fr, e.en) : w;
        }

        private static string Dir(string d)
        {
            // Accepts full or one-letter directions in any case. Anything not up, down or left,
            // including "R", "right" and any other text, falls to the default and reads as right.
            switch (d.ToUpperInvariant())
            {
                case "UP": case "U":
                    return T("haut", "up");
                case "DOWN": case "D":
                    return T("bas", "down");
                case "LEFT": case "L":
                    return T("gauche", "left");
                default:
                    return T("droite", "right");
            }
        }

        // Libellé d'un bouton/axe de pad, sur le modèle de BizHawk ("Dpad Up").
        public static string Button(string baseName)
        {
            // Matches a pad prefix followed by a direction, such as "Dpad Up", "D-Pad U" or "A
            // Left". IgnoreCase lets "DPAD up" match as well, which is why the prefix is
            // uppercased before it is compared.
            Match pad = Regex.Match(baseName, @"^(D-?Pad|Dpad|A|C|Thumbstick) (Up|Down|Left|Right|U|D|L|R)$",
                RegexOptions.IgnoreCase);
            if (pad.Success)
            {
                string part = pad.Groups[1].Value.ToUpperInvariant();
                // Any prefix other than A, C and Thumbstick is one of the D-pad spellings, so the
                // last branch covers all of them. Example in English: "C Down" gives "C button" +
                // " " + "down" = "C button down".
                string d = part == "A" ? T("Stick analogique", "Analog stick")
                         : part == "C" ? T("Bouton C", "C button")
                         : part == "THUMBSTICK" ? T("Stick", "Stick")
                         : T("Croix", "D-pad");
                return d + " " + Dir(pad.Groups[2].Value);
            }
            // These comparisons are exact and case-sensitive, so "x axis" skips them and goes on
            // to the word-by-word translation below.
            if (baseName == "X Axis") return T("Stick horizontal", "Horizontal stick");
            if (baseName == "Y Axis") return T("Stick vertical", "Vertical stick");
            // Nom court : "A", "L2", "III"
            if (Short.IsMatch(baseName)) return T("Bouton ", "Button ") + baseName;
            // Manettes et le reste : d'un nom à l'autre, le vocabulaire est le
            // même ("Left Index Trigger", "J1 Circle Button"…).
            var words = Regex.Split(baseName, @"\s+")
                .Where(w => w.Length > 0)
                .Select(w => ButtonWord(w))
                .Where(w => w.Length > 0)
                .ToList();
            // Worked example in English: "Left Index Trigger" splits into "left", "Index"
            // (unknown, kept as is) and "trigger", which join as "left Index trigger".
            string name = string.Join(" ", words);
            // Only the first character is raised, using the current culture. If every word
            // vanished, for example "Gun" in French or an empty or all-space name, the original
            // name is returned instead of an empty label.
            return name.Length > 0 ? char.ToUpper(name[0]) + name.Substring(1) : baseName;
        }

        // Fonction d'une entrée, type de contrôle compris.
        public static string Entry(Entry e)
        {
            // Axis entries are analog controls. AxisPlus and AxisMinus are the two halves of an
            // axis bound to keys, so the suffix tells which direction the key drives. Any other
            // kind gets the plain button label.
            switch (e.Kind)
            {
                case EntryKind.Axis:
                    return Button(e.BaseName) + T(", analogique", ", analog");
                case EntryKind.AxisPlus:
                    return Button(e.BaseName) + T(", sens plus, touche", ", plus direction, key");
                case EntryKind.AxisMinus:
                    return Button(e.BaseName) + T(", sens moins, touche", ", minus direction, key");
                default:
                    return Button(e.BaseName);
            }
        }

        // Périphérique d'un jeton : "J1 Circle Button" → "J1", "X1 A Button" →
        // "X1", "WMouse X" → "souris".
        public static string Device(string token)
        {
            // Only an X or J prefix with digits followed by a space counts as a controller, so "X1
            // A Button" gives "X1" but a bare "X1" does not. Mouse tokens are recognised by the
            // case-sensitive "WMouse" prefix, and everything else is treated as keyboard.
            Match m = Regex.Match(token, @"^([XJ]\d+) ");
            if (m.Success) return m.Groups[1].Value;
            if (token.StartsWith("WMouse")) return "souris";
            return "clavier";
        }

        // Touches de clavier de BizHawk.
        private static readonly Dictionary<string, (string fr, string en)> Keys =
            new Dictionary<string, (string fr, string en)>(StringComparer.OrdinalIgnoreCase)
            {
                { "Up", ("flèche haut", "up arrow") }, { "Down", ("flèche bas", "down arrow") },
                { "Left", ("flèche gauche", "left arrow") }, { "Right", ("flèche droite", "right arrow") },
                { "Enter", ("Entrée", "Enter") }, { "Space", ("Espace", "Space") },
                { "Tab", ("Tabulation", "Tab") }, { "Escape", ("Échap", "Escape") },
                { "Backspace", ("Retour arrière", "Backspace") }, { "Delete", ("Suppr", "Delete") },
                { "Insert", ("Inser", "Insert") }, { "Home", ("Début", "Home") }, { "End", ("Fin", "End") },
                { "PageUp", ("Page précédente", "Page up") }, { "PageDown", ("Page suivante", "Page down") },
                { "CapsLock", ("Verr. Maj", "Caps lock") }, { "NumLock", ("Verr. Num", "Num lock") },
                { "ScrollLock", ("Arrêt défil", "Scroll lock") }, { "Pause", ("Pause", "Pause") },
                { "PrintScreen", ("Impr. écran", "Print screen") }, { "Apps", ("touche Applications", "Applications key") },
                { "Shift", ("Maj", "Shift") }, { "LeftShift", ("Maj gauche", "left Shift") }, { "RightShift", ("Maj droite", "right Shift") },
                { "Ctrl", ("Ctrl", "Ctrl") }, { "LeftCtrl", ("Ctrl gauche", "left Ctrl") }, { "RightCtrl", ("Ctrl droit", "right Ctrl") },
                { "Alt", ("Alt", "Alt") }, { "LeftAlt", ("Alt gauche", "left Alt") }, { "RightAlt", ("Alt Gr", "right Alt") },
                { "LWin", ("Windows gauche", "left Windows") }, { "RWin", ("Windows droite", "right Windows") },
                { "Comma", ("virgule", "comma") }, { "Period", ("point", "period") }, { "Semicolon", ("point-virgule", "semicolon") },
                { "Apostrophe", ("apostrophe", "apostrophe") }, { "Slash", ("barre oblique", "slash") },
                { "Backslash", ("barre oblique inverse", "backslash") }, { "Minus", ("moins", "minus") },
                { "Equals", ("égal", "equals") }, { "LeftBracket", ("crochet ouvrant", "left bracket") },
                { "RightBracket", ("crochet fermant", "right bracket") }, { "Backtick", ("accent grave", "backtick") },
                { "KeypadAdd", ("pavé numérique plus", "keypad plus") }, { "KeypadSubtract", ("pavé numérique moins", "keypad minus") },
                { "KeypadMultiply", ("pavé numérique fois", "keypad multiply") }, { "KeypadDivide", ("pavé numérique divisé", "keypad divide") },
                { "KeypadDecimal", ("pavé numérique point", "keypad decimal") }, { "KeypadEnter", ("pavé numérique Entrée", "keypad Enter") },
                { "WMouse L", ("clic gauche de la souris", "left mouse click") }, { "WMouse R", ("clic droit de la souris", "right mouse click") },
                { "WMouse M", ("clic du milieu de la souris", "middle mouse click") }, { "WMouse X", ("souris horizontal", "mouse horizontal") },
                { "WMouse Y", ("souris vertical", "mouse vertical") },
            };

        // Pièces d'un nom de bouton de manette ("DpadUp", "LeftTrigger Axis").
        private static readonly Dictionary<string, (string fr, string en)> PadParts =
            new Dictionary<string, (string fr, string en)>(StringComparer.OrdinalIgnoreCase)
            {
                { "DpadUp", ("croix haut", "D-pad up") }, { "DpadDown", ("croix bas", "D-pad down") },
                { "DpadLeft", ("croix gauche", "D-pad left") }, { "DpadRight", ("croix droite", "D-pad right") },
                { "LStickUp", ("stick gauche haut", "left stick up") }, { "LStickDown", ("stick gauche bas", "left stick down") },
                { "LStickLeft", ("stick gauche à gauche", "left stick left") }, { "LStickRight", ("stick gauche à droite", "left stick right") },
                { "RStickUp", ("stick droit haut", "right stick up") }, { "RStickDown", ("stick droit bas", "right stick down") },
                { "RStickLeft", ("stick droit à gauche", "right stick left") }, { "RStickRight", ("stick droit à droite", "right stick right") },
                { "LeftShoulder", ("tranche gauche", "left shoulder") }, { "RightShoulder", ("tranche droite", "right shoulder") },
                { "LeftTrigger", ("gâchette gauche", "left trigger") }, { "RightTrigger", ("gâchette droite", "right trigger") },
                { "LeftThumb", ("clic du stick gauche", "left stick click") }, { "RightThumb", ("clic du stick droit", "right stick click") },
                { "Back", ("Back", "Back") }, { "Start", ("Start", "Start") }, { "Guide", ("bouton Xbox", "Xbox button") },
                { "Touchpad", ("pavé tactile", "touchpad") },
                { "LeftThumbX Axis", ("stick gauche horizontal", "left stick horizontal") },
                { "LeftThumbY Axis", ("stick gauche vertical", "left stick vertical") },
                { "RightThumbX Axis", ("stick droit horizontal", "right stick horizontal") },
                { "RightThumbY Axis", ("stick droit vertical", "right stick vertical") },
                { "LeftTrigger Axis", ("gâchette gauche analogique", "left trigger analog") },
                { "RightTrigger Axis", ("gâchette droite analogique", "right trigger analog") },
            };

        /// <summary>
        /// Both patterns need a numeric index, one space, then a non-empty rest. Group 1 holds the
        /// pad number and group 2 the part name.
        /// </summary>
        private static readonly Regex XInputRx = new Regex(@"^X(\d+) (.+)$");
        private static readonly Regex JoyRx = new Regex(@"^J(\d+) (.+)$");

        // Partie d'une manette générique ("B3", "POV1U", "X+", "Z Axis").
        private static string JoyPart(string part)
        {
            // Patterns are tried in order: buttons ("B3" gives "button 3"), hat switches, axis
            // halves, then plain axis names.
            Match b = Regex.Match(part, @"^B(\d+)$");
            if (b.Success) return T("bouton ", "button ") + b.Groups[1].Value;
            // POV1 is shown without its number and other hats keep theirs. In English, "POV1U"
            // gives "D-pad up" and "POV2L" gives "D-pad 2 left".
            b = Regex.Match(part, @"^POV(\d+)([UDLR])$");
            if (b.Success)
                return T("croix ", "D-pad ") + (b.Groups[1].Value == "1" ? "" : b.Groups[1].Value + " ")
                     + Dir(b.Groups[2].Value);
            // The lazy group leaves the trailing sign for group 2, so "X+" gives "axis X plus" and
            // "Z-" gives "axis Z minus".
            b = Regex.Match(part, @"^(.+?)([+-])$");
            if (b.Success)
                return T("axe ", "axis ") + b.Groups[1].Value
                     + (b.Groups[2].Value == "+" ? T(" plus", " plus") : T(" moins", " minus"));
            // Remaining parts keep their text with " Axis" rewritten, so "Z Axis" gives "Z, axis".
            // Parts without " Axis" come back unchanged.
            return part.Replace(" Axis", T(", axe", ", axis"));
        }

        /// <summary>
        /// Keys is tried first, so whole tokens such as "WMouse L" are matched by their full text.
        /// Then come the XInput pad, generic joystick, top-row digit and keypad digit forms, and
        /// unknown tokens are returned unchanged. Example: "X1 LeftTrigger Axis" gives "Xbox
        /// controller 1 left trigger analog".
        /// </summary>
        private static string KeyOne(string token)
        {
            if (Keys.TryGetValue(token, out var k)) return T(k.fr, k.en);
            Match xi = XInputRx.Match(token);
            if (xi.Success)
            {
                string part = xi.Groups[2].Value;
                // A part missing from PadParts is shown raw after the controller number.
                return T("manette Xbox ", "Xbox controller ") + xi.Groups[1].Value + " "
                     + (PadParts.TryGetValue(part, out var p) ? T(p.fr, p.en) : part);
            }
            Match jo = JoyRx.Match(token);
            if (jo.Success)
                return T("manette ", "controller ") + jo.Groups[1].Value + " " + JoyPart(jo.Groups[2].Value);
            // Only a single digit may follow Number or Keypad. "Number5" gives just "5", while
            // "Keypad5" gives "keypad 5".
            Match num = Regex.Match(token, @"^Number(\d)$");
            if (num.Success) return num.Groups[1].Value;
            Match kp = Regex.Match(token, @"^Keypad(\d)$");
            if (kp.Success) return T("pavé numérique ", "keypad ") + kp.Groups[1].Value;
            return token;
        }

        /// <summary>
        /// A '+' inside the token marks a key combination. A token ending in '+' is excluded so
        /// that a joystick axis half such as "J1 X+" is read as one key. Each piece goes through
        /// KeyOne, so "Ctrl+Shift" gives "Ctrl + Shift".
        /// </summary>
        public static string Key(string token)
        {
            // Combinaisons ("Alt+Shift") : chaque touche, réunies.
            if (token.Contains("+") && !token.EndsWith("+"))
                return string.Join(" + ", token.Split('+').Select(KeyOne));
            return KeyOne(token);
        }

        /// <summary>
        /// The sequence is materialised once so it can be counted and then enumerated. An empty
        /// list gives the "no key" label rather than an empty string.
        /// </summary>
        public static string KeyList(IEnumerable<string> tokens)
        {
            List<string> list = tokens.ToList();
            return list.Count == 0 ? T("aucune touche", "no key") : string.Join(", ", list.Select(Key));
        }
    }
}
