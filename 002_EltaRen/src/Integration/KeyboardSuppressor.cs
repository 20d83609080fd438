using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EltaRen.Core;
using EltaRen.UI.Html;

namespace EltaRen.Integration
{
    /// <summary>
    /// Low-level keyboard hook: while an MDT text field has focus (<see cref="BridgeApi.IsInputFocused"/>)
    /// and the MDT window — not the game's — is in front, typed keys are kept out of the global key
    /// state the game and other plug-ins poll and are posted straight to the focused MDT control.
    /// Shift/Ctrl/Alt/Win and Alt combinations pass through. Where the hook cannot be set, it logs
    /// and stays off.
    /// </summary>
    internal static class KeyboardSuppressor
    {
        private const int WH_KEYBOARD_LL = 13;
        private const uint WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_QUIT = 0x12;
        private const uint LLKHF_EXTENDED = 0x01, LLKHF_UP = 0x80;

        private delegate IntPtr HookProc(int code, IntPtr wParam, ref KeyInfo info);

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyInfo { public uint Vk, Scan, Flags, Time; public UIntPtr Extra; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Msg { public IntPtr Hwnd; public uint Message; public IntPtr WParam, LParam; public uint Time; public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct GuiThreadInfo { public int Size, Flags; public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret; public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, ref KeyInfo info);
        [DllImport("user32.dll")] private static extern int GetMessage(out Msg msg, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

        private static readonly HookProc _proc = OnKey;
        private static readonly uint _pid = (uint)Process.GetCurrentProcess().Id;
        private static Thread _thread;
        private static uint _threadId;
        private static IntPtr _hook;

        public static void Install()
        {
            if (_thread != null) return;
            _thread = new Thread(Run) { IsBackground = true, Name = "EltaRen KeyboardSuppressor" };
            _thread.Start();
        }

        public static void Uninstall()
        {
            if (_hook != IntPtr.Zero) PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _thread = null;
        }

        private static void Run()
        {
            try
            {
                _threadId = GetCurrentThreadId();
                _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
                if (_hook == IntPtr.Zero)
                {
                    Log.Warn("KeyboardSuppressor: SetWindowsHookEx failed (error " + Marshal.GetLastWin32Error() + ") — typing reaches the game.");
                    return;
                }
                Log.Info("KeyboardSuppressor: keyboard hook installed.");
                while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
                UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
                Log.Info("KeyboardSuppressor: keyboard hook removed.");
            }
            catch (Exception ex)
            {
                Log.Warn("KeyboardSuppressor: unavailable here (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }

        private static IntPtr OnKey(int code, IntPtr wParam, ref KeyInfo k)
        {
            uint msg = (uint)wParam.ToInt64();
            if (code >= 0 && BridgeApi.IsInputFocused && (msg == WM_KEYDOWN || msg == WM_KEYUP) && !IsModifier(k.Vk) && TryMdtFocus(out IntPtr focus))
            {
                bool up = (k.Flags & LLKHF_UP) != 0;
                uint lParam = 1u | (k.Scan << 16) | ((k.Flags & LLKHF_EXTENDED) << 24) | (up ? 0xC0000000u : 0u);
                PostMessage(focus, up ? WM_KEYUP : WM_KEYDOWN, (IntPtr)k.Vk, (IntPtr)unchecked((int)lParam));
                return (IntPtr)1;
            }
            return CallNextHookEx(_hook, code, wParam, ref k);
        }

        private static bool IsModifier(uint vk)
        {
            return (vk >= 0x10 && vk <= 0x12) || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0x14;
        }

        /// <summary>The focused control of the foreground window when that window is ours but not the game's.</summary>
        private static bool TryMdtFocus(out IntPtr focus)
        {
            focus = IntPtr.Zero;
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            uint thread = GetWindowThreadProcessId(fg, out uint pid);
            if (pid != _pid) return false;
            var cls = new StringBuilder(64);
            GetClassName(fg, cls, cls.Capacity);
            if (cls.ToString() == "grcWindow") return false;
            var info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
            focus = GetGUIThreadInfo(thread, ref info) && info.Focus != IntPtr.Zero ? info.Focus : fg;
            return true;
        }
    }
}
