using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Callouts
{
    /// <summary>One finished LSPDFR callout as kept in callout-history.json.</summary>
    internal class CalloutHistoryEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string Status { get; set; }
        public DateTime DisplayedAtUtc { get; set; }
        /// <summary>DateTime.MinValue when the callout was never accepted.</summary>
        public DateTime AcceptedAtUtc { get; set; }
        public DateTime FinishedAtUtc { get; set; }
        public string StreetName { get; set; }
        public string Area { get; set; }
        public float LocationX { get; set; }
        public float LocationY { get; set; }
        public float LocationZ { get; set; }
        public bool HasCalloutInterfaceData { get; set; }
        public string Description { get; set; }
        public string Priority { get; set; }
        public string CalloutAddress { get; set; }
        public string County { get; set; }
        public string Agency { get; set; }
        public string Unit { get; set; }
        public string IncidentStatus { get; set; }
        public string[] Messages { get; set; }
    }

    /// <summary>Past callouts, newest first, kept in callout-history.json (at most 200).</summary>
    internal static class CalloutHistoryStore
    {
        private const int MaxEntries = 200;
        private static readonly object _lock = new object();
        private static List<CalloutHistoryEntry> _entries = new List<CalloutHistoryEntry>();
        private static string _path;

        public static event Action Changed;

        /// <summary>Loads the history; a missing or bad file starts it empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<CalloutHistoryEntry>>(_path, "CalloutHistoryStore");
            lock (_lock) _entries = loaded?.Where(e => e != null).ToList() ?? new List<CalloutHistoryEntry>();
            JsonFile.Raise(Changed, "CalloutHistoryStore.Changed");
        }

        /// <summary>A copy of the history, newest first.</summary>
        public static List<CalloutHistoryEntry> Snapshot()
        {
            lock (_lock) return _entries.ToList();
        }

        /// <summary>Puts a callout at the top of the history, saves and raises Changed.</summary>
        public static void Add(CalloutHistoryEntry entry)
        {
            if (entry == null) return;
            lock (_lock)
            {
                _entries.Insert(0, entry);
                if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
                JsonFile.Save(_path, _entries, "CalloutHistoryStore");
            }
            JsonFile.Raise(Changed, "CalloutHistoryStore.Changed");
        }
    }
}
