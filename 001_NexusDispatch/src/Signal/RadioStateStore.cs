using System;
using Rage;
using NexusDispatch.Handlers;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// Persists radio channel + battery + power state to radio-state.ini under
    /// ConfigHandler.PluginPath, so the channel/battery a session left off on is where
    /// the next session picks up.
    ///
    /// INI layout:
    ///   [RadioState]
    ///   Channel=0                                ; DispatchChannel enum value
    ///   BatteryPct=100                           ; 0..100
    ///   PowerOn=true
    ///   LastSavedUtc=2026-09-01T17:00:00.0000000Z ; for the recharge-during-absence diff
    /// </summary>
    internal static class RadioStateStore
    {
        private static readonly object _lock = new object();

        // State file under the plugin folder.
        private static string FilePath
        {
            // The path is rebuilt from ConfigHandler.PluginPath on each access rather than cached.
            get { return System.IO.Path.Combine(ConfigHandler.PluginPath, "radio-state.ini"); }
        }

        // Battery recharge while the game is not running: 1% per 2.4 minutes ≈ 25%/hour.
        private const float RechargePerHourPct = 25f;

        public static void Save()
        {
            lock (_lock)
            {
                try
                {
                    // A save writes every key again each time, creating the file on first use.
                    var ini = new InitializationFile(FilePath);
                    if (!ini.Exists()) ini.Create();

                    ini.Write("RadioState", "Channel",    (int)ChannelHandler.Active);
                    ini.Write("RadioState", "BatteryPct", RadioUI.CurrentBatteryPct);
                    ini.Write("RadioState", "PowerOn",    RadioPower.IsOn);
                    // The "o" format keeps the UTC kind, so the RoundtripKind parse on load gets
                    // back the same instant.
                    ini.Write("RadioState", "LastSavedUtc",
                        System.DateTime.UtcNow.ToString("o")); // ISO 8601 round-trip

                    Logging.Debug($"saved (channel={ChannelHandler.Active}, " +
                        $"battery={RadioUI.CurrentBatteryPct}%, " +
                        $"power={(RadioPower.IsOn ? "on" : "off")})", "RadioStateStore");
                }
                catch (Exception ex)
                {
                    Logging.Warning($"save failed: {ex.Message}", "RadioStateStore");
                }
            }
        }

        /// <summary>
        /// Read state at plugin start. A missing .ini leaves the channel and battery as they are;
        /// unreadable fields fall back to channel 0, 100% and ON.
        /// </summary>
        public static void LoadAndApply()
        {
            lock (_lock)
            {
                try
                {
                    var ini = new InitializationFile(FilePath);
                    bool exists = ini.Exists();

                    // Sensible defaults if file is fresh.
                    bool   powerOn    = true;
                    int    channel    = 0;
                    int    batteryPct = 100;

                    if (exists)
                    {
                        // The saved battery value is not range-checked here before recharge is
                        // added.
                        channel    = ini.ReadInt32 ("RadioState", "Channel",    channel);
                        batteryPct = ini.ReadInt32 ("RadioState", "BatteryPct", batteryPct);
                        powerOn    = ini.ReadBoolean("RadioState", "PowerOn",  powerOn);

                        // Recharge for the time since the last save, capped at 100%.
                        var lastSavedStr = ini.ReadString("RadioState", "LastSavedUtc", "");
                        if (System.DateTime.TryParse(
                                lastSavedStr,
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.RoundtripKind,
                                out System.DateTime lastSaved))
                        {
                            // A saved time in the future gives negative hours and is skipped, so
                            // the battery never drops. Example: 2 hours away adds 50%, so 60%
                            // becomes 100 after the cap.
                            double hours = (System.DateTime.UtcNow - lastSaved).TotalHours;
                            if (hours > 0)
                            {
                                // The int cast drops the fraction: 1.5 hours away adds 37.5%, so
                                // 40% becomes 77.
                                batteryPct = (int)System.Math.Min(100.0,
                                    batteryPct + hours * RechargePerHourPct);
                            }
                        }

                        // A saved number that is not a defined channel leaves the current channel
                        // as it is.
                        if (System.Enum.IsDefined(typeof(DispatchChannel), channel))
                            ChannelHandler.SetChannel((DispatchChannel)channel);
                        RadioUI.SetBatteryPct(batteryPct);
                    }
                    else
                    {
                        Logging.Debug("no radio-state.ini yet — first run; channel/battery default, " +
                            "start power from config", "RadioStateStore");
                    }

                    // Start power comes from config (On | Off | Remember); Remember uses the
                    // saved PowerOn.
                    bool startPower;
                    // Any value other than on or off, including null, acts as Remember.
                    switch ((ConfigHandler.RadioStartPower ?? "Remember").Trim().ToLowerInvariant())
                    {
                        case "on":  startPower = true; break;
                        case "off": startPower = false; break;
                        default:    startPower = powerOn; break; // "Remember": last power state
                    }
                    // With the radio disabled, power is forced on no matter what was saved or
                    // configured.
                    if (!ConfigHandler.EnableRadio) startPower = true; // disabled = nothing to mute
                    RadioPower.SetPower(startPower, true);
                    Logging.Info($"radio start — power={(startPower ? "on" : "off")} " +
                        $"(mode={ConfigHandler.RadioStartPower}, saved=" +
                        $"{(exists ? (powerOn ? "on" : "off") : "none")})", "RadioStateStore");
                }
                catch (Exception ex)
                {
                    // Steps applied before an exception stay applied; only the ones after it are
                    // skipped.
                    Logging.Warning($"load failed (defaults apply): {ex.Message}", "RadioStateStore");
                }
            }
        }
    }
}
