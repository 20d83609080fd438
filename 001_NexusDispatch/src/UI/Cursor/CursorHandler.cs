using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Security;
using Rage;
using Rage.Native;
using System.Windows.Forms;

using NexusDispatch.Util;

namespace NexusDispatch.UI.Cursor
{
    /// <summary>
    /// Mouse-cursor state machine. Enables an on-screen cursor while the player
    /// is holding NumPad9 in-game. Left-clicks are passed to HitTestRegistry
    /// at the current cursor position.
    /// The key can be overridden from the plugin configuration.
    /// </summary>
    /// <remarks>
    /// The loop is driven by a GameFiber that posts each tick to the game thread.
    /// Drawing happens in a RawFrameRender hook.
    /// </remarks>
    internal static class CursorHandler
    {
        /// <summary>
        /// Current control-state machine. The cursor only appears when the
        /// player has deliberately opened it; once it's open it is closed by an
        /// explicit toggle key press or a right-click.
        /// </summary>
        private enum LatchState
        {
            /// <summary>Cursor not visible. No new trigger pending.</summary>
            Off,

            /// <summary>
            /// Toggle key went down; waiting to see whether it's still held
            /// past <see cref="HoldToActivateMs"/> (hold = activate) or released
            /// first (tap = toggle the radio itself).
            /// </summary>
            WaitingForHold,

            /// <summary>
            /// Cursor is visible and LATCHED. A toggle-key tap or a right-click
            /// closes it.
            /// </summary>
            On
        }

        /// <summary>Pressed for longer than this counts as "hold the cursor on".</summary>
        public static int HoldToActivateMs { get; set; } = 500;

        /// <summary>
        /// The key that opens/closes the cursor.
        /// Defaults to NumPad9 but is overridden from the configuration when set.
        /// </summary>
        public static Keys ToggleKey { get; set; } = Keys.NumPad9;

        private static volatile bool _shouldRun;
        private static GameFiber _fiber;
        private static bool _eventBound;
        private static long _keyPressedAtMs;
        private static bool _prevKeyHeld;
        /// <summary>
        /// Current state in the control-state machine. The cursor only appears
        /// when the player has deliberately opened it — once open, it stays
        /// open until they deliberately close it.
        /// </summary>
        private static LatchState _state = LatchState.Off;
        private static volatile bool _isActive;

        private static float _screenW = 1920f;
        private static float _screenH = 1080f;

        // ---- Live mouse position ---------------------------------------
        private static System.Drawing.Point _position;

        /// <summary>Read-only view of the current cursor position in pixels.</summary>
        public static System.Drawing.Point Position
        {
            get { return _position; }
            private set { _position = value; }
        }

        /// <summary>True while the cursor is latched on.</summary>
        public static bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Reads the current render resolution and uses it to map the normalized
        /// cursor position to pixels. Logs a line whenever the resolution changes.
        /// Called on Start() and each time the cursor latches on.
        /// </summary>
        private static void RefreshScreenSize()
        {
            try
            {
                System.Drawing.Size r = Rage.Game.Resolution;
                // A zero or negative size is ignored, so the last good size stays (1920x1080 until
                // a real read succeeds).
                if (r.Width > 0 && r.Height > 0)
                {
                    if ((int)_screenW != r.Width || (int)_screenH != r.Height)
                        Logging.Debug($"cursor mapping resolution → {r.Width}x{r.Height}", "CursorHandler");
                    _screenW = r.Width;
                    _screenH = r.Height;
                }
            }
            catch
            {
                // Resolution may not be readable. Keep whatever we
                // had before rather than reverting to the hard-coded default.
            }
        }

        /// <summary>
        /// The cursor texture (the user's cursor.png), or null to fall back to
        /// the procedural dot+ring. Loaded on Start() and dropped on Stop().
        /// </summary>
        private static Texture _cursorTexture;
        /// <summary>Cursor draw size in screen pixels.</summary>
        private const float CURSOR_W = 18f;
        private const float CURSOR_H = 27f;
        private const int CURSOR_R = 8;

        // ── Start / Stop ────────────────────────────────────────────────

