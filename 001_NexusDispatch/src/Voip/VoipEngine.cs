using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NexusDispatch.Cloud;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Voip
{
    /// <summary>
    /// VoIP radio orchestrator. Process-wide singleton that owns the single capture +
    /// playback + relay client stack.
    ///
    /// THREAD SAFETY: lifecycle methods (Start/Stop/SetTalking) gate through a single lock.
    /// Hot-path callbacks (capture frame, peer audio) never block and swallow their own errors.
    /// </summary>
    internal static class VoipEngine
    {
        private static readonly object _gate = new object();

        private static VoipClient      _client;
        private static VoipPlayback    _playback;
        private static VoipCapture     _capture;
        private static ushort          _seq;
        private static volatile bool   _started;
        private static volatile bool   _talking;
        // When the user keys up over a busy/recently-active channel, the transmission stays
        // LOCAL ONLY (stepped on — nobody else hears it). _talking stays accurate so
        // SetTalking(off) releasing the key is never swallowed. _outgoingSuppressed gates the
        // outbound stream; _sentTalkOn tracks whether a talk=on was actually sent so a
        // matching talk=off is only sent then (no orphan PTT-off for a suppressed burst).
        private static volatile bool   _outgoingSuppressed;
        private static bool            _sentTalkOn;
        // Last time we received audio from ANY peer.
        private static long            _lastPeerAudioTicks;
        private static long            _kickedUntilTicks;     // post-kick / suspension hold

        // Cache of the last-fetched lobby list so the MDT radio can read it cheaply without a
        // network round-trip. Refreshed every time OnLobbyList fires.
        private static volatile string _lobbyListJsonCache = "";
        private static long            _lobbyListFetchedTicks;

        private static double ChannelBusyWindowSeconds
        {
            // Applies only to KEY-UP (the single "is the channel already active?" question).
            // Configured through [Voip] TalkOverGuardMs.
            get { return ConfigHandler.TalkOverGuardMs / 1000.0; }
        }

        /// <summary>
        /// True when at least one remote peer is currently flagged as transmitting.
        /// </summary>
        public static bool AnyPeerTalking
        {
            get
            {
                lock (_talkingPeers) { return _talkingPeers.Count > 0; }
            }
        }

        // Discovery + kick events surfaced to the in-game Radio Lobby UI. Multiple
        // subscribers supported.
        public static event Action<VoipClient.WelcomeInfo>          LobbyStateChanged;
        public static event Action<List<VoipClient.LobbyListEntry>> LobbyListUpdated;
        public static event Action<string, string, string>          LobbyError;

        /// <summary>Subscribe / unsubscribe for kick notifications. Handler arg is (reason, bySlot, byCallsign).</summary>
        public static event Action<string, int, string>             Kicked;

        /// <summary>True if any peer audio packet arrived within the given window (cooldown semantics).</summary>
        public static bool PeerTalkedRecently(double seconds)
        {
            long ts = Interlocked.Read(ref _lastPeerAudioTicks);
            if (ts == 0) return false;
            return (DateTime.UtcNow.Ticks - ts) <= (long)(seconds * TimeSpan.TicksPerSecond);
        }

        // The 0-arg overload reads the lobby from the INI defaults; the 4-arg overload accepts
        // a desired lobby + password + mode ("create" or "join") + capacity.
        public static void Start() { Start(null, null, false, 0); }

        public static void Start(string desiredLobby, string desiredPassword, bool create, int desiredCapacity)
        {
            lock (_gate)
            {
                if (_started) return;
                if (!ConfigHandler.EnableVoip)
                {
                    Logging.Info("VoIP disabled (set [Voip] EnableVoip=true to use it)",
                                 "VoipEngine");
                    return;
                }
                // VoIP requires a signed-in activation token; without one VoIP simply stays off.
                if (!NexusAuth.HasToken)
                {
                    Logging.Info("VoIP: not activated — skipping (get a code at voice-activation.example)",
                                 "VoipEngine");
                    return;
                }
                // Honor the soft post-kick window
                long kickedUntil = Interlocked.Read(ref _kickedUntilTicks);
                // The hold covers 30 s after a kick and 5 min after a voip_suspended rejection.
                // Both values are written by the handlers in Init.
                if (DateTime.UtcNow.Ticks < kickedUntil)
                {
                    // The remaining time is truncated, so 29.9 s left is logged as 29s.
                    long secondsLeft = (long)TimeSpan.FromTicks(kickedUntil - DateTime.UtcNow.Ticks).TotalSeconds;
                    Logging.Info($"VoIP: post-kick hold ({secondsLeft}s) — try again shortly", "VoipEngine");
                    return;
                }
                // _started is set inside the lock, before Init runs on the thread pool, so a
                // second Start() during initialisation returns immediately instead of building a
                // second stack.
                _started = true;
                _pendingDesiredLobby    = desiredLobby;
                _pendingDesiredPassword = desiredPassword;
                _pendingDesiredCreate   = create;
                _pendingDesiredCapacity = desiredCapacity;
            }

            // Init runs off the caller's thread because it opens audio devices and constructs the
            // network client.
            Task.Run(() => Init());
        }

        // Start() stages the desired lobby + mode before Init() runs, then Init() forwards
        // them to VoipClient.SetDesiredLobby. The fields are cleared after consumption.
        private static string _pendingDesiredLobby;
        private static string _pendingDesiredPassword;
        private static bool   _pendingDesiredCreate;
        private static int    _pendingDesiredCapacity;

        private static void Init()
        {
            try
            {
                var pb = new VoipPlayback();
                pb.Start();
                pb.SetVolume(EffectiveVoipVolume());

                var cl = new VoipClient(
                    ConfigHandler.VoipServer,
                    NexusAuth.CurrentToken,
                    InstallId.Get(),
                    HardwareId.Value,
                    ConfigHandler.Callsign,
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0");
                // Forward the desired lobby + mode (if the 4-arg Start path was used).
                // Null pending = 0-arg Start path -> fall back to the INI default lobby.
                string effectiveLobby = _pendingDesiredLobby ?? ConfigHandler.VoipDefaultLobbyName;
                if (!string.IsNullOrWhiteSpace(effectiveLobby))
                {
                    bool isCreate = (_pendingDesiredLobby == null) ? true : _pendingDesiredCreate;
                    var lobbyNameRegex = new System.Text.RegularExpressions.Regex(@"^[\p{L}\p{N} _\-\.']{1,32}$");
                    var lobbyRegex = new System.Text.RegularExpressions.Regex(@"^Lobby-[0-9a-f]{6}$");
                    bool isValidCustom = lobbyNameRegex.IsMatch(effectiveLobby) && !lobbyRegex.IsMatch(effectiveLobby);
                    if (!isValidCustom)
                    {
                        Logging.Warning($"VoIP: ignoring invalid desired_lobby '{effectiveLobby}'", "VoipEngine");
                    }
                    else
                    {
                        // A capacity of zero or less means "unspecified" and is replaced by the
                        // INI default size.
                        int capacity = _pendingDesiredCapacity > 0 ? _pendingDesiredCapacity : ConfigHandler.VoipDefaultLobbySize;
                        cl.SetDesiredLobby(effectiveLobby, _pendingDesiredPassword, isCreate, capacity);
                    }
                }
                // The pending values are cleared even when the name was rejected, so a later
                // Start() never reuses a stale password or lobby.
                _pendingDesiredPassword = null;
                _pendingDesiredLobby    = null;
                _pendingDesiredCreate   = false;
                _pendingDesiredCapacity = 0;

                cl.OnAudio += (slot, seq, buf, off, len) =>
                {
                    // The timestamp is taken before playback, so even a frame that fails to play
                    // still marks the channel busy for the key-up guard.
                    Interlocked.Exchange(ref _lastPeerAudioTicks, DateTime.UtcNow.Ticks);
                    try { _playback?.Feed(slot, buf, off, len); } catch { }
                };
                cl.OnWelcome += (w) =>
                {
                    Logging.Info($"VoIP connected — lobby '{w.Lobby}' (cap {w.Capacity}{(w.IsPrivate ? " private" : "")}) slot {w.Slot}{(w.OwnerSlot == w.Slot ? " [HOST]" : "")}", "VoipEngine");
                    // Reset callsigns and per-seat mute/volume for every fresh welcome (initial
                    // join + rejoin). The server hands us the full current peer list, so the
                    // roster is rebuilt in this same pass.
                    ClearCallsignsAndApplyDefaults();
                    // The lobby is configured before callsigns are remembered, so the saved mute
                    // and volume that RememberCallsign applies land on a playback already sized
                    // for this lobby.
                    try { _playback?.ConfigureLobby(w.Capacity); } catch { }
                    if (w.Peers != null)
                    {
                        foreach (var p in w.Peers)
                            RememberCallsign(p.Slot, p.Callsign);
                    }
                    // Fired on BOTH Welcome (initial seat) AND LobbyUpdated (membership change).
                    LobbyStateChanged?.Invoke(w);
                };
                // lobby_updated — server-pushed membership refresh.
                cl.OnLobbyUpdated += (w) =>
                {
                    // Unlike the welcome, a membership update does not clear existing seats.
                    // Departures are handled by OnPeerLeave.
                    try { _playback?.ConfigureLobby(w.Capacity); } catch { }
                    if (w.Peers != null)
                    {
                        foreach (var p in w.Peers)
                            RememberCallsign(p.Slot, p.Callsign);
                    }
                    LobbyStateChanged?.Invoke(w);
                };
                cl.OnError += (code, ctx, detail) =>
                {
                    Logging.Warning($"VoIP error ({ctx}): {code} {detail}", "VoipEngine");
                    LobbyError?.Invoke(code, ctx, detail);
                    // Forward the structured code to the MDT so it can show the same error.
                    try
                    {
                        ExternalFunctions.MdtBridge.TryRaiseRadioLobbyError(code, ctx, detail);
                    }
                    catch (Exception ex) { Logging.Debug("Push LobbyError to MDT threw: " + ex.Message, "VoipEngine"); }
                };

                // Refresh the JSON cache that backs the MDT radio's Lobbies tab.
                cl.OnLobbyList += (list) =>
                {
                    try
                    {
                        _lobbyListJsonCache = BuildLobbyListJson(list);
                        Interlocked.Exchange(ref _lobbyListFetchedTicks, DateTime.UtcNow.Ticks);
                    }
                    catch (Exception ex) { Logging.Debug("BuildLobbyListJson threw: " + ex.Message, "VoipEngine"); }
                    LobbyListUpdated?.Invoke(list);
                };

                cl.OnKicked += (reason, bySlot, byCs) =>
                {
                    Logging.Warning($"VoIP kicked by {byCs}: {reason}", "VoipEngine");
                    // This write only arms the hold. The relay's own close event is what clears
                    // _started.
                    Interlocked.Exchange(ref _kickedUntilTicks, DateTime.UtcNow.AddSeconds(30).Ticks);
                    Kicked?.Invoke(reason, bySlot, byCs);
                };

                // Lobby moderation hooks.
                cl.OnModBan     += reason => VoipModeration.OnModBan(reason);
                cl.OnModUnban   += ()     => VoipModeration.OnModUnban();
                cl.OnModCapture += clipId => VoipModeration.OnModCapture(clipId);

                cl.OnRejected += (reason) =>
                {
                    if (string.Equals(reason, "voip_suspended", StringComparison.OrdinalIgnoreCase))
                    {
                        Logging.Warning(
                            "VoIP: your account is SUSPENDED from voice by an administrator — not "
                          + "connecting. Contact a EltaRen admin if you believe this is a mistake.",
                            "VoipEngine");
                        // Hold further starts for 5 minutes so we stop hammering the relay while suspended.
                        Interlocked.Exchange(ref _kickedUntilTicks, DateTime.UtcNow.AddMinutes(5).Ticks);
                    }
                    else
                    {
                        Logging.Warning($"VoIP rejected: {reason}", "VoipEngine");
                    }
                };
                cl.OnPeerJoin += (slot, cs) => { RememberCallsign(slot, cs); };
                cl.OnPeerTalk += (slot, cs, on) => {
                    if (!string.IsNullOrWhiteSpace(cs)) RememberCallsign(slot, cs);
                    // A talk flag is kept per seat, and AnyPeerTalking is simply whether this set
                    // is non-empty.
                    lock (_talkingPeers) { if (on) _talkingPeers.Add(slot); else _talkingPeers.Remove(slot); }
                };
                cl.OnPeerLeave += (slot) =>
                {
                    // Clear the stale callsign so a new joiner landing in this seat doesn't
                    // render under the previous occupant's name.
                    if (slot >= 0 && slot < _slotCallsign.Length)
                        Volatile.Write(ref _slotCallsign[slot], null);
                    // A departing peer's mute flag and volume must not carry over to whoever
                    // takes their seat next.
                    try
                    {
                        _playback?.SetPeerMute(slot, false);
                        _playback?.SetPeerVolume(slot, 1.0f);
                    }
                    catch { }
                    lock (_talkingPeers) { _talkingPeers.Remove(slot); }
                };
                cl.OnClosed += (reason) => {
                    // Connection dropped → drop all peer names. The next Welcome repopulates them.
                    ClearCallsignsAndApplyDefaults();
                    // A dropped connection clears the talking set, so a stale "peer talking" flag
                    // cannot keep future key-ups suppressed.
                    lock (_talkingPeers) _talkingPeers.Clear();
                    // Resetting _started lets a later Start() reconnect. The published client and
                    // playback are left in place until Stop() or the next successful Init.
                    lock (_gate) { _started = false; }
                };

                // Capture is built before the publish check but is not started. It is only started
                // on a key-down.
                var cap = new VoipCapture(OnCapturedFrame);

                // Stop() or OnClosed may have cleared _started while Init ran outside the lock. In
                // that case the freshly built playback and client are torn down here and never
                // published, so a late Init cannot revive a stopped engine.
                lock (_gate)
                {
                    if (!_started)
                    {
                        try { pb.Stop(); } catch { }
                        try { cl.Dispose(); } catch { }
                        return;
                    }
                    try { _capture?.Stop(); } catch { }
                    try { _capture?.Dispose(); } catch { }
                    try { _client?.Dispose(); } catch { }
                    try { _playback?.Stop(); } catch { }
                    _playback = pb;
                    _client   = cl;
                    _capture  = cap;
                }

                VoipModeration.Attach(SendTranscriptToRelay, SendClipToRelay);
                // Connecting happens only after the stack is published under _gate, so welcome and
                // audio callbacks always find _playback set.
                cl.ConnectAsync();
                Logging.Info("VoIP engine started", "VoipEngine");

                // Wire the MDT's RadioBridge to the VoipEngine's state + control surface.
                try
                {
                    ExternalFunctions.MdtBridge.Resolve();
                    if (ExternalFunctions.MdtBridge.IsRadioBridgeAvailable)
                    {
                        ExternalFunctions.MdtBridge.TryRegisterRadioRosterProvider(GetRosterJson);
                        ExternalFunctions.MdtBridge.TryRegisterRadioMuteHandler(OnMdtMuteRequest);
                        ExternalFunctions.MdtBridge.TryRegisterRadioVolumeHandler(OnMdtVolumeRequest);
                        ExternalFunctions.MdtBridge.TryRegisterRadioLobbyListProvider(GetLobbyListJson);
                        ExternalFunctions.MdtBridge.TryRegisterRadioCreateLobbyHandler(OnMdtCreateLobby);
                        ExternalFunctions.MdtBridge.TryRegisterRadioJoinLobbyHandler(OnMdtJoinLobby);
                        ExternalFunctions.MdtBridge.TryRegisterRadioLeaveLobbyHandler(OnMdtLeaveLobby);
                        ExternalFunctions.MdtBridge.TryRegisterRadioRequestLobbyListHandler(OnMdtRequestLobbyList);
                        // Owner-control handler registrations (Kick / Modify / Transfer / Delete).
                        ExternalFunctions.MdtBridge.TryRegisterRadioKickPeerHandler(OnMdtKickPeer);
                        ExternalFunctions.MdtBridge.TryRegisterRadioCreateLobbyModHandler(OnMdtCreateLobbyMod);
                        ExternalFunctions.MdtBridge.TryRegisterRadioRenameLobbyHandler(OnMdtRenameLobby);
                        ExternalFunctions.MdtBridge.TryRegisterRadioSetLobbyPasswordHandler(OnMdtSetLobbyPassword);
                        ExternalFunctions.MdtBridge.TryRegisterRadioTransferOwnerHandler(OnMdtTransferOwner);
                        ExternalFunctions.MdtBridge.TryRegisterRadioDeleteLobbyHandler(OnMdtDeleteLobby);
                        Logging.Info("MDT RadioBridge wired — Units app RADIO panel active + Radio app lobby API ready (incl. M9.4/M9.6 owner controls)", "VoipEngine");
                    }
                }
                catch (Exception rearEx)
                {
                    // Soft-fail — Radio inside MDT just stays unavailable on this install
                    Logging.Debug("MDT RadioBridge wire failed: " + rearEx.Message, "VoipEngine");
                }
            }
            catch (Exception ex)
            {
                Logging.Warning($"VoIP init failed: {ex.Message}", "VoipEngine");
                // Any failure during setup falls through to a full Stop(), so a half-built stack
                // is not left published.
                Stop();
            }
        }

        /// <summary>Push-to-talk edge. <paramref name="on"/>=true on key-down, false on release.</summary>
        public static void SetTalking(bool on)
        {
            VoipCapture capturedCapture;
            VoipClient  client;
            VoipPlayback playback;
            bool sendingAsTalk, sendingAsNotTalk;

            lock (_gate)
            {
                capturedCapture = _capture;
                client = _client;
                playback = _playback;
                // With no capture stack, both key-down and release are ignored, and _talking is
                // left unchanged.
                if (capturedCapture == null) return;
                // The busy-channel check decides whether the transmission is relayed, never
                // whether keying happens. PTT release is always honoured.
                if (on == _talking) return;
                _talking = on;
                if (on)
                {
                    // Keyed up while the channel was already active (a peer talking, or
                    // traffic within the guard window) ⇒ stepped on — local-only.
                    bool busy = AnyPeerTalking || PeerTalkedRecently(ChannelBusyWindowSeconds);
                    // Busy means a peer is flagged as talking now, or any peer audio arrived
                    // within TalkOverGuardMs. With TalkOverGuardMs=750, audio received 0.5 s ago
                    // still counts as busy, and audio received 0.8 s ago does not.
                    _outgoingSuppressed = busy;
                    // talk=on is sent only for an unsuppressed key-up. The release path reads this
                    // flag, so a suppressed burst never produces a talk=off.
                    _sentTalkOn = !_outgoingSuppressed;
                }
                else
                {
                    _outgoingSuppressed = false;
                }
                // sendingAsTalk carries the suppressed flag and sendingAsNotTalk carries the
                // talk=on flag, both copied under _gate so the I/O below acts on one consistent
                // decision even if another key edge lands meanwhile.
                sendingAsTalk    = _outgoingSuppressed;
                sendingAsNotTalk = _sentTalkOn;
            }

            try
            {
                if (on)
                {
                    // Mute received audio while we hold push-to-talk.
                    playback?.SetReceiveMuted(true);
                    capturedCapture.Start(ConfigHandler.MicDevice);
                    // Only send talk=on if our key-down had nobody else transmitting.
                    if (sendingAsNotTalk && !VoipModeration.Banned) client?.SendTalkAsync(true);
                    if (sendingAsTalk)
                    {
                        // Keyed up into an active channel — transmit locally only.
                        Logging.Info("VoIP: keyed up into a busy channel — transmitting locally only (stepped on, not relayed)", "VoipEngine");
                    }
                }
                else
                {
                    // Capture is stopped before received audio is unmuted and before talk=off is
                    // sent, so no further frames are captured after the relay is told we released.
                    capturedCapture.Stop();
                    playback?.SetReceiveMuted(false);
                    // Only send talk=off if our key-down had sent talk=on;
                    // never send an orphan PTT-off for a suppressed (local-only) burst.
                    if (sendingAsNotTalk) client?.SendTalkAsync(false);
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("VoIP SetTalking failed: " + ex.Message, "VoipEngine");
            }
        }

        private static void OnCapturedFrame(byte[] opus, byte quality)
        {
            // Banned users send nothing.
            if (VoipModeration.Banned) return;

            // Channel-busy outgoing suppression: the user keyed up on a busy channel, so the
            // frame is dropped and nothing is sent to the relay.
            if (_outgoingSuppressed) return;

            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            // The sequence is a ushort and wraps from 65535 to 0. It is shared by every
            // transmission rather than reset per key-up.
            var seq = _seq++;
            try { cl.SendAudioAsync(seq, quality, opus, opus.Length); } catch { }

            // Moderation receives only frames that were actually offered to the relay, because
            // banned and suppressed frames return earlier.
            try { NexusDispatch.Voip.VoipModeration.FeedOutgoing(opus, quality, DateTime.UtcNow.Ticks); } catch { }
        }

        /// <summary>0..1 effective voice volume (Master × VoIP, each clamped).</summary>
        private static float EffectiveVoipVolume()
        {
            float master = ConfigHandler.MasterVolume;
            float voip   = ConfigHandler.VoipVolume;
            // Each factor is clamped to 0..1 before multiplying. For example, master 1.5 and voip
            // 0.6 gives 1.0 × 0.6 = 0.6.
            float m = master < 0f ? 0f : (master > 1f ? 1f : master);
            float v = voip   < 0f ? 0f : (voip   > 1f ? 1f : voip);
            return m * v;
        }

        /// <summary>Apply the latest Master/VoIP volume to the playback bus right now.</summary>
        public static void RefreshVolume()
        {
            VoipPlayback pb;
            lock (_gate) { pb = _playback; }
            try { pb?.SetVolume(EffectiveVoipVolume()); } catch { }
        }

        // ------------- Snapshot for UI consumers -------------

        /// <summary>Roster of all occupied seats with their volume, mute and talking state.
        /// Empty when playback isn't running.</summary>
        public static List<PeerInfo> Snapshot()
        {
            var list = new List<PeerInfo>(VoipProtocol.MaxLobbyCapacity);
            VoipPlayback pb;
            lock (_gate) { pb = _playback; }
            if (pb == null) return list;
            for (int i = 0; i < _slotCallsign.Length; i++)
            {
                string cs = Volatile.Read(ref _slotCallsign[i]);
                // Empty seats are skipped, so the roster lists only occupied slots, in ascending
                // seat order.
                if (string.IsNullOrWhiteSpace(cs)) continue;
                bool talkingHere;
                lock (_talkingPeers) { talkingHere = _talkingPeers.Contains(i); }
                list.Add(new PeerInfo
                {
                    Slot = i,
                    Callsign = cs,
                    Volume = pb.GetPeerVolume(i),
                    Muted = pb.GetPeerMuted(i),
                    Talking = talkingHere,
                });
            }
            return list;
        }

        public struct PeerInfo
        {
            public int    Slot;
            public string Callsign;
            public float  Volume;
            public bool   Muted;
            public bool   Talking;
        }

        /// <summary>
        /// The value is -1 when no client exists.
        /// </summary>
        public static int MySlot { get { lock (_gate) { return _client?.Slot ?? -1; } } }
        /// <summary>True if this unit is currently transmitting via voice radio (PTT held).</summary>
        public static bool IsTransmitting => _talking;

        public static void SetPeerMute(int slot, bool muted)
        {
            VoipPlayback pb;
            lock (_gate) { pb = _playback; }
            if (pb == null) return;
            pb.SetPeerMute(slot, muted);
            // Persist by CALLSIGN (not slot) so the next session's auto-assigned slot
            // doesn't inherit someone else's mute state.
            string cs = SlotCallsignSnapshot(slot);
            if (!string.IsNullOrWhiteSpace(cs)) VoipPeersStore.Set(cs, muted, pb.GetPeerVolume(slot));
        }

        public static void SetPeerVolume(int slot, float v)
        {
            VoipPlayback pb;
            lock (_gate) { pb = _playback; }
            if (pb == null) return;
            pb.SetPeerVolume(slot, v);
            string cs = SlotCallsignSnapshot(slot);
            // The volume is stored as read back from playback rather than as passed in, so the
            // persisted value matches whatever playback actually accepted.
            if (!string.IsNullOrWhiteSpace(cs)) VoipPeersStore.Set(cs, pb.GetPeerMuted(slot), pb.GetPeerVolume(slot));
        }

        /// <summary>Lock-free read of the callsign for a seat; null when out of range.</summary>
        private static string SlotCallsignSnapshot(int slot)
        {
            if (slot < 0 || slot >= _slotCallsign.Length) return null;
            return Volatile.Read(ref _slotCallsign[slot]);
        }

        /// <summary>Stash the callsign for a seat so the MDT roster can show it as soon as the
        /// peer connects, and apply any saved per-callsign mute/volume state. No-op when the
        /// seat already holds the same callsign.</summary>
        private static void RememberCallsign(int slot, string callsign)
        {
            if (slot < 0 || slot >= _slotCallsign.Length) return;
            if (string.IsNullOrWhiteSpace(callsign)) return;
            // The equality check is ordinal and case-sensitive. A repeat announcement of the same
            // callsign therefore does not reapply saved prefs over a change the user made this
            // session.
            if (Volatile.Read(ref _slotCallsign[slot]) == callsign) return;
            Volatile.Write(ref _slotCallsign[slot], callsign);
            // Apply saved prefs (if any).
            try
            {
                var pref = VoipPeersStore.Get(callsign);
                _playback?.SetPeerMute(slot, pref.Muted);
                _playback?.SetPeerVolume(slot, pref.Volume);
                // Only non-default preferences are logged. Volume is compared against 0.999 rather
                // than 1.0 to tolerate float round-off in the stored value.
                if (pref.Muted || pref.Volume < 0.999f)
                    Logging.Info($"applied saved prefs for '{callsign}' on slot {slot}: muted={pref.Muted} vol={pref.Volume:0.00}", "VoipEngine");
            }
            catch (Exception ex)
            {
                Logging.Debug("apply peer prefs failed: " + ex.Message, "VoipEngine");
            }
        }

        /// <summary>Reverse lookup — find the seat a user with a given callsign is in.
        /// Compared case-insensitively; -1 when not found.</summary>
        private static int FindSlotForCallsign(string callsign)
        {
            if (string.IsNullOrWhiteSpace(callsign)) return -1;
            for (int i = 0; i < _slotCallsign.Length; i++)
            {
                var v = Volatile.Read(ref _slotCallsign[i]);
                // The lookup is case-insensitive, unlike the case-sensitive equality check in
                // RememberCallsign. The first matching seat wins.
                if (string.Equals(v, callsign, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>Compose the JSON payload the MDT panel polls. Always callable even
        /// when no VoIP engine is active — returns the inactive shape so the panel can show
        /// the right disabled state.</summary>
        private static string GetRosterJson()
        {
            // The snapshot is taken before _gate is entered, so the peers list and the lobby
            // metadata can come from slightly different moments.
            var peers = Snapshot();
            string lobby, lobbyId;
            int capacity;
            bool isPrivate;
            int mySlotOv, ownerSlotOv;
            bool serverSupportsV2;
            bool moderation;
            lock (_gate)
            {
                // Read all lobby metadata from the same client reference under _gate so the
                // snapshot is self-consistent.
                var vc = _client;
                lobby     = vc?.Lobby     ?? "";
                lobbyId   = vc?.LobbyId   ?? "";
                // These fallbacks (capacity 10, moderation true, slots -1) give the MDT the
                // inactive shape when there is no client.
                capacity  = vc?.Capacity  ?? 10;
                isPrivate = vc?.IsPrivate ?? false;
                mySlotOv  = vc?.Slot      ?? -1;
                ownerSlotOv = vc?.OwnerSlot ?? -1;
                serverSupportsV2 = vc?.ServerSupportsV2 ?? false;
                moderation       = vc?.Moderation ?? true;
            }
            string ownerCallsign;
            if (ownerSlotOv < 0 || ownerSlotOv >= _slotCallsign.Length)
                ownerCallsign = "";
            else
                ownerCallsign = Volatile.Read(ref _slotCallsign[ownerSlotOv]) ?? "";
            var sb = new StringBuilder(256 + peers.Count * 96);
            sb.Append('{');
            sb.Append("\"lobby\":\"").Append(JsonEscape(lobby)).Append('"');
            sb.Append(",\"lobbyId\":\"").Append(JsonEscape(lobbyId)).Append('"');
            sb.Append(",\"capacity\":").Append(capacity);
            sb.Append(",\"isPrivate\":").Append(isPrivate ? "true" : "false");
            sb.Append(",\"mySlot\":").Append(mySlotOv);
            sb.Append(",\"ownerSlot\":").Append(ownerSlotOv);
            sb.Append(",\"ownerCallsign\":\"").Append(JsonEscape(ownerCallsign)).Append('"');
            // Ownership requires a real owner seat. Two -1 values never count as owning.
            sb.Append(",\"iAmOwner\":").Append((ownerSlotOv >= 0 && ownerSlotOv == mySlotOv) ? "true" : "false");
            sb.Append(",\"serverSupportsV2\":").Append(serverSupportsV2 ? "true" : "false");
            sb.Append(",\"moderation\":").Append(moderation ? "true" : "false");
            sb.Append(",\"ownerControls\":true");
            sb.Append(",\"peers\":[");
            for (int i = 0; i < peers.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var p = peers[i];
                bool isOwnerEntry = (ownerSlotOv >= 0 && p.Slot == ownerSlotOv);
                sb.Append("{\"callsign\":\"").Append(JsonEscape(p.Callsign)).Append("\",");
                sb.Append("\"slot\":").Append(p.Slot).Append(",");
                sb.Append("\"muted\":").Append(p.Muted ? "true" : "false").Append(",");
                // Invariant culture keeps the decimal point a dot on every locale. A volume of
                // 0.75 is written as 0.75, and 1 is written as 1.0.
                sb.Append("\"volume\":").Append(p.Volume.ToString("0.0####", CultureInfo.InvariantCulture)).Append(",");
                sb.Append("\"talking\":").Append(p.Talking ? "true" : "false").Append(",");
                sb.Append("\"isOwner\":").Append(isOwnerEntry ? "true" : "false");
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Serve the cached lobby list as JSON. Returns "" if no fetch has landed
        /// yet. Never blocks on a network round-trip.</summary>
        private static string GetLobbyListJson()
        {
            // The cache is reset to "" by Stop(), and a build failure leaves the previous list in
            // place.
            return _lobbyListJsonCache ?? "";
        }

        /// <summary>Serialise a lobby list into the JSON shape the MDT radio's Lobbies tab reads.</summary>
        private static string BuildLobbyListJson(List<VoipClient.LobbyListEntry> list)
        {
            var sb = new StringBuilder(64 + (list?.Count ?? 0) * 96);
            sb.Append("{\"lobbies\":[");
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var e = list[i];
                    sb.Append("{\"name\":\"").Append(JsonEscape(e.Name)).Append("\",");
                    sb.Append("\"lobbyId\":\"").Append(JsonEscape(e.LobbyId)).Append("\",");
                    sb.Append("\"capacity\":").Append(e.Capacity).Append(",");
                    sb.Append("\"occupancy\":").Append(e.Occupancy).Append(",");
                    sb.Append("\"isPrivate\":").Append(e.IsPrivate ? "true" : "false").Append(",");
                    sb.Append("\"ownerCallsign\":\"").Append(JsonEscape(e.OwnerCallsign ?? "")).Append('"');
                    sb.Append('}');
                }
            }
            // Each list is stamped with the time it was serialised, so the MDT can see how old the
            // cached list is.
            sb.Append("],\"stale\":false,\"fetchedAtUtc\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\"}");
            return sb.ToString();
        }

        /// <summary>Create-lobby handler — forwards the (name, capacity, password) tuple from
        /// the MDT to CreateLobby with moderation on.</summary>
        private static void OnMdtCreateLobby(string name, int capacity, string password)
        {
            CreateLobby(name, capacity, password, moderation: true);
        }

        private static void OnMdtJoinLobby(string name, string password)
        {
            JoinLobby(name, password);
        }

        private static void OnMdtLeaveLobby()
        {
            LeaveLobby();
        }

        private static void OnMdtRequestLobbyList()
        {
            RequestLobbyList();
        }

        // Owner-control handler shims wiring the MDT's endpoints to the same methods the
        // in-game radio uses.
        private static void OnMdtKickPeer(int slot, string reason)
        {
            KickPeer(slot, reason);
        }

        private static void OnMdtCreateLobbyMod(string name, int capacity, string password, bool moderation)
        {
            CreateLobby(name, capacity, password, moderation);
        }

        private static void OnMdtRenameLobby(string name)
        {
            RenameLobby(name);
        }

        private static void OnMdtSetLobbyPassword(string password)
        {
            SetLobbyPassword(password);
        }

        private static void OnMdtTransferOwner(int targetSlot)
        {
            TransferOwner(targetSlot);
        }

        private static void OnMdtDeleteLobby()
        {
            DeleteLobby();
        }

        /// <summary>Per-seat mute/volume overrides from the MDT. The MDT posts a callsign (not a
        /// slot number); we resolve to the current slot here, and if the peer has left we
        /// no-op.</summary>
        private static void OnMdtMuteRequest(string callsign, bool muted)
        {
            int slot = FindSlotForCallsign(callsign);
            if (slot < 0)
            {
                Logging.Debug($"MDT mute for unknown callsign '{callsign}' — ignored", "VoipEngine");
                return;
            }
            SetPeerMute(slot, muted);
        }

        private static void OnMdtVolumeRequest(string callsign, float volume)
        {
            int slot = FindSlotForCallsign(callsign);
            if (slot < 0)
            {
                Logging.Debug($"MDT volume for unknown callsign '{callsign}' — ignored", "VoipEngine");
                return;
            }
            SetPeerVolume(slot, volume);
        }

        /// <summary>Minimal JSON string escape for the small set of fields we serialise.
        /// Escapes quotes + backslashes, newline/CR/tab, and other control chars as \uXXXX.</summary>
        private static string JsonEscape(string s)
        {
            // Both null and empty input produce "", so callers never emit the word null into the
            // JSON.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 4);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Current lobby name ("" when not connected).</summary>
        public static string CurrentLobbyName { get { lock (_gate) { return _client?.Lobby ?? ""; } } }

        /// <summary>Server-assigned lobby ID ("" when not connected).</summary>
        public static string CurrentLobbyId   { get { lock (_gate) { return _client?.LobbyId ?? ""; } } }

        /// <summary>True when the user is in a connected VoIP lobby.</summary>
        public static bool IsConnected { get { lock (_gate) { return _client?.IsConnected ?? false; } } }

        /// <summary>The user's assigned voice slot in the current lobby (0-based; -1 if not in
        /// a lobby).</summary>
        public static int LocalSlot { get { lock (_gate) { return _client?.Slot ?? -1; } } }

        /// <summary>True when there is no client or the lobby has no owner seat.</summary>
        public static bool IsAutoAssigned
        {
            // With no client, this reports true, the same as a lobby that has no owner seat.
            get { lock (_gate) { var c = _client; return c == null || c.OwnerSlot < 0; } }
        }

        /// <summary>Capacity of the currently-joined lobby (10 when not connected).</summary>
        public static int CurrentLobbyCapacity { get { lock (_gate) { return _client?.Capacity ?? 10; } } }

        /// <summary>Whether the currently-joined lobby is password-protected.</summary>
        public static bool CurrentLobbyIsPrivate { get { lock (_gate) { return _client?.IsPrivate ?? false; } } }

        /// <summary>True when the local user is the owner of their current lobby
        /// (ownerSlot == mySlot). The relay remains the real gate for owner actions.</summary>
        public static bool IAmOwner
        {
            get { lock (_gate) { var c = _client; return c != null && c.OwnerSlot >= 0 && c.OwnerSlot == c.Slot; } }
        }

        /// <summary>Whether the connected relay advertised v2 capabilities on welcome.</summary>
        public static bool ServerSupportsV2
        {
            get { lock (_gate) { return _client?.ServerSupportsV2 ?? false; } }
        }

        /// <summary>Whether the current lobby is moderated. Defaults to TRUE when not connected.</summary>
        public static bool ModerationActive
        {
            get { lock (_gate) { return _client?.Moderation ?? true; } }
        }

        /// <summary>Submit a transcribed speech segment for moderation. Only forwarded when
        /// connected to a moderated lobby; otherwise a no-op.</summary>
        public static void SubmitOutgoingTranscript(string transcript)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(transcript)) return;
                // Transcripts are dropped when disconnected or in an unmoderated lobby, so nothing
                // is queued for a later connection.
                if (!IsConnected || !ModerationActive) return;
                NexusDispatch.Voip.VoipModeration.SubmitTranscript(transcript);
            }
            catch (Exception ex) { Logging.Debug("SubmitOutgoingTranscript failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>VoipModeration.Attach callback: forwards a transcript frame to the active
        /// VoipClient. Null client → no-op.</summary>
        private static Task SendTranscriptToRelay(string text, long seq, long tsTicks)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            // A missing client yields a completed task, so moderation can always await the result.
            if (cl == null) return Task.CompletedTask;
            try { return cl.SendVoiceTranscriptAsync(text, seq, tsTicks); }
            catch (Exception ex) { Logging.Debug("voice_transcript send failed: " + ex.Message, "VoipEngine"); return Task.CompletedTask; }
        }

        /// <summary>VoipModeration.Attach callback: forwards a set of buffered frames as a
        /// clip upload.</summary>
        private static Task SendClipToRelay(string clipId, VoipModeration.FrameSnapshot[] frames)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return Task.CompletedTask;
            try { return cl.SendClipAsync(clipId, frames); }
            catch (Exception ex) { Logging.Debug("clip_upload send failed: " + ex.Message, "VoipEngine"); return Task.CompletedTask; }
        }

        /// <summary>Refresh the cached lobby list from the relay. Asynchronous — the response
        /// arrives via the LobbyListUpdated event. No-op if the VoIP client isn't started.</summary>
        public static void RequestLobbyList()
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendListLobbiesAsync(); }
            catch (Exception ex) { Logging.Debug("list_lobbies send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Forward a create-lobby request to VoipClient.SendCreateLobbyAsync.</summary>
        public static void CreateLobby(string name, int capacity, string password, bool moderation = true)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendCreateLobbyAsync(name, capacity, password, moderation); }
            catch (Exception ex) { Logging.Debug("create_lobby send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Forward a join-lobby request.</summary>
        public static void JoinLobby(string name, string password)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendJoinLobbyAsync(name, password); }
            catch (Exception ex) { Logging.Debug("join_lobby send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Leave the currently-joined lobby without disconnecting.</summary>
        public static void LeaveLobby()
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendLeaveLobbyAsync(); }
            catch (Exception ex) { Logging.Debug("leave_lobby send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Owner-controlled kick of a peer slot; forwards to VoipClient.SendKickPeerAsync.</summary>
        public static void KickPeer(int slot, string reason)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendKickPeerAsync(slot, reason); }
            catch (Exception ex) { Logging.Debug("kick_peer send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Owner-controlled rename; forwards to VoipClient.SendRenameLobbyAsync.</summary>
        public static void RenameLobby(string name)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendRenameLobbyAsync(name); }
            catch (Exception ex) { Logging.Debug("rename_lobby send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Owner-controlled password change; forwards to
        /// VoipClient.SendSetLobbyPasswordAsync.</summary>
        public static void SetLobbyPassword(string password)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendSetLobbyPasswordAsync(password); }
            catch (Exception ex) { Logging.Debug("set_lobby_password send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Owner-controlled transfer to a target slot; forwards to
        /// VoipClient.SendTransferOwnerAsync.</summary>
        public static void TransferOwner(int targetSlot)
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendTransferOwnerAsync(targetSlot); }
            catch (Exception ex) { Logging.Debug("transfer_owner send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Owner-controlled delete; forwards to VoipClient.SendDeleteLobbyAsync.</summary>
        public static void DeleteLobby()
        {
            VoipClient cl;
            lock (_gate) { cl = _client; }
            if (cl == null) return;
            try { cl.SendDeleteLobbyAsync(); }
            catch (Exception ex) { Logging.Debug("delete_lobby send failed: " + ex.Message, "VoipEngine"); }
        }

        /// <summary>Clear per-slot callsigns + per-slot mute/volume on disconnect / lobby
        /// change so a new joiner landing in the same seat doesn't inherit the previous
        /// occupant's name or a stale mute override.</summary>
        private static void ClearCallsignsAndApplyDefaults()
        {
            for (int i = 0; i < _slotCallsign.Length; i++) Volatile.Write(ref _slotCallsign[i], null);
            // _playback is read without _gate. A null result just skips the mute and volume reset
            // while still clearing the names.
            var pb = _playback;
            if (pb == null) return;
            // 15 matches the size of _slotCallsign, so every seat gets its mute and volume reset.
            const int MaxSlotsToClear = VoipProtocol.MaxLobbyCapacity;
            for (int i = 0; i < MaxSlotsToClear; i++)
            {
                try { pb.SetPeerMute(i, false); pb.SetPeerVolume(i, 1.0f); }
                catch { }
            }
        }

        public static void Stop()
        {
            // Clear the RadioBridge providers before disposing so an in-flight MDT refresh
            // won't read partially-disposed state.
            try
            {
                // Providers are unregistered before disposal, so an MDT poll arriving during
                // teardown gets no handler rather than half-disposed objects.
                if (ExternalFunctions.MdtBridge.IsRadioBridgeAvailable)
                {
                    ExternalFunctions.MdtBridge.TryRegisterRadioRosterProvider(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioMuteHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioVolumeHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioLobbyListProvider(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioCreateLobbyHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioJoinLobbyHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioLeaveLobbyHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioRequestLobbyListHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioKickPeerHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioCreateLobbyModHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioRenameLobbyHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioSetLobbyPasswordHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioTransferOwnerHandler(null);
                    ExternalFunctions.MdtBridge.TryRegisterRadioDeleteLobbyHandler(null);
                }
                _lobbyListJsonCache = "";
            }
            catch { /* swallowed — MDT bridge may not be wired */ }

            // Clear the VoIP moderation hook before the shared _gate block.
            try { NexusDispatch.Voip.VoipModeration.Detach(); }
            catch { /* swallowed — moderation may not be wired */ }
            lock (_gate)
            {
                // All transmit flags are reset together, so the next key-down after a restart
                // starts from a released, unsuppressed state.
                _started = false;
                _talking = false;
                _outgoingSuppressed = false;
                _sentTalkOn = false;
                // Capture is stopped and disposed first so no frame reaches the client while it is
                // closing. Playback stops last.
                try { _capture?.Stop(); } catch { }
                try { _capture?.Dispose(); } catch { }
                try { _client?.CloseAsync(); } catch { }
                try { _client?.Dispose(); } catch { }
                try { _playback?.Stop(); } catch { }
                _capture = null;
                _client = null;
                _playback = null;
            }
            // Clear the currently-talking peer set so nothing reads a stale state.
            lock (_talkingPeers) _talkingPeers.Clear();
        }

        // Per-slot callsign cache (15 seats) and the set of slots currently transmitting.
        // _talkingPeers is guarded by its own lock because OnPeerTalk runs on the client's
        // receive thread while Snapshot() runs elsewhere.
        private static readonly string[] _slotCallsign = new string[VoipProtocol.MaxLobbyCapacity];
        private static readonly HashSet<int> _talkingPeers = new HashSet<int>();
    }
}
