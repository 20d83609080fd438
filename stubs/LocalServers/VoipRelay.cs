// Stand-in for the VoIP relay NexusDispatch's VoipClient connects to (ws://127.0.0.1:18082/). WebSocket (RFC 6455) on a
// TcpListener. Text frames are JSON: hello -> server_hello + welcome into the desired lobby (created with desired_create)
// or an auto lobby "Lobby-xxxxxx"; talk -> peer_talk to the others; lobby controls (list/create/join/leave/kick/rename/
// set_lobby_password/transfer_owner/delete) answered with lobby_list/welcome/lobby_updated/kicked/error; ping -> pong;
// voice_transcript is logged. Binary 0x01 [seq lo, seq hi, quality, opus] from a member goes to every other member of its
// lobby as [0x01, slot, seq lo, seq hi, quality, opus] (counted on the next talk line); 0x04 clips are logged. Tokens are not checked (the stand-in has no accounts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class VoipRelay
{
    sealed class Lobby
    {
        public string Name, Id, Password = "";
        public int Capacity = 10, OwnerSlot = -1;
        public bool Auto, Moderation = true;
        public readonly Conn[] Seats = new Conn[15];
        public IEnumerable<Conn> Members => Seats.Where(c => c != null);
    }

    sealed class Conn
    {
        public Stream Stream;
        public string Callsign = "";
        public Lobby Lobby;
        public int Slot = -1;
        public bool Hello;
        public int Frames;
        public void Send(byte opcode, byte[] data)
        {
            var head = new List<byte> { (byte)(0x80 | opcode) };
            if (data.Length < 126) head.Add((byte)data.Length);
            else if (data.Length < 65536) head.AddRange(new byte[] { 126, (byte)(data.Length >> 8), (byte)data.Length });
            else { head.Add(127); head.AddRange(BitConverter.GetBytes((long)data.Length).Reverse()); }
            try { lock (this) { Stream.Write(head.ToArray(), 0, head.Count); Stream.Write(data, 0, data.Length); } } catch { }
        }
        public void Send(Dictionary<string, object> msg) => Send(1, Encoding.UTF8.GetBytes(Program.Json.Serialize(msg)));
        public void Close() { Send(8, new byte[0]); try { Stream.Close(); } catch { } }
    }

    static readonly object Gate = new object();
    static readonly List<Lobby> Lobbies = new List<Lobby>();
    static readonly Random Rng = new Random();

    internal static void Start(int port)
    {
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        new Thread(() => { while (true) { var c = l.AcceptTcpClient(); new Thread(() => Run(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    static Dictionary<string, object> M(string type, params object[] kv)
    {
        var d = new Dictionary<string, object> { ["type"] = type };
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    #region WebSocket
    static void Run(TcpClient client)
    {
        var conn = new Conn { Stream = client.GetStream() };
        try
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) { int b = conn.Stream.ReadByte(); if (b < 0) return; head.Append((char)b); }
            var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
            string reply = !key.Success ? "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n" : "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                + Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))) + "\r\n\r\n";
            conn.Stream.Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
            if (!key.Success) return;
            Program.Log("18082 connect");
            var message = new MemoryStream();
            byte kind = 0;
            while (true)
            {
                byte[] h = Read(conn.Stream, 2);
                long len = h[1] & 0x7F;
                if (len == 126) { var x = Read(conn.Stream, 2); len = x[0] << 8 | x[1]; }
                else if (len == 127) len = BitConverter.ToInt64(Read(conn.Stream, 8).Reverse().ToArray(), 0);
                byte[] mask = (h[1] & 0x80) != 0 ? Read(conn.Stream, 4) : null;
                byte[] data = Read(conn.Stream, (int)len);
                if (mask != null) for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                int op = h[0] & 0x0F;
                if (op == 8) break;
                if (op == 9) { conn.Send(10, data); continue; }
                if (op != 0 && op != 1 && op != 2) continue;
                if (op != 0) { kind = (byte)op; message.SetLength(0); }
                message.Write(data, 0, data.Length);
                if ((h[0] & 0x80) == 0) continue;
                try
                {
                    if (kind == 1) OnText(conn, Encoding.UTF8.GetString(message.ToArray()));
                    else OnBinary(conn, message.ToArray());
                }
                catch (Exception e) { conn.Send(M("error", "code", "bad_request", "context", "", "detail", e.Message)); }
            }
        }
        catch (Exception e) { if (!(e is IOException || e is ObjectDisposedException)) Program.Log("18082 dropped " + conn.Callsign + ": " + e.Message); }
        finally
        {
            lock (Gate) Leave(conn);
            conn.Close();
            client.Close();
            Program.Log("18082 disconnect " + conn.Callsign);
        }
    }

    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0, r; got < n; got += r) if ((r = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
        return b;
    }
    #endregion

    #region Relay
    static void OnBinary(Conn c, byte[] data)
    {
        if (data.Length < 4 || data[0] != 0x01) { Program.Log("18082 binary " + data.Length + "B (not audio) from " + c.Callsign); return; }
        c.Frames++;
        var down = new byte[data.Length + 1];
        down[0] = 0x01;
        Buffer.BlockCopy(data, 1, down, 2, data.Length - 1);
        Conn[] others;
        lock (Gate) { if (c.Lobby == null) return; down[1] = (byte)c.Slot; others = c.Lobby.Members.Where(o => o != c).ToArray(); }
        foreach (var o in others) o.Send(2, down);
    }

    static void OnText(Conn c, string text)
    {
        var m = Program.Json.DeserializeObject(text) as Dictionary<string, object>;
        string type = m.Str("type") ?? "";
        Program.Log("18082 " + type + " from " + (c.Hello ? c.Callsign : m.Str("callsign") ?? "?") + (type == "talk" && c.Frames > 0 ? " (" + c.Frames + " audio frames relayed)" : ""));
        if (type == "talk") c.Frames = 0;
        int Int(string k, int def) => m.TryGetValue(k, out var v) && v != null && int.TryParse(v.ToString(), out var n) ? n : def;
        void Error(string code, string detail) => c.Send(M("error", "code", code, "context", type, "detail", detail));
        if (type == "ping") { c.Send(M("pong", "t", m.TryGetValue("t", out var t) ? t : 0)); return; }
        if (!c.Hello && type != "hello") { Error("bad_request", "hello first"); return; }
        lock (Gate)
        {
            var lobby = c.Lobby;
            bool owner = lobby != null && lobby.OwnerSlot == c.Slot;
            string ownerOnly = owner ? null : lobby == null ? "not in a lobby" : "only the lobby owner can do this";
            switch (type)
            {
                case "hello":
                    if (Int("v", 0) != 2) { c.Send(M("reject", "reason", "unsupported_version")); c.Close(); return; }
                    c.Hello = true;
                    c.Callsign = m.Str("callsign") ?? "";
                    c.Send(M("server_hello", "versions", new[] { 2 }, "max_capacity", 15));
                    string want = m.Str("desired_lobby");
                    string err = want == null ? null : m.TryGetValue("desired_create", out var dc) && dc is bool b && b && Find(want) == null
                        ? Create(c, want, Int("desired_capacity", 10), m.Str("desired_password"), true) : Join(c, want, m.Str("desired_password"));
                    if (err != null) Error(err, want);
                    if (c.Lobby == null) JoinAuto(c);
                    break;
                case "talk":
                    if (lobby != null) Broadcast(lobby, c, M("peer_talk", "slot", c.Slot, "callsign", c.Callsign, "on", m.TryGetValue("on", out var on) && on is bool ob && ob));
                    break;
                case "list_lobbies":
                    c.Send(M("lobby_list", "lobbies", Lobbies.Select(l => new Dictionary<string, object> { ["name"] = l.Name, ["lobby_id"] = l.Id, ["capacity"] = l.Capacity,
                        ["occupancy"] = l.Members.Count(), ["is_private"] = l.Password != "", ["owner_callsign"] = l.OwnerSlot >= 0 ? l.Seats[l.OwnerSlot]?.Callsign ?? "" : "" }).ToList()));
                    break;
                case "create_lobby":
                    if (Create(c, m.Str("name") ?? "", Int("capacity", 0), m.Str("password"), !m.TryGetValue("desired_moderation", out var mod) || !(mod is bool mb) || mb) is string ce) Error(ce, m.Str("name"));
                    break;
                case "join_lobby":
                    if (Join(c, m.Str("name") ?? "", m.Str("password")) is string je) Error(je, m.Str("name"));
                    break;
                case "leave_lobby":
                    Leave(c);
                    break;
                case "kick_peer":
                case "transfer_owner":
                    int target = Int("target_slot", -1);
                    var victim = target >= 0 && target < 15 && lobby != null ? lobby.Seats[target] : null;
                    if (ownerOnly != null) Error("not_owner", ownerOnly);
                    else if (victim == c) Error(type == "kick_peer" ? "cant_kick_self" : "cant_transfer_self", "");
                    else if (victim == null) Error("no_such_slot", target.ToString());
                    else if (type == "transfer_owner") { lobby.OwnerSlot = target; Updated(lobby); }
                    else
                    {
                        victim.Send(M("kicked", "reason", m.Str("reason") ?? "", "by_slot", c.Slot, "by_callsign", c.Callsign));
                        Leave(victim);
                        victim.Close();
                    }
                    break;
                case "rename_lobby":
                    string name = m.Str("name") ?? "";
                    if (ownerOnly != null) Error("not_owner", ownerOnly);
                    else if (BadName(name) is string re) Error(re, name);
                    else if (Find(name) is Lobby same && same != lobby) Error("name_taken", name);
                    else { lobby.Name = name; lobby.Auto = false; Updated(lobby); }
                    break;
                case "set_lobby_password":
                    if (ownerOnly != null) Error("not_owner", ownerOnly);
                    else { lobby.Password = m.Str("password") ?? ""; Updated(lobby); }
                    break;
                case "delete_lobby":
                    if (ownerOnly != null) { Error("not_owner", ownerOnly); break; }
                    foreach (var o in lobby.Members.Where(o => o != c).ToList())
                    {
                        o.Send(M("kicked", "reason", "lobby_deleted", "by_slot", c.Slot, "by_callsign", c.Callsign));
                        Leave(o);
                        o.Close();
                    }
                    Leave(c);
                    break;
                case "voice_transcript":
                    Program.Log("18082 transcript #" + Int("seq", 0) + " " + c.Callsign + ": " + m.Str("text"));
                    break;
                default:
                    Error("bad_request", "unknown type");
                    break;
            }
        }
    }

    static Lobby Find(string name) => Lobbies.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    static string BadName(string name) =>
        !Regex.IsMatch(name, @"^[\p{L}\p{N} _\-\.']{1,32}$") ? "bad_name" : Regex.IsMatch(name, "^Lobby-[0-9a-f]{6}$") ? "name_reserved" : null;

    static string Create(Conn c, string name, int capacity, string password, bool moderation)
    {
        if (BadName(name) is string err) return err;
        if (capacity < 1 || capacity > 15) return "bad_capacity";
        if (Find(name) != null) return "name_taken";
        Leave(c);
        var l = new Lobby { Name = name, Id = NewId(), Capacity = capacity, Password = password ?? "", Moderation = moderation, OwnerSlot = 0 };
        Lobbies.Add(l);
        Seat(c, l);
        return null;
    }

    static string Join(Conn c, string name, string password)
    {
        var l = Find(name);
        if (l == null) return "no_such_lobby";
        if (l.Password != "" && l.Password != (password ?? "")) return "bad_password";
        if (l.Members.Count() >= l.Capacity) return "lobby_full";
        if (l == c.Lobby) return null;
        Leave(c);
        Seat(c, l);
        return null;
    }

    static void JoinAuto(Conn c)
    {
        var l = Lobbies.FirstOrDefault(x => x.Auto && x.Members.Count() < x.Capacity);
        if (l == null) Lobbies.Add(l = new Lobby { Name = "Lobby-" + Rng.Next(0x1000000).ToString("x6"), Id = NewId(), Auto = true });
        Seat(c, l);
    }

    static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

    static void Seat(Conn c, Lobby l)
    {
        int slot = Array.IndexOf(l.Seats, null);
        l.Seats[slot] = c;
        c.Lobby = l;
        c.Slot = slot;
        c.Send(State("welcome", l, slot));
        Broadcast(l, c, M("peer_join", "slot", slot, "callsign", c.Callsign));
        Broadcast(l, c, State("lobby_updated", l, slot));
    }

    static void Leave(Conn c)
    {
        var l = c.Lobby;
        if (l == null) return;
        int slot = c.Slot;
        l.Seats[slot] = null;
        c.Lobby = null;
        c.Slot = -1;
        if (!l.Members.Any()) { Lobbies.Remove(l); return; }
        if (l.OwnerSlot == slot) l.OwnerSlot = l.Auto ? -1 : l.Members.First().Slot;
        Broadcast(l, c, M("peer_leave", "slot", slot));
        Updated(l);
    }

    static void Updated(Lobby l) { foreach (var o in l.Members) o.Send(State("lobby_updated", l, o.Slot)); }

    static void Broadcast(Lobby l, Conn except, Dictionary<string, object> msg) { foreach (var o in l.Members.Where(o => o != except)) o.Send(msg); }

    static Dictionary<string, object> State(string type, Lobby l, int slot) => M(type, "lobby", l.Name, "lobby_id", l.Id, "slot", slot, "capacity", l.Capacity,
        "is_private", l.Password != "", "owner_slot", l.OwnerSlot, "auto_assigned", l.Auto, "moderation", l.Moderation,
        "peers", l.Members.Select(o => new Dictionary<string, object> { ["slot"] = o.Slot, ["callsign"] = o.Callsign }).ToList());
    #endregion
}