        /// <summary>
        /// Spin up the cursor fiber + RawFrameRender hook.
        /// Idempotent — calling twice does nothing on the second call.
        /// </summary>
        public static void Start()
        {
            // _shouldRun doubles as the running flag, so Start is a no-op until Stop clears it.
            if (_shouldRun)
            {
                return; // already running
            }

            _shouldRun = true;

            // Apply user-configured key if set
            try
            {
                // Keys.None means no key is configured, so the current ToggleKey, NumPad9 unless
                // changed, is kept.
                if (Handlers.ConfigHandler.RadioToggleKey != Keys.None)
                    ToggleKey = Handlers.ConfigHandler.RadioToggleKey;
            }
            catch
            {
                // ignore
            }

            // Load the cursor texture (the user's cursor.png). If the png is
            // missing, the dot remains as a fallback (see OnFrameRender).
            LoadCursorTexture();
            // Snap the render size before the fiber starts, not just per-toggle,
            // so the load log shows which resolution the mapping is built on.
            RefreshScreenSize();

            // Drive the cursor loop from a GameFiber. We separately hook
            // RawFrameRender to draw.
            _fiber = GameFiber.StartNew(RunLoop, "nexusdispatch-cursor");

            // _eventBound guards against adding OnFrameRender a second time across Start/Stop
            // cycles, because each subscription would draw the cursor again.
            if (!_eventBound)
            {
                Game.RawFrameRender += OnFrameRender;
                _eventBound = true;
            }

            Logging.Info($"started — hold {ToggleKey} to use cursor", "CursorHandler");
        }

        /// <summary>
        /// Load the cursor texture from <c>cursor.png</c> in the configured
        /// texture folder. The procedural dot is only a fallback if the png is
        /// missing or can't be loaded.
        /// </summary>
        private static void LoadCursorTexture()
        {
            try
            {
                _cursorTexture = null;
                // Use Path.Combine rather than a hand-typed "\\" separator —
                // the texture folder comes from the configuration.
                string path = System.IO.Path.Combine(Handlers.ConfigHandler.TexturePath, "cursor.png");
                if (!System.IO.File.Exists(path))
                {
                    Logging.Warning("cursor.png not found at " + path + " — using dot cursor",
                        "CursorHandler");
                    return;
                }
                _cursorTexture = Game.CreateTextureFromFile(path);
                if (_cursorTexture == null)
                {
                    Logging.Warning("CreateTextureFromFile returned null for cursor.png — using dot cursor",
                        "CursorHandler");
                }
            }
            catch (System.Exception ex)
            {
                Logging.Warning("cursor texture load threw: " + ex.Message + " — using dot cursor",
                    "CursorHandler");
                _cursorTexture = null;
            }
        }

        /// <summary>
        /// Stop the cursor loop, unhook the frame-render event and reset all
        /// cursor state.
        /// </summary>
        public static void Stop()
        {
            // Clearing this ends RunLoop at its next check. The fiber is not aborted, so one more
            // posted Tick may still run after the reset below.
            _shouldRun = false;

            if (_eventBound)
            {
                try
                {
                    Game.RawFrameRender -= OnFrameRender;
                }
                catch
                {
                    // ignore — Rage's hook can be stale during teardown
                }

                _eventBound = false;
            }

            _isActive = false;
            _lmbDown = false;
            _wasLmbDown = false;
            _rmbDown = false;
            _wasRmbDown = false;
            _state = LatchState.Off;
            _prevKeyHeld = false;

            // Drop the cursor texture.
            _cursorTexture = null;
            _fiber = null;

            Logging.Info("stopped", "CursorHandler");
        }

        /// <summary>
        /// Per-fiber main loop. Posts one <see cref="Tick"/> to the game thread
        /// per iteration until Stop() is called.
        /// </summary>
        private static void RunLoop()
        {
            while (_shouldRun)
            {
                GameThread.Post(new Action(() =>
                {
                    try
                    {
                        Tick();
                    }
                    catch (Exception ex)
                    {
                        Logging.Warning("cursor tick threw: " + ex.Message, "CursorHandler");
                    }
                }));

                // Tight loop while active, cheap sleep while idle so we don't
                // burn CPU spinning when the cursor is hidden.
                if (_isActive)
                {
                    GameFiber.Yield();
                }
                else
                {
                    GameFiber.Sleep(30);
                }
            }
        }

