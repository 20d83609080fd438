using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EltaRen.Core;
using EltaRen.Reports;
using Rage;

namespace EltaRen.Chat
{
    /// <summary>
    /// A timed work queue on its own GameFiber, shared by the chat services: items run once due,
    /// AI work off the fiber (Task) and game work on it.
    /// </summary>
    internal sealed class ChatReplyQueue
    {
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        private readonly string _name;
        private readonly object _lock = new object();
        private readonly List<(DateTime Due, Action Work, bool OnFiber)> _items = new List<(DateTime, Action, bool)>();
        private volatile bool _running;
        /// <summary>Bumped by Start, so a loop left over from an earlier Start ends instead of running twice.</summary>
        private volatile int _generation;

        public ChatReplyQueue(string name)
        {
            _name = name;
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            int gen = ++_generation;
            GameFiber.StartNew(() => Loop(gen), _name);
            Log.Info(_name + " started.");
        }

        public void Stop()
        {
            _running = false;
            Log.Info(_name + " stopped.");
        }

        /// <summary>Runs <paramref name="work"/> after <paramref name="delay"/>; items wait while the queue is stopped.</summary>
        public void Enqueue(TimeSpan delay, Action work, bool onFiber = false)
        {
            lock (_lock) _items.Add((DateTime.Now + delay, work, onFiber));
        }

        private void Loop(int gen)
        {
            while (_running && gen == _generation)
            {
                var now = DateTime.Now;
                List<(DateTime Due, Action Work, bool OnFiber)> due;
                lock (_lock)
                {
                    due = _items.Where(i => i.Due <= now).ToList();
                    _items.RemoveAll(i => i.Due <= now);
                }
                foreach (var item in due)
                {
                    if (item.OnFiber) Run(item.Work);
                    else Task.Run(() => Run(item.Work));
                }
                GameFiber.Sleep(1000);
            }
        }

        private void Run(Action work)
        {
            try { work(); }
            catch (Exception ex) { Log.Error(_name + ": queued work threw.", ex); }
        }

        /// <summary>
        /// One AI turn that asks for a JSON object. Null without a key or when the call fails; a
        /// plain-text answer comes back as { body: text }.
        /// </summary>
        public static Dictionary<string, object> AskJson(string system, string user, double temperature)
        {
            if (!Secrets.IsConfigured) return null;
            try
            {
                var msgs = new List<OpenAiClient.Message>
                {
                    new OpenAiClient.Message { role = "system", content = system },
                    new OpenAiClient.Message { role = "user", content = user },
                };
                string raw = (OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, msgs, true, temperature) ?? "").Trim();
                if (raw.StartsWith("```"))
                {
                    int nl = raw.IndexOf('\n'), end = raw.LastIndexOf("```");
                    if (nl > 0 && end > nl) raw = raw.Substring(nl + 1, end - nl - 1).Trim();
                }
                try
                {
                    if (_json.DeserializeObject(raw) is Dictionary<string, object> d) return d;
                }
                catch (Exception) { }
                return raw.Length == 0 ? null : new Dictionary<string, object> { ["body"] = raw };
            }
            catch (Exception ex)
            {
                Log.Warn("AI reply failed, using the fallback: " + ex.Message);
                return null;
            }
        }

        /// <summary>A trimmed string field of an AI reply; null when absent or blank.</summary>
        public static string Text(Dictionary<string, object> d, string key)
        {
            string s = d != null && d.TryGetValue(key, out var v) ? v?.ToString().Trim() : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
