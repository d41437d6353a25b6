/*
 * Shows what a pressed key or controller button does in the current configuration, both as text
 * and as speech. Keyboard input comes from raw window messages through a hook added once the
 * native handle exists. The controller is polled by a 30 ms timer through PadCapture. Both paths
 * end in Answer, which shows the text and speaks it over any earlier message. Closing the window
 * stops the timer and disposes the capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ConfigManettesRA {
    // Essai des touches : chaque touche ou bouton de manette pressé dit à quoi il sert dans ce
    // jeu. Échap ferme la fenêtre.
    internal sealed class TestWindow : Window {
        /// <summary>
        /// Win32 key-down messages; keys pressed with Alt, and F10, arrive as WM_SYSKEYDOWN instead
        /// of WM_KEYDOWN, so both are caught.
        /// </summary>
        private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;

        private readonly Model _model;
        private readonly PadCapture _pad;
        /// <summary>
        /// Focusable so that Loaded can give it keyboard focus.
        /// </summary>
        private readonly TextBlock _answer = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Focusable = true };
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };

        public TestWindow(Model model) {
            _model = model;
            Title = Lang.T("Essai des touches", "Keys test");
            Width = 520;
            Height = 260;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            StackPanel root = new StackPanel { Margin = new Thickness(10) };
            root.Children.Add(new TextBlock { Text = Lang.T("Appuyez sur une touche ou un bouton de manette pour savoir à quoi il sert. Échap pour fermer.", "Press a key or a controller button to hear what it does. Escape to close."), TextWrapping = TextWrapping.Wrap });
            root.Children.Add(_answer);
            Content = root;
            Loaded += (s, e) => _answer.Focus();
            // The hook needs the native window handle, which exists only from SourceInitialized
            // on.
            SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(OnMessage);
            _pad = new PadCapture(model.Ctx);
            _timer.Tick += (s, e) => {
                // Poll reports true only when a button or axis was pressed, and axis tells
                // WhatPadDoes how to read value.
                if (_pad.Poll(out bool axis, out string value)) Answer(_model.WhatPadDoes(value, axis));
            };
            _timer.Start();
            Closed += (s, e) => { _timer.Stop(); _pad.Dispose(); };
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            // Any other message returns with handled left false, so WPF still processes it.
            if (msg != WM_KEYDOWN && msg != WM_SYSKEYDOWN) return IntPtr.Zero;
            handled = true;
            long lp = lParam.ToInt64();
            // Bit 30 of lParam is set when the key was already down, so auto-repeat from a held
            // key is answered only once.
            if ((lp & 0x40000000) != 0) return IntPtr.Zero;
            int vk = wParam.ToInt32();
            if (vk == 0x1B) { Close(); return IntPtr.Zero; }
            string name = CaptureWindow.KeyOf(vk, lp);
            // A null name from KeyOf is answered as a key RetroArch cannot name.
            if (name == null) { Answer(Lang.T("Touche inconnue de RetroArch.", "Key unknown to RetroArch.")); return IntPtr.Zero; }
            Answer(_model.WhatKeyDoes(name, HeldModifiers(name)));
            return IntPtr.Zero;
        }

        // Les modificateurs tenus, écrits comme dans touches_scripts.cfg ; une touche de
        // modification pressée seule ne compte pas comme tenue.
        private static string HeldModifiers(string name) {
            ModifierKeys held = Keyboard.Modifiers;
            List<string> mods = new List<string>();
            // Example: Ctrl held while pressing L gives "ctrl", Ctrl and Shift with L give
            // "ctrl+shift", and pressing rctrl alone gives "".
            if ((held & ModifierKeys.Control) != 0 && name != "ctrl" && name != "rctrl") mods.Add("ctrl");
            if ((held & ModifierKeys.Alt) != 0 && name != "alt" && name != "ralt") mods.Add("alt");
            if ((held & ModifierKeys.Shift) != 0 && name != "shift" && name != "rshift") mods.Add("shift");
            return string.Join("+", mods);
        }

        private void Answer(string text) {
            _answer.Text = text;
            // interrupt is true so a quick second press cuts off the previous answer instead of
            // queueing behind it.
            Speech.Say(text, true);
        }
    }
}
