using System;
using EltaRen.Core;

namespace EltaRen.Api
{
    /// <summary>
    /// The radio room as the dispatch plug-in hands it over (by name, through reflection): it registers the providers
    /// and handlers behind a radio and lobby panel here and passes on lobby errors. This MDT has no such panel, so each
    /// Register call only logs that the hook was registered (or cleared, for null) and returns true, which the dispatch
    /// plug-in takes as accepted; nothing is kept or called. A lobby error is logged as a warning.
    /// </summary>
    public static class RadioBridge
    {
        public static bool RegisterRosterProvider(Func<string> provider) { return Registered("roster provider", provider); }
        public static bool RegisterMuteHandler(Action<string, bool> handler) { return Registered("mute handler", handler); }
        public static bool RegisterVolumeHandler(Action<string, float> handler) { return Registered("volume handler", handler); }
        public static bool RegisterLobbyListProvider(Func<string> provider) { return Registered("lobby-list provider", provider); }
        public static bool RegisterCreateLobbyHandler(Action<string, int, string> handler) { return Registered("create-lobby handler", handler); }
        public static bool RegisterCreateLobbyModHandler(Action<string, int, string, bool> handler) { return Registered("create-lobby (moderated) handler", handler); }
        public static bool RegisterJoinLobbyHandler(Action<string, string> handler) { return Registered("join-lobby handler", handler); }
        public static bool RegisterLeaveLobbyHandler(Action handler) { return Registered("leave-lobby handler", handler); }
        public static bool RegisterRequestLobbyListHandler(Action handler) { return Registered("lobby-list refresh handler", handler); }
        public static bool RegisterKickPeerHandler(Action<int, string> handler) { return Registered("kick handler", handler); }
        public static bool RegisterRenameLobbyHandler(Action<string> handler) { return Registered("rename handler", handler); }
        public static bool RegisterSetLobbyPasswordHandler(Action<string> handler) { return Registered("password handler", handler); }
        public static bool RegisterTransferOwnerHandler(Action<int> handler) { return Registered("transfer-owner handler", handler); }
        public static bool RegisterDeleteLobbyHandler(Action handler) { return Registered("delete-lobby handler", handler); }

        /// <summary>Logs a lobby error from the dispatch plug-in.</summary>
        public static void RaiseLobbyError(string code, string context, string detail)
        {
            Log.Warn("RadioBridge: lobby error " + code + " (" + context + "): " + detail);
        }

        private static bool Registered(string what, Delegate hook)
        {
            Log.Info("RadioBridge: " + what + (hook == null ? " cleared." : " registered."));
            return true;
        }
    }
}
