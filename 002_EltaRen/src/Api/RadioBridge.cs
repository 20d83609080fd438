using System;
using EltaRen.Core;

namespace EltaRen.Api
{
    /// <summary>
    /// The radio room as the dispatch plug-in hands it over (by name, through reflection): it
    /// registers the providers and handlers behind the MDT's radio and lobby panels here, and the
    /// MDT reads them back. A null registration clears that hook. Every Register call returns true.
    /// </summary>
    public static class RadioBridge
    {
        /// <summary>Roster JSON of the current radio room.</summary>
        internal static Func<string> RosterProvider { get; private set; }
        /// <summary>Mute (callsign, muted).</summary>
        internal static Action<string, bool> MuteHandler { get; private set; }
        /// <summary>Volume (callsign, 0..1).</summary>
        internal static Action<string, float> VolumeHandler { get; private set; }
        /// <summary>Lobby-list JSON.</summary>
        internal static Func<string> LobbyListProvider { get; private set; }
        /// <summary>Create (name, max players, password or "").</summary>
        internal static Action<string, int, string> CreateLobbyHandler { get; private set; }
        /// <summary>Create (name, max players, password, persistent).</summary>
        internal static Action<string, int, string, bool> CreateLobbyModHandler { get; private set; }
        /// <summary>Join (lobby id, password or "").</summary>
        internal static Action<string, string> JoinLobbyHandler { get; private set; }
        internal static Action LeaveLobbyHandler { get; private set; }
        /// <summary>Forces a fresh lobby list.</summary>
        internal static Action RequestLobbyListHandler { get; private set; }
        /// <summary>Kick (server id, reason).</summary>
        internal static Action<int, string> KickPeerHandler { get; private set; }
        internal static Action<string> RenameLobbyHandler { get; private set; }
        internal static Action<string> SetLobbyPasswordHandler { get; private set; }
        /// <summary>Hand the lobby to a member (server id).</summary>
        internal static Action<int> TransferOwnerHandler { get; private set; }
        internal static Action DeleteLobbyHandler { get; private set; }

        /// <summary>Lobby errors (code, context, detail) for the MDT to show.</summary>
        internal static event Action<string, string, string> LobbyError;

        public static bool RegisterRosterProvider(Func<string> provider) { RosterProvider = provider; return Registered("roster provider", provider); }
        public static bool RegisterMuteHandler(Action<string, bool> handler) { MuteHandler = handler; return Registered("mute handler", handler); }
        public static bool RegisterVolumeHandler(Action<string, float> handler) { VolumeHandler = handler; return Registered("volume handler", handler); }
        public static bool RegisterLobbyListProvider(Func<string> provider) { LobbyListProvider = provider; return Registered("lobby-list provider", provider); }
        public static bool RegisterCreateLobbyHandler(Action<string, int, string> handler) { CreateLobbyHandler = handler; return Registered("create-lobby handler", handler); }
        public static bool RegisterCreateLobbyModHandler(Action<string, int, string, bool> handler) { CreateLobbyModHandler = handler; return Registered("create-lobby (moderated) handler", handler); }
        public static bool RegisterJoinLobbyHandler(Action<string, string> handler) { JoinLobbyHandler = handler; return Registered("join-lobby handler", handler); }
        public static bool RegisterLeaveLobbyHandler(Action handler) { LeaveLobbyHandler = handler; return Registered("leave-lobby handler", handler); }
        public static bool RegisterRequestLobbyListHandler(Action handler) { RequestLobbyListHandler = handler; return Registered("lobby-list refresh handler", handler); }
        public static bool RegisterKickPeerHandler(Action<int, string> handler) { KickPeerHandler = handler; return Registered("kick handler", handler); }
        public static bool RegisterRenameLobbyHandler(Action<string> handler) { RenameLobbyHandler = handler; return Registered("rename handler", handler); }
        public static bool RegisterSetLobbyPasswordHandler(Action<string> handler) { SetLobbyPasswordHandler = handler; return Registered("password handler", handler); }
        public static bool RegisterTransferOwnerHandler(Action<int> handler) { TransferOwnerHandler = handler; return Registered("transfer-owner handler", handler); }
        public static bool RegisterDeleteLobbyHandler(Action handler) { DeleteLobbyHandler = handler; return Registered("delete-lobby handler", handler); }

        /// <summary>Logs a lobby error from the dispatch plug-in and raises <see cref="LobbyError"/>.</summary>
        public static void RaiseLobbyError(string code, string context, string detail)
        {
            Log.Warn("RadioBridge: lobby error " + code + " (" + context + "): " + detail);
            try { LobbyError?.Invoke(code, context, detail); }
            catch (Exception ex) { Log.Warn("RadioBridge.LobbyError subscriber threw — " + ex.Message); }
        }

        private static bool Registered(string what, Delegate hook)
        {
            Log.Info("RadioBridge: " + what + (hook == null ? " cleared." : " registered."));
            return true;
        }
    }
}
