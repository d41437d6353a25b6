using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ConfigManettesRA
{
    /// <summary>
    /// What we are launched about. Either from a loaded core, where the core and
    /// the game it runs are both known, or from the collection menu, in which case
    /// we begin at the collection level.
    /// </summary>
    sealed class Context
    {
        /// <summary>False when started from the collection menu.</summary>
        public bool HasGame;

        public string RetroArchDir;
        public string MainConfig;
        /// <summary>The collection .cfg we were launched from.</summary>
        public string CollectionCfg;
        public string CollectionName;
        /// <summary>Directory the override files are written under. A path starting
        /// with ':' is resolved against the RetroArch directory in <see cref="Finish"/>.</summary>
        public string ConfigDir;
        public string ScriptsFile;
        public string CoreFile;
        public string LibraryName;
        public string ContentPath;
        public string ContentName;
        public string ContentDirName;
        public int RetroArchPid;
        public string ReloadSignal;
        /// <summary>Files used to ask RetroArch for the key names it currently reports.</summary>
        public string CaptureRequest;
        public string CaptureResult;
        /// <summary>The controller currently assigned to port 1.</summary>
        public string DeviceP1;

        public static Context FromRetroArch(string contextFile)
        {
            // Every key the context file lacks reads back as an empty string, so a missing entry
            // and an empty one are treated alike below.
            var raw = CfgFile.ReadAll(contextFile);
            string Get(string k) => raw.TryGetValue(k, out var v) ? v : "";
            var c = new Context
            {
                HasGame = true,
                RetroArchDir = Norm(Get("retroarch_exe_dir")),
                MainConfig = Norm(Get("config_path")),
                ConfigDir = Norm(Get("config_directory")),
                CoreFile = Get("core_path"),
                LibraryName = Get("core_name"),
                ContentPath = Get("content_path"),
                ContentName = Get("content_name"),
                ContentDirName = Get("content_dir_name"),
                ReloadSignal = Norm(Get("reload_signal")),
                CaptureRequest = Norm(Get("capture_request")),
                CaptureResult = Norm(Get("capture_result")),
                RetroArchPid = int.TryParse(Get("retroarch_pid"), out var pid) ? pid : 0,
                DeviceP1 = Get("device_p1"),
                AutoOverrides = Get("auto_overrides_enable") != "false"
            };
            // config_append is a pipe-separated list; the first entry is the collection.
            foreach (var cfg in Get("config_append").Split('|'))
                if (cfg.Trim().Length > 0) c.AppendConfigs.Add(Norm(cfg.Trim()));
            // An empty joypad_driver keeps the "xinput" default instead of clearing it.
            if (Get("joypad_driver") != "") c.JoypadDriver = Get("joypad_driver");
            foreach (var kv in raw)
                if (kv.Key.StartsWith("desc_")) c.Descriptors[kv.Key.Substring(5)] = kv.Value;
            // Null when config_append is empty, in which case Finish sets no scripts file or
            // collection name.
            c.CollectionCfg = c.AppendConfigs.FirstOrDefault();
            c.Finish();
            return c;
        }

        public static Context FromCollection(string collectionCfg, string configDir,
                                             string retroarchDir, string consoles)
        {
            var c = new Context
            {
                HasGame = false,
                RetroArchDir = Norm(retroarchDir ?? AppDomain.CurrentDomain.BaseDirectory),
                CollectionCfg = Norm(collectionCfg),
            };
            c.MainConfig = Path.Combine(c.RetroArchDir, "retroarch.cfg");
            c.AppendConfigs.Add(c.CollectionCfg);
            // Without an explicit directory, overrides live in <collection>\config.
            c.ConfigDir = Norm(configDir ?? Path.Combine(
                Path.GetDirectoryName(c.CollectionCfg), "config"));
            if (!string.IsNullOrEmpty(consoles))
                c.ConsoleFilter.AddRange(consoles.Split(new[] { ',', ';', ' ' },
                    StringSplitOptions.RemoveEmptyEntries));
            var mainCfg = CfgFile.ReadAll(c.MainConfig);
            var colCfg = CfgFile.ReadAll(c.CollectionCfg);
            string v;
            // The collection file is checked first, so its value wins over the main retroarch.cfg.
            if (colCfg.TryGetValue("input_joypad_driver", out v) || mainCfg.TryGetValue("input_joypad_driver", out v))
                c.JoypadDriver = v;
            // Same precedence as the joypad driver: collection first, then the main config.
            if (colCfg.TryGetValue("auto_overrides_enable", out v)
                || mainCfg.TryGetValue("auto_overrides_enable", out v))
                c.AutoOverrides = v != "false";
            c.Finish();
            return c;
        }

        /// <summary>
        /// Called last by both factories, once CollectionCfg, ConfigDir and RetroArchDir are filled
        /// in.
        /// </summary>
        void Finish()
        {
            if (!string.IsNullOrEmpty(CollectionCfg))
            {
                // The collection name is the folder holding the .cfg, so "D:\Jeux\SNES\snes.cfg"
                // gives "SNES".
                var dir = Path.GetDirectoryName(CollectionCfg);
                ScriptsFile = Path.Combine(dir, "touches_scripts.cfg");
                CollectionName = Path.GetFileName(dir);
            }
            // input_remapping_directory can be ":\config": RetroArch resolves those
            // paths against its own directory.
            if (ConfigDir != null && ConfigDir.StartsWith(":"))
                ConfigDir = Path.Combine(RetroArchDir ?? "", ConfigDir.TrimStart(':', '\\', '/'));
        }

        /// <summary>
        /// Turns forward slashes into backslashes, makes the path absolute and drops any trailing
        /// backslash. A path GetFullPath rejects is returned with only the slashes changed.
        /// </summary>
        public static string Norm(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            p = p.Replace('/', '\\');
            try { return Path.GetFullPath(p).TrimEnd('\\'); } catch { return p; }
        }

        /// <summary>
        /// Null when the pid is unknown, the process has exited or it can no longer be queried;
        /// callers only need to know whether RetroArch is still running.
        /// </summary>
        public Process RetroArchProcess()
        {
            if (RetroArchPid <= 0) return null;
            try { var pr = Process.GetProcessById(RetroArchPid); if (!pr.HasExited) return pr; pr.Dispose(); return null; }
            catch { return null; }
        }
        public bool RetroArchAlive { get { using (var pr = RetroArchProcess()) return pr != null; } }

        // Override files we write: <config dir>\<core>\<name>.cfg.
        public string CoreOverride(ConsoleDef c)
        {
            return Path.Combine(ConfigDir, c.LibraryName, c.LibraryName + ".cfg");
        }
        public string ContentDirOverride(ConsoleDef c)
        {
            // Null rather than a path when no content directory is known, for example when
            // launched from the collection menu.
            return string.IsNullOrEmpty(ContentDirName) ? null
                : Path.Combine(ConfigDir, c.LibraryName, ContentDirName + ".cfg");
        }
        public string GameOverride(ConsoleDef c)
        {
            // Null when no game is loaded, so callers must skip the game level.
            return string.IsNullOrEmpty(ContentName) ? null
                : Path.Combine(ConfigDir, c.LibraryName, ContentName + ".cfg");
        }

        /// <summary>The append configs, in the order they are appended.</summary>
        public readonly List<string> AppendConfigs = new List<string>();
        public bool AutoOverrides = true;
        public string JoypadDriver = "xinput";
        public readonly Dictionary<string, string> Descriptors =
            new Dictionary<string, string>();
        /// <summary>Collection menu only: lines to consider (all of them when empty).</summary>
        public readonly List<string> ConsoleFilter = new List<string>();
    }
}