        /// <summary>
        /// Force the cursor off, regardless of how &quot;latched&quot; it currently is.
        /// </summary>
        public static void ForceOff()
        {
            // The right-button pair is left as it is; Tick clears it on its next pass because the
            // state is no longer On.
            _state = LatchState.Off;
            _isActive = false;
            _lmbDown = false;
            _wasLmbDown = false;
        }

        // Left-mouse-button state for edge detection, updated in Tick.
        private static bool _lmbDown;
        private static bool _wasLmbDown;

        // Right-mouse-button state (control 238, cursor cancel). A right-click
        // closes the latched cursor.
        private static bool _rmbDown;
        private static bool _wasRmbDown;

        /// <summary>
        /// One iteration of the cursor's per-fiber tick.
        /// </summary>
        /// <remarks>
        /// LATCH MODEL: the cursor is deliberately opened by holding
        /// the toggle key, and once it's up it STAYS up until closed on purpose:
        /// a tap of the toggle key, or a right-click.
        /// </remarks>
        private static void Tick()
        {
            bool keyDownNow;
            try
            {
                keyDownNow = Game.IsKeyDownRightNow(ToggleKey);
            }
            catch
            {
                keyDownNow = false;
            }

            long now = Environment.TickCount;

            // Rising edge - the key just went from released to pressed this tick.
            bool keyPressedNow = keyDownNow && !_prevKeyHeld;
            _prevKeyHeld = keyDownNow;

            switch (_state)
            {
                case LatchState.Off:
                    if (keyPressedNow)
                    {
                        _keyPressedAtMs = now;
                        _state = LatchState.WaitingForHold;
                    }
                    break;

                case LatchState.WaitingForHold:
                    // A release seen before the threshold counts as a tap, so a sleep of 30 ms
                    // between ticks can turn a very short hold into a tap but never the reverse.
                    if (!keyDownNow)
                    {
                        // Released before the hold threshold - it was a tap.
                        _state = LatchState.Off;
                        try { Radio.RadioUI.ToggleUserVisibility(); }
                        catch (Exception ex) { Logging.Debug("radio toggle threw: " + ex.Message, "CursorHandler"); }
                    }
                    else if (now - _keyPressedAtMs >= HoldToActivateMs)
                    {
                        // Still held - latch the cursor on.
                        _state = LatchState.On;
                        RefreshScreenSize();
                        Logging.Debug("cursor latched ON via hold", "CursorHandler");
                    }
                    break;

                // Opening the cursor needs a hold, but closing it takes only a fresh press. The
                // key going up again in On is ignored, so holding it past the latch point does not
                // close the cursor.
                case LatchState.On:
                    // A tap closes the cursor only; the radio is left as it is.
                    if (keyPressedNow)
                    {
                        _state = LatchState.Off;
                        Logging.Debug("cursor toggled OFF via tap", "CursorHandler");
                    }
                    break;
            }

            // Right-click closes the latched cursor.
            if (_state == LatchState.On)
            {
                try
                {
                    _wasRmbDown = _rmbDown;
                    // The DISABLED_ variant is used because the game may itself have disabled this
                    // control. Control 238 is the cursor-cancel input, and index 0 is the player
                    // control group used throughout.
                    _rmbDown = NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 238);
                    if (_rmbDown && !_wasRmbDown)
                    {
                        _state = LatchState.Off;
                        Logging.Debug("cursor toggled OFF via right-click", "CursorHandler");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Debug("RMB read threw: " + ex.Message, "CursorHandler");
                }
            }
            else
            {
                _rmbDown = false;
                _wasRmbDown = false;
            }

            // _isActive is derived from _state on every tick, so anything that sets _state alone,
            // such as a right-click, takes effect here. ForceOff sets both fields together because
            // it can run between ticks.
            _isActive = (_state == LatchState.On);
            // Clearing the left-button pair while inactive means a button held when the cursor
            // opens fires a click on the first active tick.
            if (!_isActive)
            {
                _lmbDown = false;
                _wasLmbDown = false;
                return;
            }

            try
            {
                // Controls 239/240 are the normalized cursor X/Y.
                float rawX = NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, 239);
                float rawY = NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, 240);

