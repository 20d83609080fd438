using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>One text on the MDT phone.</summary>
    internal class PhoneMessage
    {
        public string Id { get; set; }
        /// <summary>"officer" or "ped" (the other end, whoever it is).</summary>
        public string From { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public DateTime SentAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public bool IsRead { get; set; }
    }

    /// <summary>The conversation one officer has with one phone number.</summary>
    internal class PhoneThread
    {
        public string OfficerName { get; set; }
        /// <summary>Normalised 10-digit number.</summary>
        public string Phone { get; set; }
        /// <summary>"ped", "stranger" or "not-in-service".</summary>
        public string Kind { get; set; }
        public string ContactLabel { get; set; }
        public string PedIdentityKey { get; set; }
        public DateTime LastActivityAt { get; set; }
        public List<PhoneMessage> Messages { get; set; } = new List<PhoneMessage>();

        internal PhoneThread Copy()
        {
            var c = (PhoneThread)MemberwiseClone();
            c.Messages = new List<PhoneMessage>(Messages ?? new List<PhoneMessage>());
            return c;
        }
    }

    /// <summary>Phone threads per (officer, number), kept in phone-threads.json.</summary>
    internal static class PhoneThreadStore
    {
        private static readonly object _lock = new object();
        private static List<PhoneThread> _threads = new List<PhoneThread>();
        private static string _path;

        public static event Action ThreadsChanged;

        /// <summary>Loads the file; a missing or bad file starts empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<PhoneThread>>(_path, "PhoneThreadStore");
            lock (_lock) _threads = loaded ?? new List<PhoneThread>();
            JsonFile.Raise(ThreadsChanged, "PhoneThreadStore.ThreadsChanged");
        }

        /// <summary>Copies of the officer's threads, most recent first.</summary>
        public static IEnumerable<PhoneThread> AllThreadsForOfficer(string officer)
        {
            lock (_lock)
            {
                return _threads.Where(t => string.Equals(t.OfficerName, officer, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.LastActivityAt).Select(t => t.Copy()).ToList();
            }
        }

        /// <summary>A copy of the thread, or null when there is none yet.</summary>
        public static PhoneThread GetThread(string officer, string phone)
        {
            lock (_lock) return Find(officer, phone)?.Copy();
        }

        /// <summary>
        /// Adds a message to the thread (made on first use) and returns it with Id filled in;
        /// a non-empty kind, label or identity replaces the thread's.
        /// </summary>
        public static PhoneMessage Append(string officer, string phone, string kind, string label, string pedIdentityKey, PhoneMessage msg)
        {
            if (msg == null) return null;
            lock (_lock)
            {
                var t = Find(officer, phone);
                if (t == null) _threads.Add(t = new PhoneThread { OfficerName = officer, Phone = phone });
                if (!string.IsNullOrEmpty(kind)) t.Kind = kind;
                if (!string.IsNullOrEmpty(label)) t.ContactLabel = label;
                if (!string.IsNullOrEmpty(pedIdentityKey)) t.PedIdentityKey = pedIdentityKey;
                if (string.IsNullOrEmpty(msg.Id)) msg.Id = Guid.NewGuid().ToString("N");
                if (msg.SentAt == default) msg.SentAt = DateTime.Now;
                if (msg.Status == "Delivered" && msg.DeliveredAt == null) msg.DeliveredAt = msg.SentAt;
                t.Messages.Add(msg);
                t.LastActivityAt = msg.SentAt;
                JsonFile.Save(_path, _threads, "PhoneThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "PhoneThreadStore.ThreadsChanged");
            return msg;
        }

        /// <summary>Marks every message of the thread read; saves and notifies only when one changed.</summary>
        public static void MarkRead(string officer, string phone)
        {
            lock (_lock)
            {
                var unread = Find(officer, phone)?.Messages.Where(m => !m.IsRead).ToList();
                if (unread == null || unread.Count == 0) return;
                unread.ForEach(m => m.IsRead = true);
                JsonFile.Save(_path, _threads, "PhoneThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "PhoneThreadStore.ThreadsChanged");
        }

        private static PhoneThread Find(string officer, string phone) => _threads.FirstOrDefault(t =>
            string.Equals(t.OfficerName, officer, StringComparison.OrdinalIgnoreCase) && t.Phone == phone);
    }
}
