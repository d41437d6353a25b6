/*
 * Reads BizHawk's config file and its defaults file into JSON trees, queues binding edits in
 * memory, and later writes them back. Reads go through Current, where a queued edit takes priority
 * over the loaded file; the defaults tree is only read. Button bindings are stored as one
 * comma-separated string, while each analog axis is stored as a whole object. Save reloads the
 * file from disk, merges the queued edits into it, keeps timestamped backups and writes through a
 * temporary file. MarkApplied instead merges the edits only into the in-memory tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BizHawkPadConfig
{
	/// <summary>
	/// Lecture / écriture des sections "AllTrollers" et "AllTrollersAnalog" du config.ini de BizHawk.
	///
	/// Format :
	///   - le fichier est du JSON (Formatting.Indented) ;
	///   - une "ControlBinding" est une liste de TOKENS séparés par des virgules.
	/// </summary>
	sealed class ConfigStore
	{
		/// <summary>
		/// These names are the top-level keys in the config JSON and the first level of _changes.
		/// </summary>
		public const string Buttons = "AllTrollers";
		public const string Analog = "AllTrollersAnalog";

		public string ConfigPath { get; }
		public string DefaultsPath { get; }

		/// <summary>
		/// _defaults is never reassigned after construction, while _config is replaced by Save and
		/// updated by MarkApplied.
		/// </summary>
		private JObject _defaults;
		private JObject _config;

		// Valeurs modifiées mais pas encore écrites : section → clé → valeur.
		private readonly Dictionary<string, Dictionary<string, Dictionary<string, JToken>>> _changes
			= new Dictionary<string, Dictionary<string, Dictionary<string, JToken>>>();
		/// <summary>
		/// This becomes true after any Set and stays true until Save or MarkApplied clears the
		/// queue.
		/// </summary>
		public bool HasChanges { get { return _changes.Count > 0; } }

		public ConfigStore(string bizhawkDir)
		{
			// A non-null Program.ConfigOverride replaces the config.ini path, but the defaults
			// file is always looked up in bizhawkDir.
			ConfigPath = Program.ConfigOverride ?? Path.Combine(bizhawkDir, "config.ini");
			DefaultsPath = Path.Combine(bizhawkDir, "defctrl.json");
			// A missing file gives an empty tree, so later lookups return null instead of
			// throwing.
			_defaults = File.Exists(DefaultsPath) ? Load(DefaultsPath) : new JObject();
			_config = File.Exists(ConfigPath) ? Load(ConfigPath) : new JObject();
		}

		static JObject Load(string path)
		{
			// Pas de conversion de dates (garde "2024-01-01" comme texte) et nombres lus en Decimal.
			using (var jr = new JsonTextReader(new StringReader(File.ReadAllText(path, Encoding.UTF8))))
			{
				jr.DateParseHandling = DateParseHandling.None;
				jr.FloatParseHandling = FloatParseHandling.Decimal;
				// Comments in the file are skipped instead of causing a parse error.
				return JObject.Load(jr, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
			}
		}

		/// <summary>
		/// A missing section, or one that is not an object, yields a new detached object, so
		/// callers can index it without null checks; anything written to that object is lost.
		/// </summary>
		public JObject DefaultSection(string section) { return _defaults[section] as JObject ?? new JObject(); }
		public JObject ConfigSection(string section) { return _config[section] as JObject ?? new JObject(); }

		JToken Pending(string section, string pad, string name)
		{
			Dictionary<string, Dictionary<string, JToken>> pads;
			Dictionary<string, JToken> names;
			JToken v;
			// The result is null as soon as the section, pad or name level is missing. Keys are
			// compared ordinally and are case-sensitive.
			if (_changes.TryGetValue(section, out pads) && pads.TryGetValue(pad, out names) && names.TryGetValue(name, out v)) return v;
			return null;
		}

		/// <summary>Valeur courante (en attente d'écriture ou issue du fichier), ou null.</summary>
		JToken Current(string section, string pad, string name)
		{
			return Pending(section, pad, name) ?? (ConfigSection(section)[pad] as JObject)?[name];
		}

		/// <summary>Valeur du defctrl.json, ou null.</summary>
		JToken Default(string section, string pad, string name)
		{
			return (DefaultSection(section)[pad] as JObject)?[name];
		}

		void Set(string section, string pad, string name, JToken value)
		{
			Dictionary<string, Dictionary<string, JToken>> pads;
			if (!_changes.TryGetValue(section, out pads)) _changes[section] = pads = new Dictionary<string, Dictionary<string, JToken>>();
			Dictionary<string, JToken> names;
			if (!pads.TryGetValue(pad, out names)) pads[pad] = names = new Dictionary<string, JToken>();
			// Setting the same name again overwrites the earlier queued value.
			names[name] = value;
		}

		// --- Boutons ---

		/// <summary>Découpe une liste de bindings en tokens (séparés par des virgules).</summary>
		public static List<string> Split(string binding)
		{
			// Blank and whitespace-only tokens are dropped. For example, " J1 A, ,Key X " gives
			// ["J1 A", "Key X"], and null gives an empty list.
			return (binding ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
		}

		/// <summary>
		/// Split(Join(x)) gives back x as long as no token contains a comma or surrounding spaces.
		/// </summary>
		public static string Join(IEnumerable<string> tokens) { return string.Join(", ", tokens); }

		public List<string> GetButton(string pad, string button)
		{
			return Split(Current(Buttons, pad, button)?.ToString());
		}

		public void SetButton(string pad, string button, IEnumerable<string> tokens)
		{
			Set(Buttons, pad, button, new JValue(Join(tokens)));
		}

		public List<string> DefaultButton(string pad, string button)
		{
			return Split(Default(Buttons, pad, button)?.ToString());
		}

		/// <summary>Autres boutons du même appareil déjà liés à ce token.</summary>
		public List<string> ButtonsUsing(string pad, IEnumerable<string> buttons, string token, string except)
		{
			// Tokens are compared without regard to case. Each button is read through GetButton,
			// so queued edits count.
			return buttons.Where(b => b != except && GetButton(pad, b).Any(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase))).ToList();
		}

		// --- Axes (joystick analogique) ---

		JObject AnalogObject(string pad, string axis)
		{
			// The value is cloned so that editing it changes neither the loaded tree nor a queued
			// object. The fallback order is the current value, then the default, then built-in
			// values.
			var o = Current(Analog, pad, axis) as JObject;
			if (o != null) return (JObject)o.DeepClone();
			var d = Default(Analog, pad, axis) as JObject;
			if (d != null) return (JObject)d.DeepClone();
			return new JObject
			{
				["Value"] = "",
				["Mult"] = 1.0m,
				["Deadzone"] = 0.1m,
				["ButtonBindPositive"] = null,
				["ButtonBindNegative"] = null,
			};
		}

		public string GetAnalog(string pad, string axis, string field)
		{
			// Only the current value is read here, not the defaults, and a missing field or a JSON
			// null gives "".
			var o = Current(Analog, pad, axis) as JObject;
			var t = o?[field];
			return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
		}

		public void SetAnalog(string pad, string axis, string field, string value)
		{
			var o = AnalogObject(pad, axis);
			// An empty value is stored as JSON null, except for "Value", which stays "". Other
			// values are stored as strings, so "0.2" is saved as the text "0.2", not as a number.
			o[field] = string.IsNullOrEmpty(value) && field != "Value" ? JValue.CreateNull() : new JValue(value ?? "");
			// The whole axis object is queued, so its other fields are written along with the
			// changed one.
			Set(Analog, pad, axis, o);
		}

		public string DefaultAnalog(string pad, string axis, string field)
		{
			var o = Default(Analog, pad, axis) as JObject;
			var t = o?[field];
			return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
		}

		// --- Écriture ---

		/// <summary>Fusionne les modifications dans le fichier, sauvegarde l'ancien et écrit atomiquement.</summary>
		public string Save()
		{
			// Reloading keeps anything written to the file since construction, and only the queued
			// keys are overwritten.
			var fresh = File.Exists(ConfigPath) ? Load(ConfigPath) : new JObject();
			foreach (var s in _changes)
			{
				var section = fresh[s.Key] as JObject;
				if (section == null) fresh[s.Key] = section = new JObject();
				foreach (var p in s.Value)
				{
					var pad = section[p.Key] as JObject;
					if (pad == null) section[p.Key] = pad = new JObject();
					// Each value is cloned so that the written tree shares no tokens with
					// _changes.
					foreach (var k in p.Value) pad[k.Key] = k.Value.DeepClone();
				}
			}

			string backupFinal = null;
			if (File.Exists(ConfigPath))
			{
				backupFinal = ConfigPath + ".avant_manettes_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
				File.Copy(ConfigPath, backupFinal, true);
				// The timestamp suffix has a fixed width, so an ordinal descending sort puts the
				// newest backup first. Skip(5) keeps the five newest, including the one just made,
				// and any failed deletion is ignored.
				foreach (var old in Directory.GetFiles(Path.GetDirectoryName(ConfigPath), Path.GetFileName(ConfigPath) + ".avant_manettes_*").OrderByDescending(f => f, StringComparer.Ordinal).Skip(5))
					try { File.Delete(old); } catch { }
			}

			var tmp = ConfigPath + ".tmp_manettes";
			// The file is written as UTF-8 without a byte-order mark.
			File.WriteAllText(tmp, fresh.ToString(Formatting.Indented), new UTF8Encoding(false));
			// File.Replace swaps the temporary file into place when a config already exists;
			// otherwise it is simply moved.
			if (File.Exists(ConfigPath)) File.Replace(tmp, ConfigPath, null);
			else File.Move(tmp, ConfigPath);

			_config = fresh;
			_changes.Clear();
			// The result is the backup path, or null when there was no earlier file to back up.
			return backupFinal;
		}

		/// <summary>
		/// Builds a deep copy of the queued edits in the same section → pad → name shape as the
		/// config file, and leaves the queue intact.
		/// </summary>
		public JObject ExportChanges()
		{
			var root = new JObject();
			foreach (var s in _changes)
			{
				var section = new JObject();
				foreach (var p in s.Value)
				{
					var pad = new JObject();
					foreach (var k in p.Value) pad[k.Key] = k.Value.DeepClone();
					section[p.Key] = pad;
				}
				root[s.Key] = section;
			}
			return root;
		}

		/// <summary>
		/// Merges the queued edits into _config without writing any file, then empties the queue,
		/// so HasChanges becomes false.
		/// </summary>
		public void MarkApplied()
		{
			foreach (var s in _changes)
			{
				var section = _config[s.Key] as JObject;
				if (section == null) _config[s.Key] = section = new JObject();
				foreach (var p in s.Value)
				{
					var pad = section[p.Key] as JObject;
					if (pad == null) section[p.Key] = pad = new JObject();
					foreach (var k in p.Value) pad[k.Key] = k.Value.DeepClone();
				}
			}
			_changes.Clear();
		}

		public bool HandleAlternateKeyboardLayouts
		{
			get
			{
				var token = _config["HandleAlternateKeyboardLayouts"];
				// Only a JSON boolean true gives true; a missing key or a string "true" gives
				// false.
				return token != null && token.Type == JTokenType.Boolean && (bool)token;
			}
		}
	}
}
