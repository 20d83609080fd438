/*
 * Part of BridgeApi that answers requests from the WebView2-hosted HTML page and pushes events
 * back to it, covering motorpool unit types, per-vehicle mechanic chat, fleet reset and respawn,
 * supervisor chat and the officer roster. Each request handler reads its fields from the "params"
 * entry of the incoming message dictionary, validates them, calls a static store or service, and
 * returns a dictionary with an "ok" flag plus either data or an "error" string; exceptions are
 * logged and turned into that same shape instead of propagating. Mechanic and motorpool calls are
 * keyed by the active profile id, falling back to "default" when no profile is active, while chat
 * calls are keyed by the current officer name. The change callbacks queue their SendEvent calls on
 * _uiDispatcher with BeginInvoke. Timestamps are sent as round-trip "o" strings and missing text
 * as "" so the page always receives the same field types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using EltaRen.Core;
using EltaRen.Motorpool;
using Rage;

namespace EltaRen.UI.Html
{
    internal partial class BridgeApi : IDisposable
    {
        // ── Motorpool ──────────────────────────────────────────────────

        private object HandleUpdateMotorpoolUnitType(Dictionary<string, object> msg)
        {
            try
            {
                // The params entry must be a Dictionary<string, object>; a missing key, a null
                // value, or any other shape such as an array all produce the same "Missing
                // params." reply.
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                // Name and description are not checked for blank values here; any validation is
                // left to MotorpoolUnitTypeStore.Update, whose err text is passed through.
                string name        = TryGetString(p, "name");
                string description = TryGetString(p, "description");
                // When Update fails without setting err, the generic message is used so the page
                // never receives a null error.
                return MotorpoolUnitTypeStore.Update(name, description, out var err)
                    ? new Dictionary<string, object> { { "ok", true } }
                    : new Dictionary<string, object> { { "ok", false }, { "error", err ?? "Could not update unit type." } };
            }
            catch (Exception ex)
            {
                // The exception message is returned to the page as-is after logging, so the caller
                // sees the same text that was logged.
                Log.Error("BridgeApi.HandleUpdateMotorpoolUnitType threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        private object HandleRemoveMotorpoolUnitType(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                string name = TryGetString(p, "name");
                // A blank or whitespace name is rejected before the store is touched.
                if (string.IsNullOrWhiteSpace(name))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "name required." } };

                // A false from Remove produces one combined message, so the page cannot tell a
                // missing type from a built-in one.
                return MotorpoolUnitTypeStore.Remove(name)
                    ? new Dictionary<string, object> { { "ok", true } }
                    : new Dictionary<string, object> { { "ok", false }, { "error", "Unit type not found or built-in." } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRemoveMotorpoolUnitType threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        /// <summary>
        /// Raised when mechanic threads change; the event carries only a UTC timestamp under "at",
        /// so the page has to fetch thread contents itself through the get-thread handler.
        /// </summary>
        private void OnMechanicThreadsChanged()
        {
            try
            {
                // BeginInvoke only queues the work and returns at once. The outer catch covers
                // failures while queuing; the inner catch covers failures inside the queued send,
                // which would otherwise escape into the dispatcher loop.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("mechanicThreadsUpdated", new Dictionary<string, object>
                        {
                            { "at", DateTime.UtcNow.ToString("o") },
                        });
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushMechanicThreads failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnMechanicThreadsChanged marshal failed.", ex); }
        }

        private object HandleGetMechanicThread(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                // Only the vehicle id comes from the page; the profile and mechanic are worked out
                // on this side.
                string vehicleId = TryGetString(p, "vehicleId");
                if (string.IsNullOrWhiteSpace(vehicleId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "vehicleId required." } };

                string profileId = ProfilesStore.Active?.Id ?? "default";
                // Determine which mechanic serves this profile and make sure a
                // thread exists for the vehicle under that mechanic.
                var mechanic = Motorpool.MechanicPool.ForProfile(profileId);
                // A null mechanic stops the request here, so EnsureThread is never called without
                // a mechanic id.
                if (mechanic == null)
                    return new Dictionary<string, object> { { "ok", false }, { "error", "No mechanic available." } };
                Motorpool.MechanicThreadStore.EnsureThread(profileId, vehicleId, mechanic.Id);

                // Messages are flattened into plain dictionaries; null strings become "", and a
                // message with no DeliveredAt reports "" rather than a date. Unlike supervisor
                // chat, each entry also carries an "action" field.
                var msgs = Motorpool.MechanicThreadStore.Messages(profileId, vehicleId)
                    .Select(m => (object)new Dictionary<string, object>
                    {
                        { "id",          m.Id          ?? "" },
                        { "from",        m.From        ?? "" },
                        { "body",        m.Body        ?? "" },
                        { "sentAt",      m.SentAt.ToString("o") },
                        { "status",      m.Status      ?? "" },
                        { "deliveredAt", m.DeliveredAt?.ToString("o") ?? "" },
                        { "isRead",      m.IsRead },
                        { "action",      m.Action      ?? "" },
                    })
                    .ToList();

                // The nickname falls back to the mechanic's last name when no nickname is set, and
                // a missing specialty becomes "".
                return new Dictionary<string, object>
                {
                    { "ok",               true },
                    { "messages",         msgs },
                    { "mechanicId",       mechanic.Id },
                    { "mechanicName",     mechanic.FullName },
                    { "mechanicNickname", mechanic.Nickname ?? mechanic.LastName },
                    { "mechanicSpecialty",mechanic.Specialty ?? "" },
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleGetMechanicThread threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        private object HandleSendMechanicMessage(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                string vehicleId = TryGetString(p, "vehicleId");
                string body      = TryGetString(p, "body");
                // vehicleId is checked before body, so a request missing both reports only the
                // vehicleId error.
                if (string.IsNullOrWhiteSpace(vehicleId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "vehicleId required." } };
                if (string.IsNullOrWhiteSpace(body))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "body required." } };

                string profileId = ProfilesStore.Active?.Id ?? "default";
                // The mechanic service receives the profile, vehicle and text; nothing from the
                // call is returned to the page beyond "ok", unlike the supervisor chat send, which
                // returns the new message id.
                Motorpool.MechanicService.OnPlayerMessage(profileId, vehicleId, body);

                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSendMechanicMessage threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        private object HandleMarkMechanicThreadRead(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                string vehicleId = TryGetString(p, "vehicleId");
                if (string.IsNullOrWhiteSpace(vehicleId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "vehicleId required." } };

                string profileId = ProfilesStore.Active?.Id ?? "default";
                // Marking read is scoped to one profile and one vehicle, so threads for the same
                // vehicle under another profile keep their read state.
                Motorpool.MechanicThreadStore.MarkAllRead(profileId, vehicleId);
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleMarkMechanicThreadRead threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        /// <summary>
        /// Takes no params; the whole fleet store is reset in one call and the page only learns
        /// success or the exception message.
        /// </summary>
        private object HandleResetMotorpoolFleet()
        {
            try
            {
                MotorpoolFleetStore.ResetToDefaults();
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleResetMotorpoolFleet threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // Resume prompt for the active motorpool assignment.
        private static object SerialiseMotorpoolResumePrompt()
        {
            // Same profile fallback as the handlers, so the prompt reflects the assignment of the
            // "default" profile when none is active.
            string profileId = ProfilesStore.Active?.Id ?? "default";
            var active = MotorpoolFleetStore.ActiveForProfile(profileId);
            // No assignment, or an assignment without a vehicle config, both report hasAssignment
            // false so the page shows no banner.
            if (active == null || active.Config == null)
                return new Dictionary<string, object> { { "hasAssignment", false } };

            // Suppress the banner when the vehicle is already in the world —
            // a "Resume?" prompt would be misleading.
            bool inWorld = false;
            // Any exception from the world check is swallowed and treated as "not in world", so a
            // failing check still shows the prompt rather than hiding it.
            try { inWorld = MotorpoolService.IsAssignedVehicleInWorld(profileId); }
            catch { }
            if (inWorld)
                return new Dictionary<string, object> { { "hasAssignment", false } };

            // A missing snapshot is replaced by a freshly constructed one, so the snapshot fields
            // carry whatever a new MotorpoolVehicleStateSnapshot holds instead of failing on null.
            var snap = active.LastSnapshot ?? new MotorpoolVehicleStateSnapshot();
            // canRespawn is false only for a Destroyed vehicle, which matches the refusal in the
            // respawn handler below.
            return new Dictionary<string, object>
            {
                { "hasAssignment",    true },
                { "vehicleId",        active.Config.Id ?? "" },
                { "displayName",      active.Config.DisplayName ?? "" },
                { "modelName",        active.Config.ModelName ?? "" },
                { "plate",            active.Config.PlateText ?? "" },
                { "status",           active.Status.ToString() },
                { "canRespawn",       active.Status != MotorpoolStatus.Destroyed },
                { "lastSnapshotAt",   snap.CapturedAtUtc.ToString("o") },
                { "engineHealth",     snap.EngineHealth },
                { "bodyHealth",       snap.BodyHealth },
                { "odometerMiles",    snap.OdometerMiles },
            };
        }

        private object HandleRespawnMotorpoolVehicle()
        {
            try
            {
                string profileId = ProfilesStore.Active?.Id ?? "default";
                var active = MotorpoolFleetStore.ActiveForProfile(profileId);
                // Checks the same conditions as the resume prompt, so a respawn cannot start
                // without an active assignment and config.
                if (active == null || active.Config == null)
                    return new Dictionary<string, object> { { "ok", false }, { "error", "No active assignment to respawn." } };
                // A destroyed vehicle is refused here, before MotorpoolService.Respawn is reached.
                if (active.Status == MotorpoolStatus.Destroyed)
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Vehicle is destroyed — turn it in instead." } };

                // The recorded current operator takes priority; the signed-in officer name is used
                // only when no operator is recorded.
                string officer = active.CurrentOperator ?? CurrentOfficerName();
                // Respawn gets the config id, operator and profile; a failure without an err
                // message falls back to "Respawn failed.".
                return MotorpoolService.Respawn(active.Config.Id, officer, profileId, out var err)
                    ? new Dictionary<string, object> { { "ok", true } }
                    : new Dictionary<string, object> { { "ok", false }, { "error", err ?? "Respawn failed." } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRespawnMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        /// <summary>
        /// Returns null when params are missing or not a dictionary, so callers must check for null
        /// before using the result.
        /// </summary>
        private static MotorpoolVehicle ReadVehicleConfig(Dictionary<string, object> msg)
        {
            if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                return null;
            // Absent fields get fixed defaults: strings become "", RankRequired 0, and Livery,
            // PrimaryColor and SecondaryColor -1. Extras is always a list, possibly empty, never
            // null.
            return new MotorpoolVehicle
            {
                Id            = TryGetString(p, "id")           ?? "",
                DisplayName   = TryGetString(p, "displayName")  ?? "",
                ModelName     = TryGetString(p, "modelName")    ?? "",
                UnitTypeName  = TryGetString(p, "unitTypeName") ?? "",
                RankRequired  = TryGetInt(p, "rankRequired") ?? 0,
                Livery        = TryGetInt(p, "livery")        ?? -1,
                PrimaryColor  = TryGetInt(p, "primaryColor")  ?? -1,
                SecondaryColor= TryGetInt(p, "secondaryColor") ?? -1,
                PlateText     = TryGetString(p, "plateText")  ?? "",
                Extras        = TryGetIntList(p, "extras")
            };
        }

        // Reads a JSON array of ints (extras 1–15). Ignores bad entries.
        private static List<int> TryGetIntList(Dictionary<string, object> p, string key)
        {
            // The result starts empty and is returned as-is for a missing key, a null value, or a
            // non-array value.
            var result = new List<int>();
            if (!p.TryGetValue(key, out var raw) || raw == null) return result;
            // Only an ArrayList is read; any other collection type under the key yields an empty
            // list.
            if (raw is System.Collections.ArrayList arr)
            {
                var seen = new HashSet<int>();
                foreach (var item in arr)
                {
                    // Accepts several numeric forms; long and double are cast to int, so a double
                    // is truncated (2.9 becomes 2), and a string is parsed or dropped if it is not
                    // an integer.
                    int? n = item switch
                    {
                        int i    => i,
                        long l   => (int)l,
                        double d => (int)d,
                        string s => int.TryParse(s, out var parsed) ? parsed : (int?)null,
                        _        => null
                    };
                    // Keeps values 1 to 15 once each, in first-seen order. Example: [3, "3", 16,
                    // 0, 2.5] gives 3 from the int, skips "3" as a duplicate, drops 16 and 0 as
                    // out of range, and truncates 2.5 to 2, producing [3, 2].
                    if (n.HasValue && n.Value >= 1 && n.Value <= 15 && seen.Add(n.Value))
                        result.Add(n.Value);
                }
            }
            return result;
        }

        // Linked subjects: parses `[{"pedId":"…","pedName":"…","role":"Suspect"}, …]`
        // out of the params. Missing roles default to "Subject"; entries
        // missing a pedId are skipped silently.
        private static List<EltaRen.Reports.LinkedSubject> ExtractLinkedSubjects(Dictionary<string, object> p)
        {
            // A missing key, a null value, or a value that is not an ArrayList all give an empty
            // list.
            var list = new List<EltaRen.Reports.LinkedSubject>();
            if (!p.TryGetValue("linkedSubjects", out var raw) || raw == null) return list;
            if (!(raw is System.Collections.ArrayList arr)) return list;
            foreach (var item in arr)
            {
                // Rows that are not objects are skipped without error.
                if (!(item is Dictionary<string, object> row)) continue;
                // Each field is read with "as string", so a non-string pedId becomes null and the
                // row is then skipped; pedName may stay null in the result.
                string pedId   = row.TryGetValue("pedId",   out var a) ? a as string : null;
                string pedName = row.TryGetValue("pedName", out var b) ? b as string : null;
                string role    = row.TryGetValue("role",    out var c) ? c as string : null;
                if (string.IsNullOrWhiteSpace(pedId)) continue;
                // Example: {"pedId":"p1"} with no role becomes a LinkedSubject with PedId "p1",
                // PedName null and Role "Subject".
                if (string.IsNullOrWhiteSpace(role)) role = "Subject";
                list.Add(new EltaRen.Reports.LinkedSubject { PedId = pedId, PedName = pedName, Role = role });
            }
            return list;
        }

        // Reads a JSON array of strings under `key` from a parsed params dictionary.
        // Returns an empty list if missing/invalid. Drops blank entries silently.
        private static List<string> ExtractStringList(Dictionary<string, object> p, string key)
        {
            // Non-string items and blank strings are dropped; kept strings are not trimmed and
            // duplicates are kept.
            var result = new List<string>();
            if (!p.TryGetValue(key, out var raw) || raw == null) return result;
            if (raw is System.Collections.ArrayList arr)
            {
                foreach (var item in arr)
                    if (item is string s && !string.IsNullOrWhiteSpace(s)) result.Add(s);
            }
            return result;
        }

        // ── Chat — per-officer supervisor message threads ──────────

        private void OnChatChanged()
        {
            // A single chat change refreshes the chat, judge and officer rosters together, using
            // the same queued-dispatch and two-level catch pattern as the mechanic event.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The three sends share one try block, so if an earlier send throws, the
                        // later rosters are not pushed for this change.
                        SendEvent("chatRosterUpdated", SerialiseChatRoster());
                        SendEvent("judgeRosterUpdated", SerialiseJudgeRoster());
                        SendEvent("officerRosterUpdated", SerialiseOfficerRoster());
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushChat failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnChatChanged marshal failed.", ex); }
        }

        private static object SerialiseChatRoster()
        {
            string officer = CurrentOfficerName();
            var roster = EltaRen.Chat.ChatRoster.ForOfficer(officer);
            // Summaries for every roster persona are fetched in one call and then matched per
            // entry with FirstOrDefault.
            var summaries = EltaRen.Chat.ChatThreadStore.Summaries(officer, roster.Select(s => s.PersonaId));
            // The capacity is only a size hint; the list can end up shorter because entries
            // without a persona are skipped.
            var list = new List<object>(roster.Count);
            // now is captured once so every entry's status and next active time are computed
            // against the same moment.
            var now  = DateTime.UtcNow;
            foreach (var entry in roster)
            {
                var persona = EltaRen.Reports.SupervisorPool.ById(entry.PersonaId);
                // Entries whose persona id is not found in SupervisorPool are left out of the
                // output.
                if (persona == null) continue;
                // A persona with no messages yet has no summary; the null-conditional reads below
                // turn that into "", 0 and 0.
                var sum = summaries.FirstOrDefault(s => s.PersonaId == entry.PersonaId);
                var status = EltaRen.Chat.ChatRoster.StatusOf(entry.Slot, now);
                var nextAt = EltaRen.Chat.ChatRoster.NextActiveAt(entry.Slot, now);
                list.Add(new Dictionary<string, object>
                {
                    { "personaId",     entry.PersonaId },
                    { "slot",          entry.Slot },
                    { "specialty",     entry.ResolvedSpecialty() },
                    { "name",          entry.ResolvedFullName(persona) },
                    { "lastName",      entry.ResolvedLastName(persona) },
                    { "rank",          entry.ResolvedRank(persona) },
                    { "title",         persona.Title ?? "" },
                    { "status",        status.ToString() },
                    { "nextActiveAt",  nextAt.ToString("o") },
                    { "lastBody",      sum?.LastBody ?? "" },
                    { "lastFrom",      sum?.LastFrom ?? "" },
                    { "lastAt",        sum?.LastAt?.ToString("o") ?? "" },
                    { "unreadCount",   sum?.UnreadCount ?? 0 },
                    { "totalCount",    sum?.TotalCount ?? 0 },
                    { "isCustomised",  entry.HasOverrides },
                });
            }
            return list;
        }

        private static object HandleGetChatThread(Dictionary<string, object> msg)
        {
            try
            {
                // A missing or non-dictionary params, or a non-string personaId, all fall through
                // to the same "personaId required." reply instead of "Missing params.".
                string personaId = null;
                if (msg.TryGetValue("params", out var raw))
                    if (raw is Dictionary<string, object> p)
                        personaId = p.TryGetValue("personaId", out var v) ? v as string : null;
                if (string.IsNullOrWhiteSpace(personaId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "personaId required." } };

                // The thread is keyed by the current officer name and persona, not by profile id.
                // Message ids are passed through without a "" fallback, and no action field is
                // sent.
                var thread = EltaRen.Chat.ChatThreadStore.GetThread(CurrentOfficerName(), personaId)
                    .Select(m => (object)new Dictionary<string, object>
                    {
                        { "id",          m.Id },
                        { "from",        m.From ?? "" },
                        { "body",        m.Body ?? "" },
                        { "sentAt",      m.SentAt.ToString("o") },
                        { "status",      m.Status ?? "" },
                        { "deliveredAt", m.DeliveredAt?.ToString("o") ?? "" },
                        { "isRead",      m.IsRead },
                    })
                    .ToList();
                return new Dictionary<string, object> { { "ok", true }, { "messages", thread } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleGetChatThread threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        private object HandleSendChatMessage(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var raw) || !(raw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };
                // Both fields are read with "as string", so a non-string value is treated the same
                // as a missing one by the checks below.
                string personaId = p.TryGetValue("personaId", out var a) ? a as string : null;
                string body      = p.TryGetValue("body",      out var b) ? b as string : null;
                if (string.IsNullOrWhiteSpace(personaId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "personaId required." } };
                if (string.IsNullOrWhiteSpace(body))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "body required." } };

                // Without a configured messaging server no reply could arrive,
                // so reject the send up-front with a friendly error.
                if (!EltaRen.Core.Secrets.IsConfigured)
                    return new Dictionary<string, object> { { "ok", false },
                        { "error", "Messaging server unavailable. Try again in a moment." } };

                // The stored message's id and send time are returned so the page can show the new
                // message without reloading the thread.
                var sent = EltaRen.Chat.ChatService.OnOfficerMessage(CurrentOfficerName(), personaId, body);
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "messageId", sent.Id },
                    { "sentAt",    sent.SentAt.ToString("o") },
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSendChatMessage threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // ── Officer DMs ──────────────────────

        /// <summary>
        /// Serialise the officer roster for the Officers tab. The rank shown is
        /// the current effective title from <see cref="EltaRen.Chat.OfficerTitle"/>.
        /// </summary>
        private static object SerialiseOfficerRoster()
        {
            // Thread summaries come from the same ChatThreadStore as the supervisor roster, keyed
            // by the current officer name.
            string officer = CurrentOfficerName();
            var roster = EltaRen.Chat.ChatOfficerRoster.ForOfficer(officer);
            var summaries = EltaRen.Chat.ChatThreadStore.Summaries(officer, roster.Select(s => s.PersonaId));
            // The title is resolved once before the loop, so every entry gets the same rank,
            // effectiveTitle and abbreviation.
            string title = EltaRen.Chat.OfficerTitle.Effective();
            string abbrev = EltaRen.Chat.OfficerTitle.Abbreviate(title);
            var list = new List<object>(roster.Count);
            var now  = DateTime.UtcNow;
            foreach (var entry in roster)
            {
                // Personas are looked up in OfficerPool, not SupervisorPool, and entries with an
                // unknown id are skipped.
                var persona = EltaRen.Chat.OfficerPool.ById(entry.PersonaId);
                if (persona == null) continue;
                var sum = summaries.FirstOrDefault(s => s.PersonaId == entry.PersonaId);
                // Status and next active time come from the officer roster's own slot schedule,
                // evaluated at the single captured now.
                var status = EltaRen.Chat.ChatOfficerRoster.StatusOf(entry.Slot, now);
                var nextAt = EltaRen.Chat.ChatOfficerRoster.NextActiveAt(entry.Slot, now);
                list.Add(new Dictionary<string, object>
                {
                    { "personaId",     entry.PersonaId },
                    { "slot",          entry.Slot },
                    { "name",          entry.ResolvedFullName(persona) },
                    { "lastName",      entry.ResolvedLastName(persona) },
                    // rank is the officer's live title.
                    { "rank",          title },
                    { "title",         persona.Title ?? "" },
                    { "effectiveTitle", title },
                    { "titleAbbreviation", abbrev },
                    { "unitTag",       entry.ResolvedUnitTag(persona) },
                    { "status",        status.ToString() },
                    { "nextActiveAt",  nextAt.ToString("o") },
                    { "lastBody",      sum?.LastBody ?? "" },
                    { "lastFrom",      sum?.LastFrom ?? "" },
                    { "lastAt",        sum?.LastAt?.ToString("o") ?? "" },
                    { "unreadCount",   sum?.UnreadCount ?? 0 },
                    { "totalCount",    sum?.TotalCount ?? 0 },
                    { "isCustomised",  entry.HasOverrides },
                });
            }
            return list;
        }
    }
}
