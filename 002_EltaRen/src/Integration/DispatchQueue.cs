using EltaRen.Core;
using EltaRen.Data;
using Rage;
using System;
using System.Collections.Generic;

namespace EltaRen.Integration
{
    /// <summary>
    /// Small pub/sub between any piece of code that wants to push a person or vehicle
    /// into the MDT and the consumers that open it.
    ///
    /// <para>
    /// Producers call <see cref="QueuePed"/> / <see cref="QueueVehicle"/>: we snapshot + add
    /// to the records store, queue the entry, fire <see cref="LookupQueued"/>, and pop a
    /// GTA-style notification with the supplied reason / source / priority. Consumers call
    /// <see cref="TakeNext"/> / <see cref="PeekNext"/> to pick the entry up.
    /// </para>
    /// </summary>
    internal static class DispatchQueue
    {
        // Hard cap on the number of queued lookups, to protect against a runaway producer.
        // Drop OLDEST on overflow — the most recent push is what matters most.
        private const int MaxQueued = 10;

        /// <summary>Discriminates between ped- and vehicle-sourced queue entries.</summary>
        public enum LookupKind { Ped, Vehicle }

        /// <summary>
        /// One queued lookup as recorded at snapshot time. The <see cref="IdentityKey"/> is
        /// the live-side handoff; the <see cref="DisplayName"/> is for logging / toasts.
        /// <para>
        /// <c>Reason</c> / <c>Source</c> / <c>Priority</c> / <c>Note</c> are the optional
        /// producer-supplied street context, also shown in the notification and the
        /// activity log entry so the audit trail captures *why* this subject / plate got
        /// looked at — not just *that* it did.
        /// </para>
        /// </summary>
        public class PendingLookup
        {
            /// <summary>
            /// IdentityKey is the record's identity key for peds, and the upper-cased, trimmed
            /// plate for vehicles.
            /// </summary>
            public LookupKind Kind;
            public string IdentityKey;
            public string DisplayName;
            public DateTime QueuedAt;
            public string Reason;
            public string Source;
            public string Priority;
            public string Note;
        }

        // Newest entries sit at the front; the cap-trim path removes from the back.
        private static readonly LinkedList<PendingLookup> _queue = new LinkedList<PendingLookup>();
        /// <summary>
        /// Guards _queue; producers enqueue from thread-pool tasks and game fibers while consumers
        /// take on their own thread.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Fires whenever a lookup is queued.
        /// </summary>
        public static event Action<PendingLookup> LookupQueued;

        /// <summary>Number of lookups currently waiting.</summary>
        public static int Count { get { lock (_lock) { return _queue.Count; } } }

        /// <summary>Overload with no reason / source / priority supplied.</summary>
        public static bool QueuePed(Ped ped)
        {
            return QueuePed(ped, null, null, null, null);
        }

