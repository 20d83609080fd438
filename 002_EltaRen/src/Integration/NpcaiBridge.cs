// EltaRen — NPCAI log watcher.
//
// Tails RagePluginHook.log every 500 ms and watches for lines NPCAI emits
// when it executes an action on a ped:
//
//     [NPC] Executing action: id_check on PED 1c
//     [NPC] Executing action: license_check on PED 1b
//     [NPC] Executing action: search on PED ...
//
// On match, we look up the live GTA Ped via the handle in the log line
// (falling back to the closest ped near the player) and hand it to
// StopThePedBridge as an ID/license check or a search capture.

using System;
using System.IO;
using System.Text.RegularExpressions;
using EltaRen.Core;
using Rage;

namespace EltaRen.Integration
{
    internal static class NpcaiBridge
    {
        private const int PollIntervalMs = 500;
        private const int SameTargetCooldownMs = 2000;

        private static GameFiber _fiber;
        private static volatile bool _running;
        /// <summary>
        /// Byte offset into the log file of the first byte not yet read.
        /// </summary>
        private static long _lastReadPosition;
        private static string _logPath;
        /// <summary>
        /// These two fields remember the last capture for the same-ped cooldown. Only the fiber's
        /// thread touches them.
        /// </summary>
        private static int _lastCaptureHandle;
        private static int _lastCaptureTickMs;

