using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace BizHawkPadConfig
{
	// Une question et la liste de ses réponses : Entrée choisit, Échap annule.
	sealed class ChoiceWindow : Window
	{
		readonly ListBox _list = new ListBox { SelectionMode = SelectionMode.Single, Margin = new Thickness(0, 6, 0, 0) };

		/// <summary>L'indice de la réponse choisie, une fois la fenêtre fermée avec true.</summary>
		public int Choice { get; private set; } = -1;

		public ChoiceWindow(string question, List<string> choices)
		{
			Title = question;
			Width = 460;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			foreach (string c in choices) _list.Items.Add(c);
			_list.SelectedIndex = 0;
			AutomationProperties.SetName(_list, question);
			var root = new StackPanel { Margin = new Thickness(10) };
			root.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
			root.Children.Add(_list);
			Content = root;
			_list.PreviewKeyDown += delegate (object s, KeyEventArgs e)
			{
				if (e.Key == Key.Return && _list.SelectedIndex >= 0)
				{
					e.Handled = true;
					Choice = _list.SelectedIndex;
					DialogResult = true;
				}
				else if (e.Key == Key.Escape)
				{
					e.Handled = true;
					DialogResult = false;
				}
			};
			// Le focus va sur la réponse sélectionnée, pour que le lecteur d'écran la lise.
			Loaded += delegate
			{
				_list.UpdateLayout();
				var item = _list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
				if (item != null) item.Focus(); else _list.Focus();
			};
		}
	}
}
