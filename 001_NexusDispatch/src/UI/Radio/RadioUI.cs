using System;
using System.Drawing;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using Rage;
using RAGENativeUI.Common;
using RAGENativeUI.Elements;
using IPT.Common;
using IPT.Common.Handlers;
using NexusDispatch.API;
using NexusDispatch.Audio;
using NexusDispatch.Handlers;
using NexusDispatch.Signal;
using NexusDispatch.UI.Cursor;
using NexusDispatch.Util;

namespace NexusDispatch.UI.Radio
{
    internal static class RadioUI
    {
        private static bool _isRunning;
        private static bool _built;
        // Player-overlay (UI) visibility is separate from the listening window. The user toggles
        // the visuals in/out with F9 without touching _isSpeechRunning.
        private static volatile bool _userToggledOn = false;
        // Brief auto-show window after a transmission ends so the LED + state
        // update is visible. ~1.5 s after _listening flips false.
        private static int _autoShowUntil;
        // Keep the radio visible after on-foot listening releases PTT, so the player can glance
        // at the status/panels and press CH/MENU. Vehicle listening keeps the radio visible
        // through the separate _vehicleSlowShow path below.
        private static bool _listeningOnFoot;
        private const int AutoShowLingerMs = 1500;
        // When ConfigHandler.RadioAutoShowInCar is on and the player is in a vehicle, the radio
        // is shown and holds in view until they exit the car. Edge-detected so a change of this
        // flag drops the user toggle.
        private static bool _vehicleSlowShow;
        private static bool _prevVehicleSlowShow;

        // Change-detection for UI strings recomputed every frame. Only refresh when the underlying
        // source actually changes — otherwise we'd churn UTF-16 string allocs at 60 Hz forever.
        private static string _lastCallsign;
        private static string _targetPlate;

        private static DateTime _dutyStartUtc;
        private static int _activePosX;
        private static int _activePosY;
        private static float _activeScale;
        private static int _activeScaleSrc;

        /// <summary>The configured radio scale, clamped to 25..200 percent as Rebuild uses it.</summary>
        private static int ClampedScale() => Math.Max(25, Math.Min(200, ConfigHandler.RadioScale));

        private static float _renderOffY;
        // Radio body image (radio_body.png from the texture folder), loaded on Start() and dropped on
        // Stop(). When it's missing the body is drawn as a plain dark rectangle.
        private static Texture _bodyTexture;
        private static bool _drawTextureWarned;

        // --- UI elements (rebuilt on layout change) ---
        private static ResRectangle _screen;             // main black LCD inset
        private static ResRectangle _topBar;             // BT 100% + 12:49 row
        private static ResText _topBarText;
        private static ResRectangle _txLed;              // red/green square to the left of BT label
        private static bool _txLedVisible;               // updated from OnListenChange handler
        private static ResRectangle _statusPanel;        // MY_STATUS, e.g. "AVAILABLE"
        private static ResText _statusLabel;
        private static ResText _statusValue;
        private static ResRectangle _channelPanel;       // channel name / "Patrol <callsign>"
        private static ResText _channelAgency;
        private static ResText _channelTalkgroup;
        private static ResRectangle[] _signalBars;       // 4-bar signal indicator
        private static ResText _signalLabel;
        private static ResRectangle _notePanel;          // recent dispatch note (caption-only)
        private static ResText _noteLabel;
        private static ResText[] _noteLines;             // wrapped note lines
        private static ResRectangle _buttonRow;          // bottom row of physical-button hints
        private static ResText _buttonHints;

        private static RectangleF _btnPttRect;
        private static RectangleF _btnChRect;
        private static RectangleF _btnMenuRect;
        private static RectangleF _channelKnobRect;
        private static RectangleF _powerKnobRect;

        // Radio is drawn in pixels, positioned/sized from ConfigHandler.RadioPosX/Y/Scale.
        // These geometry constants describe the 428x1126 radio body image — screen/knob offsets
        // are in that same 428x1126 space.
        private const int BaseWidth = 428;
        private const int BaseHeight = 1126;

        // Knob outlines in body-image space, used for the hover glow.
        private static readonly PointF[] ChannelKnobContour = new PointF[]
        {
            new PointF(231,235), new PointF(234,236), new PointF(237,237), new PointF(244,238), new PointF(247,239), new PointF(249,241), new PointF(249,245),
            new PointF(251,248), new PointF(252,252), new PointF(252,256), new PointF(252,260), new PointF(252,264), new PointF(252,268), new PointF(252,272), new PointF(252,276),
            new PointF(253,279), new PointF(253,283), new PointF(253,287), new PointF(253,291), new PointF(253,295), new PointF(253,299), new PointF(253,303), new PointF(253,307), new PointF(253,311), new PointF(253,315), new PointF(253,319), new PointF(253,323), new PointF(253,327),
            new PointF(254,330), new PointF(256,333), new PointF(258,336), new PointF(260,338), new PointF(262,340), new PointF(264,343), new PointF(267,345), new PointF(269,347), new PointF(272,349), new PointF(276,351), new PointF(279,352),
            new PointF(170,352), new PointF(173,351), new PointF(177,349), new PointF(179,347), new PointF(180,344), new PointF(181,341), new PointF(183,338), new PointF(185,335), new PointF(187,332), new PointF(188,329), new PointF(189,326), new PointF(189,322), new PointF(190,318), new PointF(191,315), new PointF(191,311), new PointF(191,307), new PointF(191,303), new PointF(192,300), new PointF(192,296), new PointF(192,292), new PointF(192,288), new PointF(192,284), new PointF(192,280), new PointF(192,276), new PointF(192,272), new PointF(192,268), new PointF(192,264), new PointF(192,260), new PointF(192,256), new PointF(193,253), new PointF(194,250), new PointF(195,247), new PointF(195,243), new PointF(196,240),
            new PointF(205,237), new PointF(208,236), new PointF(211,235), new PointF(231,235),
        };

        private static readonly PointF[] PowerKnobContour = new PointF[]
        {
            new PointF(330,337), new PointF(330,315), new PointF(331,313), new PointF(332,304), new PointF(336,300), new PointF(340,298), new PointF(344,295), new PointF(348,293), new PointF(352,294), new PointF(356,295), new PointF(360,294), new PointF(364,293), new PointF(368,292), new PointF(372,293), new PointF(376,295), new PointF(380,297), new PointF(384,298), new PointF(388,299), new PointF(392,299), new PointF(396,299), new PointF(400,304), new PointF(404,306),
            new PointF(406,310), new PointF(407,350), new PointF(388,354), new PointF(368,354), new PointF(349,348), new PointF(330,337),
        };
        private const int ScreenInnerX = 85;
        private const int ScreenInnerY = 530;
        private const int ScreenInnerW = 270;
        private const int ScreenInnerH = 455;
        private const int ChannelKnobX = 170;
        private const int ChannelKnobY = 235;
        private const int ChannelKnobW = 109;
        private const int ChannelKnobH = 117;
        private const int PowerKnobX = 326;
        private const int PowerKnobY = 288;
        private const int PowerKnobW = 86;
        private const int PowerKnobH = 78;
        private const int TopBarH = 40;
        private const int StatusPanelH = 80;
        private const int ChannelPanelH = 122;
        private const int NotePanelH = 108;
        private const int ButtonRowH = 48;
        private const int PanelGap = 5;

        /// <summary>Ground-truth count of how many times Rebuild() actually executed. Helps diagnose
        /// "settings window resizes don't push to the radio" reports: if this counter doesn't increment
        /// between two settings saves, the radio isn't being rebuilt — it's drawing the same geometry.</summary>
        private static int _rebuildCount = 0;

