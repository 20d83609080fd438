using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Weapons
{
    /// <summary>
    /// In-memory cache for weapon records: load once at boot, mutate
    /// in memory, save to a JSON file on every change.
    /// All public methods take <c>_lock</c>; the in-memory list is the
    /// source of truth.
    /// </summary>
    internal static class WeaponsStore
    {
        // ---------- in-memory cache ----------

        private static readonly List<WeaponRecord> _items = new List<WeaponRecord>();
        /// <summary>
        /// Guards _items; persistence runs inside it via SaveUnsafe, which takes no lock itself.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _path;

        /// <summary>Raised after every Add/Remove (and after Initialize's load) so the GUI tab can re-render.</summary>
        public static event Action WeaponsChanged;

        /// <summary>
        /// Raises the serializer's default size limit to 16 MB so a large register still loads and
        /// saves.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>
        /// Load the store from <paramref name="filePath"/>. Missing or corrupt
        /// files leave the cache empty.
        /// </summary>
        public static void Initialize(string filePath)
        {
            // Set before Load, which does nothing when the path is empty; saves are then skipped
            // too.
            _path = filePath;
            Load();
            // Raised even when the load failed, so a subscribed tab redraws the now-empty list.
            NotifyChanged();
        }

        // ---------- read ----------

        /// <summary>Number of weapon records currently in memory.</summary>
        public static int Count
        {
            get { lock (_lock) return _items.Count; }
        }

        public static List<WeaponRecord> All()
        {
            // Returns a copy; callers can enumerate it while other threads add or remove.
            lock (_lock) return _items.ToList();
        }

        public static List<WeaponRecord> GetRecent(int limit = 30)
        {
            lock (_lock)
                return _items.OrderByDescending(w => w.DiscoveredAt).Take(limit).ToList();
        }

        /// <summary>
        /// Look up by serial number (case-insensitive). Records with an empty
        /// SN are never matched here — use <see cref="ById"/> instead.
        /// </summary>
        public static WeaponRecord BySerial(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return null;
            // Matched with the same trim and upper-case rule Add uses, so "abc123 " finds
            // "ABC123".
            string norm = serial.Trim().ToUpperInvariant();
            lock (_lock)
                return _items.FirstOrDefault(w =>
                    !string.IsNullOrEmpty(w.SerialNumber) &&
                    string.Equals(w.SerialNumber.Trim().ToUpperInvariant(), norm, StringComparison.Ordinal));
        }

        public static WeaponRecord ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
                return _items.FirstOrDefault(w => w.Id == id);
        }

        /// <summary>Weapons discovered on a given ped (most-recent first).</summary>
        public static List<WeaponRecord> ForPed(string pedId)
        {
            if (string.IsNullOrEmpty(pedId)) return new List<WeaponRecord>();
            lock (_lock)
                return _items
                    .Where(w => string.Equals(w.DiscoveredFromPedId, pedId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(w => w.DiscoveredAt)
                    .ToList();
        }

        // ---------- write ----------

        /// <summary>
        /// Time window inside which a serial-less write from the same ped and
        /// the same discovery source is treated as a duplicate and skipped.
        /// </summary>
        private const double ScratchedConsolidationSeconds = 30.0;

        /// <summary>
        /// Insert or update. Records with a serial number are matched on it
        /// (case-insensitive) and an existing match is refreshed. Records
        /// without a serial are skipped when another serial-less record from
        /// the same ped and discovery source was logged within
        /// <see cref="ScratchedConsolidationSeconds"/>.
        /// </summary>
        public static WeaponRecord Add(WeaponRecord weapon)
        {
            if (weapon == null) return null;
            // An Id is assigned before storing so ById, Remove and IdentityKey always have one to
            // use.
            if (string.IsNullOrEmpty(weapon.Id)) weapon.Id = Guid.NewGuid().ToString("N");
            // A record with no time counts as found now; this also dates it inside the serial-less
            // dedupe window.
            if (weapon.DiscoveredAt == default(DateTime))
                weapon.DiscoveredAt = DateTime.Now;

            WeaponRecord result = null;
            bool changed = false;
            lock (_lock)
            {
                // 1) SN-bearing record? Use SN as the dedupe key (case-insensitive).
                if (!string.IsNullOrWhiteSpace(weapon.SerialNumber))
                {
                    string norm = weapon.SerialNumber.Trim().ToUpperInvariant();
                    var existing = _items.FirstOrDefault(w =>
                        !string.IsNullOrEmpty(w.SerialNumber) &&
                        string.Equals(w.SerialNumber.Trim().ToUpperInvariant(), norm, StringComparison.Ordinal));
                    if (existing != null)
                    {
                        // On a repeat sighting the time always moves forward, but null incoming
                        // fields keep the stored values.
                        existing.DiscoveredAt = weapon.DiscoveredAt;
                        existing.DiscoveredFromPedId = weapon.DiscoveredFromPedId ?? existing.DiscoveredFromPedId;
                        existing.DiscoveredFromName = weapon.DiscoveredFromName ?? existing.DiscoveredFromName;
                        existing.DiscoveredVia = weapon.DiscoveredVia ?? existing.DiscoveredVia;
                        // The newest status wins, so a serial can move between clean and stolen.
                        if (weapon.Status != existing.Status) existing.Status = weapon.Status;
                        SaveUnsafe();
                        result = existing;
                        changed = true;
                    }
                    else
                    {
                        // The caller's instance is stored, not a copy, so later edits to it reach
                        // the cache.
                        _items.Add(weapon);
                        SaveUnsafe();
                        result = weapon;
                        changed = true;
                    }
                }
                else
                {
                    // 2) Record without SN. Skip it when a recent serial-less record
                    //    from the same ped and source already exists.
                    var cutoff = DateTime.Now.AddSeconds(-ScratchedConsolidationSeconds);
                    // Null ped ids or sources compare equal here, so anonymous finds inside 30
                    // seconds also collapse into one.
                    var recentSame = _items.FirstOrDefault(w =>
                        string.IsNullOrEmpty(w.SerialNumber) &&
                        string.Equals(w.DiscoveredFromPedId, weapon.DiscoveredFromPedId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(w.DiscoveredVia, weapon.DiscoveredVia, StringComparison.OrdinalIgnoreCase) &&
                        w.DiscoveredAt >= cutoff);
                    if (recentSame != null)
                    {
                        Log.Info("WeaponsStore: dedupe-skipped ScratchedSN '"
                            + weapon.Make + " " + weapon.Model
                            + "' for " + weapon.DiscoveredFromName + " (" + weapon.DiscoveredVia + ").");
                        // Returns null on a dedupe skip, the same as for a null weapon, and raises
                        // no change event.
                        return null;
                    }

                    _items.Add(weapon);
                    SaveUnsafe();
                    result = weapon;
                    changed = true;
                }
            }

            // Raised outside the lock so a subscriber that reads the store cannot deadlock.
            if (changed)
                NotifyChanged();
            return result;
        }

        public static bool Remove(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool removed = false;
            lock (_lock)
            {
                int idx = _items.FindIndex(w => w.Id == id);
                if (idx >= 0)
                {
                    _items.RemoveAt(idx);
                    removed = true;
                    SaveUnsafe();
                }
            }
            if (removed) NotifyChanged();
            return removed;
        }

        /// <summary>Fire the changed event; subscriber exceptions are logged.</summary>
        public static void NotifyChanged()
        {
            // A handler that throws is logged, and later handlers in the chain are not called.
            try { WeaponsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("WeaponsStore.WeaponsChanged subscriber threw.", ex); }
        }

        // ---------- persistence ----------

        private static void Load()
        {
            if (string.IsNullOrEmpty(_path)) { return; }
            try
            {
                if (!File.Exists(_path))
                {
                    // A missing file is a normal first run, not an error.
                    Log.Info("WeaponsStore: no file at " + _path + " — starting empty.");
                    lock (_lock) _items.Clear();
                    return;
                }

                // Read as text and parse with JavaScriptSerializer; a file that
                // fails to parse leaves the store empty.
                string json = File.ReadAllText(_path);
                // Parsing happens before the lock, so a bad file throws before the cache is
                // cleared here; the catch then empties it.
                var loaded = _json.Deserialize<List<WeaponRecord>>(json);
                lock (_lock)
                {
                    _items.Clear();
                    if (loaded != null)
                    {
                        foreach (var w in loaded)
                            w.DiscoveredAt = w.DiscoveredAt.ToLocalTime();
                        _items.AddRange(loaded);
                    }
                }
                // Count is read outside the lock and only feeds the log line.
                Log.Info($"WeaponsStore: loaded {_items.Count} weapon{(_items.Count == 1 ? "" : "s")} from {_path}.");
            }
            catch (Exception ex)
            {
                Log.Error($"WeaponsStore.Load failed for {_path} — starting empty.", ex);
                lock (_lock) _items.Clear();
            }
        }

        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) { return; }
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Serialized under the caller's lock, so the snapshot matches the list.
                string json = _json.Serialize(_items);

                // Write to a tmp file, then move it into place.
                string tmp = _path + ".tmp";
                // The full text is written to the side file first, so a failed write leaves the
                // previous file in place.
                File.WriteAllText(tmp, json);
                // File.Move will not overwrite, so the old file is deleted first; a crash between
                // delete and move leaves only the .tmp.
                if (File.Exists(_path))
                    File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the in-memory change stays and is written on the next
                // successful save.
                Log.Error("WeaponsStore.Save failed.", ex);
            }
        }
    }
}
