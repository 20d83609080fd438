using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data {
    /// <summary>
    /// Process-wide cache of recent vehicle-of-contact snapshots, used to populate the
    /// recently-contacted vehicles list. Bounded, newest first, deduped on plate-vs-VIN.
    /// </summary>
    internal static class VehiclesStore {
        /// <summary>
        /// Raised outside the lock, so a subscriber that reads the store back can't deadlock.
        /// </summary>
        public static event Action VehiclesChanged;

        private static readonly LinkedList<VehicleRecord> _records = new LinkedList<VehicleRecord>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Once more than 15 records are held, the oldest is dropped after each insert.
        /// </summary>
        private const int MaxRecent = 15;

        public static IList<VehicleRecord> GetRecent() {
            // Returns a copy, so callers can iterate while other threads add or clear.
            lock (_lock) return _records.ToList();
        }

        public static int Count { get { lock (_lock) return _records.Count; } }

        public static void Add(VehicleRecord record) {
            if (record == null) return;
            // Records without plate or VIN would all share the UNKNOWN key and replace one
            // another, so they are not stored.
            if (string.IsNullOrWhiteSpace(record.Plate) && string.IsNullOrWhiteSpace(record.Vin)) return;
            lock (_lock) {
                // Dedup on identity key — the same vehicle being stopped again moves the
                // existing row to the top instead of duplicating.
                var node = _records.First;
                // Next is saved before removal because a removed node's Next becomes null.
                while (node != null) {
                    var next = node.Next;
                    if (string.Equals(node.Value.IdentityKey, record.IdentityKey, StringComparison.OrdinalIgnoreCase))
                        _records.Remove(node);
                    node = next;
                }
                _records.AddFirst(record);
                while (_records.Count > MaxRecent) _records.RemoveLast();
            }
            // A throwing subscriber is logged rather than propagated, so the add itself always
            // succeeds.
            try { VehiclesChanged?.Invoke(); } catch (Exception ex) { Core.Log.Error("VehiclesStore.VehiclesChanged subscriber threw.", ex); }
        }

        public static void Clear() {
            lock (_lock) _records.Clear();
            try { VehiclesChanged?.Invoke(); } catch { }
        }
    }
}
