using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ConfigManettesRA
{
    /// <summary>
    /// Start: from RetroArch during a game (--contexte), from a collection's menu (--collection),
    /// or without a window (--table, --liste, --script).
    /// </summary>
    internal static class Program
    {
        public static Context Ctx;
        /// <summary>The console chosen first from a collection's menu (its core id), or null.</summary>
        public static string StartConsole;

        [STAThread]
        public static int Main(string[] args)
        {
            string lang = null, contextFile = null, collection = null, configDir = null, retroarchDir = null;
            string consoles = null, table = null, listing = null, script = null, output = null;
            StartConsole = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--fr": lang = "fr"; break;
                    case "--en": lang = "en"; break;
                    case "--contexte": contextFile = args[++i]; break;
                    case "--collection": collection = args[++i]; break;
                    case "--config": configDir = args[++i]; break;
                    case "--retroarch": retroarchDir = args[++i]; break;
                    case "--consoles": consoles = args[++i]; break;
                    case "--console": StartConsole = args[++i]; break;
                    case "--table": table = args[++i]; break;
                    case "--liste": listing = args[++i]; break;
                    case "--script": script = args[++i]; output = args[++i]; break;
                }
            }
            Lang.Detect(lang);

            if (table != null) return Headless.Table(table);
            if (contextFile != null) Ctx = Context.FromRetroArch(contextFile);
            else if (collection != null) Ctx = Context.FromCollection(collection, configDir, retroarchDir, consoles);
            else return 2;

            if (listing == null && script == null) return ShowWindow();
            // The same model as MainWindow.GetModel builds for the console shown first.
            ConsoleDef console = Ctx.HasGame ? GameConsole(Ctx)
                : AvailableConsoles(Ctx).FirstOrDefault(c => c.CoreId == StartConsole) ?? AvailableConsoles(Ctx).First();
            var model = new Model(Ctx, console, ScriptKeys.Load(Ctx.ScriptsFile), KeyNames.IsAzerty());
            return listing != null ? Headless.Listing(model, listing) : Headless.Run(model, script, output);
        }

        /// <summary>Kept apart from Main so that the headless paths never load WPF.</summary>
        private static int ShowWindow()
        {
            return new Application().Run(new MainWindow());
        }

        /// <summary>
        /// The console of the running core; for a core the table lacks, one made from the game's
        /// button descriptors, saved where RetroArch reads that core's overrides.
        /// </summary>
        public static ConsoleDef GameConsole(Context ctx)
        {
            string core = ctx.CoreFile ?? "";
            core = core.Substring(core.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (core.Contains(".")) core = core.Substring(0, core.LastIndexOf('.'));
            if (core.EndsWith("_libretro")) core = core.Substring(0, core.Length - "_libretro".Length);
            ConsoleDef known = Consoles.All.FirstOrDefault(c =>
                string.Equals(c.CoreId, core, StringComparison.OrdinalIgnoreCase) || c.LibraryName == ctx.LibraryName);
            if (known != null) return known;
            string name = string.IsNullOrEmpty(ctx.LibraryName) ? core : ctx.LibraryName;
            return new ConsoleDef(core, ctx.LibraryName, name, name,
                ctx.Descriptors.Select(d => new ButtonDef(d.Key, d.Value, d.Value)));
        }

        /// <summary>The consoles offered from a collection's menu: those of --consoles, or all.</summary>
        public static List<ConsoleDef> AvailableConsoles(Context ctx)
        {
            return Consoles.All.Where(c => ctx.ConsoleFilter.Count == 0
                || ctx.ConsoleFilter.Any(f => string.Equals(f, c.CoreId, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
