using System;
using EltaRen.Core;
using EltaRen.Data;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Surfaces a native GTA notification when AlprPoller captures a plate
    /// with hits. Subscribes to AlprStore.HitFound and fires a non-blocking
    /// Game.DisplayNotification. Gated by UserSettings.AlprEnabled.
    ///
    /// Format: "ALPR HIT~n~Plate: {P}~n~Flags: {F}~n~{vehicle}~n~Owner: {O}~n~Location: {S}"
    /// — Owner and Location lines are only added when known.
    ///
    /// Threading: the DisplayNotification call runs on a fresh GameFiber so
    /// a slow downstream call can't hang the poller.
    ///
    /// Failure mode: the display is wrapped in try/catch and logged via
    /// Log.Warn(...); persistence of the read is unaffected.
    /// </summary>
    internal static class AlprNotifier
    {
        private static bool _subscribed;

        public static void Start()
        {
            // Stops a second Start from subscribing OnHit twice, which would show every hit twice.
            if (_subscribed) return;
            AlprStore.HitFound += OnHit;
            _subscribed = true;
            Log.Info("AlprNotifier: started — ALPR hits will surface as GTA notifications.");
        }

        public static void Stop()
        {
            if (!_subscribed) return;
            AlprStore.HitFound -= OnHit;
            _subscribed = false;
            Log.Info("AlprNotifier: stopped.");
        }

        private static void OnHit(AlprRead read)
        {
            if (read == null) return;

            // Settings gate.
            try
            {
                var s = UserSettingsStore.Snapshot();
                // Only the master ALPR toggle is checked; the blip sub-toggle does not affect
                // notifications.
                if (s == null || !s.AlprEnabled) return;
            }
            catch { return; }

            // Fire on a fresh GameFiber — we never want a downstream
            // weirdness in DisplayNotification to block the poller's tick.
            try
            {
                // The read is captured by reference and shown later, so the text reflects its
                // fields when the fiber runs.
                GameFiber.StartNew(() => SafeDisplay(read), "EltaRen.AlprNotifier.Notify");
            }
            catch (Exception ex) { Log.Warn("AlprNotifier.OnHit threw — " + ex.Message); }
        }

        private static void SafeDisplay(AlprRead read)
        {
            try
            {
                // A null Flags list throws here; the catch turns that into a warning and no
                // notification is shown.
                var flags = string.Join(", ", read.Flags.ConvertAll(FormatFlag));
                // Missing parts collapse cleanly. For example, color "Red", make null and model
                // "Sultan" give "Red  Sultan": the empty part leaves a double space, and only the
                // ends are trimmed.
                var vehicle = ((read.DisplayColor ?? "").Trim() + " " + (read.DisplayMake ?? "").Trim() + " " + (read.DisplayModel ?? "").Trim()).Trim();
                if (string.IsNullOrWhiteSpace(vehicle)) vehicle = "(no vehicle data)";
                var owner = string.IsNullOrWhiteSpace(read.DisplayOwner) ? null : "Owner: " + read.DisplayOwner;
                var location = string.IsNullOrWhiteSpace(read.Street) ? null : "Location: " + read.Street;

                // The ~b~, ~y~ and ~w~ codes switch text color, and ~n~ starts a new line in GTA
                // notification text.
                var text = "~b~ALPR HIT~w~~n~Plate: ~y~" + (read.Plate ?? "???") + "~w~~n~Flags: ~y~" + flags + "~w~~n~" + vehicle;
                if (owner != null) text += "~n~" + owner;
                if (location != null) text += "~n~" + location;

                Game.DisplayNotification(text);
            }
            catch (Exception ex) { Log.Warn("AlprNotifier.SafeDisplay threw — " + ex.Message); }
        }

        private static string FormatFlag(AlprFlag f)
        {
            switch (f)
            {
                case AlprFlag.Stolen:              return "STOLEN";
                case AlprFlag.BoloMatch:           return "BOLO";
                case AlprFlag.ExpiredRegistration: return "EXP REG";
                case AlprFlag.NoInsurance:         return "NO INS";
                case AlprFlag.SuspendedLicense:    return "SUSP LIC";
                // Flags without a short label fall back to their enum name, so adding a new flag
                // still shows something.
                default:                           return f.ToString();
            }
        }
    }
}
