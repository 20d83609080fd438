using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;
using Rage;
using Rage.Native;

namespace EltaRen.Integration
{
    /// <summary>
    /// Tags scanned vehicles with a radar blip after an ALPR hit so the
    /// trooper can see at a glance which cars on the street were flagged.
    ///
    /// Behavior:
    ///   - When AlprPoller captures a read with HasHits, AlprBlipAttacher.Attach
    ///     creates an entity-tracked radar blip on the vehicle. Blip color
    ///     reflects hit severity:
    ///       RED       → Stolen or BoloMatch
    ///       ORANGE    → NoInsurance or SuspendedLicense
    ///       YELLOW    → anything else
    ///   - TTL: 180s (3 min). After expiry, blip is removed by the cleanup
    ///     loop. SET_BLIP_FLASHES(true) flashes the blip on first add to
    ///     draw the trooper's eye.
    ///   - Each blip is tied to its source vehicle's entity handle and is
    ///     dropped once the vehicle no longer exists.
    ///   - Gated by UserSettings.AlprEnabled AND UserSettings.AlprBlipFlagged.
    ///
    /// Data flow:
    ///   AlprPoller (hit) → AlprBlipAttacher.Attach(vehicle, read)
    ///     → GameFiber: new Blip(vehicle) + color + flash +
    ///       hover name "ALPR HIT — {plate}"
    ///     → store in _blips dict keyed by vehicle handle
    ///     → cleanup loop ticks every 5s, removes expired or invalid blips
    ///
    /// Threading:
    ///   Blip work happens on its own GameFiber. Public Attach() is
    ///   fire-and-forget; it returns immediately so the poller doesn't stall.
    ///
    /// Failure mode:
    ///   Every blip call is wrapped in try/catch, so a failure here never
    ///   affects the rest of the ALPR pipeline.
    /// </summary>
    internal static class AlprBlipAttacher
    {
        /// <summary>
        /// Matches the 3-minute window in the class summary; each repeat hit on the same vehicle
        /// restarts it rather than adding to it.
        /// </summary>
        private const int BlipTtlSeconds = 180;
        /// <summary>
        /// Removal can lag expiry by up to one tick, so a blip lives between 180 and about 185
        /// seconds.
        /// </summary>
        private const int CleanupTickMs = 5000;
        private static GameFiber _cleanupFiber;
        private static volatile bool _running;

        // Active blips keyed by vehicle entity handle (uint).
        private static readonly Dictionary<uint, BlipEntry> _blips = new Dictionary<uint, BlipEntry>();
        /// <summary>
        /// Guards _blips, because Attach fibers and the cleanup fiber both read and write the
        /// dictionary.
        /// </summary>
        private static readonly object _lock = new object();

        private sealed class BlipEntry
        {
            public Blip Blip;
            public DateTime ExpiresAt;
            public string Plate;
            public Severity CurrentSeverity;
            public uint VehicleHandle;
        }

        /// <summary>
        /// Declaration order is the ranking: the refresh path compares the integer values, so Low
        /// &lt; Mid &lt; High must hold.
        /// </summary>
        private enum Severity { Low, Mid, High }

        // ------------ Lifecycle ------------

        public static void Start()
        {
            // Makes a second Start a no-op, so only one cleanup fiber ever runs.
            if (_running) return;
            _running = true;
            _cleanupFiber = GameFiber.StartNew(CleanupLoop, "EltaRen.AlprBlipAttacher.Cleanup");
            Log.Info("AlprBlipAttacher: started.");
        }

        public static void Stop()
        {
            _running = false;
            // The old fiber is not aborted; it sees _running false after its current sleep and
            // exits on its own.
            _cleanupFiber = null;
            ClearAll();
            Log.Info("AlprBlipAttacher: stopped.");
        }

        // ------------ Public API ------------

