using IPT.Common;
using IPT.Common.Handlers;
using NexusDispatch.API;
using NexusDispatch.Handlers;
using NexusDispatch.UI.Radio;
using NexusDispatch.UI.StatusRenderers;
using NexusDispatch.Util;
using Rage;
using System;
using System.Drawing;

namespace NexusDispatch.UI
{
    /// <summary>
    /// The top-left status HUD. A thin coordinator: all visuals live in the
    /// active <see cref="IStatusUIRenderer"/>.
    /// Game events call <see cref="UpdateText"/>; a per-frame check picks up
    /// status, radio and target plate changes, then the renderer draws.
    /// </summary>
    internal static class PlayerStatusUI
    {
        private static bool _isRunning;
        private static IStatusUIRenderer _renderer;

        private static StatusUIStyle _activeStyle;
        private static int _activePosX, _activePosY;
        private static float _activeScale;

        // fields the refresh waits on, re-checked each frame in OnFrameRender.
        // the initial status can never match so the first frame always refreshes.
        private static PlayerStatus _lastStatus = (PlayerStatus)(-1);
        private static string _lastCallsign;
        private static bool _lastHasRadio = true;
        private static bool _lastPowerOn = true;
        private static string _targetPlate;        // LPR override while listening
        private static DateTime _dutyStartUtc;
        private static int _ticksSinceTimeRefresh;

        public static void Start()
        {
            if (_isRunning) { return; }
            Logging.Info("starting...", "PlayerStatusUI");

            // The duty time counts from Start, and a Stop followed by Start resets it to zero.
            _dutyStartUtc = DateTime.UtcNow;
            Rebuild();
            Events.OnListenChange += OnListenChange;
            Events.OnTargetChange += OnTargetChange;
            Game.FrameRender += OnFrameRender;
            // The flag is set last, but Rebuild runs earlier regardless; UpdateText needs the
            // flag, while the handlers check only that a renderer exists.
            _isRunning = true;
        }

        public static void Stop()
        {
            if (!_isRunning) { return; }
            Logging.Info("stopping...", "PlayerStatusUI");

            Events.OnListenChange -= OnListenChange;
            Events.OnTargetChange -= OnTargetChange;
            Game.FrameRender -= OnFrameRender;
            // Clearing the renderer makes any late event or frame callback return early.
            _renderer = null;
            _isRunning = false;
        }

        /// <summary>Called on status/settings changes; re-renders the active style.</summary>
        public static void UpdateText()
        {
            if (!_isRunning) { return; }
            Rebuild();
        }

        private static void Rebuild()
        {
            try
            {
                // The active values are cached before building so OnFrameRender can compare them
                // with the config each frame. If building throws, the cache still matches the
                // config, so the rebuild is not retried every frame.
                _activeStyle = ConfigHandler.StatusUIStyle;
                _activePosX = ConfigHandler.StatusTextPosX;
                _activePosY = ConfigHandler.StatusTextPosY;
                _activeScale = ConfigHandler.StatusTextScale;

                // A new renderer is made on every rebuild, even for the same style, so any state
                // in the old renderer is discarded. An unknown style falls back to CardRenderer.
                _renderer = MakeRenderer(_activeStyle);
                _renderer.Build(_activePosX, _activePosY, _activeScale);
                RefreshRenderer();
            }
            catch (Exception ex)
            {
                Logging.Error("PlayerStatusUI rebuild failed: " + ex.Message, "PlayerStatusUI", ex);
            }
        }

        private static IStatusUIRenderer MakeRenderer(StatusUIStyle style)
        {
            switch (style)
            {
                case StatusUIStyle.Modern: return new ModernRenderer();
                case StatusUIStyle.Banner: return new BannerRenderer();
                case StatusUIStyle.DispatchCard: return new DispatchCardRenderer();
                default: return new CardRenderer();
            }
        }

