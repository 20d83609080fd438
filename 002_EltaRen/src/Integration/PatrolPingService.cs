using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Reports;
using EltaRen.UI.Html;
using Rage;

namespace EltaRen.Integration
{
    // Subscribes to PatrolZoneTracker; when the tracker reports the
    // player outside their department's allowed zones, a supervisor
    // sends a chat message calling them back into their patrol area.
    //
    // The supervisor who pings is picked from the player's roster
    // (ChatRoster.ForOfficer) — Patrol / Training / Watch Commander
    // specialties, Active status. Falls back to "any Active" if no
    // matching specialty is in the roster.
    //
    // Pings are throttled to one per MinPingIntervalMin minutes.
    internal static class PatrolPingService
    {
        /// <summary>
        /// Throttle window in minutes, measured from the last ping that was actually sent.
        /// </summary>
        private const int MinPingIntervalMin = 5;

        private static readonly object _lock = new object();
        private static DateTime _lastPingAt = DateTime.MinValue;
        /// <summary>
        /// Volatile so Install/Uninstall seen from another thread read the current flag; the
        /// check-then-set is not atomic.
        /// </summary>
        private static volatile bool _installed;

        public static void Install()
        {
            if (_installed) return;
            // Handlers run on the tracker's poll fiber, which is why the throttle state is guarded
            // with _lock.
            PatrolZoneTracker.PlayerWentOutOfZone += OnPlayerWentOutOfZone;
            PatrolZoneTracker.PlayerReturnedToZone += OnPlayerReturnedToZone;
            _installed = true;
            Log.Info("PatrolPingService: installed.");
        }

        public static void Uninstall()
        {
            if (!_installed) return;
            PatrolZoneTracker.PlayerWentOutOfZone -= OnPlayerWentOutOfZone;
            PatrolZoneTracker.PlayerReturnedToZone -= OnPlayerReturnedToZone;
            _installed = false;
            Log.Info("PatrolPingService: uninstalled.");
        }

        private static void OnPlayerWentOutOfZone(PatrolZoneTracker.OutOfZoneNotice notice)
        {
            try
            {
                if (notice == null) return;

                // Rate-limit: don't spam the player with every zone
                // boundary crossing. One ping per MinPingIntervalMin
                // window is enough.
                lock (_lock)
                {
                    // Only reads the timestamp; it is written after a successful send, so a
                    // skipped or failed attempt never consumes the window. The check and the later
                    // write are separate locks, so two overlapping notices could both pass.
                    if (DateTime.UtcNow - _lastPingAt < TimeSpan.FromMinutes(MinPingIntervalMin))
                    {
                        Log.Info(string.Format(
                            "PatrolPingService: skipping ping — within {0}min throttle.",
                            MinPingIntervalMin));
                        return;
                    }
                }

                string playerName = BridgeApi.CachedOfficerNameForExternal();
                if (string.IsNullOrWhiteSpace(playerName))
                {
                    Log.Info("PatrolPingService: no officer name resolved — skipping ping.");
                    return;
                }

                var roster = ChatRoster.ForOfficer(playerName);
                if (roster == null || roster.Count == 0)
                {
                    Log.Info("PatrolPingService: empty roster — skipping ping.");
                    return;
                }

                // Pick a suitable supervisor: Active status, specialty
                // = Patrol preferred, then Training / Watch Commander.
                var sender = PickSender(roster);
                if (sender == null)
                {
                    // The tracker has already set its pinged flag, so no new notice arrives until
                    // the player returns to zone and leaves again.
                    Log.Info("PatrolPingService: no Active supervisor right now — deferring ping (will fire again on next threshold).");
                    return;
                }

                var pool = SupervisorPool.ById(sender.PersonaId);
                string supName = sender.ResolvedFullName(pool);
                string supRank = sender.ResolvedRank(pool);

                string body = BuildPingBody(notice, supRank, supName);
                var msg = new ChatMessage
                {
                    From = sender.PersonaId,
                    Body = body,
                    SentAt = DateTime.Now,
                    Status = "Delivered",
                    IsRead = false,
                };

                // The message is added straight into the chat thread keyed by officer and persona;
                // Status and IsRead make it appear as an unread delivered message.
                ChatThreadStore.Append(playerName, sender.PersonaId, msg);

                lock (_lock)
                {
                    _lastPingAt = DateTime.UtcNow;
                }

                Log.Info(string.Format(
                    "PatrolPingService: sent jurisdiction check-in from {0} {1} (slot {2}, {3}) — '{4}'.",
                    supRank, supName, sender.Slot, sender.Specialty, notice.ZoneFriendlyName));
            }
            catch (Exception ex)
            {
                Log.Warn("PatrolPingService.OnPlayerWentOutOfZone threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribed only to keep Install/Uninstall symmetrical; returning needs no message.
        /// </summary>
        private static void OnPlayerReturnedToZone()
        {
        }

        /// <summary>
        /// Returns null when no supervisor is Active; the caller treats that as "defer".
        /// </summary>
        private static ChatSupervisor PickSender(List<ChatSupervisor> roster)
        {
            // Prefer Patrol specialty for jurisdiction calls. Fall back
            // through Training / Watch Commander if no Patrol is
            // active, then to ANY Active supervisor as a final
            // safety net.
            string[] preferredSpecs = { "Patrol", "Training", "Watch Commander" };
            foreach (var spec in preferredSpecs)
            {
                // Specialty match is case-insensitive; status is read live per slot, so the same
                // roster can give different senders over time.
                var s = roster.FirstOrDefault(sup =>
                    string.Equals(sup.ResolvedSpecialty(), spec, StringComparison.OrdinalIgnoreCase)
                    && ChatRoster.StatusOf(sup.Slot, DateTime.Now) == ChatSupervisorStatus.Active);
                if (s != null) return s;
            }
            return roster.FirstOrDefault(s =>
                ChatRoster.StatusOf(s.Slot, DateTime.Now) == ChatSupervisorStatus.Active);
        }

        private static string BuildPingBody(PatrolZoneTracker.OutOfZoneNotice notice, string supRank, string supName)
        {
            string zone = notice.ZoneFriendlyName ?? "that area";
            // Both fallbacks read naturally inside the sentences below.
            string dept = notice.DepartmentId ?? "us";

            // Pick one of a few variants via a hash of the zone code so
            // the same zone reads the same way each time but different
            // zones don't all use the identical script.
            int variant = ((notice.ZoneCode ?? "").GetHashCode() & int.MaxValue) % 3;

            switch (variant)
            {
                case 0:
                    return "Hey, dispatch shows you up around " + zone + " — that's a bit outside our patrol area for " + dept + ". Everything alright? Pursuit, follow-up, something I should know about? If it's a long-distance call I can have the right agency cover it.";

                case 1:
                    return "You good? I'm seeing you in " + zone + ", that's well off our patch. Not telling you to turn around, just checking — let me know if you need backup re-routed or if you want me to hand whatever you're on to the local jurisdiction.";

                default:
                    return "Long way from home, huh? Dispatch has you out around " + zone + ". If you're chasing something I'd rather know now than read it on a report later. What's the situation — anything I need to coordinate?";
            }
        }
    }
}
