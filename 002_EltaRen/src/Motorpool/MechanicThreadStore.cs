/*
 * Keeps one conversation thread per profile-and-vehicle pair in a case-insensitive dictionary
 * guarded by a single lock, mirrored to a JSON file. Initialize sets the path and loads the file.
 * Each change saves the whole dictionary while still holding the lock. ThreadsChanged is raised
 * only after the lock is released. Find hands out the live thread object, while Messages returns
 * copies of its messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// In-memory + on-disk store of service-request (mechanic) threads.
    /// One thread per (ProfileId, VehicleId) pair — re-opening a request
    /// for the same vehicle threads into the same conversation.
    ///
    /// EnsureThread (on creation), AppendMessage and MarkAllRead fire
    /// the ThreadsChanged event so a bound view can refresh its
    /// snapshot live when a reply lands.
    /// </summary>
    internal static class MechanicThreadStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// MaxJsonLength raises the serializer's size limit to 16 MiB. A larger file fails Load,
        /// which leaves the store empty with saving switched off.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer
        {
            MaxJsonLength = 16 * 1024 * 1024,
        };

        private static string _path;
        /// <summary>
        /// Only Load sets or clears this, so saving stays off until Initialize succeeds again.
        /// </summary>
        private static bool _loadFailed;
        /// <summary>
        /// Keys compare case-insensitively, so ("P1", "abc") and ("p1", "ABC") share one thread.
        /// </summary>
        private static Dictionary<string, MechanicThread> _threads
            = new Dictionary<string, MechanicThread>(StringComparer.OrdinalIgnoreCase);

        public static event Action ThreadsChanged;

        /// <summary>
        /// Callers invoke this outside the lock. If a subscriber throws, the exception is logged,
        /// and any subscribers after it in the invocation list do not run.
        /// </summary>
        private static void NotifyChanged()
        {
            try { ThreadsChanged?.Invoke(); }
            catch (Exception ex)
            {
                Log.Warn("MechanicThreadStore.ThreadsChanged subscriber threw: " + ex.Message);
            }
        }

        /// <summary>
        /// With a null or empty path, the store works in memory only, because Load and SaveUnsafe
        /// both return early.
        /// </summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
        }

        /// <summary>
        /// Null ids become empty strings, so (null, "V7") gives the key "|V7".
        /// </summary>
        private static string Key(string profileId, string vehicleId)
            => (profileId ?? "") + "|" + (vehicleId ?? "");

        public static MechanicThread Find(string profileId, string vehicleId)
        {
            // Returns the stored object itself. Edits made through it reach disk only with the
            // next save triggered by a store method.
            lock (_lock) return _threads.TryGetValue(Key(profileId, vehicleId), out var t) ? t : null;
        }

        public static List<MechanicMessage> Messages(string profileId, string vehicleId)
        {
            lock (_lock)
            {
                if (!_threads.TryGetValue(Key(profileId, vehicleId), out var t))
                    return new List<MechanicMessage>();
                // Copies each message so callers cannot flip IsRead or other fields on stored
                // messages. A null Messages list yields an empty list.
                return t.Messages?.Select(CloneMessage).ToList() ?? new List<MechanicMessage>();
            }
        }

        /// <summary>
        /// Open a thread for this vehicle if one doesn't already exist.
        /// Idempotent — calling twice for the same (profile, vehicle)
        /// pair returns the same thread.
        /// </summary>
        public static MechanicThread EnsureThread(
            string profileId,
            string vehicleId,
            string mechanicPersonaId)
        {
            bool fireChanged = false;
            MechanicThread result;
            lock (_lock)
            {
                string k = Key(profileId, vehicleId);
                // A key mapped to null counts as missing, and a fresh thread replaces it.
                if (!_threads.TryGetValue(k, out var t) || t == null)
                {
                    t = new MechanicThread
                    {
                        ProfileId = profileId,
                        VehicleId = vehicleId,
                        MechanicPersonaId = mechanicPersonaId,
                        Messages = new List<MechanicMessage>(),
                        LastActivityAt = DateTime.UtcNow,
                    };
                    _threads[k] = t;
                    // Only creation raises ThreadsChanged. The persona backfill below saves but
                    // does not notify.
                    fireChanged = true;
                    SaveUnsafe();
                }
                else if (string.IsNullOrWhiteSpace(t.MechanicPersonaId)
                         && !string.IsNullOrWhiteSpace(mechanicPersonaId))
                {
                    // Thread was opened before its assigned mechanic
                    // was known; backfill on the next request.
                    t.MechanicPersonaId = mechanicPersonaId;
                    SaveUnsafe();
                }
                result = t;
            }
            if (fireChanged) NotifyChanged();
            return result;
        }

        public static void AppendMessage(
            string profileId,
            string vehicleId,
            MechanicMessage msg)
        {
            if (msg == null) return;

            lock (_lock)
            {
                string k = Key(profileId, vehicleId);
                // A message for a pair with no thread is dropped silently, so EnsureThread has to
                // run first.
                if (!_threads.TryGetValue(k, out var t) || t == null) return;

                // The id and timestamp are filled in on the caller's own object, which is then
                // stored by reference.
                if (string.IsNullOrEmpty(msg.Id))
                    msg.Id = Guid.NewGuid().ToString("N");
                if (msg.SentAt == default) msg.SentAt = DateTime.UtcNow;

                t.Messages.Add(msg);
                // LastActivityAt takes this message's SentAt even if it is earlier than the
                // current value.
                t.LastActivityAt = msg.SentAt;
                SaveUnsafe();
            }

            NotifyChanged();
        }

        public static void MarkAllRead(string profileId, string vehicleId)
        {
            bool anyChanged = false;
            lock (_lock)
            {
                string k = Key(profileId, vehicleId);
                if (!_threads.TryGetValue(k, out var t) || t == null) return;

                foreach (var m in t.Messages)
                {
                    if (!m.IsRead)
                    {
                        m.IsRead = true;
                        anyChanged = true;
                    }
                }
                // Saving and notifying happen only when at least one flag flipped, so a repeat
                // call does nothing.
                if (anyChanged) SaveUnsafe();
            }
            if (anyChanged) NotifyChanged();
        }

        private static void Load()
        {
            // Cleared here so that a later Initialize with a readable file switches saving back
            // on.
            _loadFailed = false;
            if (string.IsNullOrEmpty(_path)) return;

            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info($"MechanicThreadStore: no file at {_path} — starting empty.");
                    lock (_lock)
                    {
                        _threads = new Dictionary<string, MechanicThread>(StringComparer.OrdinalIgnoreCase);
                    }
                    return;
                }

                string raw = File.ReadAllText(_path);
                var shape = _json.Deserialize<Shape>(raw);
                lock (_lock)
                {
                    // Deserialization builds a dictionary with the default comparer, so it is
                    // copied to restore case-insensitive keys. Two keys differing only in case
                    // make this copy throw, which lands in the catch below.
                    _threads = shape?.threads != null
                        ? new Dictionary<string, MechanicThread>(shape.threads, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, MechanicThread>(StringComparer.OrdinalIgnoreCase);
                }
                Log.Info($"MechanicThreadStore: loaded {_threads.Count} thread(s) from {_path}.");
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable file is logged and the store starts empty. The file
                // stays on disk and saves are skipped so it is not overwritten.
                Log.Error($"MechanicThreadStore.Load failed for {_path} — starting empty.", ex);
                lock (_lock)
                {
                    _loadFailed = true;
                    _threads = new Dictionary<string, MechanicThread>(StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// The caller must hold _lock, since this serializes the live dictionary. Failures are
        /// logged and swallowed, so memory can be ahead of disk.
        /// </summary>
        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path) || _loadFailed) return;

            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var shape = new Shape { threads = _threads };
                string raw = _json.Serialize(shape);

                // The JSON is written to a side file first, so a failed write leaves the existing
                // file untouched.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, raw);
                // File.Move throws if the target exists, hence the delete first. Between the two
                // calls, only the .tmp file holds the data.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Log.Error("MechanicThreadStore.Save failed.", ex);
            }
        }

        private static MechanicMessage CloneMessage(MechanicMessage src)
        {
            if (src == null) return null;
            return new MechanicMessage
            {
                Id = src.Id,
                From = src.From,
                Body = src.Body,
                SentAt = src.SentAt,
                Status = src.Status,
                DeliveredAt = src.DeliveredAt,
                IsRead = src.IsRead,
                Action = src.Action,
            };
        }

        /// <summary>
        /// The property name "threads" becomes the top-level JSON key, so renaming it would stop
        /// existing files from loading their threads.
        /// </summary>
        private class Shape
        {
            public Dictionary<string, MechanicThread> threads { get; set; }
        }
    }
}
