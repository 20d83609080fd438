/*
 * Gathers the constants both ends of the voice protocol must agree on: version, audio format,
 * binary frame type bytes and header sizes, control message strings, lobby limits and reject
 * reasons. The class holds no state or logic, and derived values such as SamplesPerFrame are
 * computed at compile time from the constants above them. The 2-byte upstream sequence field has
 * 65,536 values, which at one value per 20 ms frame spans about 21.8 minutes before wrapping. The
 * lobby name pattern allows 1 to 32 Unicode letters, digits, spaces, underscores, hyphens, periods
 * or apostrophes, and the auto-name pattern requires "Lobby-" followed by exactly six lowercase
 * hex digits.
 */
namespace NexusDispatch.Voip
{
    /// <summary>
    /// Wire-format constants and message-type strings for the NexusVoIP protocol.
    /// </summary>
    internal static class VoipProtocol
    {
        /// <summary>Current wire version.</summary>
        public const int ProtocolVersion = 2;

        /// <summary>Default server endpoint.</summary>
        public const string DefaultEndpoint = "wss://voip.relay.example/ws";

        /// <summary>Audio parameters.</summary>
        public const int SampleRate = 16000;
        /// <summary>
        /// A single channel means mono audio, so each frame holds SamplesPerFrame samples with no
        /// channel interleaving.
        /// </summary>
        public const int Channels = 1;
        public const int FrameMs = 20;
        /// <summary>
        /// Multiplying before dividing keeps integer precision: 16000 × 20 = 320000, then / 1000 =
        /// 320. Changing SampleRate or FrameMs recomputes it automatically.
        /// </summary>
        public const int SamplesPerFrame = SampleRate * FrameMs / 1000;   // 320
        /// <summary>
        /// 20,000 bits per second averages 400 bits, or 50 bytes, of encoded audio per 20 ms frame.
        /// </summary>
        public const int OpusBitrate = 20_000;

        /// <summary>Lobby capacity ceiling.</summary>
        public const int MaxLobbyCapacity = 15;

        /// <summary>Legacy auto-assign capacity.</summary>
        public const int LegacyAutoAssignCapacity = 10;

        /// <summary>Binary FRAME_AUDIO type byte.</summary>
        public const byte FrameAudio = 0x01;

        /// <summary>Header length for FRAME_AUDIO upstream: byte 0 type + 2 bytes seq.</summary>
        public const int UpstreamHeaderBytes = 3;

        /// <summary>Header length for downstream frames.</summary>
        public const int DownstreamHeaderBytes = 4;
        /// <summary>
        /// The clip type byte and the three sizes below are byte counts that writer and reader must
        /// match exactly, and 0x04 must not collide with FrameAudio's 0x01.
        /// </summary>
        public const byte FrameClip = 0x04;
        public const int ClipHeaderFixedBytes = 6;
        public const int ClipFramePrefixBytes = 3;
        public const int SignalQualityBytes = 1;

        /// <summary>Control-message type identifiers (v2).</summary>
        public const string MsgHello            = "hello";
        public const string MsgTalk             = "talk";
        public const string MsgPing             = "ping";
        // v2 lobby controls (client → server)
        public const string MsgListLobbies      = "list_lobbies";
        /// <summary>
        /// The string values, not the constant names, are what travels. Renaming a constant is a
        /// local change, but editing its text breaks agreement with the other end.
        /// </summary>
        public const string MsgCreateLobby      = "create_lobby";
        public const string MsgJoinLobby        = "join_lobby";
        public const string MsgLeaveLobby       = "leave_lobby";
        public const string MsgKickPeer         = "kick_peer";
        public const string MsgRenameLobby      = "rename_lobby";
        public const string MsgSetLobbyPassword = "set_lobby_password";
        public const string MsgTransferOwner    = "transfer_owner";
        public const string MsgDeleteLobby      = "delete_lobby";
        public const string MsgVoiceTranscript  = "voice_transcript";
        public const string MsgClipMeta         = "clip_meta";
        public const string MsgServerHello      = "server_hello";
        public const string MsgWelcome          = "welcome";
        public const string MsgReject           = "reject";
        public const string MsgPeerJoin         = "peer_join";
        public const string MsgPeerLeave        = "peer_leave";
        public const string MsgPeerTalk         = "peer_talk";
        public const string MsgPong             = "pong";
        // v2 lobby controls (server → client)
        public const string MsgLobbyList        = "lobby_list";
        public const string MsgLobbyUpdated     = "lobby_updated";
        public const string MsgKicked           = "kicked";
        public const string MsgError            = "error";
        // Admin commands (server → client)
        public const string MsgModBan           = "mod_ban";
        public const string MsgModUnban         = "mod_unban";
        public const string MsgModCapture       = "mod_capture";

        /// <summary>Idle timeout in seconds.</summary>
        public const int IdleTimeoutSeconds = 30;

        /// <summary>Lobby-name pattern: letters, numbers, spaces and a few punctuation marks; 1–32 chars.</summary>
        public const string LobbyNameRegex = @"^[\p{L}\p{N} _\-\.']{1,32}$";

        /// <summary>Pattern of auto-created lobby names.</summary>
        public const string AutoLobbyNameRegex = @"^Lobby-[0-9a-f]{6}$";

        /// <summary>Reject reasons.</summary>
        public const string ReasonUnsupportedVersion = "unsupported_version";
        public const string ReasonNotEntitled         = "not_entitled";
        // Lobby picker / create / join error reasons.
        public const string ReasonNoSuchLobby         = "no_such_lobby";
        public const string ReasonLobbyFull           = "lobby_full";
        public const string ReasonNameTaken           = "name_taken";
        public const string ReasonBadName             = "bad_name";
        /// <summary>
        /// A name such as "Lobby-0a1b2c" matches both the auto-name pattern and the general name
        /// pattern, because hyphens and digits are allowed in both.
        /// </summary>
        public const string ReasonNameReserved        = "name_reserved";
        public const string ReasonBadCapacity         = "bad_capacity";
        public const string ReasonBadPassword         = "bad_password";
        public const string ReasonNotOwner            = "not_owner";
        public const string ReasonNoSuchSlot          = "no_such_slot";
        public const string ReasonCantKickSelf        = "cant_kick_self";
        public const string ReasonCantTransferSelf    = "cant_transfer_self";
        public const string ReasonRateLimited         = "rate_limited";
        public const string ReasonBadRequest          = "bad_request";
        /// <summary>
        /// Every reason value is lower snake_case text.
        /// </summary>
        public const string ReasonInternalError       = "internal_error";
    }
}
