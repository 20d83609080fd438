using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>Persistent (phone, identity) registry entry.</summary>
    internal class PhoneRegistryEntry
    {
        public string Phone { get; set; }       // normalized 10-digit
        public string IdentityKey { get; set; } // PedRecord.IdentityKey it belongs to
        public string FullName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// JSON-backed phone registry. Mints a new entry the first time it sees a
    /// (name, dob) identity. The same identity keeps the same phone, so numbers
    /// stay with the person across restarts.
    /// </summary>
    internal static class PhoneRegistry
    {
        // The JSON data is indexed both by phone and by identity, so lookups in either
        // direction are O(1) instead of a linear scan.
        private static readonly Dictionary<string, PhoneRegistryEntry> _byPhone =
            new Dictionary<string, PhoneRegistryEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Identity keys match without regard to case, while phone keys match exactly because they
        /// are normalized digit strings.
        /// </summary>
        private static readonly Dictionary<string, string> _byIdentity =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();
        private static string _path;
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        // File format: the JSON stores the entries as an array, which is easier to read than a dictionary.
        [Serializable]
        private class RegistryFileShape
        {
            public List<PhoneRegistryEntry> Entries { get; set; } = new List<PhoneRegistryEntry>();
        }

        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
        }

        /// <summary>
        /// Returns the stable phone number for this ped's identity. The first call for an
        /// identity mints a new one. Callers can store it on the PedRecord so it shows up
        /// in lookups without asking the registry again.
        ///
        /// Collision check at mint time: if another identity already owns the hashed
        /// number, the collision is logged and no number is assigned. An existing number
        /// is never reassigned.
        /// </summary>
        public static string EnsureNumber(PedRecord record)
        {
            if (record == null) return null;
            if (string.IsNullOrWhiteSpace(record.FullName)) return null;

            string identity = record.IdentityKey;
            if (string.IsNullOrEmpty(identity)) return null;

            lock (_lock)
            {
                // This is a fast path under the lock; the lock is released before minting so
                // hashing and the settings read happen outside it.
                if (_byIdentity.TryGetValue(identity, out string existing))
                    return existing;
            }

            // Read the player's current area-code setting and pass it to Mint().
            // Every new mint uses the current setting. Numbers already on file are
            // NOT re-rolled; the registry file keeps them. EffectiveAreaCodes always
            // returns at least one valid code, so Mint() is never left without one.
            var areaCodes = PhoneSettingsStore.EffectiveAreaCodes();
            // Mint returns null only for a blank name, which was already rejected above, so this
            // check is a guard.
            string fresh = PhonePool.Mint(record.FullName, record.Birthday, areaCodes);
            if (string.IsNullOrEmpty(fresh)) return null;

            lock (_lock)
            {
                // Re-check inside the lock — another thread may have minted while we hashed.
                if (_byIdentity.TryGetValue(identity, out string stillThere))
                    return stillThere;

                // The number may already belong to a DIFFERENT identity. Log it and skip
                // the mint instead of crashing.
                if (_byPhone.ContainsKey(fresh))
                {
                    var owner = _byPhone[fresh];
                    Log.Warn($"PhoneRegistry: phone {fresh} collision — kept '{owner.FullName}' ({owner.IdentityKey}), rejected '{record.FullName}' ({identity}).");
                    // The rejected identity gets nothing, and every later call recomputes the same
                    // hash and collides again.
                    return null;
                }

                var entry = new PhoneRegistryEntry
                {
                    Phone = fresh,
                    IdentityKey = identity,
                    FullName = record.FullName,
                    CreatedAt = DateTime.UtcNow,
                };
                _byPhone[fresh] = entry;
                _byIdentity[identity] = fresh;
                // The whole registry is rewritten on every new mint while the lock is held, so
                // concurrent mints are serialized through the disk write.
                SaveUnsafe();
                Log.Info($"PhoneRegistry: minted {fresh} for '{record.FullName}' ({identity}).");
                return fresh;
            }
        }

        /// <summary>Reverse lookup, used by the phone UI to resolve a number → entry.</summary>
        public static PhoneRegistryEntry LookupByPhone(string normalizedPhone)
        {
            if (string.IsNullOrEmpty(normalizedPhone)) return null;
            lock (_lock)
            {
                if (!_byPhone.TryGetValue(normalizedPhone, out var entry)) return null;
                // Return a copy — caller can't mutate the cached entry.
                return new PhoneRegistryEntry
                {
                    Phone = entry.Phone,
                    IdentityKey = entry.IdentityKey,
                    FullName = entry.FullName,
                    CreatedAt = entry.CreatedAt,
                };
            }
        }

        /// <summary>Forward lookup for callers building a phone UI from a ped record.</summary>
        public static string LookupByIdentity(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return null;
            // This returns the stored string directly; strings are immutable, so no copy is needed
            // as there is for entries.
            lock (_lock) { return _byIdentity.TryGetValue(identityKey, out var phone) ? phone : null; }
        }

        public static int Count { get { lock (_lock) { return _byPhone.Count; } } }

        private static void Load()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info($"PhoneRegistry: no file at {_path} — starting empty.");
                    return;
                }
                string text = File.ReadAllText(_path);
                var data = _json.Deserialize<RegistryFileShape>(text);
                // A file that deserializes to nothing leaves the in-memory maps as they were
                // instead of clearing them.
                if (data?.Entries == null) return;
                lock (_lock)
                {
                    _byPhone.Clear();
                    _byIdentity.Clear();
                    foreach (var e in data.Entries)
                    {
                        if (e == null || string.IsNullOrEmpty(e.Phone) || string.IsNullOrEmpty(e.IdentityKey)) continue;
                        // Duplicate phones or identities in the file are resolved last-wins, so
                        // both maps may disagree if the file holds conflicting rows.
                        _byPhone[e.Phone] = e;
                        _byIdentity[e.IdentityKey] = e.Phone;
                    }
                }
                // This logs the raw entry count from the file, including rows skipped as
                // incomplete.
                Log.Info($"PhoneRegistry: loaded {data.Entries.Count} entrie(s) from {_path}.");
            }
            catch (Exception ex)
            {
                Log.Error($"PhoneRegistry.Load failed for {_path} — starting empty.", ex);
                // A corrupt file leaves the registry empty; the next mint then overwrites that
                // file with only the new entry.
                lock (_lock) { _byPhone.Clear(); _byIdentity.Clear(); }
            }
        }

        // SaveUnsafe must be called from inside _lock.
        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var shape = new RegistryFileShape { Entries = _byPhone.Values.ToList() };
                string text = _json.Serialize(shape);
                // Writing to a temp file first means a failure mid-write leaves the previous
                // registry file intact.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, text);
                // File.Move on .NET Framework fails if the target exists, so the old file is
                // deleted first; a crash between these two lines leaves only the .tmp file.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // Save errors are only logged; the new entry stays in memory and will be written
                // by the next successful save.
                Log.Error($"PhoneRegistry.Save failed.", ex);
            }
        }
    }
}