        private static StatusUIState BuildState()
        {
            // with the radio not in the dock the user can't listen anyway, so
            // distinguish that from "radio is in the dock but its power is off".
            if (ConfigHandler.EnableRadio && !DockController.IsRadioWithPlayer)
            {
                return new StatusUIState
                {
                    Callsign = ConfigHandler.Callsign,
                    Status = PlayerHandler.GetStatus(),
                    StatusDisplay = "NO RADIO",
                    StatusColorOverride = Color.FromArgb(255, 150, 155, 165),
                    PlateOverride = null,
                    OnDutyDuration = DateTime.UtcNow - _dutyStartUtc
                };
            }
            if (ConfigHandler.EnableRadio && !RadioPower.IsOn)
            {
                return new StatusUIState
                {
                    Callsign = ConfigHandler.Callsign,
                    Status = PlayerHandler.GetStatus(),
                    StatusDisplay = "RADIO OFF",
                    StatusColorOverride = Color.FromArgb(255, 150, 155, 165),
                    PlateOverride = null,
                    OnDutyDuration = DateTime.UtcNow - _dutyStartUtc
                };
            }

            PlayerStatus status = PlayerHandler.GetStatus();
            return new StatusUIState
            {
                Callsign = ConfigHandler.Callsign,
                Status = status,
                StatusDisplay = CleanStatusName(status),
                PlateOverride = _targetPlate,
                OnDutyDuration = DateTime.UtcNow - _dutyStartUtc
                // StatusColorOverride left null -> renderer derives the color
            };
        }

        private static void RefreshRenderer()
        {
            if (_renderer == null) { return; }
            StatusUIState state = BuildState();
            _renderer.Refresh(state);
            _lastStatus = state.Status;
            _lastCallsign = state.Callsign;
        }

        private static void OnListenChange(bool isListening)
        {
            // Only the stop of listening matters here. The plate is set later, when a target
            // arrives during listening.
            if (!isListening)
            {
                _targetPlate = null;
                RefreshRenderer();
            }
        }

        private static void OnTargetChange(Vehicle vehicle)
        {
            // Before Start, or after Stop or a failed first build, there is nothing to refresh, so
            // the plate is not recorded.
            if (_renderer == null) { return; }

            // The implicit bool check on the Vehicle rejects a handle whose game entity no longer
            // exists, even though the reference itself is non-null.
            if (SpeechHandler.IsListening && ConfigHandler.ShowTargetPlate && vehicle != null && vehicle)
            {
                _targetPlate = vehicle.LicensePlate;
                RefreshRenderer();
            }
        }

        private static void OnFrameRender(object sender, GraphicsEventArgs e)
        {
            if (!ConfigHandler.ShowPlayerStatus || _renderer == null) { return; }

            // settings changed (e.g., style switched while online).
            if (_activeStyle != ConfigHandler.StatusUIStyle
                || _activePosX != ConfigHandler.StatusTextPosX
                || _activePosY != ConfigHandler.StatusTextPosY
                || _activeScale != ConfigHandler.StatusTextScale)
            {
                // Returns without drawing this frame. Rebuild has already refreshed the new
                // renderer, and drawing starts on the next frame.
                Rebuild();
                return;
            }

            // radio entered/left the dock, or its power toggled: poll + refresh.
            // the dock check distinguishes "not in dock" (NO RADIO)
            // from "in dock but power off" (RADIO OFF).
            bool hasRadio = DockController.IsRadioWithPlayer;
            // The cached values start true, so a missing or powered-off radio at start causes one
            // extra refresh on the first frame.
            if (hasRadio != _lastHasRadio) { _lastHasRadio = hasRadio; RefreshRenderer(); }
            bool powerOn = RadioPower.IsOn;
            if (powerOn != _lastPowerOn) { _lastPowerOn = powerOn; RefreshRenderer(); }

            // no target override: refresh when status/callsign changed.
            if (_targetPlate == null)
            {
                PlayerStatus status = PlayerHandler.GetStatus();
                string callsign = ConfigHandler.Callsign;
                // Uses Equals because the first comparison is against the (PlayerStatus)(-1)
                // sentinel, which no real status matches, so the first frame always refreshes.
                if (!status.Equals(_lastStatus) || callsign != _lastCallsign)
                {
                    RefreshRenderer();
                }
            }

            // banner only: refresh on-duty time every 60 frames just before drawing.
            if (_activeStyle == StatusUIStyle.Banner)
            {
                _ticksSinceTimeRefresh++;
                // At about 60 frames per second this updates the duration roughly once a second;
                // other styles only refresh it when some other change triggers a refresh.
                if (_ticksSinceTimeRefresh >= 60)
                {
                    _ticksSinceTimeRefresh = 0;
                    RefreshRenderer();
                }
            }

            _renderer.Draw();
        }

        private static string CleanStatusName(PlayerStatus status)
        {
            string name = status.ToColorString();
            // Strips a leading three-character tag such as "~g~" that ToColorString adds, e.g.
            // "~g~Available" becomes "Available". Shorter or untagged names pass through
            // unchanged.
            if (name != null && name.Length > 3 && name[0] == '~' && name[2] == '~')
            {
                name = name.Substring(3);
            }
            return name;
        }
    }
}
