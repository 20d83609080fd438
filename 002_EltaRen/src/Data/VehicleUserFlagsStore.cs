using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>A flag the officer put on a plate.</summary>
    internal class VehicleUserFlag
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Severity { get; set; }
        public DateTime AddedAtUtc { get; set; }
    }

    /// <summary>Officer-made plate flags, kept in vehicle-user-flags.json as { PLATE: [flag] }.</summary>
    internal static class VehicleUserFlagsStore
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, List<VehicleUserFlag>> _byPlate = new Dictionary<string, List<VehicleUserFlag>>();
        private static string _path;

        public static event Action Changed;

        /// <summary>Loads the file; a missing or bad file starts empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<VehicleUserFlag>>>(_path, "VehicleUserFlagsStore");
            lock (_lock) _byPlate = loaded ?? new Dictionary<string, List<VehicleUserFlag>>();
            JsonFile.Raise(Changed, "VehicleUserFlagsStore.Changed");
        }

        public static IEnumerable<VehicleUserFlag> GetForPlate(string plate)
        {
            lock (_lock) return _byPlate.TryGetValue(Key(plate), out var list) ? list.ToList() : new List<VehicleUserFlag>();
        }

        /// <summary>Adds a flag to the plate; null for a blank plate or name.</summary>
        public static VehicleUserFlag Add(string plate, string name, string severity)
        {
            if (string.IsNullOrWhiteSpace(plate) || string.IsNullOrWhiteSpace(name)) return null;
            var flag = new VehicleUserFlag { Id = Guid.NewGuid().ToString("N"), Name = name.Trim(), Severity = severity, AddedAtUtc = DateTime.UtcNow };
            lock (_lock)
            {
                if (!_byPlate.TryGetValue(Key(plate), out var list)) _byPlate[Key(plate)] = list = new List<VehicleUserFlag>();
                list.Add(flag);
                JsonFile.Save(_path, _byPlate, "VehicleUserFlagsStore");
            }
            JsonFile.Raise(Changed, "VehicleUserFlagsStore.Changed");
            return flag;
        }

        public static bool Remove(string plate, string flagId)
        {
            lock (_lock)
            {
                if (!_byPlate.TryGetValue(Key(plate), out var list) || list.RemoveAll(f => f.Id == flagId) == 0) return false;
                if (list.Count == 0) _byPlate.Remove(Key(plate));
                JsonFile.Save(_path, _byPlate, "VehicleUserFlagsStore");
            }
            JsonFile.Raise(Changed, "VehicleUserFlagsStore.Changed");
            return true;
        }

        private static string Key(string plate) => (plate ?? "").Trim().ToUpperInvariant();
    }
}
