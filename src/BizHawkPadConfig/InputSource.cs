/*
 * Wraps BizHawk's SDL2 input adapter, which is initialised on the given window handle with a fixed
 * alternate-keyboard-layout setting. Each Poll appends the names of pressed keys and gamepad
 * buttons to the caller's list and records the latest axis values. Dispose shuts the adapter down.
 */
using System;
using System.Collections.Generic;

using BizHawk.Bizware.Input;
using BizHawk.Client.Common;

namespace BizHawkPadConfig
{
	/// <summary>
	/// Entrées du même chemin matériel que BizHawk.
	/// </summary>
	sealed class InputSource : IDisposable
	{
		readonly IHostInputAdapter _adapter;

		public string Description { get { return _adapter.Desc; } }

		public InputSource(IntPtr windowHandle, bool alternateKeyboardLayouts = false)
		{
			_adapter = new SDL2InputAdapter();
			// The callback always returns the value given to the constructor.
			_adapter.SetAlternateKeyboardLayoutEnableCallback(() => alternateKeyboardLayouts);
			_adapter.FirstInitAll(windowHandle);
		}

		/// <summary>Interroge clavier et manettes, puis remplit <paramref name="presses"/>.</summary>
		public void Poll(List<string> presses)
		{
			foreach (var keyEvent in _adapter.ProcessHostKeyboards())
				if (keyEvent.Pressed) presses.Add(DistinctKeyNameOverrides.GetName(keyEvent.Key));

			// Called before ProcessHostGamepads on every poll.
			_adapter.PreprocessHostGamepads();
			// The presses list is only appended to, so the caller clears it between polls. Axis
			// values overwrite the last value per name and persist across polls.
			_adapter.ProcessHostGamepads((name, pressed, type) => { if (pressed) presses.Add(name); }, (name, value) => _axes[name] = value);
		}

		readonly Dictionary<string, int> _axes = new Dictionary<string, int>();

		/// <summary>Positions des axes relevées lors des polls.</summary>
		public IReadOnlyDictionary<string, int> Axes { get { return _axes; } }

		public void Dispose()
		{
			// Errors during shutdown are ignored.
			try { _adapter.DeInitAll(); } catch { }
		}
	}
}
