using System;
using System.Runtime.InteropServices;
using EltaRen.Core;

namespace EltaRen.Integration
{
    /// <summary>
    /// Scroll-Lock-toggle gate used to silence ELS's keyboard input while the laptop MDT holds
    /// real Windows keyboard focus (for text entry) and to turn Scroll Lock back off when the
    /// laptop releases, exits, or crashes.
    ///
    /// Every physical toggle routes through this class's whole-procedure lock.
    /// </summary>
    internal static class ElsScrollLockGate
    {
        /// <summary>
        /// One lock guards the state read, the toggle and _engaged together, so two callers cannot
        /// both see Scroll Lock off and each flip it.
        /// </summary>
        private static readonly object _lock = new object();
        private const byte VK_SCROLL = 0x91;
        private const byte SCAN_SCROLL = 0x46;
        private const uint KEYEVENTF_KEYUP = 0x2;
        private static bool _engaged;

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// GetKeyState reports the state as of this thread's last processed input, so it may lag
        /// just after a Toggle call.
        /// </summary>
        public static bool IsOn()
        {
            // Low-order toggle bit.
            return (GetKeyState(VK_SCROLL) & 0x0001) != 0;
        }

        /// <summary>Called on laptop focus-enter: turn Scroll Lock on so ELS ignores keyboard input.</summary>
        public static void Engage()
        {
            lock (_lock)
            {
                if (_engaged)
                {
                    return; // already engaged — nothing to do
                }
                // Engage compares against the live toggle state, not a remembered one, so a Scroll
                // Lock the user already had on is never flipped off here.
                if (!IsOn())
                {
                    Toggle();
                    Log.Info("ElsScrollLockGate.Engage: Scroll Lock turned ON (ELS keyboard input suppressed).");
                }
                else
                {
                    Log.Info("ElsScrollLockGate.Engage: Scroll Lock was already ON; entering engaged state.");
                }
                _engaged = true;
            }
        }

        /// <summary>Called on laptop focus-exit / F12 / crash: turn Scroll Lock off so ELS input is restored.</summary>
        public static void Release()
        {
            lock (_lock)
            {
                // Release also reads the live state and ignores _engaged, so it turns Scroll Lock
                // off even when Engage never ran or it was on before Engage.
                if (IsOn())
                {
                    Toggle();
                    Log.Info("ElsScrollLockGate.Release: Scroll Lock turned OFF (ELS input restored).");
                }
                else
                {
                    Log.Info("ElsScrollLockGate.Release: Scroll Lock already OFF — no action needed.");
                }
                _engaged = false;
            }
        }

        /// <summary>
        /// Unconditional safety release used in shutdown/crash paths.
        /// </summary>
        public static void ForceRelease()
        {
            lock (_lock)
            {
                if (IsOn())
                {
                    Toggle();
                }
                _engaged = false;
            }
        }

        private static void Toggle()
        {
            try
            {
                // A down event followed by an up event makes one full press, which flips the
                // toggle once; omitting the key-up can leave the key seen as held.
                keybd_event(VK_SCROLL, SCAN_SCROLL, 0u, UIntPtr.Zero);
                keybd_event(VK_SCROLL, SCAN_SCROLL, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Warn("ElsScrollLockGate: Toggle threw — " + ex.Message);
            }
        }
    }
}
