using System;
using Rage;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Integration
{
    // Watches the player's position; tracks how long they've been
    // outside their department's allowed zones. Fires
    // PlayerWentOutOfZone once they've been outside their patrol
    // area continuously for > OutOfZoneAlertThresholdMs and have
    // moved far enough from their last in-zone position.
    //
    // The zone at the player's position comes from LSPDFR's
    // GetZoneAtPosition; the allowed zones come from the
    // department's callout zone settings (CalloutZoneSettingsStore).
    internal static class PatrolZoneTracker
    {
        /// <summary>
        /// Poll cadence, so the 30 s threshold is reached within one poll, around 30-32 s.
        /// </summary>
        private const int PollIntervalMs = 2000;
        // Continuous-out-of-zone threshold before we ping. Set to 30 sec
        // so chasing a fleeing driver across a zone boundary doesn't
        // instantly trigger; the gap needs to persist a bit.
        private const int OutOfZoneAlertThresholdMs = 30000;

        // Minimum distance from the last in-zone position before a
        // ping fires, so idling near a zone edge doesn't trigger it.
        private const float MinDistanceFromInZoneMeters = 500f;

        private static GameFiber _fiber;
        /// <summary>
        /// Volatile so Stop on another thread ends the loop; the loop exits after its current
        /// sleep, not at once.
        /// </summary>
        private static volatile bool _running;

        // Accessed only from the poll fiber so we don't need explicit
        // synchronization.
        private static int _outOfZoneSinceTick;
        private static bool _hasPinged;
        private static Vector3? _lastInZonePos;

        public static event Action<OutOfZoneNotice> PlayerWentOutOfZone;
        public static event Action PlayerReturnedToZone;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.PatrolZoneTracker");
            Log.Info("PatrolZoneTracker: started.");
        }

        public static void Stop()
        {
            _running = false;
            _fiber = null;
            // Stop clears these while the fiber may still run one final Tick; resetting them here
            // makes a later Start begin with no anchor or pinged flag.
            _outOfZoneSinceTick = 0;
            _hasPinged = false;
            _lastInZonePos = null;
            Log.Info("PatrolZoneTracker: stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Log-throttle: with a 2000 ms poll this is true roughly once per 10 s, so a
                    // repeating failure is not logged every poll.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                        Log.Warn("PatrolZoneTracker.Tick: " + ex.GetType().Name + ": " + ex.Message);
                }
                try { GameFiber.Sleep(PollIntervalMs); }
                catch { /* shutting down */ }
            }
        }

        private static void Tick()
        {
            // Resolve player position + zone.
            Vector3 pos;
            try
            {
                var me = Game.LocalPlayer?.Character;
                if (me == null || !me.Exists()) return;
                pos = me.Position;
            }
            catch { return; }

            string zoneCode = null;
            try { zoneCode = LSPD_First_Response.Mod.API.Functions.GetZoneAtPosition(pos)?.GameName; }
            catch { zoneCode = null; }

            // Unknown zone leaves all timers as they are, neither resetting nor advancing the
            // out-of-zone clock.
            if (string.IsNullOrEmpty(zoneCode)) return; // can't determine — don't act

            // In-zone for the player's department?
            string deptId = UserSettingsStore.Snapshot()?.Department;
            if (string.IsNullOrWhiteSpace(deptId)) return; // no dept = nothing to track

            var cfg = CalloutZoneSettingsStore.EffectiveFor(deptId);
            // A department with no zone list is never tracked, even a highway-type one.
            if (cfg == null || cfg.Zones == null) return;

            bool inYourJurisdiction = ZoneAllowedForDept(zoneCode, cfg);

            if (inYourJurisdiction)
            {
                // The anchor follows the player on every in-zone poll, so distance is measured
                // from the last in-zone point seen, not from the first.
                _lastInZonePos = pos;
                if (_hasPinged)
                {
                    _hasPinged = false;
                    _outOfZoneSinceTick = 0;
                    Log.Info("PatrolZoneTracker: player returned to zone (" + ZoneDefinitions.FriendlyNameFor(zoneCode) + ").");
                    try { PlayerReturnedToZone?.Invoke(); }
                    catch (Exception ex) { Log.Warn("PatrolZoneTracker: ReturnedToZone subscriber threw — " + ex.Message); }
                }
                else
                {
                    _outOfZoneSinceTick = 0;
                }
                return;
            }

            // Player just left (or is sitting in) an out-of-jurisdiction zone.
            int now = Environment.TickCount;
            // Start time is stamped on the first out-of-zone poll and held until the player is
            // back in zone.
            if (_outOfZoneSinceTick == 0) _outOfZoneSinceTick = now;

            int outOfZoneMs = now - _outOfZoneSinceTick;
            if (outOfZoneMs < OutOfZoneAlertThresholdMs) return;
            // One notice per excursion; only an in-zone poll clears _hasPinged.
            if (_hasPinged) return;

            // Extra check — the player must have actually driven this far
            // away from their last in-zone position. A player who let
            // their patrol car idle exactly at a zone boundary for 30 s
            // shouldn't ping.
            if (_lastInZonePos == null)
            {
                // After a load outside jurisdiction, this anchor means the player must still drive
                // 500 m from here before any ping.
                _lastInZonePos = pos; // never been in-zone since load — record current as anchor
                return;
            }
            float dist = pos.DistanceTo(_lastInZonePos.Value);
            if (dist < MinDistanceFromInZoneMeters) return;

            // Set before the event fires, so a subscriber that throws or defers still counts as
            // pinged.
            _hasPinged = true;

            var notice = new OutOfZoneNotice
            {
                ZoneCode = zoneCode,
                ZoneFriendlyName = ZoneDefinitions.FriendlyNameFor(zoneCode),
                DepartmentId = deptId,
                TimeOutOfZone = TimeSpan.FromMilliseconds(outOfZoneMs),
                DistanceFromInZone = dist
            };

            Log.Info(string.Format(
                "PatrolZoneTracker: player out of zone {0}s, {1:F0}m from last in-zone ",
                outOfZoneMs / 1000, dist) +
                "position (" + notice.ZoneFriendlyName + ", dept=" + deptId + ") — firing patrol ping.");

            try { PlayerWentOutOfZone?.Invoke(notice); }
            catch (Exception ex) { Log.Warn("PatrolZoneTracker: WentOutOfZone subscriber threw — " + ex.Message); }
        }

        private static bool ZoneAllowedForDept(string zoneCode, DepartmentZoneConfig cfg)
        {
            if (cfg.Zones != null)
            {
                foreach (var z in cfg.Zones)
                {
                    if (string.Equals(z, zoneCode, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            // Highway departments also cover every zone in the Highway region plus the one named
            // code here, on top of their explicit list.
            if (cfg.IsHighwayType)
            {
                var info = ZoneDefinitions.TryGet(zoneCode);
                if (info != null && info.Region == ZoneRegion.Highway)
                    return true;
                if (string.Equals(zoneCode, "SANAND", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public class OutOfZoneNotice
        {
            public string ZoneCode;
            public string ZoneFriendlyName;
            public string DepartmentId;
            public TimeSpan TimeOutOfZone;
            public float DistanceFromInZone;
        }
    }
}
