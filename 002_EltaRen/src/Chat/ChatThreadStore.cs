using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Chat
{
    /// <summary>The last message and the counts of one thread, for roster lists.</summary>
    internal class ChatThreadSummary
    {
        public string PersonaId { get; set; }
        public string LastBody { get; set; }
        public string LastFrom { get; set; }
        public DateTime? LastAt { get; set; }
        public int UnreadCount { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Chat threads (chat-threads.json), one per (officer, persona): supervisors, squad-mates and
    /// judges. Messages are kept in send order.
    /// </summary>
    internal static class ChatThreadStore
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, List<ChatMessage>> _threads = ChatRoster.NewMap<ChatMessage>();
        private static string _path;

        public static event Action ChatChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<ChatMessage>>>(_path, "ChatThreadStore");
            lock (_lock) _threads = ChatRoster.NewMap(loaded);
            JsonFile.Raise(ChatChanged, "ChatThreadStore.ChatChanged");
        }

        private static string Key(string officer, string personaId) => (officer ?? "") + "|" + (personaId ?? "");

        /// <summary>Adds a message (id and time filled in when missing) and returns it.</summary>
        public static ChatMessage Append(string officer, string personaId, ChatMessage msg)
        {
            if (msg == null) return null;
            if (string.IsNullOrEmpty(msg.Id)) msg.Id = Guid.NewGuid().ToString("N");
            if (msg.SentAt == default(DateTime)) msg.SentAt = DateTime.Now;
            lock (_lock)
            {
                string k = Key(officer, personaId);
                if (!_threads.TryGetValue(k, out var list)) _threads[k] = list = new List<ChatMessage>();
                list.Add(msg);
                Save();
            }
            JsonFile.Raise(ChatChanged, "ChatThreadStore.ChatChanged");
            return msg;
        }

        /// <summary>A copy of the thread, oldest first; empty when there is none.</summary>
        public static List<ChatMessage> GetThread(string officer, string personaId)
        {
            lock (_lock) return _threads.TryGetValue(Key(officer, personaId), out var list) ? list.ToList() : new List<ChatMessage>();
        }

        public static List<ChatThreadSummary> Summaries(string officer, IEnumerable<string> personaIds)
        {
            var result = new List<ChatThreadSummary>();
            lock (_lock)
            {
                foreach (var id in personaIds ?? Enumerable.Empty<string>())
                {
                    if (!_threads.TryGetValue(Key(officer, id), out var list) || list.Count == 0) continue;
                    var last = list[list.Count - 1];
                    result.Add(new ChatThreadSummary
                    {
                        PersonaId = id, LastBody = last.Body, LastFrom = last.From, LastAt = last.SentAt,
                        UnreadCount = list.Count(m => m.From != "officer" && !m.IsRead), TotalCount = list.Count,
                    });
                }
            }
            return result;
        }

        /// <summary>Marks the persona's messages read; returns how many changed.</summary>
        public static int MarkRead(string officer, string personaId)
        {
            int n = 0;
            lock (_lock)
            {
                if (_threads.TryGetValue(Key(officer, personaId), out var list))
                    foreach (var m in list.Where(m => !m.IsRead)) { m.IsRead = true; n++; }
                if (n > 0) Save();
            }
            if (n > 0) JsonFile.Raise(ChatChanged, "ChatThreadStore.ChatChanged");
            return n;
        }

        private static void Save() => JsonFile.Save(_path, _threads, "ChatThreadStore");
    }
}
