using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EltaRen.Core;

namespace EltaRen.Integration.Overlay
{
    /// <summary>
    /// Native overlay over the game window: a small borderless, click-through, never-activated
    /// topmost window that covers the headshot capture rect (bottom centre of the game's client
    /// area) while <see cref="GtaWgcCapture"/> is capturing, so the sprite drawn for the capture
    /// stays hidden from the player. It also holds the game window the capture reads.
    /// <see cref="Start"/> throws when the game window cannot be found.
    /// </summary>
    internal static class OverlayController
    {
        private const string GameWindowClass = "grcWindow";
        private const float CenterX = 0.5f, CenterY = 0.96f, WidthFrac = 48f / 1920f, HeightFrac = 48f / 1080f;
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref Point point);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);

        private static Thread _thread;
        private static OverlayForm _form;

        /// <summary>The game's top-level window; zero while stopped.</summary>
        internal static IntPtr GameWindow { get; private set; }

        public static void Start()
        {
            if (_thread != null) return;
            IntPtr hwnd = FindWindow(GameWindowClass, null);
            if (hwnd == IntPtr.Zero) throw new InvalidOperationException("game window (" + GameWindowClass + ") not found");
            GameWindow = hwnd;
            _thread = new Thread(() =>
            {
                try { Application.Run(_form = new OverlayForm()); }
                catch (Exception ex) { Log.Warn("OverlayController: overlay window failed — " + ex.Message); }
            }) { IsBackground = true, Name = "EltaRen Overlay" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            Log.Info("OverlayController: started over game window 0x" + hwnd.ToInt64().ToString("X") + ".");
        }

        public static void Stop()
        {
            var form = _form;
            _form = null;
            _thread = null;
            GameWindow = IntPtr.Zero;
            if (form == null) return;
            try { form.BeginInvoke(new Action(form.Close)); }
            catch (InvalidOperationException) { }
        }

        private sealed class OverlayForm : Form
        {
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 15 };

            public OverlayForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.FromArgb(25, 28, 38);
                _timer.Tick += (s, e) => Follow();
                _timer.Start();
            }

            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
                    return cp;
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                SetLayeredWindowAttributes(Handle, 0, 255, 2);
            }

            protected override void SetVisibleCore(bool value)
            {
                base.SetVisibleCore(value && GtaWgcCapture.InUse);
            }

            /// <summary>Shown over the capture rect while a capture runs, hidden otherwise.</summary>
            private void Follow()
            {
                IntPtr gw = GameWindow;
                if (gw == IntPtr.Zero || !GtaWgcCapture.InUse || !GetClientRect(gw, out Rect rc))
                {
                    if (Visible) Hide();
                    return;
                }
                var origin = new Point(0, 0);
                ClientToScreen(gw, ref origin);
                int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
                Bounds = new Rectangle(origin.X + (int)Math.Round((CenterX - WidthFrac / 2f) * w), origin.Y + (int)Math.Round((CenterY - HeightFrac / 2f) * h),
                    Math.Max(1, (int)Math.Round(WidthFrac * w)), Math.Max(1, (int)Math.Round(HeightFrac * h)));
                if (!Visible) Show();
            }
        }
    }
}
