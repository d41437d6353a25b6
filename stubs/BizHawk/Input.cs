// Stand-in for BizHawk's BizHawk.Bizware.Input (BizHawk is the host program, not served by any
// registry): the members that InputSource calls. The adapter reports no keyboard and no
// controller.
using System;
using System.Collections.Generic;
using BizHawk.Client.Common;

namespace BizHawk.Bizware.Input
{
	public enum HostKey
	{
		Unknown
	}

	public struct KeyEvent
	{
		public HostKey Key;
		public bool Pressed;
	}

	public interface IHostInputAdapter
	{
		string Desc { get; }
		void SetAlternateKeyboardLayoutEnableCallback(Func<bool> getHandleAlternateKeyboardLayouts);
		void FirstInitAll(IntPtr mainFormHandle);
		IEnumerable<KeyEvent> ProcessHostKeyboards();
		void PreprocessHostGamepads();
		void ProcessHostGamepads(Action<string, bool, HostInputType> handleButton, Action<string, int> handleAxis);
		void DeInitAll();
	}

	public sealed class SDL2InputAdapter : IHostInputAdapter
	{
		public string Desc { get { return "SDL2 (stand-in: no keyboard, no controller)"; } }
		public void SetAlternateKeyboardLayoutEnableCallback(Func<bool> getHandleAlternateKeyboardLayouts) { }
		public void FirstInitAll(IntPtr mainFormHandle) { }
		public IEnumerable<KeyEvent> ProcessHostKeyboards() { return new KeyEvent[0]; }
		public void PreprocessHostGamepads() { }
		public void ProcessHostGamepads(Action<string, bool, HostInputType> handleButton, Action<string, int> handleAxis) { }
		public void DeInitAll() { }
	}

	public static class DistinctKeyNameOverrides
	{
		/// <summary>
		/// Here every key gives its enum name as is; BizHawk's own class swaps in distinct names
		/// for some keys.
		/// </summary>
		public static string GetName(HostKey key) { return key.ToString(); }
	}
}
