using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NexusDispatch.Util;

namespace NexusDispatch.Voip
{
    /// <summary>
    /// Binary-framed WebSocket client for the VoIP lobby.
    ///
    /// This type is a single-connection handle and reports errors but does
    /// NOT retry internally. Disposing it is idempotent.
    /// </summary>
    internal sealed class VoipClient : IDisposable
    {
        private readonly Uri _endpoint;
        private readonly string _token;
        private readonly string _installKey;
        private readonly string _hwid;
        private readonly string _callsign;
        private readonly string _version;

        // Lobby intent for the handshake only — consumed by ConnectAsync, and
        // cleared after the first hello.
        private string _desiredLobby;
        private string _desiredPassword;
        private bool _desiredCreate;
        private int _desiredCapacity;

        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        private volatile bool _isConnected;

        public bool IsConnected => _isConnected;
        public string Lobby { get; private set; }
        public string LobbyId { get; private set; }
        public int Slot { get; private set; } = -1;
        public int Capacity { get; private set; } = 10;
        public bool IsPrivate { get; private set; }
        public int OwnerSlot { get; private set; } = -1;
        public int[] AdvertisedVersions { get; private set; }
        public int AdvertisedMaxCapacity { get; private set; }
        public bool Moderation { get; private set; } = true;

        /// <summary>
        /// This stays false until a server_hello lists version 2, and after the connection ends.
        /// </summary>
        public bool ServerSupportsV2 =>
            AdvertisedVersions != null && Array.IndexOf(AdvertisedVersions, 2) >= 0;

        public event Action<int, ushort, byte[], int, int> OnAudio;
        public event Action<WelcomeInfo> OnWelcome;
        public event Action<WelcomeInfo> OnLobbyUpdated;
        public event Action<string> OnRejected;
        public event Action<string, string, string> OnError; // code, context, detail
        public event Action<List<LobbyListEntry>> OnLobbyList;
        public event Action<string, int, string> OnKicked; // reason, bySlot, byCallsign
        public event Action<int, string, bool> OnPeerTalk;
        public event Action<int, string> OnPeerJoin;
        public event Action<int> OnPeerLeave;
        public event Action<long> OnPong;
        public event Action<string> OnClosed; // reason
        public event Action OnServerHello;

        // ── moderation gateway events ──
        public event Action<string> OnModBan;            // reason
        public event Action OnModUnban;
        public event Action<string> OnModCapture;        // clip_id

        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        public VoipClient(string endpoint, string token, string installKey, string hwid,
            string callsign, string version)
        {
            _endpoint = new Uri(endpoint);
            _token = token;
            _installKey = installKey;
            _hwid = hwid;
            _callsign = callsign;
            _version = version;
        }