        // Slow refresh counter: every 60 frames RefreshState runs regardless of change detection.
        private static int _topBarTick;

        // PreviewMode lets the F8 radio-move panel force the overlay to render even when the
        // speech handler isn't actively listening — so the player sees something to position.
        public static bool PreviewMode { get; set; }

        // Whether the radio overlay is drawn. F9 calls ToggleUserVisibility(), which flips
        // _userToggledOn; the default is OFF (radio hidden) so the player chooses to surface the rig.
        public static bool IsUiVisible
        {
            get
            {
                // With auto-show-in-car off, the radio stays hidden while the player sits in a vehicle.
                if (!PreviewMode && !ConfigHandler.RadioAutoShowInCar && DockController.IsPlayerInVehicleCached)
                    return false;
                return ConfigHandler.EnableRadio
                    && (PreviewMode
                        || _userToggledOn
                        || _listeningOnFoot
                        || _vehicleSlowShow
                        || Environment.TickCount < _autoShowUntil);
            }
        }
        // Toggles the player-overlay flag. Does NOT touch _isSpeechRunning — listening runs in
        // parallel and isn't gated by the visibility flag.
        public static void ToggleUserVisibility()
        {
            _userToggledOn = !_userToggledOn;
            // Closing also ends a pending linger window, otherwise the radio would stay up for up
            // to 1.5 s after F9.
            if (!_userToggledOn) _autoShowUntil = 0; // user toggle-off clears any active auto-show window
            Logging.Debug($"radio toggled {(_userToggledOn ? "OPEN" : "CLOSED")}", nameof(RadioUI));
        }

        // ──────────── Lifecycle ────────────

        public static void Start()
        {
            // Start is idempotent; the guard prevents event handlers from being subscribed twice.
            if (_isRunning) return;
            Logging.Info("starting...", nameof(RadioUI));
            _dutyStartUtc = DateTime.UtcNow;

            // The texture loads before Rebuild so the first drawn frame already has the body image
            // when it exists.
            LoadBodyTexture();
            Rebuild();
            DockController.StartSampler();

            Events.OnListenChange += OnListenChange;
            Events.OnTargetChange += OnTargetChange;
            Signal.SignalMonitor.OnSignalChanged += OnSignalChanged;
            Signal.ChannelHandler.OnChannelChanged += OnChannelChanged;
            Game.RawFrameRender += OnFrameRender;
            _isRunning = true;
        }

        // Loads radio_body.png from the texture folder. When it's missing or can't be loaded, the
        // body falls back to a plain rectangle.
        private static void LoadBodyTexture()
        {
            try
            {
                _bodyTexture = null;
                string path = Path.Combine(ConfigHandler.TexturePath, "radio_body.png");
                if (!File.Exists(path))
                {
                    Logging.Warning($"radio_body.png not found at {path} — falling back to plain rectangle body", nameof(RadioUI));
                    return;
                }
                // A null result is treated the same as a missing file: the body falls back to a
                // rectangle.
                _bodyTexture = Game.CreateTextureFromFile(path);
                if (_bodyTexture == null)
                    Logging.Warning($"CreateTextureFromFile returned null for {path} — falling back to plain rectangle body", nameof(RadioUI));
                else
                    Logging.Info($"body PNG loaded: {path}", nameof(RadioUI));
            }
            catch (Exception ex)
            {
                Logging.Warning($"Texture load threw: {ex.Message} — using fallback rect", nameof(RadioUI));
                _bodyTexture = null;
            }
        }

        public static void Stop()
        {
            if (!_isRunning) return;
            Logging.Info("stopping...", nameof(RadioUI));
            Events.OnListenChange -= OnListenChange;
            Events.OnTargetChange -= OnTargetChange;
            Signal.SignalMonitor.OnSignalChanged -= OnSignalChanged;
            Signal.ChannelHandler.OnChannelChanged -= OnChannelChanged;
            Game.RawFrameRender -= OnFrameRender;
            // Drop every radio hotspot. Prefix sweep guarantees a single
            // Stop() call detaches all of them.
            HitTestRegistry.ClearWithPrefix("radio.");
            DockController.StopSampler();
            DockController.Reset();
            _userToggledOn = false;
            _autoShowUntil = 0;
            _listeningOnFoot = false;
            _vehicleSlowShow = false;
            _prevVehicleSlowShow = false;
            // Clearing _built makes late events and frames no-ops until the next Start rebuilds.
            _built = false;
            _isRunning = false;
            _bodyTexture = null;
        }

        // ──────────── Layout (rebuild all controls) ────────────

        public static void UpdateLayout() => Rebuild();

