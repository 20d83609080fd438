using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Data;
using Rage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Integration
{
    /// <summary>
    /// Local poll loop that watches the suspect's last-driven vehicle during an active
    /// pullover and exposes the current snapshot via a periodic-tick model. Handles the
    /// dynamic case: a vehicle whose state changes mid-pullover is re-evaluated on the
    /// next tick.
    ///
    /// <para>
    /// The "mark as commercial" path is a tracker-local toggle, not a trigger — there's
    /// no event for it, so the tracker polls every 500ms and raises
    /// <see cref="SnapshotChanged"/> only when the snapshot actually differs.
    /// </para>
    ///
    /// <para>
    /// State machine: the manual override set lives only while the pullover is active.
    /// When <see cref="Functions.IsPlayerPerformingPullover"/> goes false we wipe the
    /// set (one-stop override only — deliberately doesn't carry over to the next stop)
    /// and emit a null snapshot. Same when the suspect's LastVehicle handle changes —
    /// a different vehicle on the same pullover re-evaluates fresh instead of
    /// inheriting the prior vehicle's marked state.
    /// </para>
    /// </summary>
    internal static class CommercialVehicleTracker
    {
        /// <summary>
        /// Sets the upper bound on how long after a class, plate or pullover change the popup
        /// updates.
        /// </summary>
        private const int PollIntervalMs = 500;

        // Vehicle classes that count as commercial without a manual override.
        private static readonly HashSet<VehicleClass> AutoEligibleClasses = new HashSet<VehicleClass>
        {
            VehicleClass.Commercial,  // 20
            VehicleClass.Industrial,  // 10
            VehicleClass.Service      // 17
        };

        private static readonly object _lock = new object();
        /// <summary>
        /// Holds vehicle handles the officer opted in; cleared when the pullover ends or the
        /// suspect's vehicle handle changes.
        /// </summary>
        private static readonly HashSet<uint> _manualOverrides = new HashSet<uint>();

        private static CommercialVehicleSnapshot _current;
        private static GameFiber _fiber;
        private static volatile bool _running;
        /// <summary>
        /// 0 means no vehicle tracked yet, so the first vehicle of a stop never clears overrides.
        /// </summary>
        private static uint _lastTrackedHandle;

        /// <summary>Fires when the snapshot changes.</summary>
        public static event Action SnapshotChanged;

        /// <summary>Latest snapshot. Null when no pullover is active or the suspect can't be queried.</summary>
        public static CommercialVehicleSnapshot Current
        {
            get { lock (_lock) { return _current; } }
        }

        /// <summary>
        /// Toggles the manual-commercial override for a specific vehicle handle. Effective
        /// only while that vehicle remains the tracker's LastTrackedHandle; switching to
        /// a different vehicle mid-pullover clears the override silently.
        /// </summary>
        public static void MarkManuallyEligible(uint handle, bool on)
        {
            lock (_lock)
            {
                // The override only sticks if this handle is the vehicle the tracker is currently
                // watching; a refresh on another vehicle clears it.
                if (on) _manualOverrides.Add(handle); else _manualOverrides.Remove(handle);
            }
            // Refreshes right away so the popup reflects the toggle without waiting for the next
            // poll.
            TryRefresh();
        }

        public static void Start()
        {
            // Stops a second Start from launching a duplicate poll fiber; the check and set are
            // not atomic, so concurrent Starts are not covered.
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.CommercialVehicleTracker");
            Log.Info("CommercialVehicleTracker: poll loop started.");
        }

        public static void Stop()
        {
            // The loop only sees this flag between sleeps, so a final refresh may still run and
            // repopulate _current after the reset below.
            _running = false;
            // Don't try to abort the fiber mid-sleep — the loop checks _running at the top
            // so it'll exit on its own within PollIntervalMs.
            _fiber = null;
            lock (_lock)
            {
                _current = null;
                _manualOverrides.Clear();
                _lastTrackedHandle = 0;
            }
            Log.Info("CommercialVehicleTracker: stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                try
                {
                    TryRefresh();
                }
                catch (Exception ex)
                {
                    // Defensive — a transient exception shouldn't kill the poll loop for
                    // the rest of the session.
                    Log.Warn("CommercialVehicleTracker tick threw: " + ex.Message);
                }
                GameFiber.Sleep(PollIntervalMs);
            }
        }

        /// <summary>
        /// Called from both the poll fiber and MarkManuallyEligible; the snapshot is built outside
        /// the lock, so it must not rely on holding it.
        /// </summary>
        private static void TryRefresh()
        {
            var snapshot = ComputeSnapshot();

            bool changed;
            lock (_lock)
            {
                // Raises the event only on an actual change, so a steady stop fires nothing every
                // 500ms.
                changed = !SnapshotEqual(_current, snapshot);
                _current = snapshot;
            }
            if (changed) FireChanged();
        }

        /// <summary>
        /// Builds a snapshot for the current pullover. Returns null when no usable
        /// suspect vehicle is available — the popup hides its section in that case.
        /// </summary>
        private static CommercialVehicleSnapshot ComputeSnapshot()
        {
            bool active;
            // Any API failure counts as "no snapshot" rather than ending the tick.
            try { active = Functions.IsPlayerPerformingPullover(); }
            catch { return null; }

            if (!active)
            {
                // Pullover ended — wipe sticky state. Done under the lock so a racing
                // MarkManuallyEligible can't write into a stale set we're about to discard.
                lock (_lock)
                {
                    if (_manualOverrides.Count > 0) _manualOverrides.Clear();
                    _lastTrackedHandle = 0;
                }
                return null;
            }

            LHandle pullover;
            try { pullover = Functions.GetCurrentPullover(); }
            catch { return null; }

            Ped suspect = null;
            try { suspect = Functions.GetPulloverSuspect(pullover); } catch { /* best-effort */ }
            if (suspect == null) return null;
            try { if (!suspect.Exists()) return null; } catch { return null; }

            Vehicle vehicle = null;
            try { vehicle = suspect.LastVehicle; } catch { }
            if (vehicle == null) return null;
            try { if (!vehicle.Exists()) return null; } catch { return null; }

            uint handle;
            try { handle = vehicle.Handle.Value; } catch { return null; }

            // Per-vehicle manual override invalidates if the suspect drove a different
            // car; clearing the set rather than just filtering by handle keeps the
            // bookkeeping simple (the set never accumulates stale entries across stops).
            lock (_lock)
            {
                // A change of vehicle drops every override, so a mark never carries from one car
                // to the next.
                if (_lastTrackedHandle != 0 && _lastTrackedHandle != handle)
                    _manualOverrides.Clear();
                _lastTrackedHandle = handle;
            }

            VehicleClass cls;
            try { cls = vehicle.Class; } catch { return null; }

            bool autoEligible = AutoEligibleClasses.Contains(cls);
            bool manual;
            // Read after the handle-change clear above, so a stale mark from another vehicle is
            // never reported.
            lock (_lock) manual = _manualOverrides.Contains(handle);

            string plate = "";
            // An unreadable plate stays "", which matches stored records only when their plate is
            // also "".
            try { plate = vehicle.LicensePlate ?? ""; } catch { }

            // Model defaults to the game's model name and Make to empty. A matching
            // VehicleRecord from VehiclesStore (if present) overrides Make, Model and
            // OwnerName.
            string make = "";
            string model = "";
            try { model = vehicle.Model.Name ?? ""; } catch { }

            string ownerName = null;
            try
            {
                // First match by plate, ignoring case, in whatever order GetRecent returns; blank
                // record fields keep the game-derived values.
                var record = VehiclesStore.GetRecent().FirstOrDefault(r => string.Equals(r.Plate, plate, StringComparison.OrdinalIgnoreCase));
                if (record != null)
                {
                    if (!string.IsNullOrWhiteSpace(record.Make)) make = record.Make;
                    if (!string.IsNullOrWhiteSpace(record.Model)) model = record.Model;
                    if (!string.IsNullOrWhiteSpace(record.OwnerName)) ownerName = record.OwnerName;
                }
            }
            catch { /* best-effort lookup */ }

            string trailerType = null;
            try
            {
                // Null means no trailer found; only Service and Industrial then get a default body
                // type, while Commercial stays null.
                trailerType = TrailerDetector.TryDetect(vehicle);
                // Service and Industrial vehicles without an attached trailer are
                // classified as a straight truck body.
                if (trailerType == null && (cls == VehicleClass.Service || cls == VehicleClass.Industrial))
                    trailerType = "Straight Truck Body";
            }
            catch { /* best-effort natives read */ }

            return new CommercialVehicleSnapshot
            {
                Handle = handle,
                Plate = plate,
                Make = make ?? "",
                Model = model ?? "",
                VehicleClass = cls.ToString(),
                OwnerName = ownerName,
                TrailerType = trailerType,
                IsAutoEligible = autoEligible,
                IsManuallyMarked = manual,
                IsEligible = autoEligible || manual
            };
        }

        /// <summary>
        /// Compares every field the popup shows; null and "" count as equal for owner and trailer
        /// so they never raise a false change.
        /// </summary>
        private static bool SnapshotEqual(CommercialVehicleSnapshot a, CommercialVehicleSnapshot b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            return a.Handle == b.Handle
                && a.IsEligible == b.IsEligible
                && a.IsManuallyMarked == b.IsManuallyMarked
                && string.Equals(a.Plate, b.Plate, StringComparison.Ordinal)
                && string.Equals(a.Make, b.Make, StringComparison.Ordinal)
                && string.Equals(a.Model, b.Model, StringComparison.Ordinal)
                && string.Equals(a.VehicleClass, b.VehicleClass, StringComparison.Ordinal)
                && string.Equals(a.OwnerName ?? "", b.OwnerName ?? "", StringComparison.Ordinal)
                && string.Equals(a.TrailerType ?? "", b.TrailerType ?? "", StringComparison.Ordinal);
        }

        private static void FireChanged()
        {
            // Subscriber exceptions are logged so they don't stop the poll loop or the caller of
            // MarkManuallyEligible.
            try { SnapshotChanged?.Invoke(); }
            catch (Exception ex) { Log.Warn("CommercialVehicleTracker subscriber threw — " + ex.Message); }
        }
    }
}