        /// <summary>
        /// Snapshot a ped and queue them for an MDT lookup.
        /// Returns True iff the ped existed at call time; the snapshot itself runs later
        /// on a game fiber.
        /// <para>
        /// The optional <paramref name="reason"/> / <paramref name="source"/> /
        /// <paramref name="priority"/> / <paramref name="note"/> params travel with the
        /// queued entry. Each is individually optional and trimmed; null / empty strings
        /// are treated as "not supplied". The <c>priority</c> hint accepts
        /// Urgent / High / Normal / Low (plus a few aliases); other values fall back to Normal.
        /// </para>
        /// </summary>
        public static bool QueuePed(Ped ped, string reason, string source, string priority, string note)
        {
            // A true return only means the ped existed now; the record, queue entry and toast can
            // still fail later on the fiber.
            if (ped == null) return false;
            try { if (!ped.Exists()) return false; } catch { return false; }

            string reasonN = (reason ?? "").Trim();
            string sourceN = (source ?? "").Trim();
            string priorityN = NormalizePriority(priority);
            string noteN = (note ?? "").Trim();

            // The snapshot runs on a game fiber; the heavier population work, the store
            // add, the queueing and the activity log run on the thread pool, while the
            // toast stays on the fiber.
            GameFiber.StartNew(delegate()
            {
                try
                {
                    // Re-checked because the ped can be deleted between the call and the fiber
                    // starting.
                    if (ped == null || !ped.Exists()) return;

                    PedRecord record = PedRecord.SnapshotFrom(
                        ped,
                        "Dispatch Push",
                        false,
                        false);

                    if (record == null) return;

                    // Set before population so the record is stored as a full record, not a
                    // searchable-only one.
                    record.SearchableOnly = false;

                    // Captured on the fiber so the toast doesn't wait for the thread-pool stage
                    // that fills in the rest.
                    string displayNameForLog = (record.FullName ?? "Subject");

                    // Fire and forget, so the toast below can appear before the entry is actually
                    // queued or even if queuing fails.
                    System.Threading.Tasks.Task.Run(delegate()
                    {
                        try
                        {
                            record.FinalizePopulation();
                            // Stored before queuing, so a consumer handed the IdentityKey can
                            // already find the record.
                            RecordsStore.Add(record);

                            PendingLookup entry = new PendingLookup
                            {
                                Kind = LookupKind.Ped,
                                IdentityKey = record.IdentityKey,
                                DisplayName = (record.FullName ?? "Subject"),
                                QueuedAt = DateTime.Now,
                                Reason = reasonN,
                                Source = sourceN,
                                Priority = priorityN,
                                Note = noteN
                            };

                            EnqueueAndFire(entry);

                            // Activity-log line mirrors the Vehicle path: records who
                            // asked for the lookup and why.
                            string tail = BuildActivitySubtitle(sourceN, reasonN);
                            Activity.ActivityLog.Log(
                                "id_check",
                                "Dispatch pushed: " + entry.DisplayName,
                                tail,
                                record.IdentityKey,
                                record.FullName);
                        }
                        catch (Exception exInner)
                        {
                            Log.Warn("DispatchQueue.QueuePed stage-2 failed — " + exInner.Message);
                        }
                    });

                    try
                    {
                        Game.DisplayNotification(BuildToast("Dispatch pushed", displayNameForLog, reasonN, sourceN, priorityN));
                    }
                    catch (Exception exts)
                    {
                        Log.Warn("DispatchQueue: toast failed — " + exts.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("DispatchQueue.QueuePed: snapshot failed — " + ex.Message);
                }
            }, "EltaRen DispatchQueue.QueuePed");

            return true;
        }

        /// <summary>Overload with no context supplied.</summary>
        public static bool QueueVehicle(Vehicle vehicle)
        {
            return QueueVehicle(vehicle, null, null, null, null);
        }

        /// <summary>Vehicle equivalent of <see cref="QueuePed(Ped, string, string, string, string)"/>.</summary>
        public static bool QueueVehicle(Vehicle vehicle, string reason, string source, string priority, string note)
        {
            if (vehicle == null) return false;
            try { if (!vehicle.Exists()) return false; } catch { return false; }

            string reasonN = (reason ?? "").Trim();
            string sourceN = (source ?? "").Trim();
            string priorityN = NormalizePriority(priority);
            string noteN = (note ?? "").Trim();

            // Snapshot, store, queue, log and toast all run on a game fiber.
            Rage.GameFiber.StartNew(delegate()
            {
                try
                {
                    if (vehicle == null || !vehicle.Exists()) return;
                    VehicleRecord record = VehicleRecord.SnapshotFrom(vehicle, "Dispatch Push");
                    if (record == null) return;

                    VehiclesStore.Add(record);

                    // Normalised to a trimmed upper-case plate so the identity key is stable for
                    // consumers, whatever the game's spacing.
                    string plate = (record.Plate ?? "").Trim().ToUpperInvariant();
                    PendingLookup entry = new PendingLookup
                    {
                        Kind = LookupKind.Vehicle,
                        IdentityKey = plate,
                        DisplayName = string.IsNullOrEmpty(plate) ? "Vehicle" : plate,
                        QueuedAt = DateTime.Now,
                        Reason = reasonN,
                        Source = sourceN,
                        Priority = priorityN,
                        Note = noteN
                    };

                    EnqueueAndFire(entry);

                    string tail = BuildActivitySubtitle(sourceN, reasonN);
                    // Null identity and name: the vehicle activity line ties to no person record.
                    Activity.ActivityLog.Log("license_check", "Dispatch pushed: " + entry.DisplayName, tail, null, null);

                    try
                    {
                        Game.DisplayNotification(BuildToast("Dispatch pushed plate", entry.DisplayName, reasonN, sourceN, priorityN));
                    }
                    catch (Exception ex2)
                    {
                        Log.Warn("DispatchQueue: toast failed — " + ex2.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("DispatchQueue.QueueVehicle: snapshot failed — " + ex.Message);
                }
            }, "EltaRen DispatchQueue.QueueVehicle");

            return true;
        }

        // ── helpers ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Normalize a producer-supplied priority hint to one of four canonical values
        /// (<c>urgent</c> / <c>high</c> / <c>normal</c> / <c>low</c>).
        /// Casing-insensitive; accepts a few common aliases (Critical / Emergency / Code 3 →
        /// urgent). Anything we don't recognise falls back to <c>normal</c>.
        /// </summary>
        private static string NormalizePriority(string raw)
        {
            string p = (raw ?? "").Trim().ToLowerInvariant();
            // Numeric aliases run 1 = urgent, 2 = high, 4 = low; "3" and anything else become
            // normal.
            if (p == "urgent" || p == "critical" || p == "emergency" || p == "code3" || p == "code_3" || p == "1") return "urgent";
            if (p == "high" || p == "code2" || p == "code_2" || p == "2") return "high";
            if (p == "low" || p == "routine" || p == "code1" || p == "code_1" || p == "4") return "low";
            return "normal";
        }

        private static string PriorityColorTag(string priority)
        {
            switch (priority)
            {
                case "urgent": return "~r~";
                case "high":   return "~o~";
                case "low":    return "~g~";
                // Normal and any unrecognised value get yellow.
                default:       return "~y~";
            }
        }

        /// <summary>
        /// Build the GTA-style toast shown when a push lands. Layout:
        /// <c>EltaRen</c> on its own line, then verb + tinted subject name, then a
        /// second line with source + reason if supplied. Priority hint (urgent / high)
        /// adds a colored prefix to the verb.
        /// </summary>
        private static string BuildToast(string verb, string displayName, string reason, string source, string priority)
        {
            string tag = PriorityColorTag(priority);
            // Only urgent and high get a text prefix; normal and low are marked by the name color
            // alone.
            string prefix = (priority == "urgent") ? "~r~[URGENT]~s~ " :
                            (priority == "high")   ? "~o~[HIGH]~s~ "   : "";
            string headLine = prefix + verb + ": " + tag + displayName + "~s~";

            string extra = "";
            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(reason))
                extra = "~n~~c~" + source + ": " + reason + "~s~";
            else if (!string.IsNullOrEmpty(source))
                extra = "~n~~c~Source: " + source + "~s~";
            else if (!string.IsNullOrEmpty(reason))
                extra = "~n~~c~Reason: " + reason + "~s~";

            // ~s~ after each colored piece resets the color so the next segment isn't tinted.
            return "~b~EltaRen~s~~n~" + headLine + extra;
        }

        /// <summary>
        /// Subtitle text for the activity-log line. Combines source + reason when both are
        /// supplied; falls back to "From &lt;source&gt;. Auto-opening on next MDT open."
        /// for source-only, <c>"&lt;reason&gt;. Auto-opening on next MDT open."</c>
        /// for reason-only, and the bare auto-open boilerplate when neither is provided.
        /// </summary>
        private static string BuildActivitySubtitle(string source, string reason)
        {
            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(reason))
                return source + " — " + reason;
            if (!string.IsNullOrEmpty(source))
                return "From " + source + ". Auto-opening on next MDT open.";
            if (!string.IsNullOrEmpty(reason))
                return reason + ". Auto-opening on next MDT open.";
            return "Auto-opening on next MDT open.";
        }

        // Queue + fire in one place so the Ped/Vehicle paths don't re-implement the same
        // tail. Capping happens here too, under the lock, so a racing producer can't
        // briefly widen the queue past MaxQueued.
        private static void EnqueueAndFire(PendingLookup entry)
        {
            lock (_lock)
            {
                // Newest goes at the front; trimming the back drops the oldest, so an 11th push
                // leaves the 10 newest.
                _queue.AddFirst(entry);
                while (_queue.Count > MaxQueued)
                {
                    _queue.RemoveLast();
                }
            }

            // Count is read after the lock is released, so it may already include a later push.
            Log.Info("DispatchQueue: queued " + entry.Kind + " '" + entry.DisplayName + "' (queue depth = " + Count + ").");
            // Raised outside the lock so a handler that calls TakeNext or Count cannot deadlock.
            try { LookupQueued?.Invoke(entry); }
            catch (Exception ex) { Log.Warn("DispatchQueue.LookupQueued subscriber threw — " + ex.Message); }
        }

        /// <summary>
        /// Pop the most recently queued entry, or null if the queue is empty.
        /// Thread-safe via <see cref="_lock"/> because producers can run on any thread.
        /// </summary>
        public static PendingLookup TakeNext()
        {
            lock (_lock)
            {
                if (_queue.Count == 0) return null;
                // Takes from the front, so the queue is LIFO: the most recent push is served
                // first.
                var node = _queue.First;
                _queue.RemoveFirst();
                return node.Value;
            }
        }

        /// <summary>
        /// Look at the most recently queued entry without removing it. Thread-safe via
        /// <see cref="_lock"/>.
        /// </summary>
        public static PendingLookup PeekNext()
        {
            lock (_lock)
            {
                if (_queue.Count == 0) return null;
                return _queue.First.Value;
            }
        }

        /// <summary>
        /// Flush the queue without firing.
        /// </summary>
        public static void Clear()
        {
            // No event is raised, so subscribers are not told the queue emptied.
            lock (_lock) { _queue.Clear(); }
        }
    }
}