        private static void Rebuild()
        {
            try
            {
                _rebuildCount++;
                // Every rebuild is load-bearing (it pushes slider changes to the on-screen radio); logging every one
                // was flooding the log at hundreds of lines per save. Sampling every 60th confirms
                // it still fires + visible in the log for telemetry.
                if (_rebuildCount % 60 == 1) Logging.Info($"Rebuild #{_rebuildCount}", nameof(RadioUI));
                _activePosX = ConfigHandler.RadioPosX;
                _activePosY = ConfigHandler.RadioPosY;
                // Scale is clamped to 25..200 percent before use. For example, RadioScale 150
                // gives _activeScale 1.5, and 10 is raised to 25, giving 0.25.
                _activeScaleSrc = ClampedScale();
                _activeScale = _activeScaleSrc / 100f;

                // Panels are laid out inside the body image's screen area, scaled and offset
                // by _activePosX/Y + _activeScale.

                int x = _activePosX + (int)(ScreenInnerX * _activeScale);
                int y = _activePosY + (int)(ScreenInnerY * _activeScale);
                int w = (int)(ScreenInnerW * _activeScale);
                int h = (int)(ScreenInnerH * _activeScale);

                _screen = new ResRectangle(new Point(x, y), new Size(w, h), Color.FromArgb(0xFF, 0x18, 0x1E, 0x28));
                // cy walks down the screen: each panel is placed at cy, then cy advances by its
                // height plus the scaled PanelGap.
                int cy = y;
                int tbH = (int)(TopBarH * _activeScale);
                _topBar = new ResRectangle(new Point(x, cy), new Size(w, tbH), Color.FromArgb(0xFF, 0x16, 0x1C, 0x24));
                _topBarText = new ResText("BT  100%   00:00", new Point(x + 10, cy + (int)(8 * _activeScale)),
                    _activeScale * 0.42f, Color.FromArgb(0xFF, 0xDC, 0xEB, 250), EFont.ChaletLondon, ResText.Alignment.Left)
                { Outline = false };

                // TX LED — top-bar right corner, square red/green indicator. Default red (transmitting).
                // Hidden entirely when idle.
                int ledSize = (int)(10 * _activeScale);
                int ledX = x + w - ledSize - (int)(8 * _activeScale);
                int ledY = cy + (tbH - ledSize) / 2;
                _txLed = new ResRectangle(new Point(ledX, ledY), new Size(ledSize, ledSize), Color.FromArgb(0xFF, 0xE6, 0x28, 0x28));
                _txLedVisible = false;

                // Signal bars: 4-bar indicator. Bars are anchored at the same baseline left of the LED
                // and ascend in height. As signal degrades, bars are dimmed by color — keeping the
                // sizes stable so nothing has to be rebuilt on every level change.
                // See RadioUI.SetSignalLevel for the level→visual mapping.
                int barW = Math.Max(3, (int)(5 * _activeScale));
                int barGap = Math.Max(1, (int)(3 * _activeScale));
                int barsW = barW * 4 + barGap * 3;
                // The bar group ends 8 px (scaled) left of the LED. For example, scale 1 gives 4×5
                // + 3×3 = 29 px of bars.
                int barsX = ledX - (int)(8 * _activeScale) - barsW;
                int barsBaselineY = cy + tbH - (int)(8 * _activeScale);
                _signalBars = new ResRectangle[4];
                for (int i = 0; i < 4; i++)
                {
                    // Heights ascend 8, 12, 16, 20 px at scale 1, each at least 3 px, all standing
                    // on the same baseline.
                    int barH = Math.Max(3, (int)((8 + i * 4) * _activeScale));
                    int barY = barsBaselineY - barH;
                    int barX = barsX + i * (barW + barGap);
                    _signalBars[i] = new ResRectangle(new Point(barX, barY), new Size(barW, barH),
                        Color.FromArgb(0xFF, 0x50, 0xDC, 0x82));
                }
                // With no label, the captions computed in ApplySignalColors are never shown.
                _signalLabel = null; // no caption; the bars alone show the level
                cy += tbH + (int)(PanelGap * _activeScale);

                int sH = (int)(StatusPanelH * _activeScale);
                _statusPanel = new ResRectangle(new Point(x, cy), new Size(w, sH), Color.FromArgb(0xFF, 0xF5, 0xF7, 0xFC));
                _statusLabel = new ResText("MY STATUS", new Point(x + 12, cy + (int)(8 * _activeScale)),
                    _activeScale * 0.40f, Color.FromArgb(0xFF, 0x46, 0x5F, 0x82), EFont.ChaletLondon, ResText.Alignment.Left)
                { Outline = false };
                _statusValue = new ResText("AVAILABLE", new Point(x + 12, cy + (int)(28 * _activeScale)),
                    _activeScale * 0.78f, Color.FromArgb(0xFF, 0x0C, 0x14, 0x1E), EFont.ChaletComprimeCologne, ResText.Alignment.Left)
                { Outline = false };
                cy += sH + (int)(PanelGap * _activeScale);

                int chH = (int)(ChannelPanelH * _activeScale);
                _channelPanel = new ResRectangle(new Point(x, cy), new Size(w, chH), Color.FromArgb(0xFF, 0x24, 0x4E, 0x86));
                _channelAgency = new ResText("LOS SANTOS PD", new Point(x + 12, cy + (int)(10 * _activeScale)),
                    _activeScale * 0.42f, Color.FromArgb(0xFF, 0xD7, 0xE6, 0xFF), EFont.ChaletLondon, ResText.Alignment.Left)
                { Outline = false };
                _channelTalkgroup = new ResText("Patrol —", new Point(x + 12, cy + (int)(32 * _activeScale)),
                    _activeScale * 0.92f, Color.FromArgb(0xFF, 0xFA, 0xFC, 0xFF), EFont.ChaletComprimeCologne, ResText.Alignment.Left)
                { Outline = false };
                cy += chH + (int)(PanelGap * _activeScale);

                // Notes panel: caption + wrapped lines. We size the line count to
                // hold (PanelH - caption band)/lineHeight lines so it doesn't overflow. lineHeight
                // is ~15px at full scale, never below 12px; the count is capped at 6 lines.
                int nH = (int)(NotePanelH * _activeScale);
                int noteCaptionH = (int)(26 * _activeScale);
                int noteLineH = Math.Max(12, (int)(15 * _activeScale));
                // At scale 1: (108 − 26 − 4)/15 = 5 lines. The outer Max keeps at least one line,
                // and the inner Max avoids division by zero.
                int maxLines = Math.Max(1, (nH - noteCaptionH - (int)(4 * _activeScale)) / Math.Max(1, noteLineH));
                if (maxLines > 6) maxLines = 6;
                _notePanel = new ResRectangle(new Point(x, cy), new Size(w, nH), Color.FromArgb(0xFF, 0xF5, 0xF7, 0xFC));
                _noteLabel = new ResText("LAST DISPATCH", new Point(x + 12, cy + (int)(6 * _activeScale)),
                    _activeScale * 0.40f, Color.FromArgb(0xFF, 0x46, 0x5F, 0x82), EFont.ChaletLondon, ResText.Alignment.Left)
                { Outline = false };
                _noteLines = new ResText[maxLines];
                for (int l = 0; l < maxLines; l++)
                    _noteLines[l] = new ResText("", new Point(x + 12, cy + noteCaptionH + l * noteLineH),
                        _activeScale * 0.38f, Color.FromArgb(0xFF, 0x14, 0x1C, 0x28), EFont.ChaletLondon, ResText.Alignment.Left)
                    { Outline = false };
                cy += nH + (int)(PanelGap * _activeScale);

                int rH = (int)(ButtonRowH * _activeScale);
                int rPad = (int)(14 * _activeScale);
                _buttonRow = new ResRectangle(new Point(x + rPad, cy),
                    new Size(w - rPad * 2, rH), Color.FromArgb(0xFF, 0x16, 0x1C, 0x24));
                _buttonHints = new ResText("PTT     CH     MENU",
                    new Point(x + rPad + (int)((w - rPad * 2) * 0.16f), cy + (int)(12 * _activeScale)),
                    _activeScale * 0.45f, Color.FromArgb(0xFF, 0xC8, 0xDC, 0xF0), EFont.ChaletLondon, ResText.Alignment.Left)
                { Outline = false };

                // Body buttons — PTT / CH / MENU split the button row into thirds.
                int btnX = x + rPad;
                int btnW = w - rPad * 2;
                int btnThird = btnW / 3;
                _btnPttRect = new RectangleF(btnX, cy, btnThird, rH);
                _btnChRect = new RectangleF(btnX + btnThird, cy, btnThird, rH);
                // Menu takes the remainder so integer division never leaves a gap. For example,
                // btnW 200 gives PTT 66, CH 66 and MENU 68.
                _btnMenuRect = new RectangleF(btnX + btnThird * 2, cy, btnW - btnThird * 2, rH);
                HitTestRegistry.Register("radio.ptt", _btnPttRect, OnPttButtonClick);
                HitTestRegistry.Register("radio.ch", _btnChRect, OnChButtonClick);
                HitTestRegistry.Register("radio.menu", _btnMenuRect, OnMenuButtonClick);

                _channelKnobRect = new RectangleF(_activePosX + (int)(ChannelKnobX * _activeScale),
                    _activePosY + (int)(ChannelKnobY * _activeScale),
                    (int)(ChannelKnobW * _activeScale),
                    (int)(ChannelKnobH * _activeScale));
                HitTestRegistry.Register("radio.knob.channel", _channelKnobRect, OnChannelKnobClick);

                _powerKnobRect = new RectangleF(_activePosX + (int)(PowerKnobX * _activeScale),
                    _activePosY + (int)(PowerKnobY * _activeScale),
                    (int)(PowerKnobW * _activeScale),
                    (int)(PowerKnobH * _activeScale));
                HitTestRegistry.Register("radio.knob.power", _powerKnobRect, OnPowerKnobClick);

                // _built must be true before RefreshState, because RefreshState returns early
                // otherwise.
                _built = true;
                RefreshState();
            }
            catch (Exception ex)
            {
                Logging.Error($"RadioUI rebuild failed: {ex.Message}", nameof(RadioUI), ex);
                // A failed rebuild leaves _built false, so the frame handler and event handlers
                // all stop touching the partial elements.
                _built = false;
            }
        }

