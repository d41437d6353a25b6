/*
 * Captures one controller input from the user, in one of two ways chosen once in the constructor.
 * When a game is running and RetroArch is alive, it writes a request file and then reads key/value
 * results that RetroArch writes back. Otherwise it polls up to four XInput controllers and
 * compares each against a rest snapshot taken when that controller was first seen. Callers
 * construct it, call Poll repeatedly until it returns true, and then dispose it, which removes the
 * request and result files in RetroArch mode.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ConfigManettesRA
{
    internal sealed class PadCapture : IDisposable
    {
        public bool ViaRetroArch
        {
            get { return _viaRetroArch; }
        }

        private readonly Context _ctx;
        private readonly bool _viaRetroArch;

        public PadCapture(Context ctx)
        {
            _ctx = ctx;
            // File mode needs a context, a running game, a request path and a live RetroArch; if
            // any is missing, XInput polling is used.
            _viaRetroArch = ctx != null && ctx.HasGame
                && !string.IsNullOrEmpty(ctx.CaptureRequest) && ctx.RetroArchAlive;

            if (_viaRetroArch)
            {
                // Any stale result is deleted before the request is written, so that Poll cannot
                // return input from an earlier capture.
                TryDelete(ctx.CaptureResult);
                try { File.WriteAllText(ctx.CaptureRequest, "capture"); }
                catch { }
                return;
            }

            for (uint i = 0; i < 4; i++)
            {
                // Records which controllers are connected and their rest state at the start; later
                // input is measured against this.
                _connected[i] = Read(i, out _rest[i]);
            }
        }

        /// <summary>
        /// Minimum change on the 0..32767 scale for an axis to count. A trigger scaled from 0..255
        /// must reach 128 from rest: 128*32767/255 gives 16447, while 127 gives only 16319.
        /// </summary>
        private const int Threshold = 16384;

        /// <summary>
        /// Static flags set after a failed call, so every later Read in the process skips the
        /// missing entry point or library.
        /// </summary>
        private static bool _noEx;
        private static bool _noXInput;

        /// <summary>
        /// Imported by ordinal; if the entry is not found, Read falls back to XInputGetState.
        /// </summary>
        [DllImport("xinput1_4.dll", EntryPoint = "#100")]
        private static extern int XInputGetStateEx(uint user, out XINPUT_STATE state);

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState(uint user, out XINPUT_STATE state);

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint Packet;
            public ushort Buttons;
            public byte LT, RT;
            public short LX, LY, RX, RY;
        }

        private readonly XINPUT_STATE[] _rest = new XINPUT_STATE[4];
        private readonly bool[] _connected = new bool[4];

        public bool Poll(out bool axis, out string value)
        {
            axis = false; value = null;

            if (_viaRetroArch)
            {
                // Each result is consumed, then the request is written again so RetroArch keeps
                // capturing, even when the result holds no value.
                if (!File.Exists(_ctx.CaptureResult)) return false;
                var got = CfgFile.ReadAll(_ctx.CaptureResult);
                TryDelete(_ctx.CaptureResult);
                try { File.WriteAllText(_ctx.CaptureRequest, "capture"); }
                catch { }
                // A result without a non-empty "value" counts as no input, but the request has
                // already been renewed, so capture continues.
                if (!got.TryGetValue("value", out value) || string.IsNullOrEmpty(value)) return false;
                string kind;
                axis = got.TryGetValue("type", out kind) && kind == "axis";
                return true;
            }

            for (uint user = 0; user < 4; user++)
            {
                XINPUT_STATE now;
                if (!Read(user, out now)) { _connected[user] = false; continue; }

                // A controller that appears, or reappears, only has its rest state taken on this
                // poll and reports nothing yet.
                if (!_connected[user])
                {
                    _connected[user] = true;
                    _rest[user] = now;
                    continue;
                }

                XINPUT_STATE rest = _rest[user];

                // Only buttons that went from released to pressed count, and the stored button
                // state is updated so a held button is reported once.
                ushort newly = (ushort)(now.Buttons & ~rest.Buttons);
                _rest[user].Buttons = now.Buttons;

                const ushort hat = 0x0001 | 0x0002 | 0x0004 | 0x0008;
                // The four hat bits are checked before other buttons and reported as h0up, h0down,
                // h0left or h0right, in that order of precedence when several are pressed
                // together.
                if ((newly & hat) != 0)
                {
                    value = (newly & 1) != 0 ? "h0up" : (newly & 2) != 0 ? "h0down" : (newly & 4) != 0 ? "h0left" : "h0right";
                    return true;
                }
                ushort[] bitOrder = {
                        0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200,
                        0x0010, 0x0020, 0x0040, 0x0080, 0x0400 };
                // The reported value is the position in bitOrder of the first newly pressed bit,
                // not the bit itself.
                for (int bit = 0; bit < bitOrder.Length; bit++)
                {
                    if ((newly & bitOrder[bit]) != 0) { value = bit.ToString(); return true; }
                }

                // Triggers are scaled to the stick range, so the same threshold applies to all six
                // axes, indexed 0 to 5.
                int[] axNow = { now.LX, now.LY, now.RX, now.RY, now.LT * 32767 / 255, now.RT * 32767 / 255 };
                int[] axRest = { rest.LX, rest.LY, rest.RX, rest.RY, rest.LT * 32767 / 255, rest.RT * 32767 / 255 };
                for (int i = 0; i < 6; i++)
                {
                    // Axes are compared against the rest snapshot, which is not updated here. The
                    // value is a sign plus the axis index, for example "-1" when axis 1 drops by
                    // at least Threshold.
                    if (Math.Abs(axNow[i] - axRest[i]) >= Threshold)
                    {
                        axis = true;
                        value = (axNow[i] >= axRest[i] ? "+" : "-") + i;
                        return true;
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            if (_viaRetroArch)
            {
                TryDelete(_ctx.CaptureRequest);
                TryDelete(_ctx.CaptureResult);
            }
        }

        private static void TryDelete(string p)
        {
            try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); }
            catch { }
        }

        private static bool Read(uint user, out XINPUT_STATE s)
        {
            s = default(XINPUT_STATE);
            if (_noXInput) return false;
            try
            {
                if (!_noEx)
                {
                    try { return XInputGetStateEx(user, out s) == 0; }
                    catch (EntryPointNotFoundException) { _noEx = true; }
                }
                // Success is a return code of 0; any other code is treated as the controller not
                // being connected.
                return XInputGetState(user, out s) == 0;
            }
            catch (Exception) { _noXInput = true; return false; }
        }
    }
}
