using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NexusDispatch.Util;

namespace NexusDispatch.Voip {
    /// <summary>
    /// Lobby moderation on the client side: a moderator's ban silences this unit, a capture request uploads the last
    /// seconds of outgoing voice, and transcripts of the unit's own transmissions are numbered and sent to the relay.
    /// </summary>
    internal static class VoipModeration {
        public struct FrameSnapshot {
            public byte[] Opus;
            public byte Quality;
        }

        private const long WindowTicks = 15 * TimeSpan.TicksPerSecond;
        private static readonly object _lock = new object();
        private static readonly Queue<KeyValuePair<long, FrameSnapshot>> _recent = new Queue<KeyValuePair<long, FrameSnapshot>>();
        private static Func<string, long, long, Task> _sendTranscript;
        private static Func<string, FrameSnapshot[], Task> _sendClip;
        private static long _seq;
        private static volatile bool _banned;

        public static bool Banned => _banned;

        public static void Attach(Func<string, long, long, Task> sendTranscript, Func<string, FrameSnapshot[], Task> sendClip) {
            lock (_lock) { _sendTranscript = sendTranscript; _sendClip = sendClip; }
        }

        public static void Detach() {
            lock (_lock) { _sendTranscript = null; _sendClip = null; _recent.Clear(); }
        }

        /// <summary>Keeps the outgoing frames of the last 15 s for a moderator's capture request.</summary>
        public static void FeedOutgoing(byte[] opus, byte quality, long utcTicks) {
            lock (_lock) {
                _recent.Enqueue(new KeyValuePair<long, FrameSnapshot>(utcTicks, new FrameSnapshot { Opus = opus, Quality = quality }));
                while (_recent.Count > 0 && utcTicks - _recent.Peek().Key > WindowTicks) _recent.Dequeue();
            }
        }

        public static void SubmitTranscript(string text) {
            Func<string, long, long, Task> send;
            lock (_lock) send = _sendTranscript;
            send?.Invoke(text, Interlocked.Increment(ref _seq), DateTime.UtcNow.Ticks);
        }

        public static void OnModCapture(string clipId) {
            Func<string, FrameSnapshot[], Task> send;
            var frames = new List<FrameSnapshot>();
            lock (_lock) { send = _sendClip; foreach (var f in _recent) frames.Add(f.Value); }
            Logging.Info("moderator requested a clip (" + frames.Count + " frames)", "VoipModeration");
            send?.Invoke(clipId, frames.ToArray());
        }

        public static void OnModBan(string reason) {
            _banned = true;
            Logging.Warning("VoIP: muted by a moderator: " + reason, "VoipModeration");
            Notify("~r~Muted by a moderator", string.IsNullOrWhiteSpace(reason) ? "You can't transmit on VoIP." : reason);
        }

        public static void OnModUnban() {
            _banned = false;
            Logging.Info("VoIP: moderator mute lifted", "VoipModeration");
            Notify("~g~Mute lifted", "You can transmit on VoIP again.");
        }

        private static void Notify(string title, string text) {
            Rage.GameFiber.StartNew(() => { try { Rage.Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", title, text); } catch { } }, "nexusdispatch-voip-mod-notify");
        }
    }
}
