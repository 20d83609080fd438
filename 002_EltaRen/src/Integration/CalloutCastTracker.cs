using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Integration;

namespace EltaRen.Integration
{
    /// <summary>
    /// Registry that ties a callout-spawned NPC's ped handle back to its
    /// scenario metadata — HiddenTruth, BehaviorHint, SpeechStyle, the role,
    /// and the configured escalation trigger.
    ///
    /// Lookup is thread-safe — the registry is backed by a
    /// ConcurrentDictionary so it can be touched from several GameFibers.
    ///
    /// Entries are dropped per callout via UnregisterCallout or all at once
    /// via Clear.
    /// </summary>
    internal static class CalloutCastTracker
    {
        // PedHandle → metadata. Keyed on Entity.Handle.Value (uint).
        private static readonly ConcurrentDictionary<uint, CalloutCastEntry> _byHandle
            = new ConcurrentDictionary<uint, CalloutCastEntry>();

        /// <summary>
        /// Bind a single callout-spawned ped's identity to its scenario
        /// metadata. Idempotent — a re-register for the same handle
        /// overwrites with the latest values.
        /// </summary>
        public static void Register(uint pedHandle,
                                    string calloutId,
                                    string scenarioName,
                                    string role,
                                    string hiddenTruth,
                                    string behaviorHint,
                                    string speechStyle     = null,
                                    string escalationTrigger = null,
                                    string escalationReason  = null)
        {
            // Handle 0 is rejected on both register and lookup, so it can never be stored.
            if (pedHandle == 0) return;
            if (string.IsNullOrWhiteSpace(calloutId)) return;

            var entry = new CalloutCastEntry
            {
                PedHandle         = pedHandle,
                CalloutId         = calloutId,
                ScenarioName      = scenarioName      ?? "",
                Role              = role              ?? "",
                HiddenTruth       = hiddenTruth       ?? "",
                BehaviorHint      = behaviorHint      ?? "",
                SpeechStyle       = speechStyle       ?? "",
                EscalationTrigger = escalationTrigger ?? "comply",
                EscalationReason  = escalationReason  ?? "",
                RegisteredAt      = DateTime.UtcNow,
            };

            // The indexer replaces an existing entry, so a handle reused across callouts ends up
            // bound to the newest callout only.
            _byHandle[pedHandle] = entry;

            // Only the lengths of HiddenTruth and BehaviorHint are logged, not their text.
            Log.Info($"CalloutCastTracker.Register: handle=0x{pedHandle:X} callout='{calloutId}' "
                   + $"scenario='{entry.ScenarioName}' role='{entry.Role}' esc='{entry.EscalationTrigger}' "
                   + $"truthLen={entry.HiddenTruth.Length} behaviorLen={entry.BehaviorHint.Length}.");
        }

        /// <summary>
        /// Reverse lookup keyed on PED HANDLE. Returns null when no callout
        /// scenario registered for that ped.
        /// </summary>
        public static CalloutCastEntry LookupForHandle(uint pedHandle)
        {
            if (pedHandle == 0) return null;
            return _byHandle.TryGetValue(pedHandle, out var entry) ? entry : null;
        }

        /// <summary>
        /// Drop every entry belonging to a callout. Returns the number of
        /// entries removed.
        /// </summary>
        public static int UnregisterCallout(string calloutId)
        {
            if (string.IsNullOrWhiteSpace(calloutId)) return 0;
            // Selects keys first, then removes them one by one; the whole step is not atomic, so
            // an entry registered meanwhile may survive.
            var keys = _byHandle.Where(kv => string.Equals(kv.Value.CalloutId, calloutId, StringComparison.Ordinal))
                                .Select(kv => kv.Key).ToList();
            int removed = 0;
            foreach (var key in keys)
            {
                // TryRemove can fail if another fiber already removed the key, so the count covers
                // only what this call removed.
                if (_byHandle.TryRemove(key, out _)) removed++;
            }
            if (removed > 0)
                Log.Info($"CalloutCastTracker.UnregisterCallout: callout='{calloutId}' removed {removed} cast entries.");
            return removed;
        }

        /// <summary>Drop everything.</summary>
        public static void Clear()
        {
            var n = _byHandle.Count;
            _byHandle.Clear();
            if (n > 0) Log.Info($"CalloutCastTracker.Clear: dropped {n} entries.");
        }

        public static int ActiveCastCount => _byHandle.Count;

        /// <summary>
        /// Snapshot all currently-registered cast entries so a caller can
        /// scan them when a handle-based lookup misses.
        /// </summary>
        public static List<CalloutCastEntry> SnapshotActive()
        {
            // Returns a copied list, but the entries themselves are shared, so changes to a
            // returned entry show up in the registry.
            return _byHandle.Values.ToList();
        }
    }
}