        public void SetDesiredLobby(string name, string password = null, bool create = false, int capacity = 0)
        {
            // A whitespace-only name counts as no lobby, so no desired_* fields are sent.
            _desiredLobby = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            // An empty password is treated as none.
            _desiredPassword = string.IsNullOrEmpty(password) ? null : password;
            _desiredCreate = create;
            _desiredCapacity = capacity;
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                _cts = new CancellationTokenSource();
                _ws = new ClientWebSocket();
                await _ws.ConnectAsync(_endpoint, _cts.Token).ConfigureAwait(false);

                var hello = new Dictionary<string, object>
                {
                    ["type"] = "hello",
                    // Speak protocol v2.
                    ["v"] = 2,
                    ["token"] = _token ?? "",
                    ["install_key"] = _installKey ?? "",
                    ["hwid"] = _hwid ?? "",
                    ["callsign"] = _callsign ?? "",
                    ["client"] = "nexusdispatch",
                    ["version"] = _version ?? "",
                };
                if (!string.IsNullOrEmpty(_desiredLobby))
                {
                    hello["desired_lobby"] = _desiredLobby;
                    if (_desiredCreate) hello["desired_create"] = true;
                    if (!string.IsNullOrEmpty(_desiredPassword))
                        hello["desired_password"] = _desiredPassword;
                    // Capacity is sent only when it is in 1..15. Zero or an out-of-range value
                    // leaves the field out and lets the server choose.
                    if (_desiredCapacity > 0 && _desiredCapacity <= VoipProtocol.MaxLobbyCapacity)
                        hello["desired_capacity"] = _desiredCapacity;
                }

                await SendTextAsync(_json.Serialize(hello)).ConfigureAwait(false);

                // Lobby intent is cleared only after the hello is sent. If connecting or sending
                // throws, the catch skips these lines, so the intent is kept for the next attempt.
                _desiredLobby = null;
                _desiredPassword = null;
                _desiredCreate = false;
                _desiredCapacity = 0;
                _isConnected = true;
                // The flag is set before the loop starts, and the loop's finally sets it back to
                // false. The loop task is not awaited, so its errors surface only through logging
                // and OnClosed.
                _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));
                return true;
            }
            catch (Exception ex)
            {
                Logging.Warning("VoIP connect failed: " + ex.Message, "VoipClient");
                _isConnected = false;
                return false;
            }
        }

        public Task SendAudioAsync(ushort seq, byte quality, byte[] opus, int len)
        {
            // While disconnected, audio is dropped rather than queued, so nothing is replayed
            // after a reconnect.
            if (!IsConnected) return Task.CompletedTask;

            // Type(1) + Seq(2) + Quality(1) + Opus(N)
            const int header = 3;
            // Frame layout is type at 0, seq at 1-2, quality at 3 and Opus from 4. For example,
            // seq 0x1234 with 40 Opus bytes gives a 44-byte frame.
            var buf = new byte[header + 1 + len];
            buf[0] = 0x01;
            // Seq goes little-endian, low byte first, so 0x1234 is written as 0x34 then 0x12.
            buf[1] = (byte)(seq & 0xFF);
            buf[2] = (byte)((seq >> 8) & 0xFF);
            buf[header] = quality;
            // The caller must supply at least len bytes in opus. Otherwise BlockCopy throws here,
            // before anything is sent.
            Buffer.BlockCopy(opus, 0, buf, header + 1, len);
            return SendRawAsync(buf, WebSocketMessageType.Binary);
        }

        public Task SendTalkAsync(bool on)
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "talk",
                ["on"] = on,
            }));
        }

        public Task SendPingAsync(long t)
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "ping",
                ["t"] = t,
            }));
        }

        public Task SendListLobbiesAsync()
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "list_lobbies",
            }));
        }

        public Task SendCreateLobbyAsync(string name, int capacity, string password,
            bool? desiredModeration = null)
        {
            var msg = new Dictionary<string, object>
            {
                ["type"] = "create_lobby",
                ["name"] = name ?? "",
                ["capacity"] = capacity,
            };
            if (!string.IsNullOrEmpty(password)) msg["password"] = password;
            // v2: the founder's preference is a CREATE-TIME preference only.
            if (desiredModeration.HasValue) msg["desired_moderation"] = desiredModeration.Value;
            return SendTextAsync(_json.Serialize(msg));
        }

        public Task SendJoinLobbyAsync(string name, string password)
        {
            var msg = new Dictionary<string, object>
            {
                ["type"] = "join_lobby",
                ["name"] = name ?? "",
            };
            if (!string.IsNullOrEmpty(password)) msg["password"] = password;
            return SendTextAsync(_json.Serialize(msg));
        }

        public Task SendLeaveLobbyAsync()
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "leave_lobby",
            }));
        }

        public Task SendKickPeerAsync(int targetSlot, string reason)
        {
            var msg = new Dictionary<string, object>
            {
                ["type"] = "kick_peer",
                ["target_slot"] = targetSlot,
            };
            if (!string.IsNullOrEmpty(reason)) msg["reason"] = reason;
            return SendTextAsync(_json.Serialize(msg));
        }

        public Task SendRenameLobbyAsync(string name)
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "rename_lobby",
                ["name"] = name ?? "",
            }));
        }

        public Task SendSetLobbyPasswordAsync(string password)
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "set_lobby_password",
                ["password"] = password ?? "",
            }));
        }

        public Task SendTransferOwnerAsync(int targetSlot)
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "transfer_owner",
                ["target_slot"] = targetSlot,
            }));
        }

        public Task SendDeleteLobbyAsync()
        {
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "delete_lobby",
            }));
        }

        // ── moderation gateway (protocol v2) ──

        public Task SendVoiceTranscriptAsync(string text, long seq, long tsTicks)
        {
            if (!IsConnected) return Task.CompletedTask;
            return SendTextAsync(_json.Serialize(new Dictionary<string, object>
            {
                ["type"] = "voice_transcript",
                ["text"] = text ?? "",
                ["seq"] = seq,
                ["ts"] = tsTicks,
            }));
        }

        /// <summary>
        /// Ships a clip to the moderation worker. Each frame carries its own
        /// packet quality.
        /// </summary>
        public Task SendClipAsync(string clipId, VoipModeration.FrameSnapshot[] frames)
        {
            if (!IsConnected) return Task.CompletedTask;

            clipId = clipId ?? "";
            var idBytes = Encoding.UTF8.GetBytes(clipId);
            // The id length is stored in one byte, so the id is cut to 255 bytes.
            if (idBytes.Length > 255) Array.Resize(ref idBytes, 255);
            frames = frames ?? Array.Empty<VoipModeration.FrameSnapshot>();

            // Type(1) + IdLen(1) + Id(N) + NFrames(4) + [Len(2)+Quality(1)+Opus]
            int total = 1 + 1 + idBytes.Length + 4;
            for (int i = 0; i < frames.Length; i++)
                total += 3 + (frames[i].Opus?.Length ?? 0);

            var buf = new byte[total];
            int p = 0;
            buf[p++] = 0x04;
            buf[p++] = (byte)idBytes.Length;
            Buffer.BlockCopy(idBytes, 0, buf, p, idBytes.Length);
            p += idBytes.Length;
            uint n = (uint)frames.Length;
            // The frame count is 32-bit little-endian.
            buf[p++] = (byte)(n & 0xFF);
            buf[p++] = (byte)((n >> 8) & 0xFF);
            buf[p++] = (byte)((n >> 16) & 0xFF);
            buf[p++] = (byte)((n >> 24) & 0xFF);
            for (int i = 0; i < frames.Length; i++)
            {
                // A frame with null Opus is still written, as a zero-length entry that keeps its
                // quality byte. This keeps the count matching the frames.
                var op = frames[i].Opus ?? Array.Empty<byte>();
                int fl = op.Length;
                // Each frame's length is 16-bit little-endian, low byte first.
                buf[p++] = (byte)(fl & 0xFF);
                buf[p++] = (byte)((fl >> 8) & 0xFF);
                buf[p++] = frames[i].Quality;
                Buffer.BlockCopy(op, 0, buf, p, fl);
                p += fl;
            }
            return SendRawAsync(buf, WebSocketMessageType.Binary);
        }

        public async Task CloseAsync()
        {
            // Cancel first so the receive loop stops. The close handshake is attempted only on an
            // open socket, and failures are ignored.
            try { _cts?.Cancel(); } catch { }
            try
            {
                if (_ws != null && _ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                             .ConfigureAwait(false);
            }
            catch { }
            // IsConnected goes false even if the close handshake failed.
            _isConnected = false;
        }

        // ──────────────────────────────────────────────────────
        // Send helpers — FIFO via SemaphoreSlim
        // ──────────────────────────────────────────────────────

        private Task SendTextAsync(string s)
        {
            return SendRawAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);
        }

        private async Task SendRawAsync(byte[] data, WebSocketMessageType type)
        {
            // The socket is captured before waiting, so the send targets the socket that existed
            // at call time.
            var ws = _ws;
            if (ws == null) return;
            // The gate lets only one send run at a time, since ClientWebSocket allows only one
            // outstanding send. Waiters are released in turn.
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Sends on a socket that isn't open are dropped. Send errors are logged, not
                // thrown, so callers' tasks complete normally.
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None)
                            .ConfigureAwait(false);
            }
            catch (Exception ex) { Logging.Debug("VoIP send failed: " + ex.Message, "VoipClient"); }
            finally
            {
                // Release is guarded because Dispose may already have disposed the semaphore.
                try { _sendGate.Release(); } catch { }
            }
        }

        // ──────────────────────────────────────────────────────
        // Receive loop
        // ──────────────────────────────────────────────────────

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            var buf = new byte[8192];
            using (var msg = new MemoryStream())
            {
                try
                {
                    while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                    {
                        // The stream is reset for each message but keeps its capacity, so large
                        // messages don't reallocate every time.
                        msg.SetLength(0);
                        WebSocketReceiveResult r;
                        do
                        {
                            r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                            // A close frame ends the loop, and the finally block below still runs
                            // and raises OnClosed.
                            if (r.MessageType == WebSocketMessageType.Close)
                            {
                                _isConnected = false;
                                return;
                            }
                            msg.Write(buf, 0, r.Count);
                        } while (!r.EndOfMessage);

                        if (r.MessageType == WebSocketMessageType.Binary)
                        {
                            // GetBuffer can be longer than the stream, so only Length bytes are
                            // valid and the length is passed explicitly.
                            HandleBinary(msg.GetBuffer(), (int)msg.Length);
                        }
                        else
                        {
                            HandleText(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Logging.Debug("VoIP recv loop ended: " + ex.Message, "VoipClient");
                }
                finally
                {
                    // This runs on every exit path: close frame, cancellation or error. Clearing
                    // AdvertisedVersions makes ServerSupportsV2 false until the next server_hello.
                    _isConnected = false;
                    AdvertisedVersions = null;
                    // OnClosed is raised on the receive thread, not the caller's.
                    OnClosed?.Invoke("recv loop ended");
                }
            }
        }

        private void HandleBinary(byte[] data, int len)
        {
            if (len < 1) return;
            byte type = data[0];
            // Frames shorter than 4 bytes are ignored, so slot and seq are always present below.
            if (len < 4) return;

            if (type == 0x01)
            {
                // Audio relay: Type(1) Slot(1) Seq(2) Quality(1) Opus(N)
                int slot = data[1];
                // Incoming seq is little-endian. Bytes 0x34, 0x12 give 0x1234.
                ushort seq = (ushort)(data[2] | (data[3] << 8));
                // The handler gets the shared receive buffer, with offset 4 pointing at the
                // quality byte. The next message overwrites this buffer, so handlers must copy
                // whatever they keep before returning.
                OnAudio?.Invoke(slot, seq, data, 4, len - 4);
            }
        }

        private void HandleText(string text)
        {
            try
            {
                // Text that isn't a JSON object is ignored. Exceptions thrown by event handlers
                // are also caught and logged below, because the handlers run inside this try.
                var msg = _json.DeserializeObject(text) as Dictionary<string, object>;
                if (msg == null) return;

                var type = GetStr(msg, "type");
                switch (type)
                {
                    case "server_hello":
                        AdvertisedVersions = GetIntArray(msg, "versions");
                        // When max_capacity is missing or not an integer, 15 is assumed. This
                        // matches the upper bound used for desired_capacity.
                        AdvertisedMaxCapacity = GetInt(msg, "max_capacity", VoipProtocol.MaxLobbyCapacity);
                        OnServerHello?.Invoke();
                        break;

                    case "welcome":
                        ApplyWelcome(msg, isUpdate: false);
                        break;

                    case "lobby_updated":
                        ApplyWelcome(msg, isUpdate: true);
                        break;

                    case "reject":
                        OnRejected?.Invoke(GetStr(msg, "reason"));
                        break;

                    case "error":
                        OnError?.Invoke(GetStr(msg, "code"), GetStr(msg, "context"), GetStr(msg, "detail"));
                        break;

                    case "lobby_list":
                        OnLobbyList?.Invoke(ParseLobbyList(msg));
                        break;

                    case "kicked":
                        OnKicked?.Invoke(GetStr(msg, "reason"), GetInt(msg, "by_slot", -1), GetStr(msg, "by_callsign"));
                        break;

                    case "peer_talk":
                        OnPeerTalk?.Invoke(GetInt(msg, "slot", -1), GetStr(msg, "callsign"), GetBool(msg, "on"));
                        break;

                    case "peer_join":
                        OnPeerJoin?.Invoke(GetInt(msg, "slot", -1), GetStr(msg, "callsign"));
                        break;

                    case "peer_leave":
                        OnPeerLeave?.Invoke(GetInt(msg, "slot", -1));
                        break;

                    case "pong":
                        OnPong?.Invoke(GetLong(msg, "t"));
                        break;

                    case "mod_ban":
                        OnModBan?.Invoke(GetStr(msg, "reason"));
                        break;

                    case "mod_unban":
                        OnModUnban?.Invoke();
                        break;

                    case "mod_capture":
                        OnModCapture?.Invoke(GetStr(msg, "clip_id"));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("VoIP text parse failed: " + ex.Message, "VoipClient");
            }
        }

        private void ApplyWelcome(Dictionary<string, object> m, bool isUpdate)
        {
            var w = new WelcomeInfo
            {
                Lobby = GetStr(m, "lobby") ?? Lobby,
                LobbyId = GetStr(m, "lobby_id") ?? LobbyId ?? "",
                Slot = isUpdate ? Slot : GetInt(m, "slot", Slot),
                Capacity = GetInt(m, "capacity", isUpdate ? Capacity : 10),
                IsPrivate = GetBool(m, "is_private"),
                OwnerSlot = GetInt(m, "owner_slot", -1),
                AutoAssigned = GetBool(m, "auto_assigned"),
                // moderation defaults ON when the field is absent
                Moderation = m.ContainsKey("moderation") ? GetBool(m, "moderation") : (isUpdate ? Moderation : true),
                Peers = ParsePeers(m),
            };

            // State is copied to the properties before the event, so handlers reading the
            // properties see the new values.
            Lobby = w.Lobby;
            LobbyId = w.LobbyId;
            Slot = w.Slot;
            Capacity = w.Capacity;
            IsPrivate = w.IsPrivate;
            OwnerSlot = w.OwnerSlot;
            Moderation = w.Moderation;

            if (isUpdate) OnLobbyUpdated?.Invoke(w);
            else OnWelcome?.Invoke(w);
        }

        private static List<PeerEntry> ParsePeers(Dictionary<string, object> m)
        {
            var list = new List<PeerEntry>();
            object raw;
            // A missing or malformed peers field yields an empty list, never null, and entries
            // that aren't objects are skipped.
            if (!m.TryGetValue("peers", out raw)) return list;
            var arr = raw as object[];
            if (arr == null) return list;
            foreach (var o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                list.Add(new PeerEntry { Slot = GetInt(d, "slot", -1), Callsign = GetStr(d, "callsign") });
            }
            return list;
        }

        private static List<LobbyListEntry> ParseLobbyList(Dictionary<string, object> m)
        {
            var list = new List<LobbyListEntry>();
            object raw;
            // A missing lobbies field yields an empty list, and each entry defaults to capacity 10
            // and occupancy 0.
            if (!m.TryGetValue("lobbies", out raw)) return list;
            var arr = raw as object[];
            if (arr == null) return list;
            foreach (var o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                list.Add(new LobbyListEntry
                {
                    Name = GetStr(d, "name"),
                    LobbyId = GetStr(d, "lobby_id"),
                    Capacity = GetInt(d, "capacity", 10),
                    Occupancy = GetInt(d, "occupancy", 0),
                    IsPrivate = GetBool(d, "is_private"),
                    OwnerCallsign = GetStr(d, "owner_callsign"),
                });
            }
            return list;
        }

        public struct WelcomeInfo
        {
            public string Lobby;
            public string LobbyId;
            public int Slot;
            public int Capacity;
            public bool IsPrivate;
            public int OwnerSlot;
            public bool AutoAssigned;
            public bool Moderation;
            public List<PeerEntry> Peers;
        }

        public struct PeerEntry
        {
            public int Slot;
            public string Callsign;
        }

        public struct LobbyListEntry
        {
            public string Name;
            public string LobbyId;
            public int Capacity;
            public int Occupancy;
            public bool IsPrivate;
            public string OwnerCallsign;
        }

        public void Dispose()
        {
            // Each step is guarded on its own so one failure doesn't stop the rest. Repeated calls
            // only repeat these guarded steps.
            try { _cts?.Cancel(); } catch { }
            try { _ws?.Dispose(); } catch { }
            try { _cts?.Dispose(); } catch { }
            try { _sendGate?.Dispose(); } catch { }
        }

        // ──────────────────────────────────────────────────────
        // JSON helpers — System.Web.Script.Serialization
        // ──────────────────────────────────────────────────────

        private static string GetStr(Dictionary<string, object> m, string k)
        {
            object v;
            // Non-string values are turned into text with ToString, so a numeric field comes back
            // as its digits.
            return (m != null && m.TryGetValue(k, out v) && v != null) ? v.ToString() : null;
        }

        private static bool GetBool(Dictionary<string, object> m, string k)
        {
            object v;
            // Only a real JSON true counts. The string "true", a number or null all give false.
            return (m != null && m.TryGetValue(k, out v)) && v is bool && (bool)v;
        }

        private static int GetInt(Dictionary<string, object> m, string k, int def)
        {
            object v;
            int n;
            // The value is parsed from its text, so numeric strings are accepted. Fractional
            // values such as 3.5, or values outside int range, fall back to def.
            return (m != null && m.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out n)) ? n : def;
        }

        private static long GetLong(Dictionary<string, object> m, string k)
        {
            object v;
            long n;
            // A missing or unparsable value gives 0, which can't be told apart from a real 0.
            return (m != null && m.TryGetValue(k, out v) && v != null && long.TryParse(v.ToString(), out n)) ? n : 0L;
        }

        private static int[] GetIntArray(Dictionary<string, object> m, string k)
        {
            object v;
            // Returns null when the key is absent or not an array, and an empty array for an empty
            // JSON list. Non-integer entries are skipped.
            if (m == null || !m.TryGetValue(k, out v)) return null;
            var arr = v as object[];
            if (arr == null) return null;
            var outList = new List<int>(arr.Length);
            foreach (var o in arr)
            {
                int n;
                if (o != null && int.TryParse(o.ToString(), out n)) outList.Add(n);
            }
            return outList.ToArray();
        }
    }
}
