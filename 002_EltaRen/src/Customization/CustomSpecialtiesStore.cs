using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Customization
{
    /// <summary>A user-defined supervisor specialty with its brief for the AI.</summary>
    internal class CustomSpecialty
    {
        public string Name { get; set; }
        public string Brief { get; set; }
    }

    /// <summary>User-defined specialties (custom-specialties.json); the name is the key.</summary>
    internal static class CustomSpecialtiesStore
    {
        private static readonly object _lock = new object();
        private static List<CustomSpecialty> _items = new List<CustomSpecialty>();
        private static string _path;

        public static event Action Changed;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<CustomSpecialty>>(_path, "CustomSpecialtiesStore");
            lock (_lock) _items = loaded?.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToList() ?? new List<CustomSpecialty>();
            JsonFile.Raise(Changed, "CustomSpecialtiesStore.Changed");
        }

        public static List<CustomSpecialty> Snapshot()
        {
            lock (_lock) return _items.ToList();
        }

        /// <summary>Adds a specialty; returns its trimmed name, or null with <paramref name="err"/> set.</summary>
        public static string Add(string name, string brief, out string err)
        {
            err = null;
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 40) { err = "Name must be 1-40 characters."; return null; }
            lock (_lock)
            {
                if (Find(name) != null) { err = "A specialty named " + name + " already exists."; return null; }
                _items.Add(new CustomSpecialty { Name = name, Brief = brief?.Trim() ?? "" });
                Save();
            }
            JsonFile.Raise(Changed, "CustomSpecialtiesStore.Changed");
            return name;
        }

        /// <summary>Replaces a specialty's brief; false with <paramref name="err"/> for an unknown name.</summary>
        public static bool Update(string name, string brief, out string err)
        {
            err = null;
            lock (_lock)
            {
                var s = Find(name);
                if (s == null) { err = "Specialty not found."; return false; }
                s.Brief = brief?.Trim() ?? "";
                Save();
            }
            JsonFile.Raise(Changed, "CustomSpecialtiesStore.Changed");
            return true;
        }

        public static bool Remove(string name)
        {
            lock (_lock)
            {
                var s = Find(name);
                if (s == null) return false;
                _items.Remove(s);
                Save();
            }
            JsonFile.Raise(Changed, "CustomSpecialtiesStore.Changed");
            return true;
        }

        private static CustomSpecialty Find(string name) =>
            _items.FirstOrDefault(s => string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        private static void Save() => JsonFile.Save(_path, _items, "CustomSpecialtiesStore");
    }
}
