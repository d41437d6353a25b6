using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ConfigManettesRA {
    internal enum CaptureKind { Keyboard, PadButton, PadAxis }

    // Attend la touche ou le bouton de manette à donner à un bouton de la console.
    // La première entrée reconnue ferme la fenêtre ; Échap l'annule.
    internal sealed class CaptureWindow : Window {
        private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;

        private readonly bool _keyboard;
        private readonly PadCapture _pad;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        private bool _done;

        public string Value { get; private set; }
        public CaptureKind Kind { get; private set; }

        public CaptureWindow(Context ctx, string label, bool keyboard, bool pad) {
            _keyboard = keyboard;
            string ask = keyboard && pad ? Lang.T("Appuyez sur la touche ou le bouton de manette pour ", "Press the key or the controller button for ")
                : keyboard ? Lang.T("Appuyez sur la touche pour ", "Press the key for ")
                : Lang.T("Appuyez sur le bouton de manette pour ", "Press the controller button for ");
            Title = ask + label;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextBlock text = new TextBlock { Text = ask + label + Lang.T(". Échap pour annuler.", ". Escape to cancel."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10), Focusable = true };
            Content = text;
            Loaded += (s, e) => text.Focus();
            // Le message brut de la touche donne son code de touche et son bit étendu, que les
            // événements de WPF ne donnent pas.
            SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(OnMessage);
            if (pad) {
                _pad = new PadCapture(ctx);
                _timer.Tick += (s, e) => {
                    if (_pad.Poll(out bool axis, out string value)) Finish(value, axis ? CaptureKind.PadAxis : CaptureKind.PadButton);
                };
                _timer.Start();
            }
            Closed += (s, e) => { _timer.Stop(); if (_pad != null) _pad.Dispose(); };
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg != WM_KEYDOWN && msg != WM_SYSKEYDOWN) return IntPtr.Zero;
            handled = true;
            long lp = lParam.ToInt64();
            // Bit 30: the key was already down, a repeat of a key held since before.
            if (_done || (lp & 0x40000000) != 0) return IntPtr.Zero;
            int vk = wParam.ToInt32();
            if (vk == 0x1B) {
                _done = true;
                DialogResult = false;
                return IntPtr.Zero;
            }
            if (!_keyboard) return IntPtr.Zero;
            string name = KeyOf(vk, lp);
            if (name != null) Finish(name, CaptureKind.Keyboard);
            return IntPtr.Zero;
        }

        // Le nom RetroArch de la touche d'un message WM_KEYDOWN, ou null.
        internal static string KeyOf(int vk, long lParam) {
            // Bits 16 to 23: the scan code; bit 24: the extended key flag.
            return KeyNames.FromKeyMessage((int)((lParam >> 16) & 0xFF), (lParam & 0x1000000) != 0, vk);
        }

        private void Finish(string value, CaptureKind kind) {
            if (_done) return;
            _done = true;
            Value = value;
            Kind = kind;
            DialogResult = true;
        }
    }
}