                // Scale to the render resolution and round to whole pixels.
                _position = new System.Drawing.Point(
                    (int)Math.Round(rawX * _screenW),
                    (int)Math.Round(rawY * _screenH));
            }
            catch (Exception ex)
            {
                Logging.Debug("position read threw: " + ex.Message, "CursorHandler");
            }

            try
            {
                _wasLmbDown = _lmbDown;
                _lmbDown = NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 237);

                // Only the press edge fires, so holding the button sends exactly one click.
                // HitTestRegistry receives the same pixel position that OnFrameRender draws at.
                if (_lmbDown && !_wasLmbDown)
                {
                    HitTestRegistry.FireClick(_position);
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("LMB read threw: " + ex.Message, "CursorHandler");
            }

            // Disables look, weapon, attack and vehicle-attack controls for as
            // long as the cursor stays active.
            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 1, true); // LookLeftRight
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 2, true); // LookUpDown
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 16, true); // SelectNextWeapon
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 17, true); // SelectPrevWeapon
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 24, true); // Attack
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 25, true); // Aim
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 47, true); // Detonate
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 257, true); // Attack2
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 263, true); // MeleeAttack1
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 264, true); // MeleeAttack2
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 68, true);  // VehicleAim
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 69, true);  // VehicleAttack
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 70, true);  // VehicleAttack2
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 80, true);  // VehicleCinematicCam
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 92, true);  // VehiclePassengerAttack
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 114, true); // VehicleFlyAttack
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 220, true); // ScriptRightAxisX
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 221, true); // ScriptRightAxisY
            }
            catch (Exception ex)
            {
                Logging.Debug("control disable threw: " + ex.Message, "CursorHandler");
            }
        }

        /// <summary>
        /// Renders the cursor at <see cref="Position"/> while it is active:
        /// the cursor texture if loaded, otherwise a dot with a dark ring.
        /// Skipped while the game is paused or the console is open.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void OnFrameRender(object sender, GraphicsEventArgs e)
        {
            try
            {
                // _isActive is volatile and written on the game thread by Tick, so the render hook
                // reads a current value without a lock.
                if (!_isActive)
                {
                    return;
                }

                // Suppress while paused / console open
                try
                {
                    if (Game.IsPaused || Game.Console.IsOpen)
                    {
                        return;
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // Position is in whole pixels from the cached resolution, which RawFrameRender
                    // is assumed to share. The dot is centred on the point, while the texture
                    // hangs from its top-left corner like a pointer tip.
                    float cx = _position.X;
                    float cy = _position.Y;
                    if (_cursorTexture != null)
                    {
                        // Cursor texture anchored top-left at the cursor position.
                        e.Graphics.DrawTexture(_cursorTexture,
                            new RectangleF(cx, cy, CURSOR_W, CURSOR_H));
                        return;
                    }

                    // Fallback only: white dot + dark ring (no texture file present).
                    e.Graphics.DrawRectangle(new RectangleF(cx - CURSOR_R, cy - CURSOR_R,
                                                           CURSOR_R * 2, CURSOR_R * 2), RingColor);
                    e.Graphics.DrawRectangle(new RectangleF(cx - CURSOR_R + 2, cy - CURSOR_R + 2,
                                                           CURSOR_R * 2 - 4, CURSOR_R * 2 - 4), FillColor);
                }
                catch
                {
                    // Skip this frame's draw.
                }
            }
            catch (Exception ex)
            {
                // This runs on the game thread every frame: log the first fault
                // only so it can't flood the log, and never let a render failure
                // cascade into an unhandled exception.
                if (!_renderAvLogged)
                {
                    _renderAvLogged = true;
                    try { Logging.Warning("cursor render hook caught: " + ex.Message + " (logged once)", "CursorHandler"); }
                    catch { }
                }
            }
        }

        // Logs the first render fault only (see OnFrameRender).
        private static bool _renderAvLogged;

        // ── Colors ──────────────────────────────────────────────────────
        // Dark ring + light fill so the cursor is visible against both bright
        // and dark backgrounds.
        private static readonly System.Drawing.Color RingColor = System.Drawing.Color.FromArgb(0xFF, 0x14, 0x18, 0x1E);
        private static readonly System.Drawing.Color FillColor = System.Drawing.Color.FromArgb(0xFF, 0xF5, 0xFA, 0xFF);
    }
}
