using System;
using System.Collections.Generic;
using Rage;
using NexusDispatch.Util;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// Runtime tower + jammer registry. Built-in defaults (below) apply until Load() reads
    /// signal-config.ini; the .ini is optional.
    ///
    /// .ini keys:
    /// - [Channel_ChannelName] (DispatchChannel enum name): DisplayName, AgencyTag,
    ///   TowerN_Name, TowerN_X/Y/Z, TowerN_StrongRange, TowerN_MaxRange,
    ///   optional TowerN_WidthStretch / SouthStretch / NorthStretch.
    /// - [Jammers]: JammerN_Name, JammerN_X/Y/Z, JammerN_Radius, JammerN_AllowedChannel.
    /// - Caps: MaxTowersPerChannel=8, MaxJammers=8.
    /// </summary>
    internal static class SignalConfig
    {
        /// <summary>
        /// Tower and jammer keys past index 8 are never read.
        /// </summary>
        private const int MaxTowersPerChannel = 8;
        private const int MaxJammers = 8;
        /// <summary>
        /// This path is relative, so it resolves against the process's working directory, not
        /// ConfigHandler.PluginPath.
        /// </summary>
        private const string IniPath = "plugins/LSPDFR/NexusDispatch/signal-config.ini";

        // Channels read from the .ini.
        private static readonly DispatchChannel[] AllChannels =
        {
            DispatchChannel.LosSantos,
            DispatchChannel.BlaineCounty,
            DispatchChannel.FortZancudo,
            DispatchChannel.Statewide
        };

        /// <summary>Per-channel tower lists. Mutable so Load() can override from .ini.</summary>
        public static Dictionary<DispatchChannel, List<SignalTower>> Towers { get; private set; }

        /// <summary>Restriction zones. Mutable so Load() can override from .ini.</summary>
        public static List<JammerZone> Jammers { get; private set; }

        // Per-channel UI-label overrides ("LOS SANTOS" style DisplayName + "LSPD / LSSD" AgencyTag),
        // read from the same .ini as towers/jammers in the per-channel sections
        // `[Channel_<ChannelName>]`. The hard-coded defaults live in
        // DispatchChannelExtensions; .ini overrides win when present.
        private static readonly Dictionary<DispatchChannel, string> _displayOverrides = new Dictionary<DispatchChannel, string>();
        private static readonly Dictionary<DispatchChannel, string> _agencyOverrides  = new Dictionary<DispatchChannel, string>();

        static SignalConfig()
        {
            // Built-ins so the registry is usable before Load() runs.
            Towers = BuildDefaultTowers();
            // Until Load runs, the registry holds these defaults.
            Jammers = BuildDefaultJammers();
        }

        /// <summary>UI label for a channel — .ini override when set, else
        /// the built-in default.</summary>
        public static string DisplayNameFor(DispatchChannel ch)
        {
            string v;
            // Whitespace-only overrides are treated as unset, so the built-in default shows
            // instead.
            return _displayOverrides.TryGetValue(ch, out v) && !string.IsNullOrWhiteSpace(v)
                ? v
                : ch.DefaultDisplayName();
        }

        /// <summary>Agency tag for a channel — .ini override when set, else
        /// the built-in default.</summary>
        public static string AgencyTagFor(DispatchChannel ch)
        {
            string v;
            return _agencyOverrides.TryGetValue(ch, out v) && !string.IsNullOrWhiteSpace(v)
                ? v
                : ch.DefaultAgencyTag();
        }

        // ---------------------------------------------------------------- Load

        /// <summary>
        /// Read signal-config.ini and replace the in-memory lists when it exists; otherwise,
        /// or on any error, the built-in defaults are restored.
        ///
        /// A channel with zero Tower lines keeps its built-in default (not an empty list).
        /// </summary>
        public static void Load()
        {
            try
            {
                var ini = new InitializationFile(IniPath);
                // A missing file resets towers and jammers but leaves any label overrides from an
                // earlier Load in place.
                if (!ini.Exists())
                {
                    Logging.Warning("signal-config.ini not found — using built-in signal defaults", "SignalConfig");
                    Towers = BuildDefaultTowers();
                    Jammers = BuildDefaultJammers();
                    return;
                }

                // Built-in towers, so a channel with zero Tower lines keeps its default
                // (not an empty list).
                var defaultTowers = BuildDefaultTowers();

                // Results build up in new collections, and the live Towers/Jammers are only
                // swapped at the end, so readers never see a partial list.
                var parsed = new Dictionary<DispatchChannel, List<SignalTower>>();

                // Reset display/agency overrides so a freshly-loaded .ini always reads cleanly
                // (defaults still apply for channels with no override).
                _displayOverrides.Clear();
                // The overrides are cleared before parsing, so an exception later in parsing
                // leaves them partly filled.
                _agencyOverrides.Clear();

                // Only these four channels are read; a channel added to the enum but not here ends
                // up with no entry in Towers.
                foreach (var ch in AllChannels)
                {
                    string section = "Channel_" + ch.ToString();

                    // Per-channel UI-label overrides — optional `DisplayName=` / `AgencyTag=`
                    // keys in the same section as the Tower* keys. Empty/unset leaves the
                    // default from DefaultDisplayName()/DefaultAgencyTag() (e.g.,
                    // "LOS SANTOS" / "LSPD / LSSD").
                    string displayNameOverride = ini.ReadString(section, "DisplayName", "");
                    string agencyTagOverride   = ini.ReadString(section, "AgencyTag",   "");
                    if (!string.IsNullOrWhiteSpace(displayNameOverride))
                        _displayOverrides[ch] = displayNameOverride.Trim();
                    if (!string.IsNullOrWhiteSpace(agencyTagOverride))
                        _agencyOverrides[ch] = agencyTagOverride.Trim();

                    var list = new List<SignalTower>();
                    // Reading stops at the first gap: if Tower2_Name is missing, Tower3 and later
                    // are ignored.
                    for (int i = 1; i <= MaxTowersPerChannel; i++)
                    {
                        string p = "Tower" + i.ToString() + "_";
                        string name = ini.ReadString(section, p + "Name", "");
                        if (string.IsNullOrWhiteSpace(name))
                            break; // contiguous, 1-based

                        float x = (float)ini.ReadDouble(section, p + "X", 0.0);
                        float y = (float)ini.ReadDouble(section, p + "Y", 0.0);
                        float z = (float)ini.ReadDouble(section, p + "Z", 0.0);
                        float sr = (float)ini.ReadDouble(section, p + "StrongRange", 1500.0);
                        // Missing range keys fall back to 1500 m strong and 3000 m max; the value
                        // pair is not checked here.
                        float mx = (float)ini.ReadDouble(section, p + "MaxRange", 3000.0);

                        // Optional per-tower shape stretches — keys live in the same [Channel_<ch>]
                        // section as the other TowerN_ keys. Defaults (1.0) leave the shape
                        // unstretched.
                        float widthStretch = (float)ini.ReadDouble(section, p + "WidthStretch", 1.0);
                        float southStretch = (float)ini.ReadDouble(section, p + "SouthStretch", 1.0);
                        float northStretch = (float)ini.ReadDouble(section, p + "NorthStretch", 1.0);

                        list.Add(new SignalTower(name.Trim(), new Vector3(x, y, z), sr, mx,
                            widthStretch, southStretch, northStretch));
                    }

                    // An empty channel falls back to its built-in default, not an empty list.
                    if (list.Count == 0 && defaultTowers.TryGetValue(ch, out var seeded))
                        list = seeded;

                    // The default list object is used directly, so it is owned by parsed from here
                    // on.
                    parsed[ch] = list;
                }

                // Jammers (keys "Jammer1_" ... "JammerN_" in the [Jammers] section).
                var jammerList = new List<JammerZone>();
                for (int i = 1; i <= MaxJammers; i++)
                {
                    string p = "Jammer" + i.ToString() + "_";
                    string name = ini.ReadString("Jammers", p + "Name", "");
                    if (string.IsNullOrWhiteSpace(name))
                        break; // contiguous, 1-based

                    float x = (float)ini.ReadDouble("Jammers", p + "X", 0.0);
                    float y = (float)ini.ReadDouble("Jammers", p + "Y", 0.0);
                    float z = (float)ini.ReadDouble("Jammers", p + "Z", 0.0);
                    float rad = (float)ini.ReadDouble("Jammers", p + "Radius", 1000.0);
                    DispatchChannel allowed;
                    // An unparseable or missing AllowedChannel falls back to FortZancudo.
                    if (!Enum.TryParse(ini.ReadString("Jammers", p + "AllowedChannel", "FortZancudo").Trim(),
                        true, out allowed))
                        allowed = DispatchChannel.FortZancudo;

                    jammerList.Add(new JammerZone(name.Trim(), new Vector3(x, y, z), rad, allowed));
                }

                // Commit only on a full successful parse (swap the whole references).
                Towers = parsed;
                // An .ini with no Jammer1_Name gives an empty jammer list, which removes the
                // default Fort Zancudo lockout.
                Jammers = jammerList;

                int towerTotal = 0;
                foreach (var kvp in parsed) towerTotal += kvp.Value.Count;
                Logging.Info($"loaded signal-config.ini — {towerTotal} tower(s) " +
                    $"across {parsed.Count} channel(s), {jammerList.Count} jammer(s)", "SignalConfig");
            }
            catch (Exception ex)
            {
                // Catch/log/fall back to built-in defaults — never derail startup on a broken .ini.
                Logging.Error($"signal-config.ini load failed — using built-in defaults: {ex.Message}", "SignalConfig", ex);
                // The catch restores the defaults even if the swap above had already happened.
                Towers = BuildDefaultTowers();
                Jammers = BuildDefaultJammers();
            }
        }

        // ---------------------------------------------------------------- registry builders

        private static Dictionary<DispatchChannel, List<SignalTower>> BuildDefaultTowers()
        {
            // The stretch arguments shape the Los Santos coverage unevenly, unlike the other
            // towers, which use 1, 1, 1.
            var losSantos = new SignalTower(
                "Los Santos Tower",
                new Vector3(758.433f, 1273.5907f, 445.6461f),
                2000f, 3800f,
                1.4f, 1.7f, 0.75f);

            // Blaine County is covered by a south and a north tower.
            var blaineSouth = new SignalTower(
                "Blaine County South Tower",
                new Vector3(1873.5897f, 3714.9204f, 114.7312f),
                1500f, 3500f, 1f, 1f, 1f);
            // The same instances are shared with the Statewide list, so Statewide reads
            // best-of-all from the same towers.
            var blaineNorth = new SignalTower(
                "Blaine County North Tower",
                new Vector3(-450.286f, 6020.188f, 47.7946f),
                1500f, 3500f, 1f, 1f, 1f);

            // This tower sits at the same point as the default jammer centre, so inside the 1800 m
            // bubble only FortZancudo gets this relay.
            var zancudo = new SignalTower(
                "Zancudo Mil Relay",
                new Vector3(-2497.1746f, 3301.7056f, 97.4464f),
                800f, 2200f, 1f, 1f, 1f);

            // Statewide reaches every tower (Blaine has both) with best-strength.
            return new Dictionary<DispatchChannel, List<SignalTower>>
            {
                [DispatchChannel.LosSantos]    = new List<SignalTower> { losSantos },
                [DispatchChannel.BlaineCounty] = new List<SignalTower> { blaineSouth, blaineNorth },
                [DispatchChannel.FortZancudo]  = new List<SignalTower> { zancudo },
                [DispatchChannel.Statewide]    = new List<SignalTower> { losSantos, blaineSouth, blaineNorth, zancudo }
            };
        }

        private static List<JammerZone> BuildDefaultJammers()
        {
            // The shipped map keeps the sole lockout scoped to the Fort Zancudo bubble.
            return new List<JammerZone>
            {
                new JammerZone(
                    name: "Fort Zancudo Jammer",
                    center: new Vector3(-2497.1746f, 3301.7056f, 97.4464f),
                    radius: 1800f,
                    allowedChannel: DispatchChannel.FortZancudo)
            };
        }
    }
}
