using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>One text between the officer and a vehicle's registered owner.</summary>
    internal class OwnerMessage
    {
        public string Id { get; set; }
        /// <summary>"officer" or "owner".</summary>
        public string From { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }
        public DateTime SentAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public bool IsRead { get; set; }
    }

    /// <summary>The conversation one officer has with the owner of one plate.</summary>
    internal class OwnerThread
    {
        public string OfficerName { get; set; }
        public string Plate { get; set; }
        /// <summary>The owner name as the registration has it.</summary>
        public string OwnerName { get; set; }
        public string OwnerPersonaId { get; set; }
        /// <summary>The name shown in the thread header.</summary>
        public string OwnerLabel { get; set; }
        public DateTime LastActivityAt { get; set; }
        public List<OwnerMessage> Messages { get; set; } = new List<OwnerMessage>();

        internal OwnerThread Copy()
        {
            var c = (OwnerThread)MemberwiseClone();
            c.Messages = new List<OwnerMessage>(Messages ?? new List<OwnerMessage>());
            return c;
        }
    }

    /// <summary>Owner threads per (officer, plate), kept in owner-threads.json.</summary>
    internal static class OwnerThreadStore
    {
        private static readonly object _lock = new object();
        private static List<OwnerThread> _threads = new List<OwnerThread>();
        private static string _path;

        public static event Action ThreadsChanged;

        /// <summary>Loads the file; a missing or bad file starts empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<OwnerThread>>(_path, "OwnerThreadStore");
            lock (_lock) _threads = loaded ?? new List<OwnerThread>();
            JsonFile.Raise(ThreadsChanged, "OwnerThreadStore.ThreadsChanged");
        }

        /// <summary>A copy of the thread, or null when there is none yet.</summary>
        public static OwnerThread GetThread(string officer, string plate)
        {
            lock (_lock) return Find(officer, plate)?.Copy();
        }

        /// <summary>Adds a message to the thread (made on first use) and returns it with Id filled in.</summary>
        public static OwnerMessage Append(string officer, string plate, string ownerName, string personaId, string ownerLabel, OwnerMessage msg)
        {
            if (msg == null) return null;
            lock (_lock)
            {
                var t = Find(officer, plate);
                if (t == null) _threads.Add(t = new OwnerThread { OfficerName = officer, Plate = Key(plate) });
                if (!string.IsNullOrEmpty(ownerName)) t.OwnerName = ownerName;
                if (!string.IsNullOrEmpty(personaId)) t.OwnerPersonaId = personaId;
                if (!string.IsNullOrEmpty(ownerLabel)) t.OwnerLabel = ownerLabel;
                if (string.IsNullOrEmpty(msg.Id)) msg.Id = Guid.NewGuid().ToString("N");
                if (msg.SentAt == default) msg.SentAt = DateTime.Now;
                if (msg.Status == "Delivered" && msg.DeliveredAt == null) msg.DeliveredAt = msg.SentAt;
                t.Messages.Add(msg);
                t.LastActivityAt = msg.SentAt;
                JsonFile.Save(_path, _threads, "OwnerThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "OwnerThreadStore.ThreadsChanged");
            return msg;
        }

        /// <summary>Marks every message of the thread read; saves and notifies only when one changed.</summary>
        public static void MarkAllRead(string officer, string plate)
        {
            lock (_lock)
            {
                var unread = Find(officer, plate)?.Messages.Where(m => !m.IsRead).ToList();
                if (unread == null || unread.Count == 0) return;
                unread.ForEach(m => m.IsRead = true);
                JsonFile.Save(_path, _threads, "OwnerThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "OwnerThreadStore.ThreadsChanged");
        }

        private static string Key(string plate) => (plate ?? "").Trim().ToUpperInvariant();

        private static OwnerThread Find(string officer, string plate) => _threads.FirstOrDefault(t =>
            string.Equals(t.OfficerName, officer, StringComparison.OrdinalIgnoreCase) && Key(t.Plate) == Key(plate));
    }
}
