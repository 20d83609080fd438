using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>A county unit sent to take a wanted subject off the officer's hands.</summary>
    internal class ExtraditionUnit
    {
        public string Id { get; set; }
        public string PedIdentityKey { get; set; }
        public string PedName { get; set; }
        public string County { get; set; }
        public string SergeantName { get; set; }
        /// <summary>What dispatched the unit; "Custom" for EltaRen's own spawn.</summary>
        public string Backend { get; set; }
        /// <summary>Dispatched, EnRoute, OnScene, Transporting, Completed or Cancelled.</summary>
        public string Status { get; set; }
        public DateTime DispatchedAt { get; set; }
        public DateTime? OnSceneAt { get; set; }
        public int EtaSecondsRemaining { get; set; }

        internal ExtraditionUnit Copy() => (ExtraditionUnit)MemberwiseClone();
    }

    /// <summary>Extradition units of this session (memory only).</summary>
    internal static class ExtraditionUnitStore
    {
        private static readonly object _lock = new object();
        private static readonly List<ExtraditionUnit> _units = new List<ExtraditionUnit>();

        public static event Action UnitsChanged;

        /// <summary>Copies of every unit not yet Completed or Cancelled.</summary>
        public static List<ExtraditionUnit> AllActive()
        {
            lock (_lock) return _units.Where(IsActive).Select(u => u.Copy()).ToList();
        }

        /// <summary>A copy of the ped's active unit, or null.</summary>
        public static ExtraditionUnit ActiveForPed(string pedIdentityKey)
        {
            lock (_lock) return _units.FirstOrDefault(u => IsActive(u) && string.Equals(u.PedIdentityKey, pedIdentityKey, StringComparison.OrdinalIgnoreCase))?.Copy();
        }

        public static ExtraditionUnit ById(string id)
        {
            lock (_lock) return _units.FirstOrDefault(u => u.Id == id)?.Copy();
        }

        public static void Add(ExtraditionUnit unit)
        {
            lock (_lock) _units.Add(unit.Copy());
            JsonFile.Raise(UnitsChanged, "ExtraditionUnitStore.UnitsChanged");
        }

        /// <summary>Changes one unit and raises the change event; an unknown id does nothing.</summary>
        public static void Update(string id, Action<ExtraditionUnit> mutate)
        {
            lock (_lock)
            {
                var u = _units.FirstOrDefault(x => x.Id == id);
                if (u == null) return;
                mutate(u);
            }
            JsonFile.Raise(UnitsChanged, "ExtraditionUnitStore.UnitsChanged");
        }

        private static bool IsActive(ExtraditionUnit u) => u.Status != "Completed" && u.Status != "Cancelled";
    }
}
