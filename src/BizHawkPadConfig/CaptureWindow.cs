using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BizHawkPadConfig
{
	// Attend la touche (ou l'axe) à donner à une entrée, lue par le même chemin que BizHawk pour
	// que le jeton soit celui que BizHawk écrit. Échap annule.
	sealed class CaptureWindow : Window
	{
		// Un axe compte quand il s'éloigne de sa position de départ d'au moins cela.
		const int AxisThreshold = 5000;

		readonly bool _axis;
		readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
		readonly Dictionary<string, int> _start = new Dictionary<string, int>();
		InputSource _input;
		bool _done;

		public string Result { get; private set; }

		public CaptureWindow(bool alternateKeyboardLayouts, string label, bool axis)
		{
			_axis = axis;
			string ask = axis ? Lang.T("Bougez l'axe pour ", "Move the axis for ") : Lang.T("Appuyez sur la touche pour ", "Press the key for ");
			Title = ask + label;
			Width = 460;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			var text = new TextBlock { Text = ask + label + Lang.T(". Échap pour annuler.", ". Escape to cancel."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10), Focusable = true };
			Content = text;
			Loaded += delegate { text.Focus(); };
			// BizHawk lit les entrées pour une fenêtre : il lui faut son handle.
			SourceInitialized += delegate
			{
				_input = new InputSource(new WindowInteropHelper(this).Handle, alternateKeyboardLayouts);
				_timer.Start();
			};
			_timer.Tick += delegate { Poll(); };
			PreviewKeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; Finish(null); } };
			Closed += delegate
			{
				_timer.Stop();
				if (_input != null) _input.Dispose();
			};
		}

		void Poll()
		{
			if (_done) return;
			var presses = new List<string>();
			_input.Poll(presses);
			if (presses.Contains("Escape")) { Finish(null); return; }
			if (!_axis)
			{
				if (presses.Count > 0) Finish(presses[0]);
				return;
			}
			// La première position lue d'un axe est sa position de départ.
			foreach (var a in _input.Axes)
				if (!_start.ContainsKey(a.Key)) _start[a.Key] = a.Value;
			string moved = _input.Axes.Where(a => Math.Abs(a.Value - _start[a.Key]) >= AxisThreshold).Select(a => a.Key).FirstOrDefault();
			if (moved != null) Finish(moved);
		}

		// null : annulé.
		void Finish(string result)
		{
			if (_done) return;
			_done = true;
			Result = result;
			DialogResult = result != null;
		}
	}
}
