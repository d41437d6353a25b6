using System;
using System.IO;

namespace Tests
{
    /// <summary>A fresh folder per test, and files written into it.</summary>
    internal static class Files
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string dir, string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Paths built by the programs mix both separators under Mono.</summary>
        public static string Slashes(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
