using System;
using System.IO;
using System.Windows;

namespace BizHawkPadConfig
{
	// Démarrage : installé à côté d'EmuHawk.exe, lancé depuis BizHawk ou par le lanceur d'un jeu.
	static class Program
	{
		/// <summary>Le dossier de BizHawk, celui du programme.</summary>
		public static string BizHawkDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
		/// <summary>--config FICHIER : un autre config.ini que celui de BizHawkDir.</summary>
		public static string ConfigOverride;
		/// <summary>--jeu : lancé par le lanceur d'un jeu, qui a écrit ConfigManettes_jeu.json.</summary>
		public static bool FromGame;

		[STAThread]
		static void Main(string[] args)
		{
			string lang = null;
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--fr": lang = "fr"; break;
					case "--en": lang = "en"; break;
					case "--config": ConfigOverride = args[++i]; break;
					case "--jeu": FromGame = true; break;
				}
			}
			Lang.Detect(lang);
			new Application().Run(new MainWindow());
		}
	}
}
