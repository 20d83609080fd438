using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using EltaRen.Core;
using Microsoft.Web.WebView2.Wpf;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// The HTML MDT: a borderless WPF window on its own STA thread holding a WebView2 control that
    /// shows web/index.html under the plug-in folder. When the control's core is ready a
    /// <see cref="BridgeApi"/> is built on it with the window's dispatcher, then the page is loaded.
    /// Windows only (WPF + WebView2).
    /// </summary>
    internal class MdtHtmlHost
    {
        private static readonly string PagePath = Path.Combine(PluginPaths.PluginRoot, "web", "index.html");

        private Thread _uiThread;
        private volatile Dispatcher _dispatcher;
        private Wpf _ui;
        private BridgeApi _bridge;
        private volatile bool _open;
        private int _lastPlaceCheckMs;
        private string _placedFor;

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>True while the MDT window is shown.</summary>
        public bool IsOpen => _open;

        /// <summary>True when the foreground window belongs to this process (the game or the MDT window).</summary>
        public bool IsForegroundOurs
        {
            get
            {
                GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                return pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            }
        }

        /// <summary>Starts the UI thread, builds the (hidden) window and starts the WebView2 core.</summary>
        public void Initialize()
        {
            Exception failure = null;
            _ui = new Wpf();
            using (var ready = new ManualResetEventSlim())
            {
                _uiThread = new Thread(() =>
                {
                    try
                    {
                        _ui.Window = new Window
                        {
                            Title = "EltaRen MDT",
                            WindowStyle = WindowStyle.None,
                            ResizeMode = ResizeMode.NoResize,
                            ShowInTaskbar = false,
                            Topmost = true
                        };
                        // Alt+F4 hides the MDT; only Shutdown (which clears _dispatcher first) really closes it.
                        _ui.Window.Closing += (s, e) => { if (_dispatcher != null) { e.Cancel = true; HideWindow(); } };
                        _ui.Window.Content = _ui.WebView = NewWebView();
                        _dispatcher = _ui.Window.Dispatcher;
                    }
                    catch (Exception ex) { failure = ex; }
                    ready.Set();
                    if (failure == null) Dispatcher.Run();
                })
                { Name = "EltaRen MDT UI", IsBackground = true };
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.Start();
                if (!ready.Wait(15000)) throw new TimeoutException("MdtHtmlHost: UI thread did not start.");
            }
            if (failure != null) throw new InvalidOperationException("MdtHtmlHost: window build failed — " + failure.Message, failure);
            Log.Info("MdtHtmlHost: window built; page " + PagePath);
        }

        /// <summary>Disposes the bridge and the WebView, closes the window and ends the UI thread.</summary>
        public void Shutdown()
        {
            var d = _dispatcher;
            _dispatcher = null;
            _open = false;
            BridgeApi.IsInputFocused = false;
            if (d == null) return;
            try
            {
                d.Invoke(new Action(() =>
                {
                    _bridge?.Dispose();
                    _bridge = null;
                    _ui.WebView?.Dispose();
                    _ui.WebView = null;
                    _ui.Window?.Close();
                    _ui.Window = null;
                }));
                d.InvokeShutdown();
            }
            catch (Exception ex) { Log.Warn("MdtHtmlHost.Shutdown: " + ex.Message); }
            _uiThread?.Join(5000);
            Log.Info("MdtHtmlHost: shut down.");
        }

        /// <summary>Game-fiber tick: while open, re-places the window when the MDT scale/offset settings change.</summary>
        public void Tick()
        {
            if (!_open) return;
            int now = Environment.TickCount;
            if (now - _lastPlaceCheckMs < 500) return;
            _lastPlaceCheckMs = now;
            var s = UserSettingsStore.Snapshot();
            if (PlacementKey(s) != _placedFor) OnUi(Place);
        }

        /// <summary>Shows or hides the MDT window.</summary>
        public void Toggle()
        {
            if (_dispatcher == null) return;
            bool open = !_open;
            _open = open;
            OnUi(open ? (Action)ShowWindow : HideWindow);
        }

        /// <summary>Starts a native drag of the borderless window (the page's title bar asks for it while the mouse is down).</summary>
        public void BeginWindowDrag()
        {
            OnUi(() =>
            {
                if (_ui.Window == null) return;
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(_ui.Window).Handle, 0xA1 /* WM_NCLBUTTONDOWN */, (IntPtr)2 /* HTCAPTION */, IntPtr.Zero);
            });
        }

        private void OnUi(Action a)
        {
            var d = _dispatcher;
            if (d == null) return;
            if (d.CheckAccess()) a();
            else d.BeginInvoke(a);
        }

        private WebView2Control NewWebView()
        {
            var s = UserSettingsStore.Snapshot();
            var wv = new WebView2Control
            {
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(PluginPaths.PluginRoot, "WebView2Data"),
                    AdditionalBrowserArguments = s.MdtSoftwareRendering ? "--disable-gpu" : null
                }
            };
            wv.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                if (!e.IsSuccess)
                {
                    Log.Error("MdtHtmlHost: WebView2 core failed to start.", e.InitializationException);
                    return;
                }
                // The bridge hooks WebMessageReceived before the page can post anything.
                _bridge = new BridgeApi(wv.CoreWebView2, _ui.Window.Dispatcher);
                wv.CoreWebView2.Navigate(new Uri(PagePath).AbsoluteUri);
                Log.Info("MdtHtmlHost: WebView2 ready, bridge attached, page loading.");
            };
            // Completes once the control is in a shown window (the first open).
            _ = wv.EnsureCoreWebView2Async();
            return wv;
        }

        private void ShowWindow()
        {
            if (_ui.Window == null) return;
            if (_bridge != null && _bridge.IsCoreDisposed)
            {
                Log.Warn("MdtHtmlHost: WebView2 core was disposed — rebuilding it.");
                _bridge.Dispose();
                _bridge = null;
                _ui.WebView.Dispose();
                _ui.Window.Content = _ui.WebView = NewWebView();
            }
            Place();
            _ui.Window.Show();
            _ui.Window.Activate();
            Log.Info("MdtHtmlHost: opened.");
        }

        private void HideWindow()
        {
            _open = false;
            // A page closed while a text field had focus never posts the blur.
            BridgeApi.IsInputFocused = false;
            _ui.Window?.Hide();
            Log.Info("MdtHtmlHost: closed.");
        }

        /// <summary>Sizes the window to MdtScale of the primary screen, centred and shifted by the offset fractions.</summary>
        private void Place()
        {
            if (_ui.Window == null) return;
            var s = UserSettingsStore.Snapshot();
            double sw = SystemParameters.PrimaryScreenWidth, sh = SystemParameters.PrimaryScreenHeight;
            _ui.Window.Width = sw * s.MdtScale;
            _ui.Window.Height = sh * s.MdtScale;
            _ui.Window.Left = (sw - _ui.Window.Width) / 2 + s.MdtOffsetXFraction * sw;
            _ui.Window.Top = (sh - _ui.Window.Height) / 2 + s.MdtOffsetYFraction * sh;
            _placedFor = PlacementKey(s);
        }

        /// <summary>The WPF objects, held apart so this class's own fields load without WPF (Main names it in Canvas mode too).</summary>
        private sealed class Wpf
        {
            public Window Window;
            public WebView2Control WebView;
        }

        private static string PlacementKey(UserSettings s) => s.MdtScale + "|" + s.MdtOffsetXFraction + "|" + s.MdtOffsetYFraction;
    }
}
