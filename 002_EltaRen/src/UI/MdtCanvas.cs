using System;
using System.Collections.Generic;
using System.Drawing;
using EltaRen.Core;
using EltaRen.UI.Apps;
using EltaRen.UI.Theme;
using Rage;
using RawCanvasUI;
using RawCanvasUI.Elements;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;

namespace EltaRen.UI
{
    /// <summary>
    /// The in-game MDT on a RawCanvasUI canvas (the backend when <see cref="Config.UiMode"/> is
    /// not Html): a desktop with an app launcher on the left and a taskbar, hosting one
    /// <see cref="AppWindow"/> at a time. Main builds it on duty and toggles it on the toggle key.
    /// </summary>
    internal class MdtCanvas : IObserver
    {
        private const int DesktopW = 1280, DesktopH = 720, LauncherW = 180, TaskbarH = 36;

        private readonly Canvas _canvas = new Canvas();
        private readonly IApp[] _apps = { new PedLookupApp() };
        private readonly Dictionary<IObservable, IApp> _launchButtons = new Dictionary<IObservable, IApp>();
        private readonly Dictionary<IApp, AppWindow> _windows = new Dictionary<IApp, AppWindow>();
        private readonly object _sync = new object();
        private RectangleWidget _desktop;
        private Label _clock;
        private Point _origin;
        private AppWindow _activeWindow;
        private IApp _activeApp;
        private int _lastClockMs;

        /// <summary>True while the MDT is shown and has the cursor.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>Builds the desktop (hidden) and starts painting the canvas each frame.</summary>
        public void Initialize()
        {
            var res = Game.Resolution;
            _origin = new Point(Math.Max(0, (res.Width - DesktopW) / 2), Math.Max(0, (res.Height - DesktopH) / 2));

            _desktop = Rect(DesktopW, DesktopH, MdtColors.Panel, 0, 0);
            var launcher = Rect(LauncherW, DesktopH - TaskbarH, MdtColors.Sidebar, 0, 0);
            var taskbar = Rect(DesktopW, TaskbarH, MdtColors.Taskbar, 0, DesktopH - TaskbarH);
            launcher.Add(Text("APPS", 16, 14, 10f, MdtColors.TextMuted));
            int y = 44;
            foreach (var app in _apps)
            {
                var b = new RectangleButton("mdt-app-" + app.DisplayName, LauncherW - 24, 36, app.DisplayName)
                {
                    BackgroundColor = MdtColors.AppButton,
                    BorderColor = MdtColors.Border,
                    BorderWidth = 1f,
                    FontFamily = "Segoe UI",
                    FontSize = 11f,
                    FontColor = MdtColors.TextPrimary
                };
                b.MoveTo(At(12, y));
                b.AddObserver(this);
                launcher.Add(b);
                _launchButtons[b] = app;
                y += 44;
            }
            taskbar.Add(Text("ELTAREN MDT", 16, DesktopH - TaskbarH + 9, 11f, MdtColors.TextAccent));
            _clock = Text("", DesktopW - 80, DesktopH - TaskbarH + 9, 11f, MdtColors.TextPrimary);
            taskbar.Add(_clock);
            _desktop.Add(launcher);
            _desktop.Add(taskbar);
            _desktop.IsVisible = false;

            _canvas.Add(_desktop);
            _canvas.Load(PluginPaths.PluginRoot);
            Log.Info($"MdtCanvas: initialised at {_origin.X},{_origin.Y} ({DesktopW}x{DesktopH}), {_apps.Length} app(s).");
        }

        /// <summary>Stops painting and drops the cursor.</summary>
        public void Shutdown()
        {
            lock (_sync)
            {
                CloseActiveWindow();
                IsOpen = false;
                _canvas.Remove(_desktop);
                _canvas.Unload();
            }
            Log.Info("MdtCanvas: shut down.");
        }

        /// <summary>Game-fiber tick: refreshes the taskbar clock from the game time once a second while open.</summary>
        public void Tick()
        {
            if (!IsOpen || _clock == null) return;
            int now = Environment.TickCount;
            if (now - _lastClockMs < 1000) return;
            _lastClockMs = now;
            _clock.Text = World.TimeOfDay.ToString(@"hh\:mm");
        }

        /// <summary>Shows the MDT and takes the cursor, or closes the active app and hides it.</summary>
        public void Toggle()
        {
            lock (_sync)
            {
                IsOpen = !IsOpen;
                if (!IsOpen) CloseActiveWindow();
                _desktop.IsVisible = IsOpen;
                if (IsOpen) _canvas.Interact();
                else _canvas.StopInteracting();
            }
            _lastClockMs = 0;
            Log.Info("MdtCanvas: " + (IsOpen ? "opened." : "closed."));
        }

        /// <summary>Closes the open app window, if any (its close dot and the MDT toggle call this).</summary>
        public void CloseActiveWindow()
        {
            lock (_sync)
            {
                if (_activeWindow == null) return;
                _activeApp.Close();
                _activeWindow.RemoveFromCanvas(_canvas);
                Log.Info("MdtCanvas: closed " + _activeApp.DisplayName + ".");
                _activeWindow = null;
                _activeApp = null;
            }
        }

        /// <summary>Launcher button clicked: opens its app in its window beside the launcher.</summary>
        public void OnUpdated(IObservable observable)
        {
            if (!_launchButtons.TryGetValue(observable, out var app)) return;
            lock (_sync)
            {
                if (!IsOpen) return;
                CloseActiveWindow();
                // One window per app, made at its first launch: AppWindow only hides on close and cannot be added twice.
                if (_windows.TryGetValue(app, out var w)) w.Show();
                else
                {
                    w = new AppWindow(app.DisplayName, DesktopW - LauncherW - 40, DesktopH - TaskbarH - 40, this);
                    w.AddToCanvas(_canvas, At(LauncherW + 20, 20));
                    _windows[app] = w;
                }
                app.Open(w.Body, _canvas);
                _activeWindow = w;
                _activeApp = app;
            }
            Log.Info("MdtCanvas: opened " + app.DisplayName + ".");
        }

        private Point At(int x, int y) => new Point(_origin.X + x, _origin.Y + y);

        private RectangleWidget Rect(int w, int h, Color color, int x, int y)
        {
            var r = new RectangleWidget(w, h) { BackgroundColor = color };
            r.MoveTo(At(x, y));
            return r;
        }

        private Label Text(string text, int x, int y, float size, Color color)
        {
            var p = At(x, y);
            return new Label(text, p.X, p.Y) { FontFamily = "Segoe UI", FontSize = size, FontColor = color };
        }
    }
}
