using System;
using NexusDispatch.Handlers;
using NexusDispatch.UI.Cursor;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.UI.Radio
{
    /// <summary>
    /// Back-dock motion + forgiving click HITBOX for the in-vehicle-only radio.
    /// The radio is vehicle-only now: without a vehicle it is fully Hidden (no dock tab at all),
    /// because you cannot operate a scene with no cruiser.
    /// </summary>
    internal static class DockController
    {
        /// <summary>
        /// Phases run Hidden → SlidingIn → Idle → Seating → Docked → Unseating → Idle; leaving the
        /// vehicle goes to SlidingOut or LeftBehind, and both Hidden and LeftBehind draw nothing
        /// and register no hitbox.
        /// </summary>
        private enum Phase { Hidden, SlidingIn, Idle, Seating, Docked, Unseating, SlidingOut,
                             LeftBehind /* radio parked in the cruiser you just left; hidden on foot */ }
        private static Phase _phase = Phase.Hidden;

        private const float DockWidthVsRadio     = 1.12f;
        private const float RadioDropDesign      = 64f;    // design px the radio's left edge drops while seated (× screen-scale)
        /// <summary>
        /// Overlap is a fraction of dock height, so negative values leave the dock below the
        /// radio's bottom edge and positive ones tuck it under the body.
        /// </summary>
        private const float IdleOverlapFrac      = -0.06f; // fractions measured from the far (closed) end:
        private const float SeatedOverlapFrac    =  0.46f; //   0.46 = seated overlap
        private const float HiddenOverlapFrac    = -0.30f; //   -0.30 = fully parked behind your back (offscreen)
        /// <summary>
        /// The radio's bottom edge is taken as radioY + radioW × this factor, so a 100 px wide
        /// radio has its bottom about 263 px below its top.
        /// </summary>
        private const float RadioAspect          = 2.630841f; // radio height-to-width factor → dock far-edge anchor

        private const int   SlideMs  = 300;
        private const int   SeatMs   = 650;   // the drop-and-lean is the showpiece — give it weight
        /// <summary>
        /// Charging adds one battery percent for each full 45 000 ms accumulated, so a 0 to 100
        /// charge takes about 75 minutes.
        /// </summary>
        private const int   ChargeSec = 45;   // 1%/45s while seated
        /// <summary>
        /// The enter threshold is below the exit threshold, so a speed hovering near one value
        /// cannot flip the slow flag on every sample.
        /// </summary>
        private const float SlowEnterMps = 1.34f;  // ≈ 3 mph — tuned for a stopped-for-a-moment traffic stop
        private const float SlowExitMps  = 2.24f;  // ≈ 5 mph hysteresis
        private static int _phaseStartTick;
        private static Vehicle _radioVehicle;        // the cruiser you left the radio charging in
        // ---- CACHED STATE (updated by a background fiber; render/click paths NEVER call into the game) ----
        // Game-entity calls are kept strictly off the render/click spine via a dedicated GameFiber that
        // samples at 10 Hz and writes these flags.
        private static Rage.GameFiber _samplerFiber;
        private static volatile bool _samplerRun;
        private static volatile bool _cachedInVehicle;
        private static volatile bool _cachedInRadioVehicle;       // cached "is player in _radioVehicle" (LeftBehind only)
        private static volatile bool _captureRadioVehicleRequested;
        /// <summary>
        /// This starts true so Update never treats the radio's vehicle as despawned before the
        /// sampler has written a real answer.
        /// </summary>
        private static volatile bool _cachedRadioVehicleExists = true; // _radioVehicle null/despawned check, cached
        private static volatile bool _cachedVehicleSlow;
        /// <summary>
        /// Zero means "not slow yet", so a TickCount that is exactly zero at the moment the vehicle
        /// slows restarts the clock on the next sample.
        /// </summary>
        private static int _slowSinceTick;
        private static volatile bool _cachedStillLongEnough;
        public static bool IsVehicleSlowCached { get { return _cachedVehicleSlow; } }
        public static bool IsVehicleStillForAutoShow { get { return _cachedStillLongEnough; } }
        private static Texture _dockTexture;
        private static bool _texLoadAttempted;
        private static float _texAspect = 0.62f;
        private static int _chargeAccumMs, _lastChargeTick;
        private static bool _wasInVehicle;

        // ---- Cached-state API. All game-entity reads happen on the background sampler;
        //      render/click/count-up reads ONLY these fields. Values are at most 0.1s stale. ----
        /// <summary>START the background sampler. Call once.</summary>
        public static void StartSampler()
        {
            // The second call is ignored while the loop is running, so only one sampler fiber
            // exists at a time.
            if (_samplerRun) return;
            _samplerRun = true;
            _samplerFiber = GameFiber.StartNew(SamplerLoop, "nexusdispatch-dock-sampler");
        }
        /// <summary>
        /// The loop sees the cleared flag on its next wake and exits within one 100 ms sleep.
        /// </summary>
        public static void StopSampler() { _samplerRun = false; _samplerFiber = null; }

        private static void SamplerLoop()
        {
            while (_samplerRun)
            {
                // Every game call is posted to the game thread; the sleep stays ON the fiber so the
                // posted work never pins the game queue.
                GameThread.Post(() =>
                {
                    try
                    {
                        // All reads and writes here run inside the posted delegate on the game
                        // thread, not on the sampler fiber.
                        var p = Game.LocalPlayer?.Character;
                        bool iv = p != null && p.IsInAnyVehicle(false);
                    _cachedInVehicle = iv;
                    if (iv)
                    {
                        // The speed stays at MaxValue if the vehicle read fails, which counts as
                        // fast and clears the slow flag.
                        float s = float.MaxValue;
                        try { var v = p?.CurrentVehicle; if (v != null) s = v.Speed; } catch { }
                        if (_cachedVehicleSlow) { if (s > SlowExitMps) _cachedVehicleSlow = false; }
                        else if (s < SlowEnterMps) _cachedVehicleSlow = true;
                    }
                    else _cachedVehicleSlow = false;
                    if (_cachedVehicleSlow)
                    {
                        int now = Environment.TickCount;
                        if (_slowSinceTick == 0) _slowSinceTick = now;
                        // For example, a 3 second delay sets the flag once the vehicle has stayed
                        // under the exit speed for 3000 ms.
                        _cachedStillLongEnough = (now - _slowSinceTick) >= ConfigHandler.RadioAutoShowDelaySeconds * 1000;
                    }
                    else { _slowSinceTick = 0; _cachedStillLongEnough = false; }

                    // Deferred vehicle capture: request arrived off the game thread; honored here on the
                    // game thread so LastVehicle's native is safe.
                    if (_captureRadioVehicleRequested)
                    {
                        // The flag is cleared before the read, so a failed LastVehicle read is not
                        // retried and leaves _radioVehicle null.
                        _captureRadioVehicleRequested = false;
                        try { _radioVehicle = p?.LastVehicle; } catch { _radioVehicle = null; }
                    }
                    // The existence and same-vehicle checks run only while the radio is left
                    // behind, because Update reads them only in that phase.
                    if (_phase == Phase.LeftBehind)
                    {
                        // Cache "does _radioVehicle still exist" — RECOVERY check in Update() reads this
                        // instead of calling Exists() itself.
                        bool exists = false;
                        try { exists = _radioVehicle != null && _radioVehicle.Exists(); } catch { }
                        _cachedRadioVehicleExists = exists;
                        bool irv = false;
                        if (exists && iv)
                        {
                            try { var cv = p?.CurrentVehicle; irv = cv != null && cv == _radioVehicle; } catch { }
                        }
                        _cachedInRadioVehicle = irv;
                    }
                    else { _cachedRadioVehicleExists = true; _cachedInRadioVehicle = false; }
                }
                catch (Exception se) { Logging.Debug($"dock sampler tick threw: {se.Message}", "DockController"); }
                });
                // Each pass only posts work and sleeps here, so the cached fields are refreshed at
                // about 10 Hz.
                GameFiber.Sleep(100);
            }
        }
        /// <summary>Charging while seated in a vehicle, or while left behind in the cruiser.</summary>
        public static bool IsCharging => (_phase == Phase.Docked && _cachedInVehicle) || _phase == Phase.LeftBehind;
        /// <summary>Transceiver is mid-trip or seated — keep its tracks alive and its controls live.</summary>
        public static bool IsDockedOrMoving => _phase == Phase.Seating || _phase == Phase.Docked || _phase == Phase.Unseating;
        /// <summary>True when the transceiver is physically with the player (docked/animating). False when
        /// it was left charging in the cruiser — the radio is NOT in the player's hands and cannot arrive
        /// via the auto-show.</summary>
        public static bool IsRadioWithPlayer => _phase != Phase.LeftBehind;
        /// <summary>True when the SAMPLER says the player is in a vehicle.</summary>
        public static bool IsPlayerInVehicleCached => _cachedInVehicle;

        public static float RadioDropOffset { get; private set; }          // px below the radio's spot to show the dock

        public static void Update(float radioX, float radioY, float radioW, float scale)
        {
            // The cached value can be up to about 100 ms stale, so the enter and leave edges are
            // detected from its change against _wasInVehicle.
            bool inVeh = _cachedInVehicle;   // CACHED — sampler fiber writes this at 10 Hz
            // Entering only starts the slide from Hidden; a LeftBehind radio comes back only
            // through the recovery block below.
            if (inVeh && !_wasInVehicle && _phase == Phase.Hidden) SetPhase(Phase.SlidingIn);   // entered a vehicle
            else if (!inVeh && _wasInVehicle && _phase != Phase.Hidden && _phase != Phase.LeftBehind)
            {
                // Only a seated or seating radio stays in the vehicle; Idle and Unseating leave
                // with the player by sliding out.
                if (_phase == Phase.Docked || _phase == Phase.Seating)
                {   // Left the vehicle WHILE SEATED → radio STAYS in the cruiser (charger).
                    // Remember THIS vehicle so we can detect the player coming back "to their radio".
                    _captureRadioVehicleRequested = true;
                    // The capture is only requested here; until the sampler honors it,
                    // _cachedRadioVehicleExists may still be stale, so the recovery check also
                    // treats a pending request as "alive".
                    SetPhase(Phase.LeftBehind);
                    Logging.Info("radio left charging in vehicle", "DockController");
                    Notify("~c~You left your radio charging in the vehicle.");
                }
                else SetPhase(Phase.SlidingOut);                                               // left the vehicle mid-unseat
            }
            _wasInVehicle = inVeh;
            // RECOVERY: vehicle despawned → radio returns to "with player" so the dock + auto-show resume.
            // _cachedRadioVehicleExists is the sampler's Exists() answer.
            if (_phase == Phase.LeftBehind)
            {
                // A pending capture counts as alive so the radio is not recovered before the
                // vehicle has even been recorded.
                if (_captureRadioVehicleRequested || _cachedRadioVehicleExists)
                {
                    // still alive (capture in flight or cached Exists() true): is THIS the radio's car?
                    if (_cachedInRadioVehicle)
                    {   // RE-ENTERED OUR OWN RADIO'S CRUISER → radio is BACK in hand automatically.
                        // Lands docked (still seated in the cruiser); player clicks the dock tab to unseat.
                        _radioVehicle = null;
                        // The radio returns as Docked without a seating animation, and charging
                        // goes on because IsCharging holds for Docked while in a vehicle.
                        SetPhase(Phase.Docked);
                        Logging.Info("re-entered radio's vehicle — radio available (still docked)", "DockController");
                    }
                }
                else
                {   // vehicle genuinely gone → return radio to player
                    _radioVehicle = null;
                    SetPhase(Phase.Hidden);
                    // This is cleared so that the next Update, if the player is already in a
                    // vehicle, sees an entry edge and slides the dock in.
                    _wasInVehicle = false;
                    Logging.Info("radio's vehicle despawned — returning radio to player", "DockController");
                    Notify("~c~You recovered your radio.");
                }
            }

            // PhaseT is clamped to 0..1, so each timed phase advances once its duration has
            // passed, even across skipped frames.
            float t = PhaseT();
            switch (_phase)
            {
                case Phase.SlidingIn:  if (t >= 1) SetPhase(Phase.Idle);   break;
                // The charge clock restarts so that partial progress from an earlier charging
                // spell is not carried into the new one.
                case Phase.Seating:    if (t >= 1) { SetPhase(Phase.Docked); _chargeAccumMs = 0; _lastChargeTick = 0; } break;
                case Phase.Unseating:  if (t >= 1) SetPhase(Phase.Idle);   break;
                case Phase.SlidingOut: if (t >= 1) SetPhase(Phase.Hidden); break;
            }
            // The drop is computed after any phase change above, so it always matches the phase
            // that Draw will use this frame.
            RadioDropOffset = ComputeRadioDrop();

            // The old hitbox is removed so a click on a hidden dock cannot reach OnDockClick.
            if (_phase == Phase.Hidden || _phase == Phase.LeftBehind) { HitTestRegistry.ClearWithPrefix("radio.dock"); return; }
            HitTestRegistry.Register("radio.dock", GetHitRect(radioX, radioY, radioW, scale), OnDockClick);
        }

        /// <summary>Posts a subtitle to the game thread.</summary>
        private static void Notify(string msg)
        {
            try { GameThread.Post(() => Game.DisplaySubtitle(msg, 3500)); } catch { }
        }

        public static void Draw(Rage.Graphics g, float radioX, float radioY, float radioW, float scale)
        {
            // Hidden and LeftBehind draw nothing, which matches Update not registering a hitbox in
            // those phases.
            if (_phase == Phase.Hidden || _phase == Phase.LeftBehind) return;

            EnsureTexture();
            var r = ComputeDockRect(radioX, radioY, radioW, scale);
            if (_dockTexture != null)
            {
                try { g.DrawTexture(_dockTexture, r); } catch { }
            }
            else
            {
                // Flat fallback plaque (kept intentionally dumb — the authored PNG is the real look).
                g.DrawRectangle(r, System.Drawing.Color.FromArgb(235, 24, 26, 31));
            }
            if (CursorHandler.IsActive)
            {
                var pt = CursorHandler.Position;
                // The hover tint uses the trimmed hit rectangle rather than the drawn one, so the
                // highlight shows only where a click would register.
                if (GetHitRect(radioX, radioY, radioW, scale).Contains(pt.X, pt.Y))
                    g.DrawRectangle(r, System.Drawing.Color.FromArgb(46, 120, 180, 255));
            }
        }

        /// <summary>
        /// Click area: the dock rect with its top 18×scale trimmed off (at least 10px tall).
        /// </summary>
        public static System.Drawing.RectangleF GetHitRect(float radioX, float radioY, float radioW, float scale)
        {
            var r = ComputeDockRect(radioX, radioY, radioW, scale);
            float lift = 18f * scale;
            // For example, at scale 1 a 30 px tall dock gives a 12 px hitbox, and anything shorter
            // than 28 px is floored at 10 px.
            return new System.Drawing.RectangleF(r.X, r.Y + lift, r.Width, Math.Max(10f, r.Height - lift));
        }

        public static void OnDockClick()
        {
            // When the UI is not visible the click does nothing, so the phase stays where it was.
            if (!RadioUI.IsUiVisible) return;     // powered down → no stray seat/unseat sound or motion
            // Clicks during Seating, Unseating or the slides are ignored, so an animation cannot
            // be restarted halfway through.
            switch (_phase)
            {
                case Phase.Idle:   SetPhase(Phase.Seating);   PlayLatch(); Logging.Info("radio seating into dock", "DockController"); break;
                case Phase.Docked: SetPhase(Phase.Unseating); Logging.Info("radio unseated from dock", "DockController"); break;
            }
        }

        /// <summary>
        /// Programmatically grabs the radio off the dock.
        /// </summary>
        public static void Unseat()
        {
            if (_phase == Phase.Docked) SetPhase(Phase.Unseating);
        }

        /// <summary>
        /// Per-frame driver of the seated-in-vehicle charge loop.
        /// </summary>
        public static void ChargingTick()
        {
            // Any break in charging throws away the partial interval, so the next charging spell
            // starts a full 45 s count.
            if (!IsCharging) { _chargeAccumMs = 0; _lastChargeTick = 0; return; }
            int now = Environment.TickCount;
            // The first charging tick only stamps the time, so no time from before charging began
            // is counted.
            if (_lastChargeTick == 0) { _lastChargeTick = now; return; }
            int delta = now - _lastChargeTick;
            _lastChargeTick = now;
            // TickCount wraps to a negative value after about 24.9 days, so a negative delta is
            // skipped instead of being added.
            if (delta <= 0) return;                                   // clock hiccup
            _chargeAccumMs += delta;
            if (_chargeAccumMs >= ChargeSec * 1000)
            {
                // The interval is subtracted rather than zeroed, so extra time carries over into
                // the next percent.
                _chargeAccumMs -= ChargeSec * 1000;
                // The value can go past 100 here; the log clamps it with Math.Min, while the bound
                // on the stored battery is left to SetBatteryPct.
                int next = RadioUI.CurrentBatteryPct + 1;
                RadioUI.SetBatteryPct(next);
                Logging.Debug($"dock charge tick → {Math.Min(100, next)}%", "DockController");
            }
        }

        public static void Reset()
        {
            _phase = Phase.Hidden; RadioDropOffset = 0f;
            _chargeAccumMs = 0; _lastChargeTick = 0; _wasInVehicle = false; _radioVehicle = null;
            // Clearing the attempt flag lets EnsureTexture load the texture again on the next
            // Draw.
            _dockTexture = null; _texLoadAttempted = false;   // next load re-reads the file
            _cachedInVehicle = false; _cachedRadioVehicleExists = true; _cachedInRadioVehicle = false;
            _captureRadioVehicleRequested = false;
        }

        // ===================== internals =====================

        private static void SetPhase(Phase p) { _phase = p; _phaseStartTick = Environment.TickCount; }

        private static float PhaseT()
        {
            int dur = _phase == Phase.SlidingIn || _phase == Phase.SlidingOut ? SlideMs
                   :  _phase == Phase.Seating   || _phase == Phase.Unseating ? SeatMs : 1;
            float t = (Environment.TickCount - _phaseStartTick) / (float)dur;
            return t < 0f ? 0f : t > 1f ? 1f : t;
        }

        /// <summary>
        /// How far DOWN the radio translates while seated.
        /// </summary>
        private static float ComputeRadioDrop()
        {
            float amt = RadioDropDesign * CurrentScale();
            float t = PhaseT();
            switch (_phase)
            {
                case Phase.Seating:
                {   // Overshoot-settle: drop past the seat, recoil up, come to rest — a body dropping into place.
                    // The drop accelerates to 106% of full depth at 82% of the seating time.
                    if (t < 0.82f) { float u = t / 0.82f; return amt * 1.06f * (u * u); }
                    float s = (t - 0.82f) / 0.18f;
                    // It then eases back up to exactly amt at t = 1, so the seating animation ends
                    // on the same value Docked returns.
                    return amt * (1.06f - 0.06f * (1f - (1f - s) * (1f - s)));
                }
                case Phase.Docked: return amt;
                case Phase.Unseating: { float e = 1f - t; return amt * e * e; }
                // The radio only rises out if it was actually dropped (offset above half a pixel),
                // so an Idle-to-SlidingOut move does not jump.
                case Phase.SlidingOut: { float e = 1f - t; return RadioDropOffset > 0.5f ? amt * e * e : 0f; }
            }
            return 0f;
        }

        /// <summary>
        /// Dock rectangle under the radio; its overlap with the radio body is measured from the texture's far edge and animated per phase.
        /// </summary>
        private static System.Drawing.RectangleF ComputeDockRect(float radioX, float radioY, float radioW, float scale)
        {
            float w = radioW * DockWidthVsRadio;
            // _texAspect keeps the 0.62 default until the texture loads, and after that it is the
            // PNG's own height-to-width ratio.
            float h = w * _texAspect;
            float x = radioX + radioW * 0.5f - w * 0.5f;
            // Anchor on the RADIO's own bottom edge so regenerating the dock art can't shift the fold.
            float radioBottom = radioY + radioW * RadioAspect;
            float ov;   // measured from the far (closed) module edge
            float t = PhaseT();
            switch (_phase)
            {
                case Phase.SlidingIn:  ov = HiddenOverlapFrac + (IdleOverlapFrac - HiddenOverlapFrac) * EaseOutCubic(t); break;
                case Phase.Idle:       ov = IdleOverlapFrac; break;
                case Phase.Seating:    ov = IdleOverlapFrac + (SeatedOverlapFrac - IdleOverlapFrac) * EaseOutCubic(t); break;
                case Phase.Docked:     ov = SeatedOverlapFrac; break;
                case Phase.Unseating:  ov = SeatedOverlapFrac - (SeatedOverlapFrac - IdleOverlapFrac) * EaseOutCubic(t); break;
                case Phase.SlidingOut: ov = IdleOverlapFrac - (IdleOverlapFrac - HiddenOverlapFrac) * EaseOutCubic(t); break;
                default:               ov = HiddenOverlapFrac; break;
            }
            // The dock's top lies h × ov above the radio's bottom; for example, h = 70 and ov =
            // 0.46 put its top 32.2 px above the radio's bottom.
            float y = radioBottom - h * ov;   // FAR edge (tray nose) stays put; the inner edge walks under the body
            return new System.Drawing.RectangleF(x, y, w, h);
        }

        private static float EaseOutCubic(float t) { float u = 1f - t; return 1f - u * u * u; }

        /// <summary>RadioScale % (100 = design size) → zoom factor for design-px metrics.</summary>
        private static float CurrentScale()
        {
            // The scale is clamped to the range 0.25 to 2.0, so a RadioScale of 10 gives 0.25 and
            // a RadioScale of 300 gives 2.0.
            try { return Math.Max(0.25f, Math.Min(2.0f, ConfigHandler.RadioScale / 100f)); }
            catch { return 0.65f; }
        }

        private static void EnsureTexture()
        {
            // Loading is tried only once, so a missing or bad file is not read from disk every
            // frame; Reset allows another try.
            if (_texLoadAttempted) return;
            _texLoadAttempted = true;
            try
            {
                var path = System.IO.Path.Combine(ConfigHandler.TexturePath, "radio_dock.png");
                if (!System.IO.File.Exists(path)) { Logging.Warning("radio_dock.png not found — using tray fallback", "DockController"); return; }
                _dockTexture = Game.CreateTextureFromFile(path);
                if (_dockTexture != null)
                {
                    try { _texAspect = (float)_dockTexture.Size.Height / (float)_dockTexture.Size.Width; } catch { }
                    Logging.Info($"dock texture loaded (aspect {_texAspect:0.00})", "DockController");
                }
            }
            catch (Exception ex) { Logging.Warning($"dock texture load threw: {ex.Message}", "DockController"); }
        }

        internal static void PlayLatch()
        {
            SoundHandler.PlayRadioSfx(System.IO.Path.Combine(ConfigHandler.AudioPath, "dock_latch.mp3"));
        }
    }
}
