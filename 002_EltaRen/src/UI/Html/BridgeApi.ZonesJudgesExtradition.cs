/*
 * Implements part of the HTML MDT bridge: request handlers called from JS and serialisers that
 * build the data sent back. It covers per-department callout zones, a full data wipe, icon
 * positions, judge chat, extradition requests and unit handover, judge-warrant printing,
 * officer-name resolution and record search by name. Each handler reads the "params" dictionary
 * from the message and checks its fields. It then calls a store or service and returns a
 * dictionary, usually with "ok" and "error" keys, and catches and logs exceptions instead of
 * throwing. The officer name is cached in a static field, filled on the game thread by
 * RefreshOfficerNameFromGameThread and resolved through the active profile.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Zones;
using Rage;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Integration;
using EltaRen.Callouts;
using EltaRen.Court;
using EltaRen.Progression;
using EltaRen.Chat;
using EltaRen.Inbox;
using EltaRen.Activity;

namespace EltaRen.UI.Html
{
    internal partial class BridgeApi : IDisposable
    {
        // The staff editor renders a Department / Zone configuration
        // dropdown. Zone list comes from the static catalogue; department
        // list is every department known to the progression ranks.
        private static object SerialiseCalloutZones()
        {
            // The list is sized to the catalogue up front. It gets one entry per catalogue zone in
            // catalogue order, with the region enum sent as its name.
            var zones = new List<object>(ZoneDefinitions.All.Count);
            foreach (ZoneInfo zone in ZoneDefinitions.All)
            {
                zones.Add(new Dictionary<string, object>
                {
                    ["code"]     = zone.Code,
                    ["friendly"] = zone.FriendlyName,
                    ["region"]   = zone.Region.ToString(),
                });
            }

            var departments = new List<object>();
            foreach (string dept in Ranks.AllDepartments)
            {
                // Departments with null or whitespace names are skipped, so the dropdown never
                // receives a blank row.
                if (string.IsNullOrWhiteSpace(dept)) continue;
                // The config shown is whatever applies now, so after HandleResetDepartmentZones
                // clears an override this reports the store's fallback.
                DepartmentZoneConfig cfg = CalloutZoneSettingsStore.EffectiveFor(dept);
                // The id and displayName fields carry the same department string. A null Zones
                // list goes out as an empty list, so the JS side always gets an array.
                departments.Add(new Dictionary<string, object>
                {
                    ["id"]            = dept,
                    ["displayName"]   = dept,
                    ["zones"]         = cfg.Zones ?? new List<string>(),
                    ["isHighwayType"] = cfg.IsHighwayType,
                });
            }

            // The response has two arrays, zones and departments, which the editor combines to
            // build its dropdowns.
            return new Dictionary<string, object>
            {
                ["zones"]       = zones,
                ["departments"] = departments,
            };
        }

        /// <summary>
        /// JS → C#. Persist a department's zone configuration.
        /// Payload: { departmentId: string, zones: string[], isHighwayType: bool }.
        /// </summary>
        private object HandleSetDepartmentZones(Dictionary<string, object> msg)
        {
            // Every failure inside the try returns ok=false with the exception message, so the JS
            // caller always gets a result object back.
            try
            {
                object paramsObj;
                // The params value must be a dictionary. A missing key or any other type becomes
                // null and produces the "Missing params." reply.
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                string departmentId = TryGetString(p, "departmentId");
                if (string.IsNullOrWhiteSpace(departmentId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "departmentId required." };

                // Each element is converted with ToString and trimmed. Nulls and entries that trim
                // to empty are dropped, while order and duplicates are kept. For example, [" X1 ",
                // null, ""] becomes ["X1"]. A missing or non-enumerable zones value saves an empty
                // list.
                var zones = new List<string>();
                object zonesObj;
                if (p.TryGetValue("zones", out zonesObj))
                {
                    var enumerable = zonesObj as System.Collections.IEnumerable;
                    if (enumerable != null)
                    {
                        foreach (var z in enumerable)
                        {
                            if (z == null) continue;
                            string code = z.ToString().Trim();
                            if (!string.IsNullOrEmpty(code)) zones.Add(code);
                        }
                    }
                }

                // Only a real boolean counts. A string such as "true", a number, or a missing key
                // leaves this false, and false is what gets saved.
                bool isHighway = false;
                object highwayObj;
                if (p.TryGetValue("isHighwayType", out highwayObj) && highwayObj is bool)
                    isHighway = (bool)highwayObj;

                // The whole configuration is replaced in one call. Fields missing from the payload
                // are not merged with the stored ones; they get the defaults above.
                CalloutZoneSettingsStore.UpdateDepartment(departmentId, new DepartmentZoneConfig
                {
                    Zones = zones,
                    IsHighwayType = isHighway,
                });
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleSetDepartmentZones threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS → C#. Wipe all state the mod persists.
        /// Payload { confirm: "WIPE" } — any other
        /// value is rejected as a safety check.
        /// </summary>
        private object HandleWipeAllData(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                // Same params check as the other handlers: no params dictionary means nothing is
                // wiped.
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // The comparison is ordinal, so "wipe", " WIPE" or a missing token is rejected
                // before any data is touched.
                if (!string.Equals(TryGetString(p, "confirm"), "WIPE", StringComparison.Ordinal))
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Confirm token mismatch — pass params.confirm = \"WIPE\".",
                    };

                // The warning is logged before the wipe starts, so the reset shows in the log even
                // when WipeEverything throws and the catch below reports the failure.
                EltaRen.Core.Log.Warn("BridgeApi.HandleWipeAllData: USER-INITIATED FACTORY RESET — wiping all state.");
                // The number of files removed is passed straight back to the caller as
                // filesDeleted.
                int filesDeleted = DataReset.WipeEverything();
                return new Dictionary<string, object> { ["ok"] = true, ["filesDeleted"] = filesDeleted };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleWipeAllData threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS → C#. Clear a per-department override and fall back to the
        /// catalogue defaults. Payload: { departmentId: string }.
        /// </summary>
        private object HandleResetDepartmentZones(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // Validation mirrors HandleSetDepartmentZones. A blank department id is rejected
                // before the store is called.
                string departmentId = TryGetString(p, "departmentId");
                if (string.IsNullOrWhiteSpace(departmentId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "departmentId required." };

                // Only this department's override is cleared. Other departments keep their saved
                // configuration.
                CalloutZoneSettingsStore.ResetDepartment(departmentId);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleResetDepartmentZones threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ── Settings → Badge & Profile editable rank list ──────────

        /// <summary>
        /// Read the "ranks" array of a payload as strings. Returns an
        /// empty list when it is missing or not a list.
        /// </summary>
        private static List<string> ReadRanksList(Dictionary<string, object> p)
        {
            object ranksObj;
            // A missing key or a null value gives a new empty list, never null, so callers can
            // iterate without checking.
            if (!p.TryGetValue("ranks", out ranksObj) || ranksObj == null)
                return new List<string>();
            var enumerable = ranksObj as System.Collections.IEnumerable;
            // A non-enumerable value, such as a number or a boolean, also gives an empty list.
            if (enumerable == null) return new List<string>();
            var list = new List<string>();
            // Null elements stay in the list as null, so its length and positions match the
            // payload array one for one.
            foreach (var v in enumerable) list.Add(v != null ? v.ToString() : null);
            return list;
        }

        /// <summary>
        /// Marshal an icon-layout-changed push to the MDT UI thread.
        /// The store may fire from another thread, so we BeginInvoke
        /// onto the Dispatcher captured at construction.
        /// </summary>
        private void OnIconLayoutChanged()
        {
            try
            {
                // BeginInvoke queues the push and returns at once. The push runs later on the
                // dispatcher's thread, whatever thread raised the change.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // This inner catch is needed because the outer try has already returned by the
                    // time the queued action runs, so it cannot see errors raised here.
                    try
                    {
                        // The whole snapshot is read when the action runs, so each queued push
                        // sends the full current layout, not just the change that queued it.
                        SendEvent("iconLayoutUpdated", SerialiseIconLayout());
                    }
                    catch (Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushIconLayout failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.OnIconLayoutChanged marshal failed.", ex);
            }
        }

        /// <summary>
        /// Serialise the current <see cref="IconLayoutStore.Snapshot"/>
        /// into the shape the JS bridge expects: camelCase keys, dictionary
        /// of id → {page, xPct, yPct}.
        /// </summary>
        private static object SerialiseIconLayout()
        {
            var snapshot = IconLayoutStore.Snapshot();
            // Keys are case-insensitive. Snapshot ids that differ only by case collapse into one
            // entry, and the later one wins.
            var result = new Dictionary<string, object>(snapshot.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in snapshot)
            {
                result[kv.Key] = new Dictionary<string, object>
                {
                    ["page"] = kv.Value.Page,
                    ["xPct"] = kv.Value.XPct,
                    ["yPct"] = kv.Value.YPct,
                };
            }
            return result;
        }

        /// <summary>
        /// JS → C#. Persist a single icon's saved page + percent position.
        /// Payload: { id: string, page: int, xPct: double, yPct: double }.
        /// Percentages are clamped to 0–100.
        /// </summary>
        private object HandleSetIconPosition(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                // Missing or non-dictionary params are rejected before any position is read.
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                string id = TryGetString(p, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };

                // All three values must be present and readable. If any is missing, nothing is
                // saved, so a position is never partly updated.
                int? page = TryGetInt(p, "page");
                double? xPct = TryReadDouble(p, "xPct");
                double? yPct = TryReadDouble(p, "yPct");
                if (!page.HasValue || !xPct.HasValue || !yPct.HasValue)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "page, xPct, yPct all required." };

                // Both percentages are clamped to 0–100: xPct 120 becomes 100, -3.5 becomes 0 and
                // 42 stays 42. The page value is passed through without clamping.
                double x = Math.Max(0d, Math.Min(100d, xPct.Value));
                double y = Math.Max(0d, Math.Min(100d, yPct.Value));
                IconLayoutStore.SetPosition(id, page.Value, x, y);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleSetIconPosition threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS → C#. Wipe every icon position so the JS layer falls back
        /// to defaults.
        /// </summary>
        private object HandleResetIconLayout()
        {
            try
            {
                // Reset removes every saved position at once. There is no per-icon reset here.
                IconLayoutStore.Reset();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleResetIconLayout threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ── Judge messages ───────────────────────────────────────────────

        /// <summary>
        /// Serialise the per-officer judge roster for the Messages tab.
        /// One entry per persona, with slot numbers in the order of
        /// <see cref="JudgeRoster.ForOfficer"/>. Unread count is the
        /// number of non-officer messages on that thread that haven't
        /// been flagged <c>IsRead</c>.
        /// </summary>
        private static object SerialiseJudgeRoster()
        {
            // This is the profile's roster key, not the display name, so personas and chat threads
            // are looked up per profile.
            string officer = CurrentOfficerName();
            var roster = JudgeRoster.ForOfficer(officer);
            var result = new List<object>(roster.Count);
            // Slots are numbered from 0 and go up once per persona, so slot 0 is the first entry
            // ForOfficer returned.
            int idx = 0;
            foreach (var p in roster)
            {
                bool active = JudgeRoster.IsActive(p);
                // The next active time is worked out from local DateTime.Now and sent below in
                // round-trip ISO 8601 ("o") format.
                DateTime nextActive = JudgeRoster.NextActiveAt(p, DateTime.Now);
                // The thread is null when there has been no conversation. The last-message fields
                // then become empty strings and both counts become 0.
                var thread = ChatThreadStore.GetThread(officer, p.Id);
                // The preview uses the thread's final element.
                ChatMessage last = thread != null && thread.Count > 0
                    ? thread[thread.Count - 1]
                    : null;
                // A message counts as unread only if From is not exactly "officer" and IsRead is
                // false. For example, [judge unread, officer, judge read] gives 1.
                int unread = thread == null ? 0 : thread.Count(
                    m => m.From != "officer" && !m.IsRead);
                result.Add(new Dictionary<string, object>
                {
                    ["personaId"]    = p.Id,
                    ["slot"]         = idx++,
                    // JudgeShift.Day reads "Day Docket"; any other shift
                    // reads "Night Docket".
                    ["specialty"]    = p.Shift == JudgeShift.Day
                        ? "Day Docket" : "Night Docket",
                    ["name"]         = p.FullName ?? "",
                    ["lastName"]     = p.LastName ?? "",
                    // Same value as title, kept under the older field name.
                    ["rank"]         = p.HonorificTitle,
                    ["title"]        = p.HonorificTitle,
                    ["status"]       = active ? "Active" : "OffDuty",
                    ["nextActiveAt"] = nextActive.ToString("o"),
                    ["lastBody"]     = last?.Body ?? "",
                    ["lastFrom"]     = last?.From ?? "",
                    ["lastAt"]       = last != null ? last.SentAt.ToString("o") : "",
                    ["unreadCount"]  = unread,
                    ["totalCount"]   = thread?.Count ?? 0,
                });
            }
            return result;
        }

        /// <summary>
        /// JS → C#. Send an officer message to a judge.
        /// Payload: { personaId: string, body: string }.
        /// Hands the message to JudgeService and returns the id and
        /// timestamp of the officer's message.
        /// </summary>
        private object HandleSendJudgeMessage(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // The checks run in order: params, then personaId, then body, then whether court
                // messaging is configured. Nothing is sent unless all four pass.
                string personaId = TryGetString(p, "personaId");
                string body = TryGetString(p, "body");
                if (string.IsNullOrWhiteSpace(personaId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "personaId required." };
                if (string.IsNullOrWhiteSpace(body))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "body required." };
                // When messaging is not configured, the reply is worded as temporary and no
                // message is stored or sent.
                if (!Secrets.IsConfigured)
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Court messaging unavailable. Try again in a moment.",
                    };

                // The message is filed under the roster key. If the service returned null, reading
                // sent.Id would throw and the catch would report ok=false.
                ChatMessage sent = JudgeService.OnOfficerMessage(CurrentOfficerName(), personaId, body);
                return new Dictionary<string, object>
                {
                    ["ok"]        = true,
                    ["messageId"] = sent.Id,
                    ["sentAt"]    = sent.SentAt.ToString("o"),
                };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleSendJudgeMessage threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ── Extradition ──────────────────────────────────────────────────

        /// <summary>
        /// JS → C#. Ask the warrant's issuing county to take custody.
        /// Payload: { pedId }. The outcome is seeded from the subject and
        /// today's date, so repeat requests on the same day agree. The
        /// sheriff's reply lands in the inbox.
        /// </summary>
        private object HandleRequestExtradition(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                object v;
                // pedId is only accepted when it arrives as a string. A number or other type
                // counts as missing.
                string pedId = p.TryGetValue("pedId", out v) ? v as string : null;
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "pedId required." };

                // Recent records are matched on IdentityKey, ignoring case, and the first match is
                // used.
                var record = RecordsStore.GetRecent().FirstOrDefault(r =>
                    string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (record == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject not found in records." };
                // A subject with no warrant is rejected before any roll is made or any inbox item
                // is created.
                if (record.Warrant == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject has no active warrant." };

                string county = record.Warrant.IssuingCounty;
                if (string.IsNullOrWhiteSpace(county))
                    county = (record.Warrant.IssuingCourt?.Contains("Blaine") ?? false) ? "Blaine County" : "Los Santos County";

                // The seed is a multiply-by-31 hash, starting at 17, of pedId|extradition|local
                // date. The same ped on the same day gets the same roll, sergeant and minutes.
                // Each repeat still adds another inbox item and, on a confirm, calls Dispatch
                // again.
                int seed = (pedId + "|extradition|" + DateTime.Now.ToString("yyyy-MM-dd"))
                    .Aggregate(17, (h, c) => h * 31 + c);
                // Draw order matters: the roll, then the sergeant name, then the draws inside each
                // branch. Adding or moving a Next call changes every later value for a given seed.
                var rng = new Random(seed);
                // Gives a roll from 0 to 99, which selects one of the four bands below.
                int roll = rng.Next(0, 100);
                string sergeant = SyntheticSergeantName(rng);
                // Strips " County", so "Blaine County" becomes "Blaine". Message bodies either add
                // " County" back or use the short form on its own.
                string countyShort = county.Replace(" County", "");

                string outcome, subject, body;
                // The bands are 0–54 confirmed (55%), 55–74 delayed (20%), 75–89 callback (15%)
                // and 90–99 declined (10%).
                if (roll < 55)
                {
                    outcome = "PICKUP_CONFIRMED";
                    subject = "Re: Extradition request — " + record.FullName;
                    // The ETA is 15 + Next(10, 35), so it falls between 25 and 49 minutes.
                    body = "Got your request. " + countyShort + " County will take custody on this one.\n\n"
                         + "Warrant details check out — " + record.Warrant.Charge + ", " + record.Warrant.Type
                         + ". Bond's set at " + record.Warrant.BondAmount + ".\n\n"
                         + "Hold the subject at your location. We're dispatching a unit now — "
                         + $"ETA roughly {15 + rng.Next(10, 35)} minutes depending on traffic. "
                         + "Keep them in cuffs and stand by; we'll handle transport from there.\n\n"
                         + "Appreciate the heads-up.";
                    // A Dispatch failure is only logged as a warning. The confirmation email and
                    // the ok result still go out.
                    try
                    {
                        ExtraditionUnitService.Dispatch(record.IdentityKey, record.FullName, county, sergeant);
                    }
                    catch (Exception ex)
                    {
                        EltaRen.Core.Log.Warn("ExtraditionUnitService.Dispatch threw — " + ex.Message);
                    }
                }
                else if (roll < 75)
                {
                    outcome = "PICKUP_DELAYED";
                    // The delay is 40 + Next(0, 50), which gives 40 to 89 minutes.
                    int minutes = 40 + rng.Next(0, 50);
                    subject = "Re: Extradition request — " + record.FullName + " (delayed)";
                    body = "We can take this one, but heads-up — we're spread thin out here right now. "
                         + $"Closest available unit is at least {minutes} minutes out, possibly longer.\n\n"
                         + "If you can hold the subject that long, we'll commit. Otherwise it's your call — "
                         + "we'll understand if you can't sit on a " + record.Warrant.Severity
                         + " warrant for an hour and a half.\n\nLet dispatch know either way.";
                }
                else if (roll < 90)
                {
                    outcome = "CALLBACK";
                    // The callback wait is 15 + Next(0, 20), which gives 15 to 34 minutes.
                    int minutes = 15 + rng.Next(0, 20);
                    subject = "Re: Extradition request — " + record.FullName + " (pending review)";
                    body = "Received. Need to run this past the watch commander — we've got a couple competing "
                         + "priorities on shift right now.\n\n"
                         + $"Give us about {minutes} minutes and we'll call you back with a yes or no. "
                         + "Don't release the subject in the meantime if you can avoid it.\n\nTalk soon.";
                }
                else
                {
                    outcome = "DECLINE";
                    // Only the exact, case-sensitive string "felony" gets the no-units reason. Any
                    // other severity, including "Felony" or null, gets the threshold reason.
                    string reason = record.Warrant.Severity == "felony"
                        ? "no available units in your patrol area for the next 4 hours minimum"
                        : "this one falls below our extradition threshold for the current shift";
                    subject = "Re: Extradition request — " + record.FullName + " (declined)";
                    body = "Appreciate the call, but we're going to have to pass on this one.\n\n"
                         + "Honest answer: " + reason + ". The warrant stays active in " + countyShort
                         + " — if they show up here on their own we'll handle it.\n\n"
                         + "Your call on whether to release the subject or process them on your end for any "
                         + "local charges. Sorry we couldn't help.";
                }

                // Each request creates a new unread item with a Guid id in "N" format. The same
                // body text goes into both Take and PlainBody.
                InboxStore.Add(new InboxItem
                {
                    Id         = Guid.NewGuid().ToString("N"),
                    ReceivedAt = DateTime.Now,
                    From       = "Sgt. " + sergeant,
                    FromRank   = "Sergeant",
                    FromUnit   = county + " Sheriff's Office — Dispatch",
                    Subject    = subject,
                    Greeting   = "Hey,",
                    Take       = body,
                    Banter     = "",
                    Signature  = "— Sgt. " + sergeant + ", " + countyShort + " Sheriff",
                    PlainBody  = body,
                    IsRead     = false,
                });

                EltaRen.Core.Log.Info("Extradition request: pedId=" + pedId + ", county=" + county + ", outcome=" + outcome);
                // The outcome is one of four fixed codes, returned with the county that was
                // resolved, so the UI can react without reading the inbox.
                return new Dictionary<string, object>
                {
                    ["ok"]      = true,
                    ["outcome"] = outcome,
                    ["county"]  = county,
                };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandleRequestExtradition threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Picks one name uniformly from the fixed array and uses up one value from the shared rng,
        /// which moves the caller's random sequence on.
        /// </summary>
        private static string SyntheticSergeantName(Random rng)
        {
            string[] names =
            {
                "Reyes", "Beckett", "Holloway", "Tanaka", "McKinnon", "Drummond",
                "Vasquez", "Fitzgerald", "Okafor", "Bridger", "Castellanos", "Park",
            };
            return names[rng.Next(0, names.Length)];
        }

        /// <summary>
        /// JS → C#. The active extradition unit for a subject, or null.
        /// Payload: { pedId }.
        /// </summary>
        private object HandleGetExtraditionUnit(Dictionary<string, object> msg)
        {
            try
            {
                // Unlike the other handlers, this one returns plain null for a missing pedId, no
                // active unit, or any exception, so the JS side cannot tell these cases apart.
                string pedId = null;
                object paramsObj;
                if (msg.TryGetValue("params", out paramsObj))
                {
                    var p = paramsObj as Dictionary<string, object>;
                    if (p != null)
                    {
                        object v;
                        pedId = p.TryGetValue("pedId", out v) ? v as string : null;
                    }
                }

                if (string.IsNullOrWhiteSpace(pedId)) return null;

                // Only the unit the store reports as active for this ped is returned.
                ExtraditionUnit unit = ExtraditionUnitStore.ActiveForPed(pedId);
                if (unit == null) return null;
                return SerialiseExtraditionUnit(unit);
            }
            catch (Exception ex)
            {
                // Exceptions here are logged at Info level, not Error.
                EltaRen.Core.Log.Info("HandleGetExtraditionUnit threw — " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// JS → C#. Hand the subject over to an extradition unit on scene.
        /// Payload: { unitId }.
        /// </summary>
        private object HandleHandoverSuspect(Dictionary<string, object> msg)
        {
            try
            {
                string unitId = null;
                object paramsObj;
                if (msg.TryGetValue("params", out paramsObj))
                {
                    var p = paramsObj as Dictionary<string, object>;
                    if (p != null)
                    {
                        object v;
                        unitId = p.TryGetValue("unitId", out v) ? v as string : null;
                    }
                }

                // unitId must arrive as a non-blank string. Otherwise the service is never called.
                if (string.IsNullOrWhiteSpace(unitId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "unitId required." };

                // When RequestHandover returns false, the reply always gives the OnScene message.
                // The error key is null on success.
                bool ok = ExtraditionUnitService.RequestHandover(unitId);
                return new Dictionary<string, object>
                {
                    ["ok"]    = ok,
                    ["error"] = ok ? null : "Unit not in OnScene state.",
                };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("HandleHandoverSuspect threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static object SerialiseExtraditionUnit(ExtraditionUnit u)
        {
            // Null-safe. Missing strings become "", backend defaults to "Custom", onSceneAt stays
            // null until it is set, and times use round-trip "o" format.
            if (u == null) return null;
            return new Dictionary<string, object>
            {
                ["id"]           = u.Id,
                ["pedId"]        = u.PedIdentityKey ?? "",
                ["pedName"]      = u.PedName ?? "",
                ["county"]       = u.County ?? "",
                ["sergeantName"] = u.SergeantName ?? "",
                ["backend"]      = u.Backend ?? "Custom",
                ["status"]       = u.Status ?? "",
                ["dispatchedAt"] = u.DispatchedAt.ToString("o"),
                ["onSceneAt"]    = u.OnSceneAt?.ToString("o"),
                ["etaSeconds"]   = u.EtaSecondsRemaining,
            };
        }

        // ── Email inbox ──────────────────────────────────────────────────

        /// <summary>
        /// JS → C#. Print the judge warrant attached to an inbox email:
        /// stamp it printed, log the activity, tell the officer which key
        /// serves it, and spawn the paper prop.
        /// Payload: { inboxId }.
        /// </summary>
        private object HandlePrintJudgeWarrant(Dictionary<string, object> msg)
        {
            try
            {
                object paramsObj;
                var p = msg.TryGetValue("params", out paramsObj) ? paramsObj as Dictionary<string, object> : null;
                if (p == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                string inboxId = TryGetString(p, "inboxId");
                if (string.IsNullOrWhiteSpace(inboxId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "inboxId required." };

                // The email must exist and carry a warrant payload. Ordinary inbox items are
                // rejected here.
                InboxItem item = InboxStore.ById(inboxId);
                if (item == null || item.WarrantPayload == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No warrant found for that email." };

                // The defaults are type "Arrest", subject "(unspecified)" and pedId "". These
                // values then flow into the activity entry, the notification and the prop spawn.
                string type = item.WarrantPayload.WarrantType ?? "Arrest";
                string subject = item.WarrantPayload.Subject ?? "(unspecified)";
                string pedId = item.WarrantPayload.PedId ?? "";

                // Marking the email printed and logging the activity happen before the game-side
                // steps, so both stay recorded if those later steps fail. Each repeat print logs
                // another activity entry.
                InboxStore.MarkWarrantPrinted(inboxId);
                ActivityLog.Log("citation_issued", "Warrant printed: " + subject,
                    type + " warrant · " + (item.WarrantPayload.IssuingJudge ?? "Court"), pedId, subject);

                try
                {
                    // A local copy is captured by the fiber's lambda and used when the fiber runs.
                    string typeNotif = type;
                    // The notification is shown on a new named game fiber instead of the calling
                    // thread. Failures inside the fiber, or in starting it, are only logged as
                    // warnings.
                    Rage.GameFiber.StartNew(() =>
                    {
                        try
                        {
                            // The ~b~, ~y~, ~s~ and ~n~ codes are GTA text formatting: blue,
                            // yellow, reset colour and newline. The key shown comes from
                            // Config.CitationHandKey.
                            Rage.Game.DisplayNotification(string.Format(
                                "~b~EltaRen~s~~n~{0} warrant printed.~n~Press ~y~{1}~s~ to serve it.",
                                typeNotif, EltaRen.Core.Config.CitationHandKey));
                        }
                        catch (Exception ex)
                        {
                            EltaRen.Core.Log.Warn("Judge-warrant DisplayNotification failed: " + ex.Message);
                        }
                    }, "EltaRen Judge Warrant Notification");
                }
                catch (Exception ex)
                {
                    EltaRen.Core.Log.Warn("GameFiber.StartNew failed: " + ex.Message);
                }

                try
                {
                    // The paper prop is spawned for the warrant's pedId, which may be "". A
                    // failure is only logged, and the handler still returns ok.
                    CitationProp.Spawn(pedId, "Warrant");
                }
                catch (Exception ex)
                {
                    EltaRen.Core.Log.Warn("CitationProp.Spawn (judge warrant) failed: " + ex.Message);
                }

                // Returns the resolved type and subject, defaults included, so the UI shows
                // exactly what was printed.
                return new Dictionary<string, object>
                {
                    ["ok"]      = true,
                    ["type"]    = type,
                    ["subject"] = subject,
                };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.HandlePrintJudgeWarrant threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Expose the current officer's roster key to external callers.
        /// Falls back to "Unknown Officer" when nothing has been
        /// cached yet.
        /// </summary>
        internal static string CachedOfficerNameForExternal() => CurrentOfficerName();

        /// <summary>
        /// Expose the current officer's display name to external callers
        /// (see <see cref="CurrentOfficerDisplayName"/>).
        /// </summary>
        internal static string CachedOfficerDisplayNameForExternal() => CurrentOfficerDisplayName();

        /// <summary>
        /// Reads the static cache filled by RefreshOfficerNameFromGameThread, using "Unknown
        /// Officer" when it is empty. Any exception from the profile store gives back that raw name
        /// instead.
        /// </summary>
        private static string CurrentOfficerName()
        {
            string name = _cachedOfficerName;
            string raw = string.IsNullOrEmpty(name) ? "Unknown Officer" : name;

            // Resolve to the PROFILE's roster key, never the raw display
            // name, so storage stays keyed per profile.
            try { return EltaRen.Core.ProfilesStore.RosterKeyFor(EltaRen.Core.ProfilesStore.Active, raw); }
            catch { return raw; }
        }

        /// <summary>
        /// Cosmetic display name for the active profile, resolved by
        /// <see cref="ProfilesStore.DisplayNameFor"/>. Falls back to the
        /// cached name ("Unknown Officer" when none) if the store fails.
        /// </summary>
        private static string CurrentOfficerDisplayName()
        {
            // Uses the same fallback as CurrentOfficerName but resolves through DisplayNameFor.
            // Use it only for display, never as a storage key.
            string name = _cachedOfficerName;
            string raw = string.IsNullOrEmpty(name) ? "Unknown Officer" : name;

            try { return EltaRen.Core.ProfilesStore.DisplayNameFor(EltaRen.Core.ProfilesStore.Active, raw); }
            catch { return raw; }
        }

        /// <summary>
        /// Re-read the local player's persona name and update the
        /// cached name. Must run on the GAME thread —
        /// LSPD Persona access can throw if called from a non-game
        /// thread on some LSPD revisions.
        /// </summary>
        public static void RefreshOfficerNameFromGameThread()
        {
            try
            {
                // Returns without touching the cache when there is no player ped or the ped no
                // longer exists, so the last known name stays.
                var ped = Rage.Game.LocalPlayer?.Character;
                if (ped == null || !ped.Exists()) return;
                var persona = Functions.GetPersonaForPed(ped);
                // A null persona or a blank name is ignored, so the cache is never overwritten
                // with an empty value.
                if (persona != null && !string.IsNullOrWhiteSpace(persona.FullName))
                    _cachedOfficerName = persona.FullName;
            }
            catch (Exception ex) { Log.Warn("RefreshOfficerNameFromGameThread failed: " + ex.Message); }
        }

        // ── Records ──────────────────────────────────────────────
        //
        // Serialises a list of person records for the records panel.

        private static object SerialiseRecords(IList<PedRecord> records)
        {
            // Each record is serialised with SerialiseOne, keeping order, and the result is built
            // into a new list at once.
            return records.Select(SerialiseOne).ToList();
        }

        // ── Record search by name ──
        //
        // Backs the MDT "Search Ped by Name" modal. Looks up the store
        // for an exact FullName match first; if nothing lines up we
        // synthesise a record on the fly from the typed name (hash-
        // seeded DOB, hash-seeded gender) so the search panel always
        // has something to show — even when the typed name is
        // unrelated to anybody we've actually encountered. Synthesised
        // records are saved back into the store as search-only so
        // repeated lookups of the same name converge.

        private object HandleSearchPed(Dictionary<string, object> msg)
        {
            try
            {
                string name = null;
                object paramsObj;
                if (msg.TryGetValue("params", out paramsObj))
                {
                    var p = paramsObj as Dictionary<string, object>;
                    if (p != null)
                    {
                        object v;
                        // The name must arrive as a string. This handler replies with a "found"
                        // key instead of "ok".
                        name = p.TryGetValue("name", out v) ? v as string : null;
                    }
                }

                if (string.IsNullOrWhiteSpace(name))
                    return new Dictionary<string, object> { ["found"] = false, ["error"] = "Name required." };

                // The name is trimmed before the length check, so " Al " becomes "Al" and is
                // rejected as too short, while " Bob " is accepted as "Bob".
                string clean = name.Trim();
                if (clean.Length < 3)
                    return new Dictionary<string, object> { ["found"] = false, ["error"] = "Name too short." };

                // First pass: case-insensitive full-name match against
                // the existing persisted store.
                var existing = RecordsStore.GetRecent();
                // Stored names are trimmed too, and blank ones are skipped. The first record that
                // matches, ignoring case, wins.
                var match = existing.FirstOrDefault(r =>
                    !string.IsNullOrEmpty(r.FullName) &&
                    string.Equals(r.FullName.Trim(), clean, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                    return new Dictionary<string, object>
                    {
                        ["found"]       = true,
                        ["record"]      = SerialiseOne(match),
                        ["synthesized"] = false,
                    };

                // Second pass: synthesise a plausible identity. Hash-
                // seeded so the same name always lands the same DOB /
                // gender.
                var dob = PedRecord.SynthesizeDob(clean);
                var gender = PedRecord.SynthesizeGender(clean);
                // The new record's contact type is "Records Search", with the date of birth and
                // gender derived from the cleaned name.
                var synth = PedRecord.FromIdentity(
                    fullName: clean,
                    dob: dob,
                    gender: gender,
                    contactType: "Records Search");
                // The record is flagged SearchableOnly before it is stored, so it is saved and
                // returned with that flag.
                synth.SearchableOnly = true;
                RecordsStore.Add(synth);

                EltaRen.Core.Log.Info(
                    $"Records search synthesised: {synth.FullName} (DOB {synth.Birthday:yyyy-MM-dd}, search-only).");

                // synthesized=true lets the panel tell a generated identity from one found in the
                // store.
                return new Dictionary<string, object>
                {
                    ["found"]       = true,
                    ["record"]      = SerialiseOne(synth),
                    ["synthesized"] = true,
                };
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Error("HandleSearchPed threw.", ex);
                return new Dictionary<string, object> { ["found"] = false, ["error"] = ex.Message };
            }
        }
    }
}
