using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Unit types a fleet vehicle can belong to: fixed built-ins plus the officer's custom types
    /// (motorpool-unit-types.json). Names are unique, case-insensitive.
    /// </summary>
    internal static class MotorpoolUnitTypeStore
    {
        private const int MaxName = 32;

        public static readonly IEnumerable<MotorpoolUnitType> Builtin = new[]
        {
            new MotorpoolUnitType { Name = "Patrol", Description = "Marked general patrol car." },
            new MotorpoolUnitType { Name = "Supervisor", Description = "Sergeant and command vehicles." },
            new MotorpoolUnitType { Name = "Traffic", Description = "Traffic enforcement and collision units." },
            new MotorpoolUnitType { Name = "K-9", Description = "Units fitted for a police dog." },
            new MotorpoolUnitType { Name = "Unmarked", Description = "Plain cars for investigations and covert work." },
        };

        private static readonly object _lock = new object();
        private static List<MotorpoolUnitType> _customs = new List<MotorpoolUnitType>();
        private static string _path;

        public static event Action Changed;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<MotorpoolUnitType>>(_path, "MotorpoolUnitTypeStore");
            lock (_lock) _customs = loaded?.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name)).ToList() ?? new List<MotorpoolUnitType>();
            JsonFile.Raise(Changed, "MotorpoolUnitTypeStore.Changed");
        }

        public static List<MotorpoolUnitType> Customs()
        {
            lock (_lock) return _customs.Select(t => new MotorpoolUnitType { Name = t.Name, Description = t.Description }).ToList();
        }

        /// <summary>The built-in or custom type with that name; null when none is registered.</summary>
        public static MotorpoolUnitType Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            lock (_lock) return Builtin.Concat(_customs).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a custom type; returns its trimmed name, or null with <paramref name="err"/> set.</summary>
        public static string Add(string name, string description, out string err)
        {
            err = null;
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > MaxName) { err = "Name must be 1-" + MaxName + " characters."; return null; }
            lock (_lock)
            {
                if (Find(name) != null) { err = "A unit type named " + name + " already exists."; return null; }
                _customs.Add(new MotorpoolUnitType { Name = name, Description = description?.Trim() ?? "" });
                Save();
            }
            JsonFile.Raise(Changed, "MotorpoolUnitTypeStore.Changed");
            return name;
        }

        /// <summary>Replaces a custom type's description; built-in types can't be edited.</summary>
        public static bool Update(string name, string description, out string err)
        {
            err = null;
            lock (_lock)
            {
                var t = Custom(name);
                if (t == null) { err = Find(name) != null ? "Built-in unit types can't be edited." : "Unit type not found."; return false; }
                t.Description = description?.Trim() ?? "";
                Save();
            }
            JsonFile.Raise(Changed, "MotorpoolUnitTypeStore.Changed");
            return true;
        }

        /// <summary>Removes a custom type; false for built-in or unknown names.</summary>
        public static bool Remove(string name)
        {
            lock (_lock)
            {
                var t = Custom(name);
                if (t == null) return false;
                _customs.Remove(t);
                Save();
            }
            JsonFile.Raise(Changed, "MotorpoolUnitTypeStore.Changed");
            return true;
        }

        private static MotorpoolUnitType Custom(string name) => _customs.FirstOrDefault(t => string.Equals(t.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        private static void Save() => JsonFile.Save(_path, _customs, "MotorpoolUnitTypeStore");
    }
}
