/*
 * Drives a Model without a window and writes every result as UTF-8 text without a byte order mark,
 * returning 0. Listing dumps the console, the scripts file, each layer's file and, for each level,
 * every button's bindings with key warnings. Table needs no model and lists every console's
 * buttons and every known key name with its readable label. Run executes a script one line at a
 * time against a current level that persists between commands, echoing each command and its
 * outcome so the output file reads as a transcript.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConfigManettesRA
{
    /// <summary>
    /// Driving the model without a window: the same load, saves and reasoning,
    /// with the answers read from a script instead of typed in.
    /// </summary>
    static class Headless
    {
        public static int Listing(Model m, string outPath)
        {
            var lines = new List<string>();
            lines.Add("CONSOLE " + m.Console.CoreId + " / " + m.Console.LibraryName
                      + " / " + m.Console.Label);
            // Reports the scripts file path, or "-" when there is none, with its shortcut count
            // and whether the layout is AZERTY.
            lines.Add("SCRIPTS " + (m.Scripts.Path ?? "-") + " : " + m.Scripts.Entries.Count
                      + " raccourcis, AZERTY=" + m.Azerty);
            foreach (var l in m.Layers)
                lines.Add("COUCHE " + l.Label + (l.Level.HasValue ? " [" + l.Level + "]" : "")
                          + " : " + l.File.Path + (l.File.Exists ? "" : " (absent)"));
            foreach (Level lv in m.Levels)
            {
                lines.Add("");
                lines.Add("NIVEAU " + lv + " : " + m.LevelLabel(lv));
                foreach (var b in m.Console.Buttons)
                {
                    // Each button line shows the description at this level, then the raw key, pad
                    // button and pad axis values, with "-" for a missing pad value.
                    lines.Add("  " + m.Describe(b.Id, lv)
                        + "   <" + Model.KeyOf(b.Id) + "=" + m.KeyboardOf(b.Id)
                        + " btn=" + (m.PadButtonOf(b.Id) ?? "-")
                        + " axis=" + (m.PadAxisOf(b.Id) ?? "-") + ">");
                    var w = m.KeyWarnings(m.KeyboardOf(b.Id), b.Id);
                    // No warning is printed for a key set to "nul", which means unbound.
                    if (w != null && m.KeyboardOf(b.Id) != "nul") lines.Add("    ! " + w);
                }
                // The swap setting comes from the effective value across layers, shown beside the
                // model's current mask.
                lines.Add("  inversion manette : " + (m.Effective(Model.SwapKey) ?? "-")
                          + " (masque " + m.Swap + ")");
            }
            File.WriteAllLines(outPath, lines, new UTF8Encoding(false));
            return 0;
        }

        public static int Table(string outPath)
        {
            var lines = new List<string>();
            foreach (var c in Consoles.All)
            {
                lines.Add("## " + c.CoreId + " (" + c.LibraryName + ") : " + c.Label);
                foreach (var b in c.Buttons) lines.Add("   " + b.Id + " = " + b.Label);
            }
            // The heading records whether the current keyboard layout is AZERTY, since the
            // readable labels depend on it.
            lines.Add("## Touches (nom RetroArch -> nom lu, disposition "
                      + (KeyNames.IsAzerty() ? "AZERTY" : "autre") + ")");
            foreach (var k in KeyNames.AllNames.OrderBy(x => x))
                lines.Add("   " + k + " -> " + KeyNames.Label(k));
            File.WriteAllLines(outPath, lines, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>Runs a plain-text script of commands. Everything that goes wrong
        /// is listed under the command, so a run reads itself.</summary>
        public static int Run(Model m, string script, string outPath)
        {
            var lines = new List<string>();
            // Commands act on the first level until a "niveau" command changes it; First throws if
            // the model has no levels.
            Level lv = m.Levels.First();
            foreach (var raw in File.ReadAllLines(script, Encoding.UTF8))
            {
                var cmd = raw.Trim();
                if (cmd.Length == 0 || cmd.StartsWith("#")) continue;
                lines.Add("> " + cmd);
                // At most three parts, so a third argument keeps its inner spaces. A missing
                // argument throws IndexOutOfRangeException, which the catch below logs as ERREUR.
                var p = cmd.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (p[0])
                    {
                        case "niveau":
                            // Any word other than "console" or "jeu" selects the collection level.
                            lv = p[1] == "console" ? Level.Console
                                : p[1] == "jeu" ? Level.Game : Level.Collection;
                            // The level stays selected even when reported absent, so later
                            // commands still target it.
                            if (m.LayerOf(lv) == null) { lines.Add("  niveau absent"); break; }
                            lines.Add("  " + m.LevelLabel(lv) + " -> " + m.LayerOf(lv).File.Path);
                            break;
                        case "clavier":
                            // An unknown key name is rejected before anything is written.
                            if (!KeyNames.IsKnown(p[2]))
                            {
                                lines.Add("  touche inconnue de RetroArch");
                                break;
                            }
                            var same = m.ButtonsUsingKey(p[2], p[1]);
                            // The clash and the warning below are only reported; the key is
                            // assigned anyway.
                            if (same.Count > 0)
                                lines.Add("  deja sur : " + string.Join(", ",
                                    same.Select(m.Console.ButtonLabel)));
                            var why = m.KeyWarnings(p[2], p[1]);
                            if (why != null) lines.Add("  " + why);
                            m.Set(lv, Model.KeyOf(p[1]), p[2]);
                            lines.Add("  " + m.Describe(p[1], lv));
                            break;
                        case "manette":
                            // Axis names are tested first, so a value accepted as both axis and
                            // button is stored as an axis.
                            if (KeyNames.IsPadAxis(p[2]))
                                m.Set(lv, Model.AxisOf(p[1]), p[2]);
                            else if (KeyNames.IsPadButton(p[2]))
                                m.Set(lv, Model.BtnOf(p[1]), p[2]);
                            else { lines.Add("  valeur invalide"); break; }
                            lines.Add("  " + m.Describe(p[1], lv));
                            break;
                        case "effacer":
                            // "manette" clears only the pad button and axis, "clavier" only the
                            // key, and any other word or none clears all three by writing "nul".
                            var what = p.Length > 2 ? p[2] : "tout";
                            if (what != "manette") m.Set(lv, Model.KeyOf(p[1]), "nul");
                            if (what != "clavier")
                            {
                                m.Set(lv, Model.BtnOf(p[1]), "nul");
                                m.Set(lv, Model.AxisOf(p[1]), "nul");
                            }
                            lines.Add("  " + m.Describe(p[1], lv));
                            break;
                        case "decrire":
                            lines.Add("  " + m.Describe(p[1], lv));
                            break;
                        case "defaut":
                            m.ResetButton(lv, p[1]);
                            lines.Add("  " + m.Describe(p[1], lv));
                            break;
                        case "tout-defaut":
                            m.ResetLevel(lv);
                            lines.Add("  niveau remis");
                            break;
                        case "inverser":
                            // "inverser " is nine characters long, so the whole rest of the line,
                            // spaces included, goes to SwapMask.
                            m.SetSwap(lv, Model.SwapMask(cmd.Substring(9)));
                            lines.Add("  inversion en vigueur : " + m.Swap);
                            break;
                        case "enregistrer":
                            foreach (var f in m.Save())
                                lines.Add("  ecrit " + f + (File.Exists(f) ? "" : " (supprime : vide)"));
                            break;
                        case "quoi":
                            lines.Add("  " + m.WhatKeyDoes(p[1], p.Length > 2 ? p[2] : ""));
                            break;
                        case "quoi-manette":
                            lines.Add("  " + m.WhatPadDoes(p[1], KeyNames.IsPadAxis(p[1])));
                            break;
                        case "nom":
                            lines.Add("  " + KeyNames.Label(p[1]));
                            break;
                        case "capture-touche":
                            // A raw key message: hex code, extended flag, hex character.
                            var k = cmd.Split(' ');
                            lines.Add("  " + (KeyNames.FromKeyMessage(
                                Convert.ToInt32(k[1], 16), k[2] == "1",
                                Convert.ToInt32(k[3], 16)) ?? "(inconnue)"));
                            break;
                        default:
                            lines.Add("  commande inconnue");
                            break;
                    }
                }
                catch (Exception ex) { lines.Add("  ERREUR " + ex.Message); }
            }
            // The transcript is written only after the whole script has run.
            File.WriteAllLines(outPath, lines, new UTF8Encoding(false));
            return 0;
        }
    }
}
