using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ConfigManettesRA
{
    /// <summary>
    /// Langue de l'interface: celle du lecteur d'ecran en cours (NVDA, sinon JAWS), ou
    /// celle de Windows. --fr ou --en forcent la langue. NVDA: general.language de son
    /// nvda.ini. JAWS: le dossier de langue le plus recent sous Settings de la version la
    /// plus elevee.
    /// </summary>
    static class Lang
    {
        /// <summary>
        /// Starts as French until Detect or Force changes it.
        /// </summary>
        public static bool French { get; private set; } = true;

        [DllImport("kernel32.dll")]
        static extern ushort GetUserDefaultUILanguage();

        public static void Force(bool french) { French = french; }

        public static string T(string fr, string en) { return French ? fr : en; }

        /// "fr" ou "en" force la langue; toute autre valeur laisse la detection decider.
        public static void Detect(string forced)
        {
            if (forced == "fr" || forced == "en") { French = (forced == "fr"); return; }
            // Only the primary language bits (the low 10 bits) are compared, so every French
            // region counts. For example, 0x0C0C & 0x3FF = 0x0C.
            bool osFrench = (GetUserDefaultUILanguage() & 0x3FF) == 0x0C; // langue primaire seule: 0x0C pour le francais
            // A running NVDA takes priority over JAWS. Its setting is final, even when it names
            // neither French nor English.
            if (IsRunning("nvda")) {
                string l = NvdaLanguage();
                // An empty or "windows" setting follows the Windows language. "fr", "fr_FR" and
                // "fr-CA" count as French. Any other value means English.
                French = (l == ""|| l == "windows") ? osFrench : (l == "fr" || Regex.IsMatch(l, @"^fr[_-]"));
                return;
            }
            if (IsRunning("jfw")) {
                string l = JawsLanguage();
                // An empty result falls through to the Windows language. Any non-French language
                // code gives English.
                if (l != "") { French = (l == "fr"); return; }
            }
            French = osFrench;
        }

        static string JawsLanguage()
        {
            try {
                string jawsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Freedom Scientific", "JAWS");
                if (!Directory.Exists(jawsDir)) return "";
                // Le dossier de version le plus eleve l'emporte.
                string dir = null;
                int best = 0;
                foreach (var d in Directory.GetDirectories(jawsDir)) {
                    int v;
                    // Only folders with a purely numeric name count as versions. Folders with a
                    // number of 0 or less are never chosen.
                    if (int.TryParse(Path.GetFileName(d), out v) && v > best) { best = v; dir = d; }
                }
                if (dir == null || !Directory.Exists(Path.Combine(dir, "Settings"))) return "";
                string lang = "";
                DateTime recent = DateTime.MinValue;
                foreach (var d in Directory.GetDirectories(Path.Combine(dir, "Settings"))) {
                    string name = Path.GetFileName(d).ToLowerInvariant();
                    DateTime t = Directory.GetLastWriteTime(d);
                    // The most recently written three-letter folder under Settings is taken as the
                    // active language.
                    if (name.Length == 3 && t > recent) { recent = t; lang = name; }
                }
                if (lang == "") return "";
                // Only the first two letters are kept. Prefixes that are not listed become "en".
                switch (lang.Substring(0, 2)) { case "fr": return "fr"; case "es": return "es"; case "de": return "de"; case "it": return "it"; case "pt": return "pt"; default: return "en"; }
            } catch { return ""; }
        }

        static bool IsRunning(string processus)
        {
            try { return Process.GetProcessesByName(processus).Length > 0; } catch { return false; }
        }

        /// general.language de nvda.ini en minuscules: "" s'il est absent, sinon
        /// le code ecrit ("fr", "en_us", "windows"...).
        static string NvdaLanguage()
        {
            try {
                string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "nvda", "nvda.ini");
                if (!File.Exists(ini)) return "";
                bool general = false;
                foreach (var raw in File.ReadAllLines(ini)) {
                    string line = raw.Trim();
                    var m = Regex.Match(line, @"^\[([^\]]+)\]$");
                    // A section header switches the "general" flag, so a language key in any other
                    // section is ignored.
                    if (m.Success) { general = m.Groups[1].Value.ToLowerInvariant() == "general"; continue; }
                    m = Regex.Match(line, @"^language\s*=\s*(.*)$", RegexOptions.IgnoreCase);
                    // The first language line found inside [general] wins.
                    if (general && m.Success) return m.Groups[1].Value.Trim().ToLowerInvariant();
                }
            } catch { }
            return "";
        }
    }
}
