using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Evidence
{
    /// <summary>The evidence locker: every booked item, kept in evidence.json and saved on each change.</summary>
    internal static class EvidenceStore
    {
        private static readonly List<EvidenceItem> _items = new List<EvidenceItem>();
        private static readonly object _lock = new object();
        private static string _path;

        public static event Action EvidenceChanged;

        /// <summary>Loads the locker; a missing or bad file starts it empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<EvidenceItem>>(_path, "EvidenceStore");
            lock (_lock)
            {
                _items.Clear();
                if (loaded != null) _items.AddRange(loaded.Where(i => i != null));
            }
            Log.Info($"EvidenceStore: {_items.Count} item(s) loaded.");
            JsonFile.Raise(EvidenceChanged, "EvidenceStore.EvidenceChanged");
        }

        public static int Count
        {
            get { lock (_lock) return _items.Count; }
        }

        public static EvidenceItem ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _items.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>Items booked for one person, newest first.</summary>
        public static List<EvidenceItem> ForPed(string pedId)
        {
            if (string.IsNullOrEmpty(pedId)) return new List<EvidenceItem>();
            lock (_lock)
                return _items.Where(i => string.Equals(i.PedId, pedId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(i => i.FoundAt).ToList();
        }

        /// <summary>
        /// Books an item and returns it; null for a nameless item or one already booked for the same
        /// person from the same source (a repeat search finds the same things).
        /// </summary>
        public static EvidenceItem Add(EvidenceItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.ItemName)) return null;
            if (string.IsNullOrEmpty(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.FoundAt == default(DateTime)) item.FoundAt = DateTime.Now;
            lock (_lock)
            {
                if (_items.Any(i => string.Equals(i.PedId, item.PedId, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(i.ItemName, item.ItemName, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(i.Source, item.Source, StringComparison.OrdinalIgnoreCase))) return null;
                _items.Add(item);
                JsonFile.Save(_path, _items, "EvidenceStore");
            }
            JsonFile.Raise(EvidenceChanged, "EvidenceStore.EvidenceChanged");
            return item;
        }

        public static bool Remove(string id)
        {
            lock (_lock)
            {
                if (_items.RemoveAll(i => i.Id == id) == 0) return false;
                JsonFile.Save(_path, _items, "EvidenceStore");
            }
            JsonFile.Raise(EvidenceChanged, "EvidenceStore.EvidenceChanged");
            return true;
        }
    }
}
