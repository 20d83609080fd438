using System;
using System.Collections.Generic;

namespace EltaRen.Integration
{
    /// <summary>
    /// A pursuit's outcome remembered per suspect name.
    ///
    /// Behaviour:
    ///   - Memory key is the lowercased full name of the suspect.
    ///   - Written when a pursuit ends or at the moment of arrest.
    ///   - Cleared when the pursuit tracker stops.
    /// </summary>
    internal class PursuitMemory
    {
        public string PersonaKey;
        public string FullName;
        public PursuitRole Role;
        public PursuitOutcome Outcome;
        public DateTime EndedAtUtc;
    }

    internal static class PursuitMemoryStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Keys are compared case-insensitively. Get also lowercases and trims its argument, so the
        /// PersonaKey set by the caller should already be trimmed.
        /// </summary>
        private static readonly Dictionary<string, PursuitMemory> _data =
            new Dictionary<string, PursuitMemory>(StringComparer.OrdinalIgnoreCase);

        public static event Action MemoryChanged;

        public static void Set(PursuitMemory mem)
        {
            if (mem == null || string.IsNullOrWhiteSpace(mem.PersonaKey)) { return; }
            lock (_lock)
            {
                // A later pursuit outcome for the same name replaces the earlier one. Only the
                // latest outcome is kept.
                _data[mem.PersonaKey] = mem;
            }
            // Subscriber exceptions are swallowed so that a failing listener can't abort the store
            // write. The event is raised outside the lock, so handlers may call Get without
            // deadlocking.
            try { MemoryChanged?.Invoke(); } catch { }
        }

        public static PursuitMemory Get(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) { return null; }
            string key = fullName.Trim().ToLowerInvariant();
            lock (_lock)
            {
                return _data.TryGetValue(key, out var m) ? m : null;
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _data.Clear();
            }
            try { MemoryChanged?.Invoke(); } catch { }
        }

        public static int Count
        {
            get { lock (_lock) { return _data.Count; } }
        }
    }
}
