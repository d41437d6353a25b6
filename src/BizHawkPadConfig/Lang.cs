/*
 * Holds the application's language as a single French flag and provides T, which picks the French
 * or English text of a pair. Detect should run before labels are produced, since T reads the flag
 * on every call and French is assumed until then. Detection takes a forced "fr" or "en" first,
 * then the language set in the NVDA screen reader's configuration, then the Windows display
 * language.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BizHawkPadConfig
{
    // Langue de l'application : français ou anglais.
    internal static class Lang
    {
        /// <summary>
        /// Win32 call that returns the user's UI language as a LANGID; only its primary-language
        /// bits are used below.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        public static bool French { get; private set; } = true;

        public static string T(string fr, string en)
        {
            return French ? fr : en;
        }

        public static void Detect(string forced)
        {
            // Any other value, including null, falls through to automatic detection.
            if (forced == "fr" || forced == "en")
            {
                French = forced == "fr";
            }
            else
            {
                // 1. la langue du lecteur d'écran (NVDA) : un utilisateur
                //    voyant sur un OS anglais choisit ses voix en français ;
                // 2. la langue d'affichage de Windows ;
                // 3. le français, langue de l'application.
                string screenReader = NvdaLanguage();
                // An empty result means no file, no setting or a read failure. "windows" means
                // NVDA follows the system language, so both cases defer to Windows.
                if (screenReader == "" || screenReader == "windows")
                {
                    // The low 10 bits of a LANGID are the primary language, so every French
                    // regional variant yields 0x0C.
                    French = (GetUserDefaultUILanguage() & 0x3FF) == 0x0C; // 0x0C : Français
                }
                else
                {
                    // Accepts "fr" or a regional form such as "fr_FR" or "fr-CA"; any other NVDA
                    // language means English.
                    French = screenReader == "fr" || Regex.IsMatch(screenReader, @"^fr[_-]");
                }
            }
        }

        // Langue fixée dans la configuration de NVDA, dossier %APPDATA%\nvda.
        private static string NvdaLanguage()
        {
            try
            {
                string ini = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "nvda", "nvda.ini");
                if (!File.Exists(ini)) return "";
                // Minimal INI scan: it tracks whether the current section is [general]
                // (case-insensitive) and returns the first language key found there. A language
                // key in any other section is ignored.
                bool inGeneral = false;
                foreach (string line in File.ReadAllLines(ini))
                {
                    string t = line.Trim();
                    Match section = Regex.Match(t, @"^\[([^\]]+)\]$");
                    if (section.Success)
                    {
                        inGeneral = section.Groups[1].Value.ToLowerInvariant() == "general";
                        continue;
                    }
                    Match lang = Regex.Match(t, @"^language\s*=\s*(.*)$",
                        RegexOptions.IgnoreCase);
                    if (inGeneral && lang.Success)
                    {
                        return lang.Groups[1].Value.Trim().ToLowerInvariant();
                    }
                }
            }
            catch { }
            // Reached when no language key was found or when reading failed, since any exception
            // is swallowed above.
            return "";
        }
    }
}