        private static void RefreshState()
        {
            // Every event handler can reach this method, so it must tolerate firing before the
            // first Rebuild.
            if (!_built) return; // panels don't exist yet — rebuild on first show
            try
            {
                DateTime gameNow = SafeGetInGameTime();
                int bat = ComputeBatteryPct();
                // While charging, the label flips to CHG with its own color.
                if (DockController.IsCharging)
                {
                    _topBarText.Caption = $"CHG {bat,3}%   {gameNow:HH:mm}";
                    _topBarText.Color = Color.FromArgb(0xFF, 0x8C, 0xEB, 0x96);
                }
                else
                {
                    _topBarText.Caption = $"BT  {bat,3}%   {gameNow:HH:mm}";
                    _topBarText.Color = Color.FromArgb(0xFF, 0xDC, 0xEB, 0xFA);
                }
                DockController.ChargingTick();

                PlayerStatus ps = PlayerHandler.GetStatus();
                _lastStatus = ps;
                _statusValue.Caption = StatusLabel(ps);
                _statusValue.Color = StatusColor(ps);

                DispatchChannel ch = Signal.ChannelHandler.Active;
                Signal.SignalCalculator.Reading rd = Signal.SignalMonitor.Latest;
                _channelAgency.Caption = ch.DisplayName();
                _channelAgency.Color = Color.FromArgb(0xFF, 0xD7, 0xE6, 0xFF);
                // A jammed signal overrides the target-plate branch. We paint the line
                // red so it's distinct from the normal info-row color.
                if (rd.Jammed)
                {
                    _channelTalkgroup.Caption = "SIGNAL BLOCKED";
                    _channelTalkgroup.Color = Color.FromArgb(0xFF, 0xFF, 110, 110);
                }
                else if (!string.IsNullOrEmpty(_targetPlate))
                {
                    _channelTalkgroup.Caption = $"PLATE {_targetPlate}";
                    _channelTalkgroup.Color = Color.FromArgb(0xFF, 0xFF, 0xE6, 0x50);
                }
                else
                {
                    _channelTalkgroup.Caption = $"Patrol {(string.IsNullOrWhiteSpace(ConfigHandler.Callsign) ? "—" : ConfigHandler.Callsign)}";
                    _channelTalkgroup.Color = Color.FromArgb(0xFF, 0xF5, 0xFA, 0xFF);
                    _lastCallsign = ConfigHandler.Callsign;
                }

                // Notes panel — pull the most recent dispatch notes from DispatchNoteTracker and
                // fill the visible lines. Truncate each line to characters that fit the panel
                // width (estimated from the panel width and text scale). We don't
                // do exact pixel measurement, just a conservative chars-per-scale heuristic.
                if (_noteLines != null)
                {
                    var notes = DispatchNoteTracker.GetRecent(_noteLines.Length);
                    int charBudget = ComputeNoteCharBudget();
                    for (int i = 0; i < _noteLines.Length; i++)
                    {
                        if (i < notes.Count)
                        {
                            var entry = notes[i];
                            // Timestamp prefix in HH:mm of the in-game clock; older notes are
                            // shifted back by their age.
                            string ts;
                            DateTime now = GameClock.Now;
                            ts = now.ToString("HH:mm");
                            // Only entries after the first get an age offset: their age in real
                            // minutes is subtracted from the in-game clock.
                            if (i > 0)
                            {
                                double ageS = (DateTime.UtcNow - entry.TimestampUtc).TotalMinutes;
                                // Render as the captured HH:mm.
                                now = GameClock.Now; now = now.AddMinutes(-ageS);
                                ts = now.ToString("HH:mm");
                            }
                            _noteLines[i].Caption = $"{ts}  {TruncateForPanel(entry.Text, charBudget)}";
                            _noteLines[i].Color = entry.IsFallback ? Color.FromArgb(0xFF, 0x37, 0x46, 0x5F) : Color.FromArgb(0xFF, 0x14, 0x1C, 0x28);
                        }
                        else if (i == 0)
                        {
                            // No notes yet — first slot says so instead of being blank, so the
                            // player knows the panel is alive but idle vs. the mod being stuck.
                            _noteLines[i].Caption = "(no recent traffic)";
                            _noteLines[i].Color = Color.FromArgb(0xFF, 0x5A, 0x64, 0x78);
                        }
                        else
                        {
                            _noteLines[i].Caption = "";
                        }
                    }
                }

                ApplySignalColors(_currentSignalLevel);
            }
            catch (Exception ex) { Logging.Warning($"RadioUI refresh failed: {ex.Message}", nameof(RadioUI)); }
        }

        // [HandleProcessCorruptedStateExceptions] lets this method recover from
        // AccessViolation/corrupted-state exceptions. Without the attribute, they bounce up to
        // Rage's dispatcher and can crash the game thread.
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private static void OnFrameRender(object sender, GraphicsEventArgs e)
        {
            // Exceptions must never leave the RawFrameRender handler; a failed frame is simply
            // skipped.
            try { OnFrameRenderImpl(sender, e); }
            catch (AccessViolationException) { /* swallow — frame skip, recover next tick */ }
            catch (Exception) { /* swallow — never propagate out of frame handler */ }
        }

