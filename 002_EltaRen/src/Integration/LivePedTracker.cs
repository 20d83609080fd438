using System;
using System.Collections.Concurrent;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>Which live ped belongs to which person record, by identity key.</summary>
    internal static class LivePedTracker
    {
        private static readonly ConcurrentDictionary<string, Ped> _peds = new ConcurrentDictionary<string, Ped>(StringComparer.OrdinalIgnoreCase);

        public static void Track(string identityKey, Ped ped)
        {
            if (string.IsNullOrEmpty(identityKey) || ped == null) return;
            _peds[identityKey] = ped;
        }

        /// <summary>The tracked ped if it still exists, else null (and it is forgotten).</summary>
        public static Ped TryGet(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey) || !_peds.TryGetValue(identityKey, out var ped)) return null;
            bool alive;
            try { alive = ped.Exists(); } catch { alive = false; }
            if (!alive) _peds.TryRemove(identityKey, out _);
            return alive ? ped : null;
        }

        public static void Clear() => _peds.Clear();
    }
}
