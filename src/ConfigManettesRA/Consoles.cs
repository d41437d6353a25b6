/*
 * Holds the table of consoles whose buttons can be bound. Each ConsoleDef pairs a core id and a
 * RetroArch library name with its ButtonDefs, kept in RetroArch's order. Labels call Lang.T each
 * time they are read, so they follow the current language. The d-pad, Select and Start definitions
 * are shared instances reused by several consoles. Button finds a definition by id, ButtonLabel
 * falls back to the raw id, and AllIds gathers every id once.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConfigManettesRA
{
    /// <summary>
    /// A button of a console's pad: its RetroArch id and its name on that console.
    /// </summary>
    internal sealed class ButtonDef
    {
        /// <summary>
        /// The same id can name a different button on each console: "b" is labelled "B" on the NES
        /// but "A" on the Nintendo 64 and "Croix" on the PlayStation.
        /// </summary>
        public readonly string Id;
        private readonly string _fr, _en;

        public ButtonDef(string id, string fr, string en)
        {
            Id = id;
            _fr = fr;
            _en = en;
        }

        public string Label { get { return Lang.T(_fr, _en); } }
    }

    internal sealed class ConsoleDef
    {
        /// <summary>The core file's name without "_libretro" and its extension.</summary>
        public readonly string CoreId;
        /// <summary>RetroArch's name for the core, the folder of its override files.</summary>
        public readonly string LibraryName;
        /// <summary>
        /// A list copied from the constructor's sequence, so a lazy sequence passed in is
        /// enumerated only once, at construction.
        /// </summary>
        public readonly List<ButtonDef> Buttons;
        private readonly string _fr, _en;

        public ConsoleDef(string coreId, string libraryName, string fr, string en, IEnumerable<ButtonDef> buttons)
        {
            CoreId = coreId;
            LibraryName = libraryName;
            _fr = fr;
            _en = en;
            Buttons = buttons.ToList();
        }

        public string Label { get { return Lang.T(_fr, _en); } }

        /// <summary>Null when the console has no such button.</summary>
        public ButtonDef Button(string id)
        {
            // The comparison is ordinal and case-sensitive, and with duplicate ids the first one
            // wins.
            return Buttons.FirstOrDefault(b => b.Id == id);
        }

        /// <summary>The button's name, or the id itself when the console lacks it.</summary>
        public string ButtonLabel(string id)
        {
            ButtonDef b = Button(id);
            // For example, ButtonLabel("l2") on the NES returns "l2", because the NES entry has no
            // l2 button.
            return b == null ? id : b.Label;
        }
    }

    /// <summary>
    /// The consoles of the collections, with their buttons in RetroArch's order.
    /// </summary>
    internal static class Consoles
    {
        private static ButtonDef B(string id, string fr, string en) { return new ButtonDef(id, fr, en); }
        /// <summary>
        /// Used where a button's name is the same in French and English.
        /// </summary>
        private static ButtonDef B(string id, string name) { return new ButtonDef(id, name, name); }

        /// <summary>
        /// These shared definitions are reused across consoles; the Mega Drive and the Nintendo 64
        /// build their own entries where a name differs, such as "Mode" for select.
        /// </summary>
        private static readonly ButtonDef Up = B("up", "Croix haut", "D-pad up");
        private static readonly ButtonDef Down = B("down", "Croix bas", "D-pad down");
        private static readonly ButtonDef Left = B("left", "Croix gauche", "D-pad left");
        private static readonly ButtonDef Right = B("right", "Croix droite", "D-pad right");
        private static readonly ButtonDef Select = B("select", "Select");
        private static readonly ButtonDef Start = B("start", "Start");

        /// <summary>
        /// Program.AvailableConsoles keeps this order, and Program.Main falls back to its first
        /// console when no --console value matches, so the NES comes first in that case.
        /// </summary>
        public static readonly List<ConsoleDef> All = new List<ConsoleDef>
        {
            new ConsoleDef("fceumm", "FCEUmm", "NES", "NES", new[]
            {
                B("b", "B"), Select, Start, Up, Down, Left, Right, B("a", "A"),
            }),
            new ConsoleDef("snes9x", "Snes9x", "Super Nintendo", "Super Nintendo", new[]
            {
                B("b", "B"), B("y", "Y"), Select, Start, Up, Down, Left, Right,
                B("a", "A"), B("x", "X"), B("l", "L"), B("r", "R"),
            }),
            // RetroArch's y, b and a are the Mega Drive's A, B and C; l, x and r its X, Y and Z.
            new ConsoleDef("genesis_plus_gx", "Genesis Plus GX", "Mega Drive", "Mega Drive", new[]
            {
                B("b", "B"), B("y", "A"), B("select", "Mode"), Start, Up, Down, Left, Right,
                B("a", "C"), B("x", "Y"), B("l", "X"), B("r", "Z"),
            }),
            new ConsoleDef("gambatte", "Gambatte", "Game Boy et Game Boy Color", "Game Boy and Game Boy Color", new[]
            {
                B("b", "B"), Select, Start, Up, Down, Left, Right, B("a", "A"),
            }),
            new ConsoleDef("mgba", "mGBA", "Game Boy Advance", "Game Boy Advance", new[]
            {
                B("b", "B"), Select, Start, Up, Down, Left, Right, B("a", "A"), B("l", "L"), B("r", "R"),
            }),
            new ConsoleDef("mupen64plus_next", "Mupen64Plus-Next", "Nintendo 64", "Nintendo 64", new[]
            {
                B("b", "A"), B("y", "B"), Start, Up, Down, Left, Right, B("l", "L"), B("r", "R"), B("l2", "Z"),
                B("l_x_plus", "Stick à droite", "Stick right"), B("l_x_minus", "Stick à gauche", "Stick left"),
                B("l_y_plus", "Stick en bas", "Stick down"), B("l_y_minus", "Stick en haut", "Stick up"),
                B("r_x_plus", "C droite", "C right"), B("r_x_minus", "C gauche", "C left"),
                B("r_y_plus", "C bas", "C down"), B("r_y_minus", "C haut", "C up"),
            }),
            new ConsoleDef("mednafen_psx_hw", "Beetle PSX HW", "PlayStation", "PlayStation", new[]
            {
                B("b", "Croix", "Cross"), B("y", "Carré", "Square"), Select, Start, Up, Down, Left, Right,
                B("a", "Rond", "Circle"), B("x", "Triangle"), B("l", "L1"), B("r", "R1"),
                B("l2", "L2"), B("r2", "R2"), B("l3", "L3"), B("r3", "R3"),
                B("l_x_plus", "Stick gauche à droite", "Left stick right"), B("l_x_minus", "Stick gauche à gauche", "Left stick left"),
                B("l_y_plus", "Stick gauche en bas", "Left stick down"), B("l_y_minus", "Stick gauche en haut", "Left stick up"),
                B("r_x_plus", "Stick droit à droite", "Right stick right"), B("r_x_minus", "Stick droit à gauche", "Right stick left"),
                B("r_y_plus", "Stick droit en bas", "Right stick down"), B("r_y_minus", "Stick droit en haut", "Right stick up"),
            }),
        };

        /// <summary>Every button id of every console, each once.</summary>
        public static IEnumerable<string> AllIds
        {
            // Distinct keeps the first-seen order, so the NES ids come first, followed by the ids
            // each later console adds, such as "y", "x", "l" and "r" from the Super Nintendo.
            get { return All.SelectMany(c => c.Buttons).Select(b => b.Id).Distinct(); }
        }
    }
}