        /// <summary>
        /// Fire-and-forget blip attachment. Called from AlprPoller when a new
        /// read with HasHits is captured. Returns immediately; blip work
        /// happens on its own GameFiber so we never block the poller's tick.
        /// </summary>
        public static void Attach(Vehicle vehicle, AlprRead read)
        {
            if (vehicle == null) return;
            if (read == null) return;
            // Clean reads never get a blip, so the settings lookup below only runs for hits.
            if (!read.HasHits) return;

            // Settings gate.
            try
            {
                var s = UserSettingsStore.Snapshot();
                if (s == null || !s.AlprEnabled || !s.AlprBlipFlagged) return;
            }
            catch { return; }

            // Vehicle may have despawned between read and now.
            try { if (!vehicle.Exists()) return; }
            catch { return; }

            // The fiber gets the same vehicle object, so SafeAttach checks Exists again before it
            // touches it.
            GameFiber.StartNew(() => SafeAttach(vehicle, read), "EltaRen.AlprBlipAttacher.Attach");
        }

        // ------------ Worker: attach a blip to a vehicle ------------
        private static void SafeAttach(Vehicle vehicle, AlprRead read)
        {
            try
            {
                // The vehicle can despawn between Attach returning and this fiber being scheduled.
                if (!vehicle.Exists()) return;
                var handle = vehicle.Handle.Value;
                var sev = ClassifySeverity(read);
                var expires = DateTime.Now.AddSeconds(BlipTtlSeconds);

                // Blip creation happens inside the lock, so two hits on one handle cannot both
                // miss the lookup and create two blips.
                lock (_lock)
                {
                    // If we already have a blip on this vehicle, refresh its TTL
                    // and keep the more-severe color. Cheaper + cleaner than
                    // delete + recreate.
                    if (_blips.TryGetValue(handle, out var existing))
                    {
                        existing.ExpiresAt = expires;
                        existing.Plate = read.Plate;
                        // The color only ever escalates. For example, a Mid refresh on a High blip
                        // keeps red, and a High refresh on a yellow blip turns it red.
                        if ((int)sev > (int)existing.CurrentSeverity)
                        {
                            existing.CurrentSeverity = sev;
                            TrySetBlipColor(existing.Blip, sev);
                        }
                        return;
                    }

                    Blip b = null;
                    try
                    {
                        b = new Blip(vehicle);
                        if (!b.Exists())
                        {
                            Log.Warn("AlprBlipAttacher: new Blip(vehicle) returned a non-existent blip — skipping.");
                            // Returning here stores nothing, so a later hit on the same vehicle
                            // tries again from scratch.
                            return;
                        }

                        TrySetBlipColor(b, sev);
                        // Each cosmetic setter is wrapped on its own, so one failing property does
                        // not stop the blip from being tracked.
                        try { b.Scale = 0.85f; } catch { }
                        try { b.IsRouteEnabled = false; } catch { }
                        TryFlashBlip(b);
                        try { b.Name = "ALPR HIT — " + read.Plate; } catch { }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("AlprBlipAttacher: blip creation threw — " + ex.Message);
                        return;
                    }

                    // A blip is stored only after it was created and confirmed to exist, so every
                    // entry holds a live blip or one the game has since removed.
                    _blips[handle] = new BlipEntry
                    {
                        Blip            = b,
                        ExpiresAt       = expires,
                        Plate           = read.Plate,
                        CurrentSeverity = sev,
                        VehicleHandle   = handle,
                    };
                }

                Log.Info($"AlprBlipAttacher: blip attached — plate='{read.Plate}' severity={sev} ttl={BlipTtlSeconds}s.");
            }
            catch (Exception ex) { Log.Warn("AlprBlipAttacher.SafeAttach threw — " + ex.Message); }
        }

        // ------------ Worker: cleanup loop ------------
        private static void CleanupLoop()
        {
            while (_running)
            {
                try { CleanupTick(); }
                catch (Exception ex) { if (Environment.TickCount % 10000 < CleanupTickMs) Log.Warn("AlprBlipAttacher.CleanupTick: " + ex.GetType().Name + ": " + ex.Message); }

                // If the sleep throws, the loop goes round again without waiting, so it keeps
                // retrying at once.
                try { GameFiber.Sleep(CleanupTickMs); } catch { }
            }
        }

