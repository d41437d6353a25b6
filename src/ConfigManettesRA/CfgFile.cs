using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ConfigManettesRA
{
    /// <summary>
    /// A RetroArch .cfg file of <c>name = "value"</c> lines. Every other line (comments, blank
    /// lines, settings left alone) is kept in place, so a save changes only what was edited.
    /// </summary>
    internal sealed class CfgFile
    {
        /// <summary>
        /// A setting line; the quotes around the value are optional, as RetroArch reads both.
        /// </summary>
        private static readonly Regex Setting = new Regex(@"^\s*([^#\s=]+)\s*=\s*(""([^""]*)""|(.*?))\s*$");

        private readonly List<string> _lines = new List<string>();
        private readonly string _newLine = "\n";

        public string Path { get; }
        public bool Exists { get { return File.Exists(Path); } }
        /// <summary>Changed since loaded or saved.</summary>
        public bool Dirty { get; private set; }

        public CfgFile(string path)
        {
            Path = path;
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path, Encoding.UTF8);
            if (text.Contains("\r\n")) _newLine = "\r\n";
            _lines.AddRange(text.Split('\n').Select(l => l.TrimEnd('\r')));
            // The final line break leaves an empty last piece, which Save writes back.
            if (_lines.Count > 0 && _lines[_lines.Count - 1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
        }

        /// <summary>
        /// Name to value of every setting line; a missing file or a null path gives an empty
        /// dictionary. A name set twice keeps its last value.
        /// </summary>
        public static Dictionary<string, string> ReadAll(string path)
        {
            var all = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return all;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                Match m = Setting.Match(line);
                if (m.Success) all[m.Groups[1].Value] = Value(m);
            }
            return all;
        }

        private static string Value(Match m)
        {
            return m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
        }

        private static string NameOf(string line)
        {
            Match m = Setting.Match(line);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The value of the last line that sets <paramref name="name"/>, or null.</summary>
        public string Get(string name)
        {
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                Match m = Setting.Match(_lines[i]);
                if (m.Success && m.Groups[1].Value == name) return Value(m);
            }
            return null;
        }

        /// <summary>Rewrites the lines that set <paramref name="name"/>, or appends one.</summary>
        public void Set(string name, string value)
        {
            if (Get(name) == value) return;
            string line = name + " = \"" + value + "\"";
            bool found = false;
            for (int i = 0; i < _lines.Count; i++)
                if (NameOf(_lines[i]) == name) { _lines[i] = line; found = true; }
            if (!found) _lines.Add(line);
            Dirty = true;
        }

        public void Remove(string name)
        {
            if (_lines.RemoveAll(l => NameOf(l) == name) > 0) Dirty = true;
        }

        public void AddHeader(string text)
        {
            _lines.Insert(0, "# " + text);
            Dirty = true;
        }

        /// <summary>
        /// Writes the lines back in UTF-8 without a BOM, creating the folder. With
        /// <paramref name="deleteIfEmpty"/>, a file left with no setting is deleted instead.
        /// </summary>
        public void Save(bool deleteIfEmpty)
        {
            if (deleteIfEmpty && !_lines.Any(l => NameOf(l) != null))
            {
                if (File.Exists(Path)) File.Delete(Path);
                // Only comments were left, such as the header: a later save starts afresh.
                _lines.Clear();
            }
            else
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.WriteAllText(Path, string.Concat(_lines.Select(l => l + _newLine)), new UTF8Encoding(false));
            }
            Dirty = false;
        }
    }
}
