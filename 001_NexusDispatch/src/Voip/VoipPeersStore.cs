using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Voip {
    /// <summary>Saved per-callsign mute and volume for VoIP peers, one "callsign|muted|volume" line each in voip-peers.txt.</summary>
    internal static class VoipPeersStore {
        public sealed class Pref {
            public bool Muted;
            public float Volume = 1f;
        }

        private static readonly object _lock = new object();
        private static Dictionary<string, Pref> _prefs;
        private static string FilePath => Path.Combine(ConfigHandler.PluginPath, "voip-peers.txt");

        public static Pref Get(string callsign) {
            lock (_lock) {
                Load();
                return _prefs.TryGetValue(callsign ?? "", out var p) ? new Pref { Muted = p.Muted, Volume = p.Volume } : new Pref();
            }
        }

        public static void Set(string callsign, bool muted, float volume) {
            lock (_lock) {
                Load();
                _prefs[callsign] = new Pref { Muted = muted, Volume = volume };
                try { File.WriteAllLines(FilePath, _prefs.Select(kv => kv.Key + "|" + kv.Value.Muted + "|" + kv.Value.Volume.ToString(CultureInfo.InvariantCulture))); }
                catch (Exception e) { Logging.Warning("could not save VoIP peer prefs: " + e.Message, "VoipPeersStore"); }
            }
        }

        private static void Load() {
            if (_prefs != null) return;
            _prefs = new Dictionary<string, Pref>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(FilePath)) return;
                foreach (var parts in File.ReadAllLines(FilePath).Select(l => l.Split('|')).Where(p => p.Length == 3))
                    _prefs[parts[0]] = new Pref { Muted = bool.TryParse(parts[1], out var m) && m, Volume = float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 1f };
            }
            catch (Exception e) { Logging.Warning("could not read VoIP peer prefs: " + e.Message, "VoipPeersStore"); }
        }
    }
}