        private static void OnFrameRenderImpl(object sender, GraphicsEventArgs e)
        {
            if (!_built) return;
            if (!ConfigHandler.EnableRadio) return;
            // PreviewMode (F8 settings) forces the overlay on so the player sees the rig while
            // adjusting the position sliders, even when the radio toggle is off.
            if (!ConfigHandler.ShowRadio && !PreviewMode) return;
            // Skip while the game itself is paused or the dev console is open, so the radio
            // doesn't ride modal screens.
            try { if (Game.IsPaused || Game.Console.IsOpen) return; }
            catch { /* negligible: ignore */ }

            // ---- Per-frame position/scale invalidation check ----
            // Comparing the config values to our cached "active" values is the cheapest
            // way to detect when user moved/resized the radio in the settings menu.
            // When any of them changes, rebuild all elements at the new geometry in one shot.
            if (_activePosX != ConfigHandler.RadioPosX
                || _activePosY != ConfigHandler.RadioPosY
                || _activeScaleSrc != ClampedScale())
            {
                Rebuild();
                return;
            }

            // ---- Tick-driven data refresh ----
            // Refresh when the IPT status or the callsign changed (not while a plate is displayed),
            // plus a forced refresh every 60 frames for the BT/time row.
            if (_targetPlate == null) // skip the GetStatus() poll while the plate is displayed
            {
                if (!IPT.Common.Handlers.PlayerHandler.GetStatus().Equals(_lastStatus)
                           || ConfigHandler.Callsign != _lastCallsign)
                    RefreshState();
            }
            // This forced refresh runs every 60 frames (about 1 s at 60 fps), which keeps the
            // clock and battery moving even when nothing else changes.
            if (++_topBarTick >= 60)
            {
                _topBarTick = 0;
                try { RefreshState(); } catch { }
            }

            int widthPx = (int)(BaseWidth * _activeScale);
            int heightPx = (int)(BaseHeight * _activeScale);

            // Vertical slide offset (docking / drop animation) comes from DockController.
            DockController.Update(_activePosX, _activePosY, widthPx, _activeScale);
            _renderOffY = DockController.RadioDropOffset;

            // Vehicle slow-show: when RadioAutoShowInCar is on and we're sitting still in a vehicle
            // with the radio on the player, the radio holds in view. Any change of this flag drops
            // the "user toggled on" flag.
            _vehicleSlowShow =
                ConfigHandler.RadioAutoShowInCar
                && DockController.IsPlayerInVehicleCached
                && DockController.IsVehicleStillForAutoShow
                && DockController.IsRadioWithPlayer;
            // Edge-detected: the user toggle is cleared only on the frame the slow-show flag
            // flips, not every frame. Without the edge check, a toggle made while seated would be
            // wiped on the next frame.
            if (_vehicleSlowShow != _prevVehicleSlowShow)
            {
                _prevVehicleSlowShow = _vehicleSlowShow;
                _userToggledOn = false;
            }

            // While the radio isn't with the player the body is not drawn.
            if (!DockController.IsRadioWithPlayer) return;

            // Gate the entire per-frame draw on the visibility flag. DockController.Update above
            // runs every frame regardless, since its state needs to advance; the drawing is the
            // per-frame cost — exit before that when the radio is hidden.
            if (!IsUiVisible) return;

            DockController.Draw(e.Graphics, _activePosX, _activePosY, widthPx, _activeScale);

            // Radio body — the PNG when loaded, otherwise (or if drawing it fails) a dark rectangle.
            var bodyRect = new RectangleF(_activePosX, _activePosY + _renderOffY, widthPx, heightPx);
            if (_bodyTexture != null)
            {
                try { e.Graphics.DrawTexture(_bodyTexture, bodyRect); }
                catch (Exception ex)
                {
                    // The failure is logged once per session; later frames just draw the fallback
                    // rectangle.
                    if (!_drawTextureWarned)
                    {
                        Logging.Warning($"DrawTexture failed: {ex.Message} — using rect fallback", nameof(RadioUI));
                        _drawTextureWarned = true;
                    }
                    e.Graphics.DrawRectangle(bodyRect, Color.FromArgb(240, 22, 24, 30));
                }
            }
            else
            {
                e.Graphics.DrawRectangle(bodyRect, Color.FromArgb(240, 22, 24, 30));
            }

            // Power OFF → LCD off: black screen panel, no readings, no buttons. Power button stays clickable.
            if (!RadioPower.IsOn)
            {
                if (_screen != null)
                    e.Graphics.DrawRectangle(
                        new RectangleF(_screen.Position.X, _screen.Position.Y + _renderOffY, _screen.Size.Width, _screen.Size.Height),
                        Color.FromArgb(0xFF, 0x05, 0x06, 0x08));
                // Power button is always clickable, even with screen off, so player can turn it back on.
                if (CursorHandler.IsActive && !DockController.IsDockedOrMoving)
                {
                    Point scPow = CursorHandler.Position;
                    if (_powerKnobRect.Contains(scPow.X, scPow.Y))
                        DrawContourOutline(e.Graphics, PowerKnobContour,
                            _activePosX, _activePosY, _activeScale,
                            Math.Max(2f, 5f * _activeScale), Color.FromArgb(0x6E, 0x5A, 0xA0, 0xE6));
                }
                return;
            }

            DrawR(e, _screen);
            DrawR(e, _topBar);
            DrawT(e, _topBarText);

            // TX LED — red while the player transmits (OnListenChange), green while
            // RxMonitor reports incoming audio. TX wins over RX.
            bool isTx = _txLedVisible;
            // TX takes priority: RX is only considered when the player is not transmitting, so the
            // two colors never fight within a frame.
            bool isRx = !isTx && RxMonitor.IsReceiving;
            // The LED is drawn only while TX or RX is active. _txLed is only used for its
            // geometry.
            if ((isTx || isRx) && _txLed != null)
            {
                // Blink cycle: 2 Hz pulse for both TX and RX. Alpha swings between 90 and 255
                // so the LED never goes fully dark.
                double cyc = Environment.TickCount / 1000.0;
                // Blink alpha runs sin(t·4π), two full cycles per second (2 Hz). 172.5 ± 82.5
                // keeps alpha between 90 and 255, so the LED dims but never disappears.
                int blinkA = (int)(172.5 + 82.5 * Math.Sin(cyc * Math.PI * 4));
                Color c = isTx
                    ? Color.FromArgb(blinkA, 0xE6, 0x28, 0x28)
                    : Color.FromArgb(blinkA, 0x46, 0xE1, 110);
                e.Graphics.DrawRectangle(
                    new RectangleF(_txLed.Position.X, _txLed.Position.Y + _renderOffY, _txLed.Size.Width, _txLed.Size.Height),
                    c);
            }

            DrawR(e, _statusPanel);
            DrawT(e, _statusLabel);
            DrawT(e, _statusValue);

            DrawR(e, _channelPanel);
            DrawT(e, _channelAgency);
            DrawT(e, _channelTalkgroup);
            // Channel-switch flash overlay — light white pulse over the channel panel for ~400 ms
            // after OnChannelChanged fires.
            if (_channelPanel != null && Environment.TickCount < _channelFlashUntil)
                e.Graphics.DrawRectangle(
                    new RectangleF(_channelPanel.Position.X, _channelPanel.Position.Y + _renderOffY,
                        _channelPanel.Size.Width, _channelPanel.Size.Height),
                    Color.FromArgb(70, 255, 255, 255));

            // Signal: 4-bar indicator drawn after the panels so it floats above them. Bars are
            // recolored by ApplySignalColors() from SetSignalLevel.
            if (_signalBars != null)
                for (int i = 0; i < _signalBars.Length; i++) DrawR(e, _signalBars[i]);
            if (_signalLabel != null)
                DrawT(e, _signalLabel);

            DrawR(e, _notePanel);
            DrawT(e, _noteLabel);
            if (_noteLines != null)
                for (int l = 0; l < _noteLines.Length; l++) DrawT(e, _noteLines[l]);

            DrawR(e, _buttonRow);
            DrawT(e, _buttonHints);

            // Hover feedback: blue frame around the body button the cursor is over, and a
            // contour-traced glow around the channel / power knob.
            if (CursorHandler.IsActive && !DockController.IsDockedOrMoving)
            {
                Point sc = CursorHandler.Position;
                Color pttFrame = Color.FromArgb(0x8C, 0x5A, 0xA0, 0xE6);
                Color subtleFrame = Color.FromArgb(0x6E, 0x5A, 0xA0, 0xE6);
                if (_btnPttRect.Contains(sc.X, sc.Y)) e.Graphics.DrawRectangle(_btnPttRect, pttFrame);
                if (_btnChRect.Contains(sc.X, sc.Y)) e.Graphics.DrawRectangle(_btnChRect, pttFrame);
                if (_btnMenuRect.Contains(sc.X, sc.Y)) e.Graphics.DrawRectangle(_btnMenuRect, pttFrame);
                // Channel knob — thin blue outline traced along the knob contour
                // (ChannelKnobContour), not a rectangle. _channelKnobRect is its hit rect.
                if (_channelKnobRect.Contains(sc.X, sc.Y))
                {
                    float btnOutline = Math.Max(2f, 5f * _activeScale);
                    DrawContourOutline(e.Graphics, ChannelKnobContour,
                        _activePosX, _activePosY, _activeScale,
                        btnOutline, subtleFrame);
                }
                // Power button hover — same contour-traced outline as the channel knob.
                if (_powerKnobRect.Contains(sc.X, sc.Y))
                {
                    float btnOutline = Math.Max(2f, 5f * _activeScale);
                    DrawContourOutline(e.Graphics, PowerKnobContour,
                        _activePosX, _activePosY, _activeScale,
                        btnOutline, subtleFrame);
                }
            }
        }

