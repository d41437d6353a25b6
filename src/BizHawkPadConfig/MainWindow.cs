/*
 * Shows a WPF window for editing controller bindings. The user picks a console, then a controller,
 * then a player, and edits the bindings of each button or analog axis through a ConfigStore. Each
 * list's selection handler refills the next list, so picking a console cascades down to the
 * bindings list. Edits only change the store, and the title shows when there are unsaved changes.
 * Save writes the store directly when no matching EmuHawk is running; otherwise it drops a change
 * file for the running emulator and waits for it to be consumed. A 500 ms timer polls the
 * launcher's game info and jumps to the detected game's controller. The last console and
 * controller are remembered in a small key=value file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BizHawk.Client.Common;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;

namespace BizHawkPadConfig
{
	// Fenêtre principale de l'assistant : console, manette, joueur (optionnel), liste des boutons.
	sealed class MainWindow : Window
	{
		/// <summary>
		/// UpdateTitle appends the unsaved marker to this fixed text, so every title change starts
		/// from here.
		/// </summary>
		static readonly string BaseTitle = Lang.T("Configuration des manettes", "Controller configuration");

		/// <summary>
		/// Stays null if OnLoaded fails to build the store, which is why OnClosing checks it before
		/// use.
		/// </summary>
		ConfigStore _store;
		List<PadDef> _pads;
		/// <summary>
		/// Last-write stamp of the game info that has already been applied; CheckGame only reacts
		/// when the stamp differs from this.
		/// </summary>
		DateTime _gameWrite;

		/// <summary>
		/// These four lists form a chain: console, then controller, then player, then the bindings
		/// of that player.
		/// </summary>
		readonly ListBox _console = NewList(Lang.T("Console", "Console"));
		readonly ListBox _pad = NewList(Lang.T("Manette", "Controller"));
		readonly ListBox _player = NewList(Lang.T("Joueur", "Player"));
		readonly ListBox _list = NewList(Lang.T("Boutons", "Buttons"));
		readonly Button _replace = NewButton(Lang.T("_Remplacer", "_Replace"));
		readonly Button _add = NewButton(Lang.T("_Ajouter", "_Add"));
		readonly Button _clear = NewButton(Lang.T("_Effacer", "C_lear"));
		readonly Button _default = NewButton(Lang.T("Remettre par _défaut", "Reset to _default"));
		readonly Button _allDefault = NewButton(Lang.T("_Tout remettre par défaut", "Reset all _to default"));
		readonly Button _save = NewButton(Lang.T("E_nregistrer", "_Save"));
		readonly Button _quit = NewButton(Lang.T("_Quitter", "_Quit"));

		/// <summary>
		/// Holds two lines, "console=" and "manette=", read by LoadState and written by SaveState.
		/// </summary>
		readonly string _stateFile = Path.Combine(Program.BizHawkDir, "ConfigManettes.ini");
		/// <summary>
		/// Started only at the end of a successful OnLoaded, so CheckGame never runs without a
		/// store.
		/// </summary>
		readonly DispatcherTimer _gameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

		/// <summary>
		/// Maximum time SaveLive waits for the emulator to pick up and delete the change file.
		/// </summary>
		const int LiveTimeoutMs = 3000;

		public MainWindow()
		{
			Title = BaseTitle;
			Width = 700;
			Height = 720;
			MinWidth = 480;
			MinHeight = 400;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			var root = new Grid { Margin = new Thickness(10) };
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			AddRow(root, Lang.T("_Console :", "_Console:"), _console, 160);
			AddRow(root, Lang.T("_Manette :", "C_ontroller:"), _pad, 80);
			AddRow(root, Lang.T("_Joueur :", "_Player:"), _player, 80);
			AddRow(root, Lang.T("_Boutons :", "_Buttons:"), _list, 0);
			AddButtons(root, _replace, _add, _clear, _default);
			AddButtons(root, _allDefault, _save, _quit);
			Content = root;

			// Refilling a list clears it and raises SelectionChanged with nothing added; the
			// AddedItems check keeps that from cascading, so only a real selection moves the chain
			// forward.
			_console.SelectionChanged += delegate (object s, SelectionChangedEventArgs e) { if (e.AddedItems.Count > 0) FillPads(); };
			_pad.SelectionChanged += delegate (object s, SelectionChangedEventArgs e) { if (e.AddedItems.Count > 0) FillPlayers(); };
			_player.SelectionChanged += delegate (object s, SelectionChangedEventArgs e) { if (e.AddedItems.Count > 0) FillList(0); };
			// Unlike the others, this reacts to deselection too, so the action buttons disable
			// when the list empties.
			_list.SelectionChanged += delegate { UpdateButtons(); };
			_list.PreviewKeyDown += OnListKey;

			_replace.Click += delegate { CaptureKey(false); };
			_add.Click += delegate { CaptureKey(true); };
			_clear.Click += delegate { ClearSelected(); };
			_default.Click += delegate { DefaultSelected(); };
			_allDefault.Click += delegate { DefaultAll(); };
			_save.Click += delegate { Save(); };
			_quit.Click += delegate { Close(); };
			// With IsCancel set, Escape triggers Quit, which still goes through OnClosing and its
			// unsaved-changes prompt.
			_quit.IsCancel = true;

			Loaded += OnLoaded;
			Closing += OnClosing;
		}

		/// <summary>
		/// Appends a row below the existing ones, so call order sets the vertical order. A height
		/// of 0 gives a star row that takes the remaining space. Label.Target lets the label's
		/// access key focus the list, and LabeledBy gives screen readers the label.
		/// </summary>
		static void AddRow(Grid grid, string label, ListBox list, double height)
		{
			int row = grid.RowDefinitions.Count;
			grid.RowDefinitions.Add(new RowDefinition { Height = height == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(height) });

			var l = new Label { Content = label, Target = list, VerticalAlignment = VerticalAlignment.Top };
			AutomationProperties.SetLabeledBy(list, l);
			Grid.SetRow(l, row);
			Grid.SetColumn(l, 0);

			list.Margin = new Thickness(0, 0, 0, 8);
			Grid.SetRow(list, row);
			Grid.SetColumn(list, 1);

			grid.Children.Add(l);
			grid.Children.Add(list);
		}

		/// <summary>
		/// Adds one auto-height row spanning both columns; the WrapPanel lets the buttons wrap when
		/// the window is narrow.
		/// </summary>
		static void AddButtons(Grid grid, params Button[] buttons)
		{
			int row = grid.RowDefinitions.Count;
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var panel = new WrapPanel();
			foreach (Button b in buttons) panel.Children.Add(b);
			Grid.SetRow(panel, row);
			Grid.SetColumn(panel, 0);
			Grid.SetColumnSpan(panel, 2);
			grid.Children.Add(panel);
		}

		/// <summary>
		/// Game info is loaded only when launched from a game. The stamp is read before the catalog
		/// is built so the first timer tick does not reapply the same game. On a load error the
		/// window closes and returns before the timer starts.
		/// </summary>
		void OnLoaded(object sender, RoutedEventArgs e)
		{
			var context = Program.FromGame ? GameInfo.Load() : null;
			_gameWrite = GameInfo.LastWrite();
			try
			{
				_store = new ConfigStore(Program.BizHawkDir);
				_pads = Catalog.Build(_store, context);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, Lang.T("Lecture de la configuration impossible : ", "Unable to read the configuration: ") + ex.Message, BaseTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				Close();
				return;
			}
			FillConsoles();
			// SelectPad returns false when the detected controller is not in the catalog, which
			// falls back to the remembered state.
			if (context != null && SelectPad(context.Pad))
			{
				// Le type de jeu détecté sélectionne la bonne manette : inutile de proposer d'autres
				// manettes ou consoles, on va directement sur ses boutons.
				FocusSelected(_list);
			}
			else
			{
				Dictionary<string, string> state = LoadState();
				string savedConsole;
				// A missing or unknown saved console gives -1, which becomes the first console;
				// the pad is then restored only if SelectPad finds it.
				int index = state.TryGetValue("console", out savedConsole) ? _console.Items.IndexOf(savedConsole) : -1;
				_console.SelectedIndex = index >= 0 ? index : 0;
				string savedPad;
				if (state.TryGetValue("manette", out savedPad)) SelectPad(savedPad);
				FocusSelected(_console);
			}
			_gameTimer.Tick += delegate { CheckGame(); };
			_gameTimer.Start();
		}

		// Le lanceur indique le jeu en cours. S'il change, on ne repropose que sa manette : les
		// autres consoles et manettes n'ont plus de raison d'apparaître.
		void CheckGame()
		{
			DateTime last = GameInfo.LastWrite();
			// MinValue is treated as no game info at all.
			if (last == _gameWrite || last == DateTime.MinValue) return;
			GameInfo context = GameInfo.Load();
			// The stamp is not updated when loading fails, so the next tick retries.
			if (context == null) return;
			_gameWrite = last;
			// The same store object is kept, so unsaved edits survive the catalog rebuild.
			_pads = Catalog.Build(_store, context);
			FillConsoles();
			if (!SelectPad(context.Pad)) return;
			FocusSelected(_list);
		}

		void FillConsoles()
		{
			_console.Items.Clear();
			// Distinct keeps the consoles in order of first appearance in the catalog.
			foreach (string c in _pads.Select(p => p.Console).Distinct()) _console.Items.Add(c);
		}

		// Sélectionne la manette donnée (console comprise). false si elle n'existe pas dans l'outil.
		bool SelectPad(string padName)
		{
			PadDef pad = _pads.FirstOrDefault(p => p.Name == padName);
			if (pad == null) return false;
			int c = _console.Items.IndexOf(pad.Console);
			if (c < 0) return false;
			// Setting the index a list already has raises no SelectionChanged, so when the console
			// is unchanged FillPads must be called directly.
			if (_console.SelectedIndex == c) FillPads(); else _console.SelectedIndex = c;
			int padIndex = _pad.Items.Cast<PadItem>().ToList().FindIndex(p => p.Pad.Name == padName);
			// FillPads already selected index 0, and that triggered FillPlayers; the index is
			// changed only when the wanted controller is elsewhere.
			if (padIndex >= 0 && _pad.SelectedIndex != padIndex) _pad.SelectedIndex = padIndex;
			return true;
		}

		// --- données ---

		PadDef Pad { get { return (_pad.SelectedItem as PadItem)?.Pad; } }
		/// <summary>
		/// Null when no binding row is selected; UpdateButtons relies on this to disable the
		/// actions.
		/// </summary>
		Entry Selected { get { return (_list.SelectedItem as EntryItem)?.Entry; } }

		// Donne le focus à l'élément sélectionné d'une liste, ou à la liste s'il n'y en a pas.
		static void FocusSelected(ListBox lb)
		{
			if (lb.SelectedIndex < 0) { lb.Focus(); return; }
			lb.ScrollIntoView(lb.SelectedItem);
			// Forces the item container to be generated after scrolling, otherwise
			// ContainerFromIndex can return null for an item that was off-screen.
			lb.UpdateLayout();
			var item = lb.ItemContainerGenerator.ContainerFromIndex(lb.SelectedIndex) as ListBoxItem;
			if (item != null) item.Focus(); else lb.Focus();
		}

		void FillPads()
		{
			_pad.Items.Clear();
			// Compares against the console string currently selected; with no console selected, no
			// controller matches.
			foreach (PadDef p in _pads.Where(p => p.Console == (string)_console.SelectedItem))
				_pad.Items.Add(new PadItem { Pad = p });
			if (_pad.Items.Count > 0) _pad.SelectedIndex = 0;
		}

		void FillPlayers()
		{
			_player.Items.Clear();
			// Selecting index 0 here fires the player handler, which fills the bindings list.
			if (Pad != null) foreach (int p in Pad.Players()) _player.Items.Add(new PlayerItem { Player = p });
			if (_player.Items.Count > 0) _player.SelectedIndex = 0;
			// Runs on every controller change, so the remembered controller always follows the
			// current one.
			SaveState();
		}

		void FillList(int keepIndex)
		{
			_list.Items.Clear();
			if (Pad != null)
			{
				var player = _player.SelectedItem as PlayerItem;
				if (player != null) foreach (Entry e in Pad.EntriesFor(player.Player)) _list.Items.Add(new EntryItem { Entry = e, Text = Describe(e) });
			}
			// keepIndex is clamped into range: for example 7 with 5 rows selects row 4, and -1
			// selects row 0.
			if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(Math.Max(keepIndex, 0), _list.Items.Count - 1);
			UpdateButtons();
		}

		static string Field(Entry en)
		{
			// Axis entries use the "Value" field, AxisPlus uses "ButtonBindPositive", and any
			// other kind uses "ButtonBindNegative".
			return en.Kind == EntryKind.Axis ? "Value" : (en.Kind == EntryKind.AxisPlus ? "ButtonBindPositive" : "ButtonBindNegative");
		}

		List<string> Tokens(Entry en)
		{
			// Buttons store a list of key tokens, while each analog field is one string that
			// ConfigStore.Split turns into tokens.
			return en.Kind == EntryKind.Button ? _store.GetButton(Pad.Name, en.Name) : ConfigStore.Split(_store.GetAnalog(Pad.Name, en.Name, Field(en)));
		}

		string Describe(Entry en)
		{
			return Labels.Entry(en) + Lang.T(" : ", ": ") + Labels.KeyList(Tokens(en));
		}

		void RefreshSelected(string message = null)
		{
			int i = _list.SelectedIndex;
			if (i < 0) return;
			EntryItem cur = (EntryItem)_list.Items[i];
			// The row's text is fixed when it is created, so the item is replaced to show the new
			// binding. Replacing it drops the selection, which is why it is restored.
			_list.Items[i] = new EntryItem { Entry = cur.Entry, Text = Describe(cur.Entry) };
			_list.SelectedIndex = i;
			// Re-poser le focus sur l'élément remplacé (sinon le focus retombe sur l'en-tête).
			FocusSelected(_list);
			UpdateTitle();
			if (message != null) Speech.Say(message, false);
		}

		void UpdateButtons()
		{
			Entry e = Selected;
			bool on = e != null;
			_replace.IsEnabled = on;
			// Add is only for buttons; an analog field is overwritten through SetAnalog, so only
			// Replace applies to it.
			_add.IsEnabled = on && e.Kind == EntryKind.Button;
			_clear.IsEnabled = on;
			_default.IsEnabled = on;
			_allDefault.IsEnabled = Pad != null;
		}

		void UpdateTitle()
		{
			Title = BaseTitle + (_store.HasChanges ? Lang.T(" (non enregistré)", " (not saved)") : "");
		}

		// Remplacer / Ajouter : Entrée remplace, Insert ajoute, Suppr efface.
		void OnListKey(object sender, KeyEventArgs e)
		{
			// Each shortcut acts only while its button is enabled, so keys on an empty list fall
			// through to normal handling.
			if (e.Key == Key.Return && _replace.IsEnabled) { e.Handled = true; CaptureKey(false); return; }
			if (e.Key == Key.Insert && _add.IsEnabled) { e.Handled = true; CaptureKey(true); return; }
			if (e.Key == Key.Delete && _clear.IsEnabled) { e.Handled = true; ClearSelected(); }
		}

		// --- actions ---

		void CaptureKey(bool add)
		{
			Entry e = Selected;
			if (e == null) return;
			// The game timer still ticks while a dialog is open and may select another
			// controller: the key goes to the controller shown when the capture began.
			PadDef pad = Pad;

			// The last argument is true only for Axis entries; AxisPlus and the remaining kind
			// capture like buttons.
			var cap = new CaptureWindow(_store.HandleAlternateKeyboardLayouts, Labels.Entry(e), e.Kind == EntryKind.Axis) { Owner = this };
			if (cap.ShowDialog() != true) { FocusSelected(_list); return; }
			string token = cap.Result;

			if (e.Kind != EntryKind.Button)
			{
				// Analog fields hold a single value, so the add flag is ignored and the token
				// replaces the value.
				_store.SetAnalog(pad.Name, e.Name, Field(e), token);
				RefreshSelected();
				return;
			}

			var tokens = _store.GetButton(pad.Name, e.Name);

			// Le bouton a déjà cette touche : ne pas le dupliquer.
			if (tokens.Any(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase)))
			{
				RefreshSelected(Labels.Key(token) + Lang.T(" est déjà sur ce bouton.", " is already on this button."));
				return;
			}

			// La touche est déjà sur un autre bouton de la manette : proposer de l'enlever de là
			// (cas « déplacer »), de la garder aux deux endroits, ou d'annuler.
			List<string> used = _store.ButtonsUsing(pad.Name, pad.Buttons, token, e.Name);
			if (used.Count > 0)
			{
				// Each conflicting name is split by Catalog into its player and base button for
				// display.
				string where = String.Join(", ", used.Select(o => Labels.Player(Catalog.PlayerOf(o)) + ", " + Labels.Button(Catalog.BaseOf(o))));
				MessageBoxResult ans = MessageBox.Show(this,
					Labels.Key(token) + Lang.T(" sert déjà à : ", " is already used by: ") + where + ".\n\n" +
					Lang.T("Oui : l'enlever de là et l'utiliser ici.\nNon : l'utiliser aux deux endroits.\nAnnuler : ne rien changer.",
					       "Yes: remove it from there and use it here.\nNo: use it in both places.\nCancel: change nothing."),
					Lang.T("Touche déjà utilisée", "Key already used"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
				// No falls through and keeps the key on both buttons.
				if (ans == MessageBoxResult.Cancel) { FocusSelected(_list); return; }
				// Yes removes the key from every other button that uses it, comparing without case
				// like the duplicate check above, and rebuilds the list so their rows show it gone.
				if (ans == MessageBoxResult.Yes)
				{
					foreach (string o in used)
						_store.SetButton(pad.Name, o, _store.GetButton(pad.Name, o).Where(t => !string.Equals(t, token, StringComparison.OrdinalIgnoreCase)));
					FillList(_list.SelectedIndex);
				}
			}

			// Replace swaps only the tokens whose Labels.Device matches the new token's. For
			// example, with [k1, g1, k2] where k1 and k2 match, position is 0, removal leaves
			// [g1], and the result is [t, g1]. With no match, or with Add, the token is appended.
			int position = add ? -1 : tokens.FindIndex(t => Labels.Device(t) == Labels.Device(token));
			if (!add) tokens.RemoveAll(t => Labels.Device(t) == Labels.Device(token));
			// The range check guards the insert after removal has shortened the list.
			if (position >= 0 && position <= tokens.Count) tokens.Insert(position, token);
			else tokens.Add(token);
			_store.SetButton(pad.Name, e.Name, tokens);
			RefreshSelected();
		}

		/// <summary>
		/// Analog fields are emptied. A button with one key is cleared outright, and with several
		/// keys a choice lists each key plus a final "All keys" entry.
		/// </summary>
		void ClearSelected()
		{
			Entry e = Selected;
			if (e == null) return;
			// As in CaptureKey, the choice dialog lets the game timer select another controller.
			PadDef pad = Pad;
			if (e.Kind != EntryKind.Button)
			{
				_store.SetAnalog(pad.Name, e.Name, Field(e), "");
				RefreshSelected();
				return;
			}
			var tokens = _store.GetButton(pad.Name, e.Name);
			// Nothing to clear, so the title and the speech message stay unchanged.
			if (tokens.Count == 0) return;
			if (tokens.Count > 1)
			{
				var choices = tokens.Select(t => Labels.Key(t)).ToList();
				choices.Add(Lang.T("Toutes les touches", "All keys"));
				var box = new ChoiceWindow(Lang.T("Effacer quelle touche de ", "Clear which key of ") + Labels.Entry(e) + " ?", choices) { Owner = this };
				if (box.ShowDialog() != true) { FocusSelected(_list); return; }
				// An index equal to tokens.Count is the added "All keys" entry, which falls
				// through to clearing everything.
				if (box.Choice < tokens.Count)
				{
					tokens.RemoveAt(box.Choice);
					_store.SetButton(pad.Name, e.Name, tokens);
					RefreshSelected();
					return;
				}
			}
			_store.SetButton(pad.Name, e.Name, new string[0]);
			RefreshSelected();
		}

		/// <summary>
		/// No dialog opens here, so reading Pad for each call cannot see a different controller.
		/// </summary>
		void DefaultSelected()
		{
			Entry e = Selected;
			if (e == null) return;
			if (e.Kind == EntryKind.Button)
				_store.SetButton(Pad.Name, e.Name, _store.DefaultButton(Pad.Name, e.Name));
			else
				_store.SetAnalog(Pad.Name, e.Name, Field(e), _store.DefaultAnalog(Pad.Name, e.Name, Field(e)));
			RefreshSelected();
		}

		/// <summary>
		/// Covers every button and all three fields of every axis in pad.Buttons and pad.Axes, not
		/// just the rows of the selected player.
		/// </summary>
		void DefaultAll()
		{
			PadDef pad = Pad;
			if (pad == null) return;
			// Defaults to No, so pressing Enter by mistake changes nothing.
			if (MessageBox.Show(this, Lang.T("Remettre toutes les touches de « ", "Reset all keys of \"") + pad.Label + Lang.T(" » par défaut, pour tous les joueurs ?", "\" to default, for all players?"),
				BaseTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
			foreach (string b in pad.Buttons)
				_store.SetButton(pad.Name, b, _store.DefaultButton(pad.Name, b));
			foreach (string a in pad.Axes)
				foreach (string field in new[] { "Value", "ButtonBindPositive", "ButtonBindNegative" })
					_store.SetAnalog(pad.Name, a, field, _store.DefaultAnalog(pad.Name, a, field));
			// Rebuilds every row, keeping the selected index, because bindings of other entries
			// changed too.
			FillList(_list.SelectedIndex);
			FocusSelected(_list);
			UpdateTitle();
		}

		// --- BizHawk ouvert : on envoie les changements à l'émulateur ---

		bool Save()
		{
			// Returns true so that closing with nothing to save goes ahead.
			if (!_store.HasChanges) { Speech.Say(Lang.T("Rien à enregistrer.", "Nothing to save."), true); return true; }
			// With the emulator running, the store is not written to disk; the changes go through
			// the live file instead.
			if (EmuHawkRunning()) return SaveLive();
			try { _store.Save(); }
			catch (Exception ex)
			{
				MessageBox.Show(this, Lang.T("Enregistrement impossible : ", "Unable to save: ") + ex.Message, BaseTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			UpdateTitle();
			return true;
		}

		// BizHawk tient les touches en mémoire et les recopie dans son .ini en se fermant : les
		// écrire tout seul ne servirait qu'à être écrasé. On dépose donc les changements dans un
		// fichier que l'émulateur lit à l'image suivante et applique tout de suite.
		bool SaveLive()
		{
			string file = Path.Combine(Program.BizHawkDir, "ConfigManettes_en_direct.json");
			string errorFile = file + ".erreur";
			try
			{
				// A stale error file is removed first, so one found afterwards belongs to this
				// send.
				try { File.Delete(errorFile); } catch { }
				string tmp = file + ".tmp";
				// Written to a temporary name, then moved, so the target file only appears once
				// complete; UTF8Encoding(false) writes no byte-order mark.
				File.WriteAllText(tmp, _store.ExportChanges().ToString(), new System.Text.UTF8Encoding(false));
				// File.Move fails if the target exists, so any leftover file is deleted first.
				if (File.Exists(file)) File.Delete(file);
				File.Move(tmp, file);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, Lang.T("Envoi des touches à l'émulateur impossible : ", "Unable to send the keys to the emulator: ") + ex.Message, BaseTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// BizHawk lit le fichier en fin de chaque image et le supprime : s'il reste, l'image en
			// cours n'est pas encore passée, ou l'outil n'est pas actif.
			var sw = Stopwatch.StartNew();
			Mouse.OverrideCursor = Cursors.Wait;
			// Polls every 50 ms for up to LiveTimeoutMs. The empty Background-priority Invoke lets
			// pending UI work run, such as drawing the wait cursor, while this thread waits.
			while (File.Exists(file) && sw.ElapsedMilliseconds < LiveTimeoutMs)
			{
				Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
				Thread.Sleep(50);
			}
			Mouse.OverrideCursor = null;

			if (File.Exists(file))
			{
				// Deleted so the emulator cannot apply these changes later without the user
				// knowing.
				try { File.Delete(file); } catch { }
				MessageBox.Show(this, Lang.T("L'émulateur est ouvert, mais il n'a pas pris les nouvelles touches ", "The emulator is open, but it did not take the new keys ") + Lang.T("(il a sans doute été lancé sans les lanceurs des jeux).\n\n", "(it was probably started without the game launchers).\n\n") +
					Lang.T("Fermez-le, puis enregistrez à nouveau.", "Close it, then save again."), BaseTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
			if (File.Exists(errorFile))
			{
				string detail = ""; try { detail = File.ReadAllText(errorFile); File.Delete(errorFile); } catch { }
				MessageBox.Show(this, Lang.T("L'émulateur n'a pas pu appliquer les touches : ", "The emulator could not apply the keys: ") + detail + "\n\n" + Lang.T("Fermez-le, puis enregistrez à nouveau.", "Close it, then save again."),
					BaseTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// The emulator now holds the changes, so the store is only marked as applied instead
			// of saved.
			_store.MarkApplied();
			UpdateTitle();
			return true;
		}

		void OnClosing(object sender, CancelEventArgs e)
		{
			// Also covers a window closed by a failed load, where _store is still null.
			if (_store == null || !_store.HasChanges) return;
			MessageBoxResult ans = MessageBox.Show(this, Lang.T("Des changements ne sont pas enregistrés. Les enregistrer avant de quitter ?", "Some changes are not saved. Save them before quitting?"),
				BaseTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
			// Closing is cancelled on Cancel or when the save fails; No closes and drops the
			// changes.
			if (ans == MessageBoxResult.Cancel || (ans == MessageBoxResult.Yes && !Save())) e.Cancel = true;
		}

		// L'outil se lance depuis BizHawk : on rend la main à BizHawk en fermant, sans quoi il
		// reste caché derrière l'emulateur.
		[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		[DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
		/// <summary>
		/// ShowWindow command that restores a minimized window.
		/// </summary>
		const int SW_RESTORE = 9;

		/// <summary>
		/// Only the EmuHawk found in the BizHawk folder is brought forward, restored first if
		/// minimized; a process without a main window is left alone.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Process p = FindEmuHawk();
			if (p == null || p.MainWindowHandle == IntPtr.Zero) return;
			if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, SW_RESTORE);
			SetForegroundWindow(p.MainWindowHandle);
		}

		// --- mémorisation de la console et de la manette ---

		// BizHawk ouvert, qu'on lance depuis le bon dossier ou non (lanceurs du projet).
		static bool EmuHawkRunning()
		{
			// Besides the instance from the BizHawk folder, any EmuHawk whose module path cannot
			// be read counts as running, so the live path is used rather than a disk write.
			if (FindEmuHawk() != null) return true;
			foreach (Process p in Process.GetProcessesByName("EmuHawk"))
			{
				try { _ = p.MainModule.FileName; }
				catch { return true; } // processus d'un autre utilisateur
			}
			return false;
		}

		static Process FindEmuHawk()
		{
			string expected = Path.Combine(Program.BizHawkDir, "EmuHawk.exe");
			foreach (Process p in Process.GetProcessesByName("EmuHawk"))
			{
				// MainModule throws for processes that cannot be inspected, so those are skipped.
				// Paths are compared in full form and without case.
				try { if (String.Equals(Path.GetFullPath(p.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase)) return p; }
				catch { }
			}
			return null;
		}

		/// <summary>
		/// Each line is split at its first '='; lines with no key are skipped, and later keys
		/// overwrite earlier ones. Read errors leave whatever was parsed so far.
		/// </summary>
		Dictionary<string, string> LoadState()
		{
			var d = new Dictionary<string, string>();
			try
			{
				if (File.Exists(_stateFile))
					foreach (string line in File.ReadAllLines(_stateFile))
					{
						int i = line.IndexOf('=');
						if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
					}
			}
			catch { }
			return d;
		}

		void SaveState()
		{
			if (Pad == null) return;
			// Write failures are ignored; only the remembered selection is lost.
			try { File.WriteAllLines(_stateFile, new[] { "console=" + _console.SelectedItem, "manette=" + Pad.Name }); } catch { }
		}

		/// <summary>
		/// The ListBox displays ToString, so these small wrappers supply the visible text for each
		/// row.
		/// </summary>
		sealed class PadItem
		{
			public PadDef Pad;
			public override string ToString() { return Pad.Label; }
		}

		sealed class PlayerItem
		{
			public int Player;
			public override string ToString() { return Labels.Player(Player); }
		}

		sealed class EntryItem
		{
			public Entry Entry;
			public string Text;
			public override string ToString() { return Text; }
		}

		static ListBox NewList(string name)
		{
			var lb = new ListBox { SelectionMode = SelectionMode.Single };
			AutomationProperties.SetName(lb, name);
			// Tab doit quitter la liste (sans quoi le focus n'avance jamais) : on doit alors
			// remettre le focus sur la sélection, faute de quoi il retombe sur l'en-tête.
			KeyboardNavigation.SetTabNavigation(lb, KeyboardNavigationMode.Once);
			// With Once navigation, Tab can land on the list itself or on an unselected item;
			// focus is moved to the selected item so keyboard users stay on the current choice.
			lb.GotKeyboardFocus += delegate (object s, KeyboardFocusChangedEventArgs e)
			{
				if (e.NewFocus == lb || (e.NewFocus is ListBoxItem item && !item.IsSelected)) FocusSelected(lb);
			};
			return lb;
		}

		/// <summary>
		/// Right and bottom margins space out the buttons as the WrapPanel lays them out.
		/// </summary>
		static Button NewButton(string text) { return new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 3, 10, 3) }; }
	}
}