        private static void CleanupTick()
        {
            // Stays null when nothing is removed, so a quiet tick allocates no list.
            List<BlipEntry> expired = null;
            var now = DateTime.Now;
            bool settingDisabled = false;

            // If the user has just disabled ALPR live or the sub-toggle, drop
            // every blip (regardless of TTL).
            try
            {
                var s = UserSettingsStore.Snapshot();
                // A missing snapshot counts as disabled, so a settings failure clears every blip
                // instead of keeping them.
                settingDisabled = (s == null || !s.AlprEnabled || !s.AlprBlipFlagged);
            }
            catch { }

            lock (_lock)
            {
                foreach (var kvp in _blips)
                {
                    var e = kvp.Value;
                    bool remove = settingDisabled;
                    // The TTL is checked first, so an expired entry never needs the entity lookup.
                    if (!remove && now >= e.ExpiresAt) remove = true;
                    if (!remove)
                    {
                        try
                        {
                            var v = World.GetEntityByHandle<Vehicle>(e.VehicleHandle);
                            // Handles can be reused, so this only proves that some vehicle still
                            // holds the handle.
                            if (v == null || !v.Exists()) remove = true;
                        }
                        catch { remove = true; }
                    }
                    if (remove)
                    {
                        if (expired == null) expired = new List<BlipEntry>();
                        expired.Add(e);
                    }
                }
                if (expired != null)
                    foreach (var e in expired) _blips.Remove(e.VehicleHandle);
            }

            // Blips are deleted outside the lock so native calls do not hold up Attach fibers
            // waiting on _lock.
            if (expired != null)
                foreach (var e in expired)
                {
                    try { if (e.Blip != null && e.Blip.Exists()) e.Blip.Delete(); }
                    catch { }
                }
            if (settingDisabled && expired != null && expired.Count > 0)
                Log.Info($"AlprBlipAttacher: user disabled ALPR/blips — cleared {expired.Count} blip(s).");
        }

        private static void ClearAll()
        {
            List<BlipEntry> drain;
            lock (_lock)
            {
                // Copies and clears under the lock, then deletes outside it, the same way
                // CleanupTick does.
                drain = new List<BlipEntry>(_blips.Values);
                _blips.Clear();
            }
            foreach (var e in drain)
            {
                try { if (e.Blip != null && e.Blip.Exists()) e.Blip.Delete(); }
                catch { }
            }
        }

        // ------------ Native helpers ------------

        private static Severity ClassifySeverity(AlprRead read)
        {
            // A null Flags list, or one with only unlisted flags such as ExpiredRegistration,
            // gives yellow.
            if (read?.Flags == null) return Severity.Low;
            bool hasStolenOrBolo = false;
            bool hasInsuranceOrLicense = false;
            foreach (var f in read.Flags)
            {
                switch (f)
                {
                    case AlprFlag.Stolen:
                    case AlprFlag.BoloMatch:                             hasStolenOrBolo = true; break;
                    case AlprFlag.NoInsurance:
                    case AlprFlag.SuspendedLicense:                      hasInsuranceOrLicense = true; break;
                }
            }
            // Stolen or BOLO outranks insurance or license whatever order the flags come in.
            if (hasStolenOrBolo) return Severity.High;
            if (hasInsuranceOrLicense) return Severity.Mid;
            return Severity.Low;
        }

        // Red for the most severe hits, orange for mid, yellow otherwise.
        private static void TrySetBlipColor(Blip blip, Severity sev)
        {
            if (blip == null) return;
            try
            {
                switch (sev)
                {
                    case Severity.High: blip.Color = System.Drawing.Color.Red; break;
                    case Severity.Mid:  blip.Color = System.Drawing.Color.Orange; break;
                    default:            blip.Color = System.Drawing.Color.Yellow; break;
                }
            }
            catch (Exception ex) { Log.Info("AlprBlipAttacher: set color threw — " + ex.Message); }
        }

        private static void TryFlashBlip(Blip blip)
        {
            if (blip == null) return;
            try
            {
                // Turned on once at creation; a TTL refresh does not flash the blip again.
                NativeFunction.Natives.SET_BLIP_FLASHES(blip, true);
            }
            catch { }
        }
    }
}
