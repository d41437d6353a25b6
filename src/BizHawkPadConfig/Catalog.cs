using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BizHawkPadConfig
{
	enum EntryKind
	{
		Button,
		// Les trois champs d'un axe : "Value", "ButtonBindPositive", "ButtonBindNegative".
		Axis,
		AxisPlus,
		AxisMinus
	}

	// Une ligne de la liste des boutons.
	sealed class Entry
	{
		public EntryKind Kind;
		/// <summary>Nom complet du contrôle, comme BizHawk l'écrit ("P1 A").</summary>
		public string Name;
		/// <summary>Sans le joueur ("A").</summary>
		public string BaseName { get { return Catalog.BaseOf(Name); } }
	}

	// Une manette, telle que nommée dans les sections du config.ini ("NES Controller").
	sealed class PadDef
	{
		public string Name;
		public string Label;
		public string Console;
		public readonly List<string> Buttons = new List<string>();
		public readonly List<string> Axes = new List<string>();

		/// <summary>Les joueurs qui ont un bouton ou un axe, dans l'ordre ; 0 pour les boutons de la console.</summary>
		public List<int> Players()
		{
			return Buttons.Concat(Axes).Select(Catalog.PlayerOf).Distinct().OrderBy(p => p).ToList();
		}

		/// <summary>Les boutons du joueur, puis chaque axe avec sa valeur et ses deux touches.</summary>
		public List<Entry> EntriesFor(int player)
		{
			var list = Buttons.Where(b => Catalog.PlayerOf(b) == player).Select(b => new Entry { Kind = EntryKind.Button, Name = b }).ToList();
			foreach (string a in Axes.Where(a => Catalog.PlayerOf(a) == player))
				foreach (EntryKind k in new[] { EntryKind.Axis, EntryKind.AxisPlus, EntryKind.AxisMinus })
					list.Add(new Entry { Kind = k, Name = a });
			return list;
		}
	}

	// Les manettes connues, lues dans defctrl.json et config.ini, ou celle du jeu en cours.
	static class Catalog
	{
		static readonly Regex PlayerRx = new Regex(@"^P(\d+) ");

		// Premier mot du nom de la manette → console.
		static readonly Dictionary<string, string> ConsoleNames = new Dictionary<string, string>
		{
			{ "NES", "NES" }, { "SNES", "Super Nintendo" }, { "Gameboy", "Game Boy" }, { "GBA", "Game Boy Advance" },
			{ "Genesis", "Mega Drive" }, { "GPGX", "Mega Drive" }, { "N64", "Nintendo 64" }, { "PSX", "PlayStation" },
			{ "SMS", "Master System" }, { "GG", "Game Gear" }, { "PCE", "PC Engine" }, { "NDS", "Nintendo DS" },
		};

		/// <summary>"P2 Start" → 2 ; "Reset" → 0.</summary>
		public static int PlayerOf(string name)
		{
			Match m = PlayerRx.Match(name);
			return m.Success ? int.Parse(m.Groups[1].Value) : 0;
		}

		/// <summary>"P2 Start" → "Start".</summary>
		public static string BaseOf(string name)
		{
			return PlayerRx.Replace(name, "");
		}

		static string ConsoleOf(string padName)
		{
			string first = padName.Split(' ')[0];
			string console;
			return ConsoleNames.TryGetValue(first, out console) ? console : first;
		}

		static PadDef NewPad(string name)
		{
			return new PadDef { Name = name, Label = name, Console = ConsoleOf(name) };
		}

		/// <summary>
		/// Sans jeu, chaque manette des sections AllTrollers et AllTrollersAnalog (celles de
		/// defctrl.json d'abord) ; avec un jeu, sa seule manette, avec ses boutons et ses axes.
		/// </summary>
		public static List<PadDef> Build(ConfigStore store, GameInfo game)
		{
			if (game != null)
			{
				PadDef only = NewPad(game.Pad);
				only.Buttons.AddRange(game.Buttons);
				only.Axes.AddRange(game.Axes);
				return new List<PadDef> { only };
			}
			var pads = new List<PadDef>();
			foreach (string section in new[] { ConfigStore.Buttons, ConfigStore.Analog })
				foreach (JObject part in new[] { store.DefaultSection(section), store.ConfigSection(section) })
					foreach (JProperty pad in part.Properties())
					{
						PadDef def = pads.FirstOrDefault(p => p.Name == pad.Name);
						if (def == null) pads.Add(def = NewPad(pad.Name));
						List<string> names = section == ConfigStore.Buttons ? def.Buttons : def.Axes;
						var controls = pad.Value as JObject;
						if (controls != null)
							foreach (JProperty c in controls.Properties())
								if (!names.Contains(c.Name)) names.Add(c.Name);
					}
			return pads;
		}
	}
}