        /// <summary>Strokes a contour (in body-image space) with a line of the given thickness by
        /// drawing filled discs along each segment at a spacing of ~45% of the thickness, and
        /// caps the last point with a final disc.</summary>
        private static void DrawContourOutline(Rage.Graphics g,
            PointF[] contour, float offsetX, float offsetY, float scale,
            float thickness, Color color)
        {
            // A contour needs at least two points to form a segment. Non-positive thickness or
            // scale would draw nothing useful.
            if (g == null || contour == null || contour.Length < 2) return;
            if (thickness <= 0 || scale <= 0) return;
            float radius = thickness * 0.5f;
            // Discs are spaced at 45% of the thickness so they overlap into a solid line. For
            // example, thickness 5 gives radius 2.5 and step 2.25, so a 10 px segment gets 5
            // discs.
            float step = Math.Max(1f, thickness * 0.45f);
            for (int i = 0; i < contour.Length - 1; i++)
            {
                float x0 = offsetX + contour[i].X * scale, y0 = offsetY + contour[i].Y * scale;
                float x1 = offsetX + contour[i + 1].X * scale, y1 = offsetY + contour[i + 1].Y * scale;
                float dx = x1 - x0, dy = y1 - y0;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                int segSteps = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int k = 0; k < segSteps; k++)
                {
                    // t stays below 1 so each segment's end point is left to the next segment. The
                    // final disc after the loop caps the last point.
                    float t = (float)k / segSteps;
                    g.DrawFilledCircle(new Rage.Vector2(x0 + dx * t, y0 + dy * t), radius, color);
                }
            }
            PointF last = contour[contour.Length - 1];
            g.DrawFilledCircle(new Rage.Vector2(offsetX + last.X * scale, offsetY + last.Y * scale), radius, color);
        }

        private static void DrawR(GraphicsEventArgs e, ResRectangle r)
        {
            if (r == null) return;
            e.Graphics.DrawRectangle(
                new RectangleF(r.Position.X, r.Position.Y + _renderOffY, r.Size.Width, r.Size.Height),
                r.Color);
        }

        // Draws a caption with a system font picked from the element's font name: condensed/script
        // names map to Impact, monospace names to Consolas, everything else Segoe UI Semibold.
        private static void DrawT(GraphicsEventArgs e, ResText t)
        {
            // Empty captions are skipped, so a blank note line costs no draw call.
            if (t == null || string.IsNullOrEmpty(t.Caption)) return; // negligible: matches DrawR's null guard
            string fontName = "Segoe UI Semibold";
            try
            {
                if (t.Font != null && !string.IsNullOrEmpty(t.Font.Name))
                {
                    string fn = t.Font.Name.ToLowerInvariant();
                    if (fn.Contains("comprime") || fn.Contains("cologne") || fn.Contains("condensed"))
                        fontName = "Impact";
                    else if (fn.Contains("house") || fn.Contains("script"))
                        fontName = "Impact"; // condensed display face
                    else if (fn.Contains("mono") || fn.Contains("consolas") || fn.Contains("courier"))
                        fontName = "Consolas";
                }
            }
            catch { /* negligible: ignore */ }
            // De-scale: undo the radio scale baked into ResText.Scale, then apply the capped
            // EffectiveTextScale and a 36px base size. Never below 10px.
            float pixelSize = (_activeScale > 0.01f ? t.Scale / _activeScale : t.Scale) * EffectiveTextScale() * 36f;
            if (pixelSize < 10f) pixelSize = 10f;
            // Fill-to-margin width autofit: the text must fit the row without reaching the right
            // edge. Scale the font DOWN (to at most 72%) when it needs more room, then truncate.
            string caption = t.Caption;
            float maxW = MaxTextWidthAt(t.Position.X);
            if (maxW > 8f)
            {
                float measured = MeasureTextWidth(caption, fontName, pixelSize);
                if (measured > maxW)
                {
                    // Shrinking stops at 72% of the computed size, and never below 9 px. For
                    // example, 28 px can only drop to about 20.2 px; anything still too wide is
                    // then truncated.
                    float floor = Math.Max(9f, pixelSize * 0.72f);
                    float fit = pixelSize * (maxW / measured);
                    if (fit < floor) fit = floor;
                    pixelSize = fit;
                    if (MeasureTextWidth(caption, fontName, pixelSize) > maxW)
                        caption = TruncateToWidth(caption, fontName, pixelSize, maxW);
                }
            }
            e.Graphics.DrawText(caption, fontName, pixelSize,
                new PointF(t.Position.X, t.Position.Y + _renderOffY),
                t.Color);
        }

        /// <summary>The draw area a text starting at textX may fill: from its left edge to the
        /// screen's inner right edge minus the standard 8px padding. 0 = unknown (no autofit).</summary>
        private static float MaxTextWidthAt(float textX)
        {
            if (_screen == null) return 0f;
            float pad = 8f * _activeScale;
            // This can be zero or negative for text starting past the right edge. DrawT only
            // autofits when it is over 8 px.
            return _screen.Position.X + _screen.Size.Width - pad - textX;
        }

        /// <summary>Rough pixel width of <paramref name="text"/> rendered at <paramref name="pixelSize"/>.
        /// The advance-per-glyph estimate below is tuned per font family and intentionally errs WIDE:
        /// we'd rather draw slightly smaller text than have anything clip against the screen's inner
        /// right edge.</summary>
        private static float MeasureTextWidth(string text, string fontName, float pixelSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float perChar = 0.56f;                 // Segoe UI Semibold average advance / ems
            if (fontName == "Impact") perChar = 0.50f;
            if (fontName == "Consolas") perChar = 0.60f;
            // Width is length × size × a per-family factor. For example, 10 chars at 20 px in
            // Segoe UI gives 10 × 20 × 0.56 = 112 px.
            return text.Length * pixelSize * perChar;
        }