        // Match e.g. "[NPC] Executing action: id_check on PED 1c".
        // Capture group 1 = action name, group 2 = hex handle.
        private static readonly Regex _executingActionRegex = new Regex(
            @"\[NPC[^\]]*\]\s*Executing action:\s*(\w+)\s+on\s+PED\s+([0-9a-fA-F]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static void Start()
        {
            if (_running) return;

            // The log is expected next to the game's executable, from where the AppDomain base
            // directory resolves.
            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RagePluginHook.log");
            if (!File.Exists(_logPath))
            {
                Log.Warn($"NPCAI bridge: log not found at {_logPath} — auto-capture disabled.");
                return;
            }

            // Start reading from end-of-file. Otherwise enabling Nexus mid-
            // session would replay every NPCAI event from the log's entire
            // history and trigger prompts on stale peds.
            try
            {
                _lastReadPosition = new FileInfo(_logPath).Length;
            }
            catch (Exception ex)
            {
                Log.Error("NPCAI bridge: couldn't get initial log length.", ex);
                // With the length unknown the watcher reads from offset 0, so older NPCAI lines in
                // the log may be replayed.
                _lastReadPosition = 0;
            }

            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen NPCAI Log Watcher");
            Log.Info($"NPCAI log watcher started ({_logPath}, polling {PollIntervalMs}ms).");
        }

        public static void Stop()
        {
            if (!_running) return;
            _running = false;
            _fiber = null;
            Log.Info("NPCAI log watcher stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                // The sleep comes before the first scan, so nothing is read during the first
                // 500ms.
                GameFiber.Sleep(PollIntervalMs);
                try { ScanForNewEvents(); }
                catch (Exception ex) { Log.Error("NPCAI bridge tick failed.", ex); }
            }
        }

        private static void ScanForNewEvents()
        {
            if (!File.Exists(_logPath)) return;
            long currentLength = new FileInfo(_logPath).Length;

            // A shrunken file means a new log, so reading starts over from offset 0.
            if (currentLength < _lastReadPosition)
            {
                // Log rotated or hook process restarted — read from the start.
                Log.Info("NPCAI bridge: log appears to have been truncated; resetting read position.");
                _lastReadPosition = 0;
            }
            if (currentLength == _lastReadPosition) return;

            // Only complete lines are consumed, so a partially written line is read whole on the
            // next scan.
            string newContent = LogTail.ReadCompleteLines(_logPath, ref _lastReadPosition, currentLength);
            if (newContent == null) return;

            // Split on \n and trim any trailing \r.
            var lines = newContent.Split('\n');
            foreach (var raw in lines)
            {
                string line = raw.TrimEnd('\r');
                if (string.IsNullOrEmpty(line)) continue;
                TryHandleLine(line);
            }
        }

        private static void TryHandleLine(string line)
        {
            var match = _executingActionRegex.Match(line);
            if (!match.Success) return;

            string actionName = match.Groups[1].Value;
            string handleHex = match.Groups[2].Value;

            // Map NPC action names to our capture vocabulary. The action
            // name NPCAI uses isn't the friendly string we want for the
            // confirm prompt ("ID Check" vs "id_check"), so we translate.
            string contactType = null;
            bool isSearch = false;
            // Matching is case-insensitive. Any other action is ignored before the handle is
            // parsed or the cooldown is touched.
            switch (actionName.ToLowerInvariant())
            {
                case "id_check": contactType = "ID Check"; break;
                case "license_check": contactType = "License Check"; break;
                case "search":
                case "frisk":
                case "patdown":
                case "pat_down":
                    isSearch = true;
                    break;
                default:
                    return;
            }

            // Parse the live GTA ped handle. Handles in NPCAI logs are
            // hex strings without a 0x prefix (e.g. "1c" = handle 28).
            if (!int.TryParse(handleHex, System.Globalization.NumberStyles.HexNumber, null, out int handle))
            {
                Log.Warn($"NPCAI bridge: couldn't parse ped handle '{handleHex}'.");
                return;
            }

            // De-dupe: skip if we just captured the same handle and the
            // cooldown hasn't elapsed.
            int nowTick = Environment.TickCount;
            // One action can log several lines; the same handle within 2000ms is captured once. A
            // different handle resets the window.
            if (handle == _lastCaptureHandle &&
                (nowTick - _lastCaptureTickMs) < SameTargetCooldownMs)
                return;
            _lastCaptureHandle = handle;
            _lastCaptureTickMs = nowTick;

            Log.Info($"NPCAI bridge: {actionName} on PED handle 0x{handle:X} — capturing.");
            CaptureByHandle(handle, contactType, isSearch);
        }

        // Find the GTA ped matching this handle by scanning the active ped
        // pool.
        private static void CaptureByHandle(int handle, string contactType, bool isSearch)
        {
            try
            {
                Ped target = null;
                foreach (var ped in World.GetAllPeds())
                {
                    if (ped == null) continue;
                    if (!ped.Exists()) continue;
                    // Casting through uint gives the handle as an unsigned number, so it compares
                    // equal to the parsed hex value in the log.
                    long pedHandle = (long)(uint)ped.Handle;
                    if (pedHandle == handle) { target = ped; break; }
                }

                if (target == null)
                {
                    // Pool lookup failed — as a best-effort fallback, find
                    // the closest ped (other than the player) within 4m.
                    Log.Info($"NPCAI bridge: handle 0x{handle:X} not in pool; falling back to closest ped within {FallbackRadius:F0}m.");
                    // The fallback can pick a different ped than the one NPCAI acted on.
                    target = FindClosestNonPlayerPed(FallbackRadius);
                }

                if (target == null)
                {
                    Log.Warn("NPCAI bridge: no ped to capture (handle missed, no peds nearby).");
                    return;
                }

                if (isSearch)
                    StopThePedBridge.CaptureSearch(target, "NPCAI Search");
                else
                    StopThePedBridge.Capture(target, contactType);
            }
            catch (Exception ex)
            {
                Log.Error("NPCAI bridge: CaptureByHandle failed.", ex);
            }
        }

        private const float FallbackRadius = 4f;

        private static Ped FindClosestNonPlayerPed(float radius)
        {
            var player = Game.LocalPlayer?.Character;
            if (player == null || !player.Exists()) return null;
            var playerPos = player.Position;

            // The player is excluded by flag and only human peds are returned; the closest one
            // within 4m wins.
            var candidates = World.GetEntities(playerPos, radius, GetEntitiesFlags.ExcludePlayerPed | GetEntitiesFlags.ConsiderHumanPeds);
            Ped best = null;
            float bestDist = float.MaxValue;
            foreach (var e in candidates)
            {
                if (!(e is Ped p)) continue;
                if (!p.Exists()) continue;
                float d = player.DistanceTo(p.Position);
                if (d < bestDist) { best = p; bestDist = d; }
            }
            return best;
        }
    }
}
