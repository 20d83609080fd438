using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;


namespace NexusDispatch.UI.Radio
{
    /// <summary>
    /// Tracks the most recent dispatch-related text so the StatusUI overlay can surface it.
    /// </summary>
    internal static class DispatchNoteTracker
    {
        /// <summary>
        /// One lock guards the list; every read and write of _entries goes through it.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly LinkedList<Entry> _entries = new();
        /// <summary>
        /// Newest entries are at the head, and at most 20 are kept; the oldest are dropped from the
        /// tail.
        /// </summary>
        private const int MaxHistory = 20;
        private const double FallbackSuppressSeconds = 30;

        /// <summary>
        /// A single entry in the history ring buffer.
        /// </summary>
        public readonly struct Entry
        {
            public Entry(string text, DateTime timestampUtc, bool isFallback)
            {
                Text = text;
                TimestampUtc = timestampUtc;
                IsFallback = isFallback;
            }

            public string Text { get; }
            public DateTime TimestampUtc { get; }
            public bool IsFallback { get; }
        }

        /// <summary>
        /// Records a confirmation note. Always recorded, unlike fallback entries.
        /// </summary>
        public static void RecordNote(string text)
        {
            // Whitespace-only notes are ignored; stored text is trimmed.
            if (string.IsNullOrWhiteSpace(text)) return;

            lock (_lock)
            {
                _entries.AddFirst(new Entry(text.Trim(), DateTime.UtcNow, false));
                Trim_NoLock();
            }
        }

        /// <summary>
        /// Records a fallback entry (unrecognized intent) that shows what the user said.
        /// Suppressed for 30 seconds after the most recent note so the real response
        /// isn't overwritten immediately.
        /// </summary>
        public static void RecordFallback(string action, string transcript)
        {
            // Recorded if either the action or the transcript has content; a null transcript
            // becomes empty text.
            if (string.IsNullOrWhiteSpace(transcript) && string.IsNullOrWhiteSpace(action)) return;

            // Build a human-readable fallback string: show first 40 chars of speech
            string speech = transcript ?? "";
            // Speech over 40 characters is cut to 37 plus "...", so the result is exactly 40, e.g.
            // 50 characters become 37 + "...".
            if (speech.Length > 40) speech = speech.Substring(0, 37) + "...";
            string text = string.IsNullOrWhiteSpace(action) ? speech : $"[{action}] {speech}";

            lock (_lock)
            {
                // If the most recent entry is a real note and we're within the suppress
                // window, drop this fallback so the response stays visible longer.
                if (_entries.First != null
                    && !_entries.First.Value.IsFallback
                    && (DateTime.UtcNow - _entries.First.Value.TimestampUtc).TotalSeconds
                        < FallbackSuppressSeconds)
                {
                    return;
                }

                _entries.AddFirst(new Entry(text.Trim(), DateTime.UtcNow, true));
                Trim_NoLock();
            }
        }

        /// <summary>
        /// Returns a snapshot list of the most recent entries. The returned list is a copy
        /// so callers can iterate without holding the tracker's lock. Secondary entries beyond
        /// <paramref name="max"/> are silently dropped; the UI is allowed to show n or fewer.
        /// </summary>
        public static List<Entry> GetRecent(int max)
        {
            // Zero or negative max gives an empty list instead of an error.
            if (max <= 0) return new List<Entry>();

            lock (_lock)
            {
                // ToList copies under the lock so callers can enumerate the copy outside the lock.
                return _entries.Take(max).ToList();
            }
        }

        /// <summary>
        /// Returns the most recent entry's text and timestamp, or null if the history is empty.
        /// </summary>
        public static (string? text, DateTime timestamp) GetLatest()
        {
            lock (_lock)
            {
                // An empty history returns null text with a default timestamp, so callers must
                // check the text, not the time.
                if (_entries.First == null)
                    return (null, default);
                var e = _entries.First.Value;
                return (e.Text, e.TimestampUtc);
            }
        }

        /// <summary>
        /// Clears all tracked entries.
        /// </summary>
        public static void Clear()
        {
            lock (_lock) { _entries.Clear(); }
        }

        /// <summary>
        /// Caller must already hold _lock.
        /// </summary>
        private static void Trim_NoLock()
        {
            while (_entries.Count > MaxHistory) _entries.RemoveLast();
        }
    }
}
