using System;
using System.IO;
using IPT.Common;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// Publishes the officer's state for the MDT to mdt-status.ini under ConfigHandler.PluginPath,
    /// rewritten on every change:
    ///   [MdtStatus] Online, Status (PlayerStatus value), StatusName, CurrentCall ("" = none), LastNote, UpdatedUtc
    /// </summary>
    internal static class MdtStatusWriter
    {
        private static readonly object _lock = new object();
        private static bool _online;
        private static int _status = -1;
        private static string _currentCall = "";
        private static string _lastNote = "";

        private static string FilePath => Path.Combine(ConfigHandler.PluginPath, "mdt-status.ini");

        public static void Start() => Update(() => _online = true);

        public static void Stop() => Update(() => _online = false);

        public static void PublishStatus(int status) => Update(() => _status = status);

        public static void SetCurrentCall(string call) => Update(() => _currentCall = call ?? "");

        public static void RecordNote(string note) => Update(() => _lastNote = (note ?? "").Replace('\r', ' ').Replace('\n', ' '));

        private static void Update(Action change)
        {
            lock (_lock)
            {
                change();
                try
                {
                    var ini = new InitializationFile(FilePath);
                    if (!ini.Exists()) ini.Create();
                    ini.Write("MdtStatus", "Online", _online);
                    ini.Write("MdtStatus", "Status", _status);
                    ini.Write("MdtStatus", "StatusName", Enum.GetName(typeof(PlayerStatus), _status) ?? "");
                    ini.Write("MdtStatus", "CurrentCall", _currentCall);
                    ini.Write("MdtStatus", "LastNote", _lastNote);
                    ini.Write("MdtStatus", "UpdatedUtc", DateTime.UtcNow.ToString("o"));
                }
                catch (Exception ex)
                {
                    Logging.Warning("could not write " + FilePath + ": " + ex.Message, "MdtStatusWriter");
                }
            }
        }
    }
}
