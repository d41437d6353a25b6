/*
 * Shows a question above a single-choice list of options and closes as a dialog. Return with an
 * option selected stores that option's index in Choice and sets DialogResult to true. Escape sets
 * it to false and leaves Choice at -1. The first option starts selected and, once the window has
 * loaded, its list item gets the focus.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ConfigManettesRA {
    // Une question et la liste de ses réponses : Entrée choisit, Échap annule.
    internal sealed class ChoiceWindow : Window {
        private readonly ListBox _list = new ListBox { SelectionMode = SelectionMode.Single, Margin = new Thickness(0, 6, 0, 0) };

        /// <summary>The chosen option's index, once the window closed with true.</summary>
        public int Choice { get; private set; } = -1;

        public ChoiceWindow(string question, List<string> options) {
            Title = question;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            foreach (string o in options) _list.Items.Add(o);
            _list.SelectedIndex = 0;
            AutomationProperties.SetName(_list, question);
            StackPanel root = new StackPanel { Margin = new Thickness(10) };
            root.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
            root.Children.Add(_list);
            Content = root;
            _list.PreviewKeyDown += (s, e) => {
                // With nothing selected, Return falls through both branches and the window stays
                // open.
                if (e.Key == Key.Return && _list.SelectedIndex >= 0) {
                    e.Handled = true;
                    Choice = _list.SelectedIndex;
                    DialogResult = true;
                } else if (e.Key == Key.Escape) {
                    e.Handled = true;
                    DialogResult = false;
                }
            };
            // Le focus va sur la réponse sélectionnée, pour que le lecteur d'écran la lise.
            Loaded += (s, e) => {
                // The layout pass makes the list create its item containers; before it,
                // ContainerFromIndex returns null and only the list itself would get the focus.
                _list.UpdateLayout();
                // Index 0 is the selected option here only because the constructor selected it and
                // nothing changes the selection before Loaded.
                if (_list.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item) item.Focus(); else _list.Focus();
            };
        }
    }
}
