/*
 * Reads a small JSON file in the BizHawk folder that names a pad and lists its controls, sorting
 * each control into a button or an axis. Load returns null when the file is missing, the pad name
 * is empty, or parsing fails. LastWrite lets callers detect that the file has changed and reload
 * it.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace BizHawkPadConfig
{
	/// <summary>Définitions lues dans <c>ConfigManettes_jeu.json</c>.</summary>
	sealed class GameInfo
	{
		public string Pad;
		public readonly List<string> Buttons = new List<string>();
		public readonly List<string> Axes = new List<string>();

		public static string FilePath { get { return Path.Combine(Program.BizHawkDir, "ConfigManettes_jeu.json"); } }

		/// <summary>Date du fichier, pour détecter un changement sans l'interpréter.</summary>
		public static System.DateTime LastWrite()
		{
			// MinValue stands for both a missing file and an unreadable timestamp.
			try { return File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : System.DateTime.MinValue; }
			catch { return System.DateTime.MinValue; }
		}

		public static GameInfo Load()
		{
			try
			{
				if (!File.Exists(FilePath)) return null;
				var root = JObject.Parse(File.ReadAllText(FilePath));
				var info = new GameInfo { Pad = (string)root["Pad"] };
				if (string.IsNullOrEmpty(info.Pad)) return null;
				var controls = root["Controls"] as JArray;
				if (controls != null)
				{
					foreach (var c in controls)
					{
						string name = (string)c["Name"];
						if (string.IsNullOrEmpty(name)) continue;
						// Only an explicit "Axis": true makes a control an axis; a missing, false
						// or null value makes it a button. An uncastable value throws and makes
						// Load return null.
						if ((bool?)c["Axis"] == true) info.Axes.Add(name); else info.Buttons.Add(name);
					}
				}
				return info;
			}
			catch (System.Exception)
			{
				return null;
			}
		}
	}
}
