using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>One text between the officer and a supervisee's parole/probation officer.</summary>
    internal class PoMessage
    {
        public string Id { get; set; }
        /// <summary>"officer" or "po".</summary>
        public string From { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }
        public DateTime SentAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public bool IsRead { get; set; }
    }

    /// <summary>The conversation one officer has with the supervising officer of one ped.</summary>
    internal class PoThread
    {
        public string OfficerName { get; set; }
        public string PedId { get; set; }
        public string PedName { get; set; }
        public string PoId { get; set; }
        public string PoName { get; set; }
        public DateTime LastActivityAt { get; set; }
        public List<PoMessage> Messages { get; set; } = new List<PoMessage>();

        internal PoThread Copy()
        {
            var c = (PoThread)MemberwiseClone();
            c.Messages = new List<PoMessage>(Messages ?? new List<PoMessage>());
            return c;
        }
    }

    /// <summary>PO threads per (officer, ped identity), kept in po-threads.json.</summary>
    internal static class PoThreadStore
    {
        private static readonly object _lock = new object();
        private static List<PoThread> _threads = new List<PoThread>();
        private static string _path;

        public static event Action ThreadsChanged;

        /// <summary>Loads the file; a missing or bad file starts empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<PoThread>>(_path, "PoThreadStore");
            lock (_lock) _threads = loaded ?? new List<PoThread>();
            JsonFile.Raise(ThreadsChanged, "PoThreadStore.ThreadsChanged");
        }

        /// <summary>A copy of the thread, or null when there is none yet.</summary>
        public static PoThread GetThread(string officer, string pedId)
        {
            lock (_lock) return Find(officer, pedId)?.Copy();
        }

        /// <summary>Adds a message to the thread (made on first use) and returns it with Id filled in.</summary>
        public static PoMessage Append(string officer, string pedId, string pedName, string poId, string poName, PoMessage msg)
        {
            if (msg == null) return null;
            lock (_lock)
            {
                var t = Find(officer, pedId);
                if (t == null) _threads.Add(t = new PoThread { OfficerName = officer, PedId = pedId });
                if (!string.IsNullOrEmpty(pedName)) t.PedName = pedName;
                if (!string.IsNullOrEmpty(poId)) t.PoId = poId;
                if (!string.IsNullOrEmpty(poName)) t.PoName = poName;
                if (string.IsNullOrEmpty(msg.Id)) msg.Id = Guid.NewGuid().ToString("N");
                if (msg.SentAt == default) msg.SentAt = DateTime.Now;
                if (msg.Status == "Delivered" && msg.DeliveredAt == null) msg.DeliveredAt = msg.SentAt;
                t.Messages.Add(msg);
                t.LastActivityAt = msg.SentAt;
                JsonFile.Save(_path, _threads, "PoThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "PoThreadStore.ThreadsChanged");
            return msg;
        }

        /// <summary>Marks every message of the thread read; saves and notifies only when one changed.</summary>
        public static void MarkAllRead(string officer, string pedId)
        {
            lock (_lock)
            {
                var unread = Find(officer, pedId)?.Messages.Where(m => !m.IsRead).ToList();
                if (unread == null || unread.Count == 0) return;
                unread.ForEach(m => m.IsRead = true);
                JsonFile.Save(_path, _threads, "PoThreadStore");
            }
            JsonFile.Raise(ThreadsChanged, "PoThreadStore.ThreadsChanged");
        }

        private static PoThread Find(string officer, string pedId) => _threads.FirstOrDefault(t =>
            string.Equals(t.OfficerName, officer, StringComparison.OrdinalIgnoreCase) && string.Equals(t.PedId, pedId, StringComparison.OrdinalIgnoreCase));
    }
}
