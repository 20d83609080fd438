using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Inbox
{
    /// <summary>A warrant attached to an inbox message, ready to print.</summary>
    internal class WarrantPayload
    {
        /// <summary>"Arrest" or "Search".</summary>
        public string WarrantType { get; set; }
        public string Subject { get; set; }
        public string ProbableCause { get; set; }
        public string SearchScope { get; set; }
        public bool NightServiceEndorsed { get; set; }
        public string IssuingJudge { get; set; }
        public string PedId { get; set; }
        public bool Printed { get; set; }
    }

    /// <summary>One message in the officer's MDT mailbox.</summary>
    internal class InboxItem
    {
        public string Id { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string From { get; set; }
        public string FromRank { get; set; }
        public string FromUnit { get; set; }
        public string Subject { get; set; }
        public string Greeting { get; set; }
        public List<string> Wins { get; set; }
        public List<string> Improvements { get; set; }
        public string Take { get; set; }
        public string Banter { get; set; }
        public string Signature { get; set; }
        public string PlainBody { get; set; }
        public string RelatedReportId { get; set; }
        public bool IsRead { get; set; }
        public WarrantPayload WarrantPayload { get; set; }
    }

    /// <summary>The officer's mailbox (inbox.json), newest first.</summary>
    internal static class InboxStore
    {
        private static readonly object _lock = new object();
        private static List<InboxItem> _items = new List<InboxItem>();
        private static string _path;

        public static event Action InboxChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<InboxItem>>(_path, "InboxStore");
            lock (_lock) _items = loaded?.Where(i => i != null).OrderByDescending(i => i.ReceivedAt).ToList() ?? new List<InboxItem>();
            Notify();
        }

        /// <summary>A copy of the list, newest first.</summary>
        public static List<InboxItem> All()
        {
            lock (_lock) return _items.ToList();
        }

        public static InboxItem ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _items.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>Files a message at the top; a missing id or time is filled in.</summary>
        public static void Add(InboxItem item)
        {
            if (item == null) return;
            if (string.IsNullOrEmpty(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.ReceivedAt == default(DateTime)) item.ReceivedAt = DateTime.Now;
            lock (_lock)
            {
                _items.Insert(0, item);
                Save();
            }
            Log.Info("InboxStore: new message '" + item.Subject + "' from " + item.From + ".");
            Notify();
        }

        public static bool MarkRead(string id, bool read) => Change(id, i => i.IsRead = read);

        public static bool Delete(string id)
        {
            bool removed;
            lock (_lock)
            {
                removed = _items.RemoveAll(i => i.Id == id) > 0;
                if (removed) Save();
            }
            if (removed) Notify();
            return removed;
        }

        /// <summary>Marks the message's warrant printed; false for an unknown id.</summary>
        public static bool MarkWarrantPrinted(string id) => Change(id, i => { if (i.WarrantPayload != null) i.WarrantPayload.Printed = true; });

        private static bool Change(string id, Action<InboxItem> change)
        {
            lock (_lock)
            {
                var item = _items.FirstOrDefault(i => i.Id == id);
                if (item == null) return false;
                change(item);
                Save();
            }
            Notify();
            return true;
        }

        private static void Save() => JsonFile.Save(_path, _items, "InboxStore");

        private static void Notify() => JsonFile.Raise(InboxChanged, "InboxStore.InboxChanged");
    }
}
