using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ConfigManettesRA {
    // La fenêtre principale : lit la console du jeu courant (ou choisie dans la liste)
    // et affiche ses emplacements de manettes avec les touches actuellement réglées.
    // Le lecteur sélectionne un bouton puis appuie sur Entrée pour choisir la nouvelle
    // touche au clavier, ou pour lui faire prendre la valeur d'un bouton de la manette.
    internal sealed class MainWindow : Window {
        private static readonly string BaseTitle = Lang.T("Configuration des touches", "Controls configuration");

        private readonly Context _ctx = Program.Ctx;
        private readonly ListBox _console = NewList(Lang.T("Console", "Console"));
        private readonly ListBox _level = NewList(Lang.T("Enregistrer pour", "Save for"));
        private readonly ListBox _list = NewList(Lang.T("Boutons", "Buttons"));
        private readonly CheckBox _swapAB = new CheckBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly CheckBox _swapXY = new CheckBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly Button _change = NewButton(Lang.T("_Changer (Entrée)", "_Change (Enter)"));
        private readonly Button _clear = NewButton(Lang.T("_Effacer (Suppr)", "C_lear (Delete)"));
        private readonly Button _default = NewButton(Lang.T("Remettre par _défaut", "Reset to _default"));
        private readonly Button _allDefault = NewButton(Lang.T("_Tout remettre par défaut", "Reset all _to default"));
        private readonly Button _test = NewButton(Lang.T("Essai des touc_hes", "Keys _test"));
        private readonly Button _save = NewButton(Lang.T("E_nregistrer", "_Save"));
        private readonly Button _quit = NewButton(Lang.T("_Quitter", "_Quit"));

        // Un réglage par console (la liste ne verrouille pas ce choix : le lecteur peut
        // changer de console en cours de route). On garde ce qu'il a modifié en passant.
        private readonly Dictionary<string, Model> _models = new Dictionary<string, Model>();
        private Model _model;
        /// <summary>
        /// Set while the console or level lists are being refilled, so that their SelectionChanged
        /// handlers ignore the selections made in code and do not rebuild the model or the button
        /// list partway through.
        /// </summary>
        private bool _filling;

        public MainWindow() {
            Width = 760;
            Height = 720;
            MinWidth = 480;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Stays above the emulator only while a game is running, so the emulator does not
            // cover it.
            Topmost = _ctx.HasGame;

            Grid root = new Grid { Margin = new Thickness(10) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // With a running game, the console comes from that game and the console row is never
            // added. _console then stays empty and unused.
            if (!_ctx.HasGame) AddRow(root, Lang.T("C_onsole :", "C_onsole:"), _console, 110);
            AddRow(root, Lang.T("Enregistrer _pour :", "Save _for:"), _level, 80);
            AddRow(root, Lang.T("_Boutons :", "_Buttons:"), _list, 0);
            AddWide(root, _swapAB);
            AddWide(root, _swapXY);
            AddButtons(root, _change, _clear, _default, _allDefault);
            AddButtons(root, _test, _save, _quit);
            Content = root;

            // The AddedItems check skips the event raised when Items.Clear removes the selection.
            _console.SelectionChanged += (s, e) => { if (!_filling && e.AddedItems.Count > 0) OnConsole(); };
            _level.SelectionChanged += (s, e) => { if (!_filling && e.AddedItems.Count > 0) FillList(_list.SelectedIndex); };
            // Runs on every refill as well, so the Change, Clear and Default buttons follow
            // whether a row is selected.
            _list.SelectionChanged += (s, e) => UpdateButtons();
            _list.PreviewKeyDown += OnListKey;
            _swapAB.Click += (s, e) => OnSwap();
            _swapXY.Click += (s, e) => OnSwap();
            _change.Click += (s, e) => Capture();
            _clear.Click += (s, e) => ClearSelected();
            _default.Click += (s, e) => DefaultSelected();
            _allDefault.Click += (s, e) => DefaultAll();
            // Focus goes back to the selected row after the modal dialog, so the screen reader
            // announces it again.
            _test.Click += (s, e) => { new TestWindow(_model) { Owner = this }.ShowDialog(); FocusSelected(_list); };
            _save.Click += (s, e) => Save();
            _quit.Click += (s, e) => Close();
            // Escape triggers Quit, which goes through Close and the unsaved-changes prompt.
            _quit.IsCancel = true;

            Loaded += OnLoaded;
            // Le premier plan : `Activate()` dans le constructeur agit avant que la fenêtre soit affichée
            // et finit ignoré, ce qui laissait Windows sonner en appuyant sur Échap.
            // La prise du focus clavier attend le rendu, sinon elle est oubliée.
            ContentRendered += (s, e) => { Activate(); Dispatcher.BeginInvoke((Action)FocusStart, DispatcherPriority.Input); };
            // Focus is only taken when none of this window's elements has it, so coming back to
            // the window does not move the user's place.
            Activated += (s, e) => { if (!IsKeyboardFocusWithin) Dispatcher.BeginInvoke((Action)FocusStart, DispatcherPriority.Input); };
            Closing += OnClosing;
        }

        private static void AddRow(Grid grid, string label, ListBox list, double height) {
            int row = grid.RowDefinitions.Count;
            // A height of 0 means the row takes the remaining space; it is used for the button
            // list.
            grid.RowDefinitions.Add(new RowDefinition { Height = height == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(height) });
            Label lab = new Label { Content = label, Target = list, VerticalAlignment = VerticalAlignment.Top };
            // Label → Target ne nomme pas la case : le lecteur d'écran annonçait un nom vide.
            AutomationProperties.SetLabeledBy(list, lab);
            Grid.SetRow(lab, row);
            list.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(list, row);
            Grid.SetColumn(list, 1);
            grid.Children.Add(lab);
            grid.Children.Add(list);
        }

        private static void AddWide(Grid grid, UIElement e) {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, row);
            Grid.SetColumnSpan(e, 2);
            grid.Children.Add(e);
        }

        private static void AddButtons(Grid grid, params Button[] buttons) {
            WrapPanel panel = new WrapPanel();
            foreach (Button b in buttons) panel.Children.Add(b);
            AddWide(grid, panel);
        }

        // ---------- Données ----------

        private void OnLoaded(object sender, RoutedEventArgs e) {
            ScriptKeys scripts = ScriptKeys.Load(_ctx.ScriptsFile);
            if (_ctx.HasGame) {
                _model = GetModel(Program.GameConsole(_ctx), scripts);
                FillLevels(Level.Game);
                FocusSelected(_level);
                return;
            }
            _filling = true;
            // Items are added while _filling is true, so the first item added does not trigger
            // OnConsole before the start console is chosen.
            foreach (ConsoleDef c in Program.AvailableConsoles(_ctx)) _console.Items.Add(new ConsoleItem { Console = c });
            _filling = false;
            // FindIndex returns -1 when no start console is given or none matches; the Math.Max
            // below then falls back to the first console. On an empty list, index 0 selects
            // nothing.
            int start = _console.Items.Cast<ConsoleItem>().ToList().FindIndex(c => Program.StartConsole != null && c.Console.CoreId == Program.StartConsole);
            _console.SelectedIndex = Math.Max(start, 0);
            FocusSelected(_console);
        }

        // Prend le focus clavier une bonne fois, une fois l'affichage fait. Sans ce passage on
        // trouvait des cases prêtes mais sans focus : Suppr ne faisait rien, Entrée non plus.
        private void FocusStart() {
            // The user may already have moved focus before this queued call runs; in that case it
            // is left where it is.
            if (IsKeyboardFocusWithin) return;
            FocusSelected(_ctx.HasGame ? _level : _console);
        }

        private Model GetModel(ConsoleDef c, ScriptKeys scripts) {
            // Models are cached by CoreId, so switching back to a console keeps its unsaved edits.
            // Save and OnClosing look at every cached model, not only the current one.
            if (!_models.TryGetValue(c.CoreId, out Model m)) {
                // The scripts are reloaded from disk when the caller passes null, which OnConsole
                // always does.
                m = new Model(_ctx, c, scripts ?? ScriptKeys.Load(_ctx.ScriptsFile), KeyNames.IsAzerty());
                _models[c.CoreId] = m;
            }
            return m;
        }

        /// <summary>
        /// Falls back to the model's first level when nothing is selected, for example while the
        /// level list is being refilled.
        /// </summary>
        private Level CurrentLevel => (_level.SelectedItem as LevelItem)?.Level ?? _model.Levels.First();
        private string Selected => (_list.SelectedItem as ButtonItem)?.Id;

        // WPF ne met pas le focus clavier sur l'élément sélectionné d'une liste ; force le focus.
        // Étendre la sélection aux lignes d'après (certains lecteurs le font) le déplace
        // pour nous : on le remet sur la ligne voulue. On touche alors à ItemContainerGenerator,
        // encore vide quand la liste vient d'être remplie : on force son rendu.
        private static void FocusSelected(ListBox lb) {
            if (lb.SelectedIndex < 0) { lb.Focus(); return; }
            lb.ScrollIntoView(lb.SelectedItem);
            // The container generator is still empty right after the list is filled; forcing
            // layout here lets ContainerFromIndex return the row instead of null.
            lb.UpdateLayout();
            if (lb.ItemContainerGenerator.ContainerFromIndex(lb.SelectedIndex) is ListBoxItem container) container.Focus();
            else lb.Focus();
        }

        private void OnConsole() {
            ConsoleDef c = (_console.SelectedItem as ConsoleItem)?.Console;
            if (c == null) return;
            // The level chosen for the previous console is carried over. If the new console does
            // not offer it, FillLevels selects the first level.
            Level keep = (_level.SelectedItem as LevelItem)?.Level ?? Level.Game;
            _model = GetModel(c, null);
            FillLevels(keep);
        }

        private void FillLevels(Level select) {
            _filling = true;
            _level.Items.Clear();
            foreach (Level l in _model.Levels) _level.Items.Add(new LevelItem { Level = l, Text = _model.LevelLabel(l) });
            int i = _level.Items.Cast<LevelItem>().ToList().FindIndex(x => x.Level == select);
            _level.SelectedIndex = Math.Max(i, 0);
            // _filling is cleared before FillList, but FillList runs here anyway, so the level's
            // SelectionChanged handler never rebuilds the list a second time.
            _filling = false;
            FillList(0);
        }

        private void FillList(int keepIndex) {
            _list.Items.Clear();
            foreach (ButtonDef b in _model.Console.Buttons) _list.Items.Add(new ButtonItem { Id = b.Id, Text = _model.Describe(b.Id, CurrentLevel) });
            if (_list.Items.Count > 0)
                _list.SelectedIndex = Math.Min(Math.Max(keepIndex, 0), _list.Items.Count - 1);
            UpdateSwap();
            UpdateButtons();
            UpdateTitle();
        }

        // Redessine le bouton en cours après une modification. Sans reprendre le focus,
        // le lecteur serait ramené en haut de la liste par Windows : il ignore ce que
        // le message annonce. Redonner le focus nomme donc sa ligne, puis le message suit.
        private void RefreshSelected(string message = null) {
            int i = _list.SelectedIndex;
            // Clearing the items drops the selection, so the index is read first and restored by
            // FillList.
            FillList(i);
            FocusSelected(_list);
            if (message != null) Speech.Say(message, false);
        }

        private void UpdateSwap() {
            ConsoleDef c = _model.Console;
            bool ab = c.Button("a") != null && c.Button("b") != null;
            bool xy = c.Button("x") != null && c.Button("y") != null;
            _swapAB.Visibility = ab ? Visibility.Visible : Visibility.Collapsed;
            _swapXY.Visibility = xy ? Visibility.Visible : Visibility.Collapsed;
            _swapAB.Content = Lang.T("Inverser ", "Swap ") + c.ButtonLabel("a") + Lang.T(" et ", " and ") + c.ButtonLabel("b") + Lang.T(" sur la manette", " on the controller");
            _swapXY.Content = Lang.T("Inverser ", "Swap ") + c.ButtonLabel("x") + Lang.T(" et ", " and ") + c.ButtonLabel("y") + Lang.T(" sur la manette", " on the controller");
            int f = _model.Swap;
            // Swap is a bit field: bit 1 is A/B and bit 2 is X/Y. A value of 3 checks both boxes.
            // OnSwap builds the same value back.
            _swapAB.IsChecked = (f & 1) != 0;
            _swapXY.IsChecked = (f & 2) != 0;
        }

        private void UpdateButtons() {
            bool any = Selected != null;
            _change.IsEnabled = any;
            _clear.IsEnabled = any;
            _default.IsEnabled = any;
        }

        private void UpdateTitle() {
            string t = BaseTitle + " — " + _model.Console.Label;
            if (_ctx.HasGame) t += " — " + _ctx.ContentName;
            if (_models.Values.Any(m => m.HasChanges)) t += Lang.T(" (non enregistré)", " (not saved)");
            Title = t;
        }

        // ---------- Actions ----------

        // Entrée comme Suppr ne doivent rien faire d'autre sur un bouton indisponible.
        private void OnListKey(object sender, KeyEventArgs e) {
            // Enter and Delete are handled only when the matching button is enabled. Otherwise
            // they pass through to the list.
            if (e.Key == Key.Return && _change.IsEnabled) {
                e.Handled = true;
                Capture();
            } else if (e.Key == Key.Delete && _clear.IsEnabled) {
                e.Handled = true;
                ClearSelected();
            }
        }

        private void Capture() {
            string id = Selected;
            if (id == null) return;
            Level lv = CurrentLevel;
            ConsoleDef c = _model.Console;

            CaptureWindow cap = new CaptureWindow(_ctx, c.ButtonLabel(id), true, true) { Owner = this };
            if (cap.ShowDialog() != true) { FocusSelected(_list); return; }
            string value = cap.Value;

            if (cap.Kind == CaptureKind.Keyboard) {
                // Capturing the key the button already shows is not treated as a conflict. It is
                // only written at the current level when that level does not already hold it, so
                // no change is marked without need.
                if (string.Equals(_model.KeyboardOf(id), value, StringComparison.OrdinalIgnoreCase)) {
                    // Model.KeyOf, BtnOf and AxisOf build the setting names for a button id. The
                    // same id is written under different names per input kind.
                    if (_model.At(lv, Model.KeyOf(id)) != value) _model.Set(lv, Model.KeyOf(id), value);
                    RefreshSelected(KeyNames.Label(value) + Lang.T(" est déjà sur ce bouton.", " is already on this button."));
                    return;
                }
                List<string> others = _model.ButtonsUsingKey(value, id);
                // AskOthers runs before the key warnings, so cancelling there leaves the model
                // untouched. The removal from other buttons is applied only after the warning is
                // also accepted.
                if (!AskOthers(KeyNames.Label(value), others, out bool remove)) { FocusSelected(_list); return; }
                string warn = _model.KeyWarnings(value, id);
                if (warn != null && MessageBox.Show(this, warn + Lang.T("\n\nL'utiliser quand même pour ", "\n\nUse it anyway for ") + c.ButtonLabel(id) + " ?", Lang.T("Touche déjà utilisée", "Key already used"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) { FocusSelected(_list); return; }
                // Other buttons lose the key only at the current level, and only after both
                // dialogs are accepted.
                if (remove) foreach (string o in others) _model.Set(lv, Model.KeyOf(o), "nul");
                _model.Set(lv, Model.KeyOf(id), value);
            } else {
                // Pad captures are stored either as an axis or as a button, so conflicts are
                // looked up and cleared in the matching slot only.
                bool axis = cap.Kind == CaptureKind.PadAxis;
                string label = axis ? KeyNames.PadAxisLabel(value) : KeyNames.PadButtonLabel(value);
                List<string> others = _model.ButtonsUsingPad(value, axis, id);
                if (!AskOthers(label, others, out bool remove)) { FocusSelected(_list); return; }
                if (remove) foreach (string o in others) _model.Set(lv, axis ? Model.AxisOf(o) : Model.BtnOf(o), "nul");
                _model.Set(lv, axis ? Model.AxisOf(id) : Model.BtnOf(id), value);
            }
            RefreshSelected();
        }

        // Vrai si on peut continuer ; `remove` dit s'il faut enlever l'affectation précédente.
        private bool AskOthers(string label, List<string> others, out bool remove) {
            remove = false;
            if (others.Count == 0) return true;
            string names = string.Join(", ", others.Select(_model.Console.ButtonLabel));
            MessageBoxResult r = MessageBox.Show(this,
                label + Lang.T(" sert déjà à : ", " is already used by: ") + names + ".\n\n"
                + Lang.T("Oui : l'enlever de là et l'utiliser ici.\nNon : l'utiliser aux deux endroits.\nAnnuler : ne rien changer.", "Yes: remove it from there and use it here.\nNo: use it in both places.\nCancel: change nothing."),
                Lang.T("Touche déjà utilisée", "Key already used"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
            // None is handled like Cancel, so closing the box without a choice also changes
            // nothing.
            if (r == MessageBoxResult.Cancel || r == MessageBoxResult.None) return false;
            // "No" keeps the key on both buttons and still returns true.
            remove = r == MessageBoxResult.Yes;
            return true;
        }

        private void ClearSelected() {
            string id = Selected;
            if (id == null) return;
            Level lv = CurrentLevel;
            List<string> opts = new List<string> { Lang.T("Clavier : aucune touche", "Keyboard: no key"), Lang.T("Manette : revenir au réglage automatique", "Controller: back to automatic"), Lang.T("Les deux", "Both") };
            ChoiceWindow w = new ChoiceWindow(Lang.T("Effacer quoi pour ", "Clear what for ") + _model.Console.ButtonLabel(id) + " ?", opts) { Owner = this };
            if (w.ShowDialog() != true) { FocusSelected(_list); return; }
            // Choice 0 clears the keyboard only, 1 clears the controller only, and 2 clears both.
            // Clearing the controller resets the button and the axis together.
            if (w.Choice != 1) _model.Set(lv, Model.KeyOf(id), "nul");
            if (w.Choice != 0) { _model.Set(lv, Model.BtnOf(id), "nul"); _model.Set(lv, Model.AxisOf(id), "nul"); }
            RefreshSelected(null);
        }

        private void DefaultSelected() {
            string id = Selected;
            if (id == null) return;
            _model.ResetButton(CurrentLevel, id);
            RefreshSelected();
        }

        // Remet tout le niveau par défaut, après confirmation.
        private void DefaultAll() {
            Level lv = CurrentLevel;
            // The default answer is No, so pressing Enter by mistake resets nothing. The level
            // label is lowercased to fit inside the sentence.
            if (MessageBox.Show(this, Lang.T("Remettre par défaut toutes les touches ", "Reset to default all the keys ") + LowerFirst(_model.LevelLabel(lv)) + " ?", BaseTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) { FocusSelected(_list); return; }
            _model.ResetLevel(lv);
            RefreshSelected();
        }

        private static string LowerFirst(string s) { return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1); }

        private void OnSwap() {
            // The value is rebuilt from both boxes, so changing one box keeps the other's bit.
            int f = (_swapAB.IsChecked == true ? 1 : 0) | (_swapXY.IsChecked == true ? 2 : 0);
            _model.SetSwap(CurrentLevel, f);
            // Refilling re-describes every row, because the swap changes what each button reads.
            FillList(_list.SelectedIndex);
        }

        // Retourne vrai si l'enregistrement a réussi (faux si l'écriture a échoué).
        private bool Save() {
            // Returns true when nothing has changed, so closing the window is not blocked.
            if (!_models.Values.Any(m => m.HasChanges)) { Speech.Say(Lang.T("Rien à enregistrer.", "Nothing to save."), true); return true; }
            try {
                // Every cached model is saved, including consoles that are not shown now. An
                // exception stops the loop, so models after the failing one stay unsaved.
                foreach (Model m in _models.Values) m.Save();
            } catch (Exception ex) {
                MessageBox.Show(this, Lang.T("Enregistrement impossible : ", "Unable to save: ") + ex.Message, BaseTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            UpdateTitle();
            Speech.Say(_ctx.HasGame && _ctx.RetroArchAlive ? Lang.T("Enregistré, les touches sont appliquées au jeu.", "Saved, the keys apply to the game.") : Lang.T("Enregistré.", "Saved."), true);
            return true;
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (!_models.Values.Any(m => m.HasChanges)) return;
            MessageBoxResult r = MessageBox.Show(this, Lang.T("Des changements ne sont pas enregistrés. Les enregistrer avant de quitter ?", "Some changes are not saved. Save them before quitting?"), BaseTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Closing goes ahead on No, and on Yes only when saving succeeded. A failed save keeps
            // the window open with its changes.
            if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !Save())) e.Cancel = true;
        }

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            // RetroArch était inactif quand ceci a été ouvert : on le repasse au premier plan.
            System.Diagnostics.Process p = _ctx.RetroArchProcess();
            // The handle is zero when the process has no main window, and then nothing is brought
            // forward.
            if (p != null && p.MainWindowHandle != IntPtr.Zero) {
                // The value 9 restores the minimized window first; SetForegroundWindow alone would
                // leave it minimized.
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
                SetForegroundWindow(p.MainWindowHandle);
            }
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

        // ---------- Éléments de liste ----------

        private static ListBox NewList(string name) {
            ListBox lb = new ListBox { SelectionMode = SelectionMode.Single };
            AutomationProperties.SetName(lb, name);
            // Tab franchit la liste en un seul endroit. Sans cela, avec « étendre la sélection
            // sur la page », Tab n'atteignait jamais le champ suivant.
            KeyboardNavigation.SetTabNavigation(lb, KeyboardNavigationMode.Once);
            // Tab passe par la liste en un seul endroit, mais d'autres chemins menaient tout
            // de même à la liste avec aucune ligne en focus : Suppr ne faisait alors
            // rien et Windows sonnait. Dès qu'on y revient sans ligne active, on la resélectionne.
            lb.GotKeyboardFocus += (s, e) => {
                // Focus landing on the list itself, or on a row that is not selected, is sent back
                // to the selected row. Focus on the selected row is left alone, so this does not
                // recurse.
                if (ReferenceEquals(e.NewFocus, lb) || (e.NewFocus is ListBoxItem li && !li.IsSelected)) FocusSelected(lb);
            };
            return lb;
        }

        private static Button NewButton(string text) {
            return new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 3, 10, 3) };
        }

        private sealed class ConsoleItem { public ConsoleDef Console; public override string ToString() { return Console.Label; } }
        private sealed class LevelItem { public Level Level; public string Text; public override string ToString() { return Text; } }
        private sealed class ButtonItem { public string Id; public string Text; public override string ToString() { return Text; } }
    }
}