        /// <summary>Computes a character count that fits maxW, appends an ellipsis when it
        /// has to cut. A too-narrow fit returns the bare ellipsis (never an empty caption).</summary>
        private static string TruncateToWidth(string text, string fontName, float pixelSize, float maxW)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (MeasureTextWidth(text, fontName, pixelSize) <= maxW) return text;
            float perChar = MeasureTextWidth("M", fontName, pixelSize);
            // The per-char width comes from "M", so the count is conservative. Example: maxW 100
            // at 20 px Segoe UI gives 11.2 px per char, so 8 chars; minus 1 for the ellipsis
            // leaves 7.
            int fit = (int)(maxW / perChar) - 1;   // -1: leave room for the ellipsis glyph
            if (fit < 1) return "…";
            // If the "M" estimate allows the whole string, one character is still dropped so an
            // ellipsis is always appended on this path.
            if (fit >= text.Length) fit = text.Length - 1;
            return text.Substring(0, fit).TrimEnd() + "…";
        }

        /// <summary>Text size multiplier for every radio caption. Follows the radio scale at/above
        /// 65%; below that it shrinks more slowly (square-root curve) so captions stay readable
        /// on tiny radios.</summary>
        private static float EffectiveTextScale()
        {
            if (_activeScale >= 0.65f) return _activeScale;
            // Below 0.65 the scale follows a square-root curve. Example: _activeScale 0.25 gives
            // 0.65 × √(0.25/0.65) ≈ 0.40, instead of 0.25.
            return 0.65f * (float)Math.Sqrt(_activeScale / 0.65f);
        }

        // ──────────── Event handlers ────────────

        private static void OnListenChange(bool isListening)
        {
            _txLedVisible = isListening;
            // Latch on-foot listening so the player can glance at the radio readouts and press
            // CH/MENU while talking. Clear the latch as soon as listening ends, then
            // hold the radio through the linger window below.
            bool onFoot = !DockController.IsPlayerInVehicleCached;
            // The latch is set only if listening starts on foot. Starting in a vehicle relies on
            // the vehicle slow-show instead.
            if (isListening && onFoot) _listeningOnFoot = true;
            else if (!isListening && _listeningOnFoot)
            {
                _listeningOnFoot = false;
                // The linger window starts only when an on-foot latch is released, giving 1500 ms
                // of visibility after PTT ends.
                _autoShowUntil = Environment.TickCount + AutoShowLingerMs;
            }
            if (!isListening)
            {
                // Transmission ended — restore the player's own callsign in the info row.
                _targetPlate = null;
                RefreshState();
            }
        }


        // Fires when the target vehicle changes while listening. We latch the plate so the panel
        // can render it; reset on listen-off above. No-op while not listening.
        private static void OnTargetChange(Vehicle vehicle)
        {
            if (!_built) return;
            // Plates are latched only while listening and when ShowTargetPlate is enabled; other
            // target changes are ignored.
            if (SpeechHandler.IsListening && ConfigHandler.ShowTargetPlate
                && vehicle != null && vehicle != default(Vehicle))
            {
                _targetPlate = vehicle.LicensePlate;
                RefreshState();
            }
        }

        // Click on the Push-to-Talk body button. PTT itself is key/controller driven, so the
        // click only unseats a docked radio or logs.
        private static void OnPttButtonClick()
        {
            if (!IsUiVisible || !DockController.IsRadioWithPlayer) return;
            // When docked or moving, any button click only unseats the radio; its normal action is
            // skipped.
            if (DockController.IsDockedOrMoving) { DockController.Unseat(); return; }
            // Power off → PTT does nothing.
            if (!RadioPower.IsOn) return;
            Logging.Debug("PTT button clicked (no-op; PTT is key/controller driven)", nameof(RadioUI));
        }

        // CH press — rotates to the next channel while the radio is visible and powered.
        private static void OnChButtonClick()
        {
            if (!IsUiVisible || !DockController.IsRadioWithPlayer) return;
            if (DockController.IsDockedOrMoving) { DockController.Unseat(); return; }
            if (!RadioPower.IsOn) return; // dead battery — the channel can't be switched
            Signal.ChannelHandler.NextChannel();
            Logging.Info($"CH click → {Signal.ChannelHandler.Active}", nameof(RadioUI));
        }

        // Channel-knob click — same behavior as OnChButtonClick: cycles to the next channel.
        private static void OnChannelKnobClick()
        {
            if (!IsUiVisible || !DockController.IsRadioWithPlayer) return;
            if (DockController.IsDockedOrMoving) { DockController.Unseat(); return; }
            if (!RadioPower.IsOn) return; // dead battery — the channel can't be switched
            Signal.ChannelHandler.NextChannel();
            Logging.Info($"channel knob click → {Signal.ChannelHandler.Active}", nameof(RadioUI));
        }

        // Power button — toggles radio POWER (on→off→on). Settings opens from the MENU button instead.
        private static void OnPowerKnobClick()
        {
            if (!IsUiVisible || !DockController.IsRadioWithPlayer) return;
            if (DockController.IsDockedOrMoving) { DockController.Unseat(); return; }
            // Power ignores RadioPower.IsOn so the radio can always be switched back on.
            RadioPower.Toggle();
        }

        // Menu button — opens the settings menu.
        private static void OnMenuButtonClick()
        {
            if (!IsUiVisible || !DockController.IsRadioWithPlayer) return;
            if (DockController.IsDockedOrMoving) { DockController.Unseat(); return; }
            if (!RadioPower.IsOn) return; // dead battery — settings are unreachable until power returns
            try { SettingsMenuUI.Toggle(); }
            catch (Exception ex) { Logging.Warning($"MENU click → SettingsMenuUI.Toggle threw: {ex.Message}", nameof(RadioUI)); }
        }

        // ================ Signal-loss / channel-switch reactions ====================
        // Radio listens for two events from SignalMonitor and ChannelHandler:
        // 1) OnSignalChanged → re-color the 4 bars without rebuilding the rects.
        // 2) OnChannelChanged → call RefreshState + flash the Channel
        //    panel briefly (0.4 s white overlay) so the player knows the rotation registered.

        private static void OnSignalChanged(Signal.SignalCalculator.Reading r)
        {
            if (!_built) return;
            SetSignalLevel(r.Level);
            RefreshState();
        }

        private static void OnChannelChanged(Signal.DispatchChannel _)
        {
            if (!_built) return;
            _channelFlashUntil = Environment.TickCount + 400;
            RefreshState();
        }

        // ======================= Helpers ====================

        private static PlayerStatus _lastStatus = (PlayerStatus)(-1);
        // In-game clock time for the top bar.
        private static DateTime SafeGetInGameTime()
        {
            return GameClock.Now;
        }
        // Maps the current LSPDFR agency script name to a display name. Three branches:
        // known ID → canon name, unknown ID → uppercase raw, lookup failure → generic "DISPATCH".
        private static string ResolveAgencyDisplay()
        {
            try
            {
                string cur = LSPD_First_Response.Mod.API.Functions.GetCurrentAgencyScriptName();
                if (!string.IsNullOrWhiteSpace(cur))
                {
                    switch (cur.ToLowerInvariant())
                    {
                        case "lspd":  return "LOS SANTOS PD";
                        case "lssd":  return "LS COUNTY SHERIFF";
                        case "sahp":  return "SAN ANDREAS HP";
                        case "noose": return "NOOSE";
                        case "sapr":  return "PARK RANGERS";
                        case "saspa": return "STATE PRISON";
                    }
                    return cur.ToUpperInvariant();
                }
            }
            catch (Exception ex) { Logging.Debug($"ResolveAgencyDisplay threw: {ex.Message}", nameof(RadioUI)); }
            return "DISPATCH";
        }

        // Trim a note to maxLen characters, ending with an ellipsis when cut, so the line
        // never overflows into the next line's row.
        private static string TruncateForPanel(string text, int maxLen)
        {
            if (text == null) return "";
            if (text.Length <= maxLen) return text;
            // maxLen must be at least 1 or Substring throws. The only caller passes
            // ComputeNoteCharBudget, which is at least 8.
            return text.Substring(0, maxLen - 1) + "…";
        }

        // Character budget for the notes panel, scaled with the visible text size so the budget tracks
        // the EffectiveTextScale cap below 65%. Clamped to 8..80 characters.
        private static int ComputeNoteCharBudget()
        {
            // At scale 1: the font is 0.38 × 1 × 36 = 13.68 px and a char is 6.84 px, so 246/6.84
            // = 35 chars; minus the 7-char prefix margin leaves 28.
            float panelInnerWidthPx = 246f * _activeScale; // inner note-text width at full scale
            float noteFontPx = 0.38f * EffectiveTextScale() * 36f;
            if (noteFontPx < 10f) noteFontPx = 10f;
            float charWidthPx = noteFontPx * 0.5f;  // courier-ish advance width
            if (charWidthPx < 1f) charWidthPx = 1f;
            int chars = (int)(panelInnerWidthPx / charWidthPx);
            chars -= 7; // leave room for the "HH:mm  " prefix + ellipsis safety margin
            if (chars < 8) chars = 8;
            // The upper clamp is the 80-character cap. The result is
            // always in 8..80, so TruncateForPanel's maxLen − 1 never goes below 7.
            if (chars > 80) chars = 80;
            return chars;
        }

        // Battery drain (visual-only). Optional freeze (`_frozenBatteryPct >= 0`) holds the
        // displayed value until unfrozen.
        private const double ShiftHours = 8d;
        /// <summary>
        /// −1 means not frozen. Any value of 0 or more is returned as-is by ComputeBatteryPct.
        /// </summary>
        private static int _frozenBatteryPct = -1;
        private static int ComputeBatteryPct()
        {
            if (_frozenBatteryPct >= 0) return _frozenBatteryPct;
            // Hours since duty start drain the battery linearly from 100% to empty over one
            // shift; the 5% floor keeps the radio from reading 0% and looking "dead".
            double age = (DateTime.UtcNow - _dutyStartUtc).TotalHours;
            if (age <= 0) return 100;
            // Linear drain over ShiftHours. For example, 4 h on duty gives 100 − 4/8·100 = 50%.
            // From 7.6 h onward the 5% floor holds.
            double lifePct = 100 - age / ShiftHours * 100.0;
            if (lifePct < 5) lifePct = 5;
            if (lifePct > 100) lifePct = 100;
            return (int)Math.Round(lifePct);
        }

        // Public getter for softkey row's BT% display — same drain math as ComputeBatteryPct.
        public static int CurrentBatteryPct => ComputeBatteryPct();

        // Pin to the requested % (clamped to 5..100). When NOT frozen, shift the
        // _dutyStartUtc anchor so ComputeBatteryPct returns `pct` at the next tick. The drain
        // resumes from that value at the same rate as before.
        public static void SetBatteryPct(int pct)
        {
            if (pct < 5) pct = 5;
            if (pct > 100) pct = 100;
            // While frozen, only the pinned value changes; the anchor stays put until
            // UnfreezeBattery re-anchors it.
            if (_frozenBatteryPct >= 0) { _frozenBatteryPct = pct; return; }
            // This inverts the drain formula. For example, pct 50 gives (100−50)/100 × 8 = 4 h, so
            // the duty start is moved 4 h into the past.
            double currAge = ((100 - pct) / 100.0) * ShiftHours; // hours since duty start so result = `pct`
            _dutyStartUtc = DateTime.UtcNow.AddHours(-currAge);
        }

        // Freeze drain at the player's current %.
        public static void FreezeBattery()
        {
            if (_frozenBatteryPct < 0) _frozenBatteryPct = ComputeBatteryPct();
        }
        public static void UnfreezeBattery()
        {
            if (_frozenBatteryPct < 0) return;
            int last = _frozenBatteryPct;
            _frozenBatteryPct = -1;
            // Re-anchoring through SetBatteryPct makes the drain continue from the frozen value.
            // Only clearing the flag would jump to whatever the old anchor now implies.
            SetBatteryPct(last); // anchor: drain resumes from frozen %, not snaps to 100
        }

        // ---------------- status display/colors ----------------
        // Known IPT PlayerStatus values get fixed labels; anything else falls through to a
        // humanized version of the enum name.
        private static string StatusLabel(PlayerStatus s)
        {
            // The match is on the enum's name string, so a renamed or added IPT value falls to the
            // default humanized label instead of failing.
            switch (s.ToString())
            {
                case "Available": return "AVAILABLE";
                case "Busy": return "BUSY";
                case "Emergency": return "EMERGENCY";
                case "EnRoute": return "EN ROUTE";
                case "Investigating": return "INVESTIGATING";
                case "MealBreak": return "MEAL BREAK";
                case "OnPatrol": return "ON PATROL";
                case "OnScene": return "ON SCENE";
                case "OutOfService": return "OUT OF SERVICE";
                case "Pursuit": return "IN PURSUIT";
                case "ReturnToStation": return "RETURN TO STATION";
                case "TrafficStop": return "TRAFFIC STOP";
                default: return CamelToSpacedUpper(s.ToString());
            }
        }

        // Returns the bold status color: green = available to dispatch (AVAILABLE, ON PATROL),
        // blue = engaged / occupied (EN ROUTE, ON SCENE, TRAFFIC STOP, INVESTIGATING),
        // orange = in pursuit,
        // red = EMERGENCY,
        // amber = BUSY,
        // slate = everything else (OUT_OF_SERVICE / RETURN_TO_STATION / unknown).
        private static Color StatusColor(PlayerStatus s)
        {
            switch (s.ToString())
            {
                case "Available":
                case "OnPatrol":
                    return Color.FromArgb(0xFF, 0x1E, 0x8C, 0x3C);
                case "EnRoute":
                case "OnScene":
                case "TrafficStop":
                case "Investigating":
                    return Color.FromArgb(0xFF, 0x1E, 0x5A, 0xB4);
                case "Pursuit":
                    return Color.FromArgb(0xFF, 0xC8, 0x64, 0x14);
                case "Emergency":
                    return Color.FromArgb(0xFF, 0xC8, 0x23, 0x23);
                case "Busy":
                    return Color.FromArgb(0xFF, 0xA5, 0x69, 0x19);
                case "OutOfService":
                case "ReturnToStation":
                default:
                    return Color.FromArgb(0xFF, 0x28, 0x37, 0x4B);
            }
        }

        private static string CamelToSpacedUpper(string camel)
        {
            if (string.IsNullOrEmpty(camel)) return "";
            var sb = new System.Text.StringBuilder(camel.Length + 4);
            for (int i = 0; i < camel.Length; i++)
            {
                char c = camel[i];
                // A space is inserted only at a lower-to-upper boundary, so "OutOfService" becomes
                // "OUT OF SERVICE", while runs of capitals such as "ABCd" stay unsplit.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(camel[i - 1]))
                    sb.Append(' ');
                sb.Append(char.ToUpper(c));
            }
            return sb.ToString();
        }

        // ============ BODY: colors / helpers ============

        private static readonly Color SigGreen = Color.FromArgb(0xFF, 0x50, 0xDC, 0x82);
        private static readonly Color SigYellow = Color.FromArgb(0xFF, 0xF0, 0xC8, 0x3C);
        private static readonly Color SigRed = Color.FromArgb(0xFF, 0xE6, 0x46, 0x46);
        private static readonly Color SigDim = Color.FromArgb(0x3C, 0xC8, 0xC8, 0xDC);

        private static int _currentSignalLevel = 4;

        // Tick until which the channel-switch flash is drawn.
        private static int _channelFlashUntil;

        public static void SetSignalLevel(int level)
        {
            // The level is clamped to 0..4 to match the four bars.
            _currentSignalLevel = Math.Max(0, Math.Min(4, level));
            ApplySignalColors(_currentSignalLevel);
        }

        private static void ApplySignalColors(int level)
        {
            if (_signalBars == null) return;
            // The level is clamped again because RefreshState passes the stored level directly.
            level = Math.Max(0, Math.Min(4, level));
            // Level → (bar color, caption, caption color). The first `level` bars are filled,
            // the rest dimmed; the caption only shows when a signal label exists.
            Color barsFill;
            string caption;
            Color captionColor;
            if (level >= 3) { barsFill = SigGreen; caption = "Signal"; captionColor = Color.FromArgb(0xFF, 0xB4, 0xE6, 0xB4); }
            else if (level == 2) { barsFill = SigYellow; caption = "Weak"; captionColor = Color.FromArgb(0xFF, 0xF0, 0xC8, 0x50); }
            else if (level == 1) { barsFill = SigYellow; caption = "Poor"; captionColor = Color.FromArgb(0xFF, 0xF0, 0xC8, 0x50); }
            else { barsFill = SigRed; caption = "NO SIGNAL"; captionColor = Color.FromArgb(0xFF, 0xE6, 0x5A, 0x5A); }
            for (int i = 0; i < _signalBars.Length; i++)
                _signalBars[i].Color = (i < level) ? barsFill : SigDim;
            if (_signalLabel != null) { _signalLabel.Caption = caption; _signalLabel.Color = captionColor; }
        }
    }
}
