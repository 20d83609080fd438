using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>The shift's plate reads, newest first, in memory (up to 200).</summary>
    internal static class AlprStore
    {
        private const int MaxReads = 200;
        /// <summary>The same plate read again within this window is not stored twice.</summary>
        private const int RepeatWindowSeconds = 60;

        private static readonly List<AlprRead> _reads = new List<AlprRead>();
        private static readonly object _lock = new object();

        public static event Action ReadsChanged;
        /// <summary>Raised for every stored read that has hits.</summary>
        public static event Action<AlprRead> HitFound;

        /// <summary>Stores a read; false for a read without a plate or a repeat of a recent one.</summary>
        public static bool Add(AlprRead read)
        {
            if (read == null || string.IsNullOrWhiteSpace(read.Plate)) return false;
            lock (_lock)
            {
                if (_reads.Any(r => string.Equals(r.Plate, read.Plate, StringComparison.OrdinalIgnoreCase)
                                    && (read.ReadAt - r.ReadAt).TotalSeconds < RepeatWindowSeconds)) return false;
                _reads.Insert(0, read);
                if (_reads.Count > MaxReads) _reads.RemoveRange(MaxReads, _reads.Count - MaxReads);
            }
            try
            {
                ReadsChanged?.Invoke();
                if (read.HasHits) HitFound?.Invoke(read);
            }
            catch (Exception ex) { Log.Error("AlprStore subscriber threw.", ex); }
            return true;
        }

        public static IEnumerable<AlprRead> GetAll()
        {
            lock (_lock) return _reads.ToList();
        }

        public static void Clear()
        {
            lock (_lock) _reads.Clear();
            try { ReadsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("AlprStore.ReadsChanged subscriber threw.", ex); }
        }
    }
}
