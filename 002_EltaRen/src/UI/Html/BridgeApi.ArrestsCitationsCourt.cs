/*
 * Bridges the MDT web page and the game. Request handlers read a params dictionary, validate it,
 * then file arrests, citations and warrant prints into the court, activity and progression
 * services. They return small dictionaries whose ok flag tells success, with an error text on most
 * failures. Serialise helpers flatten store contents into nested dictionaries and lists, with
 * string defaults for most nulls, so the page gets a steady shape. Change callbacks for court
 * cases, progression and settings hop onto the UI dispatcher and push named events through
 * SendEvent. SendEvent queues each post on the dispatcher and stops pushing once the CoreWebView2
 * reports itself disposed, while in-game feedback runs separately in Rage game fibers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Rage;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Reports;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// JS<->C# bridge for the WebView2 MDT shell.
    ///
    /// Reply:         { "id": int, "result": {...} }
    /// Server pushes: { "event": "...", "data": ... }
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>
        /// Builds the activity feed as one plain dictionary per entry, in ActivityLog.All() order.
        /// Timestamps use the "o" round-trip format, and null text fields become "" so the page
        /// never receives null for them.
        /// </summary>
        private static object SerialiseActivityLog()
        {
            return EltaRen.Activity.ActivityLog.All().Select(e => (object)new Dictionary<string, object>
            {
                ["id"]       = e.Id,
                ["at"]       = e.At.ToString("o"),
                ["type"]     = e.Type,
                ["title"]    = e.Title ?? "",
                ["subtitle"] = e.Subtitle ?? "",
                ["pedId"]    = e.PedId ?? "",
                ["pedName"]  = e.PedName ?? "",
            }).ToList();
        }

        /// <summary>
        /// Pushes court cases and the records list after court cases change. The outer try only
        /// covers queuing with BeginInvoke. The inner try covers building and pushing the payloads,
        /// which happens later on the dispatcher thread, where the outer catch can no longer reach.
        /// </summary>
        private void OnCourtCasesChanged()
        {
            // WebView2 methods must run on the UI dispatcher.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Both payloads are built here on the dispatcher, and SendEvent then
                        // queues one more dispatcher item per push. Cases are therefore queued
                        // before records and reach the page in that order.
                        SendEvent("courtCasesUpdated", SerialiseCourtCases());
                        // Resolution flips cases between Pending and Closed, which changes
                        // the per-ped summary in the Records list — re-push so the named
                        // column updates without a manual refresh.
                        SendEvent("recordsUpdated", SerialiseRecords(RecordsStore.GetRecent()));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushCourtCases failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnCourtCasesChanged marshal failed.", ex);
            }
        }

        /// <summary>
        /// Wraps a result with its request id as { id, result } and posts it as JSON. Unlike
        /// SendEvent, it checks no disposed flags and does not queue on the dispatcher, so it posts
        /// on the calling thread. Any failure, including serialisation, is only logged.
        /// </summary>
        private void SendResponse(int id, object result)
        {
            try
            {
                var payload = _json.Serialize(new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["result"] = result,
                });
                _core.PostWebMessageAsJson(payload);
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.SendResponse failed.", ex);
            }
        }

        // Fires server -> JS events without a request id.
        private void SendEvent(string name, object data)
        {
            // Checked once before queuing to skip the work early, and again inside the queued
            // action, because disposal can happen between queuing and running.
            if (_disposed || _coreDisposed) return;
            // Copied to a local so the null check and BeginInvoke use the same instance even if
            // the field changes in between.
            var dispatcher = _uiDispatcher;
            if (dispatcher == null) return;
            try
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_disposed || _coreDisposed) return;
                    try
                    {
                        // data is serialised only when the action runs, so the page gets the
                        // object as it is at that moment, not as it was when SendEvent was called.
                        var payload = _json.Serialize(new Dictionary<string, object>
                        {
                            ["event"] = name,
                            ["data"] = data,
                        });
                        _core.PostWebMessageAsJson(payload);
                    }
                    catch (InvalidOperationException iex) when (IsDisposedException(iex))
                    {
                        // CoreWebView2 object is disposed. Flag it once so further
                        // pushes are skipped instead of logging the same failure.
                        if (!_coreDisposed)
                        {
                            // Once this is set, the early checks make every later SendEvent return
                            // at once. No method here clears the flag.
                            _coreDisposed = true;
                            Log.Warn("BridgeApi: CoreWebView2 reports disposed (likely a WPF/WebView2 hibernation under pause). Push events will be skipped; the WebView will be rebuilt on the next MDT open.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.SendEvent (dispatched) failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Reached only when queuing itself throws. Exceptions inside the queued action are
                // caught there. Only the message is logged here, not the stack.
                Log.Warn("BridgeApi.SendEvent: dispatcher unavailable — " + ex.Message);
            }
        }

        /// <summary>True if the exception's Message indicates a CoreWebView2 post-dispose access.</summary>
        private static bool IsDisposedException(InvalidOperationException ex)
        {
            var msg = ex?.Message;
            // Matches "disposed" anywhere in the message, ignoring case, so "Cannot access a
            // disposed object." gives true. A null exception or message gives false. When the
            // filter is false, SendEvent's general catch takes the exception instead.
            return msg != null && msg.IndexOf("disposed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps each citation option tuple to { name, fine, group } from Item1, Item2 and Item3,
        /// keeping the pool's order.
        /// </summary>
        private static object SerialiseCitationsPool()
        {
            return RecordPool.GetCitationOptions().Select(c => (object)new Dictionary<string, object>
            {
                ["name"] = c.Item1,
                ["fine"] = c.Item2,
                ["group"] = c.Item3,
            }).ToList();
        }

        private static object SerialiseCourtCases()
        {
            // Each stored case goes through SerialiseFiledCase, in CourtCaseStore.All() order.
            return EltaRen.Court.CourtCaseStore.All().Select(SerialiseFiledCase).ToList();
        }

        /// <summary>
        /// Flattens one case into the shape the page reads. Text fields default to "" (PedName to
        /// "Unknown") and lists default to empty lists. The nullable timestamps, PresidingJudgeName
        /// and the transcripts are passed through and can come out as JSON null.
        /// </summary>
        private static object SerialiseFiledCase(EltaRen.Court.FiledCase c)
        {
            var result = new Dictionary<string, object>
            {
                ["id"] = c.Id,
                ["reportNumber"] = c.ReportNumber ?? "",
                ["type"] = c.Type,
                ["pedId"] = c.PedId,
                ["pedName"] = c.PedName ?? "Unknown",
                ["pedDob"] = c.PedDob ?? "",
                ["filedAt"] = c.FiledAt.ToString("o"),
                ["phaseStartedAt"] = c.PhaseStartedAt?.ToString("o"),
                ["resolutionDueAt"] = c.ResolutionDueAt?.ToString("o"),
                ["resolvedAt"] = c.ResolvedAt?.ToString("o"),
                ["status"] = c.Status ?? "",
                ["outcome"] = c.Outcome ?? "",
                ["courtRuling"] = c.CourtRuling ?? "",
                ["narrative"] = c.Narrative ?? "",
                ["officerName"] = c.OfficerName ?? "",
                ["officerSignature"] = c.OfficerSignature ?? "",
                ["charge"] = c.Charge ?? "",
                ["fine"] = c.Fine,
                ["isWarning"] = c.IsWarning,
                ["primaryCharge"] = c.PrimaryCharge ?? "",
                ["allCharges"] = c.AllCharges ?? new List<string>(),
                ["severity"] = c.Severity ?? "",
                ["jailDays"] = c.JailDays,
                ["communityServiceHours"] = c.CommunityServiceHours,
                ["probationMonths"] = c.ProbationMonths,
                // Courtroom evidence + per-charge verdicts.
                ["evidence"] = (c.Evidence ?? new List<EltaRen.Court.ArrestEvidence>()).Select(e =>
                    (object)new Dictionary<string, object>
                    {
                        // Evidence is copied field by field with "" defaults. SupportedCharges
                        // keeps the charge names the officer linked to the item when the arrest
                        // was filed.
                        ["id"]               = e.Id,
                        ["itemName"]         = e.ItemName ?? "",
                        ["category"]         = e.Category ?? "",
                        ["quantity"]         = e.Quantity ?? "",
                        ["source"]           = e.Source ?? "",
                        ["notes"]            = e.Notes ?? "",
                        ["supportedCharges"] = e.SupportedCharges ?? new List<string>(),
                    }).ToList(),
                ["perChargeVerdicts"] = (c.PerChargeVerdicts ?? new List<EltaRen.Court.ChargeVerdict>()).Select(pv =>
                    (object)new Dictionary<string, object>
                    {
                        // Each entry carries its own charge name, verdict and reasoning, with ""
                        // for any missing value.
                        ["charge"]    = pv.Charge ?? "",
                        ["verdict"]   = pv.Verdict ?? "",
                        ["reasoning"] = pv.Reasoning ?? "",
                    }).ToList(),

                // Courtroom transcripts + sentencing reasoning.
                ["initialTranscript"]   = SerialiseTranscript(c.InitialTranscript),
                ["trialTranscript"]     = SerialiseTranscript(c.TrialTranscript),
                ["sentenceReasoning"]   = c.SentenceReasoning ?? "",
                ["presidingJudgeId"]    = c.PresidingJudgeId,
                ["presidingJudgeName"]  = c.PresidingJudgeName,

                ["llmGenerated"] = c.LlmGenerated,
                ["llmFailed"]    = c.LlmFailed,
            };
            return result;
        }

        private static object SerialiseTranscript(EltaRen.Court.CourtroomTranscript t)
        {
            // An unset transcript serialises as JSON null. A set one passes its five sections
            // through without defaults, so a single section can still be null.
            if (t == null) return null;
            return new Dictionary<string, object>
            {
                ["opening"]    = t.Opening,
                ["evidence"]   = t.Evidence,
                ["defense"]    = t.Defense,
                ["ruling"]     = t.Ruling,
                ["sentencing"] = t.Sentencing,
            };
        }

        // -- Input-focus handler ------------------------------------------
        private static void HandleSetInputFocused(Dictionary<string, object> msg)
        {
            try
            {
                // The static IsInputFocused flag changes only when params.focused is an actual
                // bool. A missing key, a string such as "true" or any other shape leaves it
                // unchanged.
                if (msg.TryGetValue("params", out var p) && p is Dictionary<string, object> args)
                {
                    if (args.TryGetValue("focused", out var f) && f is bool b)
                        IsInputFocused = b;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("setInputFocused failed: " + ex.Message);
            }
        }

        // Resolves a court case immediately on request from the MDT.
        private object HandleRevealCourtCase(Dictionary<string, object> msg)
        {
            try
            {
                string id = null;
                // caseId must arrive as a string. A number or any other type becomes null and is
                // rejected below as missing.
                if (msg.TryGetValue("params", out var p) && p is Dictionary<string, object> args)
                    id = args.TryGetValue("caseId", out var c) ? c as string : null;

                if (string.IsNullOrWhiteSpace(id)) {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "caseId required." };
                }

                bool advanced = false;
                try
                {
                    // A throw from ResolveNow is logged and then reported as ok=false with no
                    // error text. That is the same reply as a case that simply did not advance;
                    // only failures outside this inner try carry an error message.
                    advanced = EltaRen.Court.CourtResolver.ResolveNow(id);
                }
                catch (Exception ex)
                {
                    Log.Error("revealCourtCase: ResolveNow threw.", ex);
                }
                Log.Info(string.Format("revealCourtCase: id={0}, resolved={1}", id, advanced));
                // ok mirrors ResolveNow's return value directly, so false covers both "not
                // resolved now" and a swallowed failure.
                return new Dictionary<string, object> { ["ok"] = advanced };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRevealCourtCase threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Maps each charge option tuple to { name, severity, group } from Item1, Item2 and Item3,
        /// keeping the pool's order.
        /// </summary>
        private static object SerialiseChargesPool()
        {
            return RecordPool.GetChargeOptions().Select(c => (object)new Dictionary<string, object>
            {
                ["name"] = c.Item1,
                ["severity"] = c.Item2,
                ["group"] = c.Item3,
            }).ToList();
        }

        private object HandleIssueArrest(Dictionary<string, object> msg)
        {
            try
            {
                // Every rejection below returns { ok=false, error } before anything is scheduled,
                // stored or written to the activity log.
                if (!msg.TryGetValue("params", out var p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // Missing keys and values of the wrong type both become null through "as string".
                // Only pedId is required; narrative and signature may stay null.
                var pedId = args.TryGetValue("pedId", out var pd) ? pd as string : null;
                var narrative = args.TryGetValue("narrative", out var na) ? na as string : null;
                var signature = args.TryGetValue("officerSignature", out var os) ? os as string : null;
                if (string.IsNullOrWhiteSpace(pedId)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "pedId required." };
                if (!args.TryGetValue("primaryCharge", out var pcRaw) || !(pcRaw is Dictionary<string, object> primaryObj))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Primary charge required." };
                var primaryName = primaryObj.TryGetValue("name", out var n) ? n as string : null;
                // The "misdemeanor" default applies only when the key is absent. A severity that
                // is present but not a string becomes null. The activity log and notification then
                // show MISDEMEANOR, while the reply returns null.
                var severity = primaryObj.TryGetValue("severity", out var s) ? s as string : "misdemeanor";
                if (string.IsNullOrWhiteSpace(primaryName)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Primary charge name required." };

                // The primary charge is always first, so chargesAll.Count - 1 is the number of
                // additional charges. For example, a primary plus two additional names gives Count
                // 3, logged as "+2 additional" and shown as "3 charges".
                var chargesAll = new List<string> { primaryName };
                // Additional charges are read only from an ArrayList. Entries that are not
                // dictionaries or have a blank name are skipped without error, and a name
                // repeating the primary is kept as a second entry.
                if (args.TryGetValue("additionalCharges", out var addsRaw) && addsRaw is System.Collections.ArrayList adds)
                {
                    foreach (var ao in adds)
                    {
                        if (ao is Dictionary<string, object> d)
                        {
                            var an = d.TryGetValue("name", out var v) ? v as string : null;
                            if (!string.IsNullOrWhiteSpace(an)) chargesAll.Add(an);
                        }
                    }
                }

                // The subject must be in RecordsStore.GetRecent(). The first record whose
                // IdentityKey matches pedId, ignoring case, is used; a subject not in that list is
                // rejected.
                var ped = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (ped == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject not found in records." };

                // Parse the evidence selection out of the JS payload. Each item
                // comes through as { id, supportedCharges[] }; we look up the
                // stored evidence item so name/category/quantity are
                // authoritative regardless of how the UI labelled the row.
                var selectedEvidence = new List<EltaRen.Court.ArrestEvidence>();
                // Evidence is optional. An absent or non-array value leaves the list empty, and
                // the arrest is still filed.
                if (args.TryGetValue("evidence", out var evRaw) && evRaw is System.Collections.ArrayList evArr)
                {
                    foreach (var eo in evArr)
                    {
                        if (!(eo is Dictionary<string, object> ed)) continue;
                        var evId = ed.TryGetValue("id", out var idRaw) ? idRaw as string : null;
                        if (string.IsNullOrWhiteSpace(evId)) continue;
                        // Ids not found in EvidenceStore are skipped, so only stored items reach
                        // the case.
                        var item = EltaRen.Evidence.EvidenceStore.ById(evId);
                        if (item == null) continue; // dropped silently
                        var supported = new List<string>();
                        if (ed.TryGetValue("supportedCharges", out var scRaw) && scRaw is System.Collections.ArrayList scArr)
                        {
                            foreach (var sc in scArr)
                            {
                                var s2 = sc as string;
                                // Non-string and blank entries are ignored. Supported charge names
                                // are not checked against chargesAll, so they can name charges
                                // that are not on this arrest.
                                if (s2 != null && !string.IsNullOrWhiteSpace(s2)) supported.Add(s2);
                            }
                        }
                        selectedEvidence.Add(new EltaRen.Court.ArrestEvidence
                        {
                            Id               = item.Id,
                            ItemName         = item.ItemName,
                            Category         = item.Category,
                            Quantity         = item.Quantity,
                            Source           = item.Source,
                            Notes            = item.Notes,
                            SupportedCharges = supported,
                        });
                    }
                }

                // Two officer names are used. The plain name keys the supervisor lookup, while the
                // display name is stored on the case as OfficerName.
                var officerName = CurrentOfficerName();
                var officerDisplayName = CurrentOfficerDisplayName();
                // supervisor?.Id below tolerates a null result here, which leaves SupervisorId
                // null on the filed case.
                var supervisor = SupervisorRoster.Supervise(officerName, "arrest_review");
                // The new arrest case gets a 32-digit hex Guid id, Outcome "Pending", the date of
                // birth as yyyy-MM-dd and FiledAt in local time.
                var record = new EltaRen.Court.FiledCase
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Type = "arrest",
                    PedId = pedId,
                    PedName = ped.FullName ?? "Unknown",
                    PedDob = ped.Birthday.ToString("yyyy-MM-dd"),
                    FiledAt = DateTime.Now,
                    PrimaryCharge = primaryName,
                    AllCharges = chargesAll,
                    Severity = severity,
                    Outcome = "Pending",
                    Narrative = narrative,
                    Evidence = selectedEvidence,
                    OfficerName = officerDisplayName,
                    OfficerSignature = signature,
                    SupervisorId = supervisor?.Id,
                };
                // Court scheduling and supervisor review both receive the record before
                // CourtCaseStore.Add stores it.
                EltaRen.Court.CourtResolver.Schedule(record);
                // Supervisor review pass for the arrest.
                EltaRen.Reports.SupervisorReviewService.ScheduleArrestReview(record);
                EltaRen.Court.CourtCaseStore.Add(record);
                // The narrative is logged in quotes, cut to its first 60 characters with "…"
                // appended when longer: a 75-character narrative logs 60 characters plus the
                // ellipsis. A null or empty narrative logs as (none).
                Log.Info(string.Format("Arrest logged: pedId={0}, primary='{1}' ({2}), +{3} additional, narrative={4}",
                    pedId, primaryName, severity, chargesAll.Count - 1,
                    string.IsNullOrEmpty(narrative) ? "(none)" : "\"" + narrative.Substring(0, Math.Min(60, narrative.Length)) + (narrative.Length > 60 ? "…" : "") + "\""));

                // XP per arrest, counted the moment the arrest is logged.
                EltaRen.Progression.ProgressionService.NoteAction("arrest", 1);

                // The subtitle joins the severity in upper case, the primary charge and, only when
                // there are extra charges, a "+N additional" suffix, e.g. "MISDEMEANOR · primary ·
                // +1 additional".
                EltaRen.Activity.ActivityLog.Log(
                    "arrest_logged",
                    "Arrest logged: " + (ped.FullName ?? "Unknown"),
                    (severity?.ToUpperInvariant() ?? "MISDEMEANOR") + " · " + primaryName + (chargesAll.Count > 1 ? $" · +{chargesAll.Count - 1} additional" : ""),
                    pedId,
                    ped.FullName
                );

                // Brief in-game HUD notification so the officer sees the result.
                try
                {
                    // Values are captured in locals before the fiber starts. The notification runs
                    // on its own Rage game fiber, so the reply does not wait for it to show, and a
                    // failure there is only logged.
                    int totalCount = chargesAll.Count;
                    string sev = severity?.ToUpperInvariant() ?? "MISDEMEANOR";
                    Rage.GameFiber.StartNew(() =>
                    {
                        try
                        {
                            Rage.Game.DisplayNotification(
                                $"~b~EltaRen~s~~n~Arrest logged: {sev}, {totalCount} charge{(totalCount == 1 ? "" : "s")}~n~~y~Pending~s~ court resolution."
                            );
                        }
                        catch (Exception ex) { Log.Warn("Arrest DisplayNotification failed: " + ex.Message); }
                    }, "EltaRen Arrest Notification");
                }
                catch (Exception ex) { Log.Warn("GameFiber.StartNew failed: " + ex.Message); }

                // count includes the primary charge, so it is at least 1 on success.
                return new Dictionary<string, object> { ["ok"] = true, ["severity"] = severity, ["count"] = chargesAll.Count };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleIssueArrest threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleIssueCitation(Dictionary<string, object> msg)
        {
            try
            {
                // Same rejection pattern as arrests: nothing is scheduled or stored until params,
                // pedId, the charges array and the subject lookup have all passed.
                if (!msg.TryGetValue("params", out var p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                var pedId = args.TryGetValue("pedId", out var pd) ? pd as string : null;
                var narrative = args.TryGetValue("narrative", out var na) ? na as string : null;
                var signature = args.TryGetValue("officerSignature", out var os) ? os as string : null;
                var mode = args.TryGetValue("mode", out var m) ? m as string : null;
                // Any mode other than "warning" (ignoring case), including a missing mode, files
                // ordinary citations.
                var isWarning = string.Equals(mode, "warning", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(pedId)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "pedId required." };
                // The charges array must be a non-empty ArrayList. Its entries are validated only
                // later, one by one.
                if (!args.TryGetValue("charges", out var cRaw) || !(cRaw is System.Collections.ArrayList chargesList) || chargesList.Count == 0)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "At least one charge required." };

                var ped = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (ped == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject not found in records." };

                // Citations store only the display name, and no supervisor is looked up for them.
                var officerName = CurrentOfficerDisplayName();
                var total = 0;
                var issued = 0;
                // Each valid charge becomes its own case, so three charges file three separate
                // records, each with its own id and, for citations, its own court schedule.
                foreach (var co in chargesList)
                {
                    if (co is Dictionary<string, object> d)
                    {
                        var name = d.TryGetValue("name", out var nm) ? nm as string : null;
                        int fine = 0;
                        // fine accepts int, decimal or double and truncates fractions, so 125.9
                        // becomes 125. Any other type, or a missing key, leaves 0.
                        if (d.TryGetValue("fine", out var fr))
                        {
                            if (fr is int fi) fine = fi;
                            else if (fr is decimal fd) fine = (int)fd;
                            else if (fr is double fdv) fine = (int)fdv;
                        }
                        // A blank name skips the entry after its fine was read, so it adds nothing
                        // to total or issued. If every entry is skipped, issued stays 0 but the
                        // call still returns ok.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // Warnings record a zero fine whatever the page sent. For example, fines
                        // of 150 and 75 total 225 as citations but 0 as warnings.
                        var effective = isWarning ? 0 : fine;
                        var record = new EltaRen.Court.FiledCase
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            Type = "citation",
                            PedId = pedId,
                            PedName = ped.FullName ?? "Unknown",
                            PedDob = ped.Birthday.ToString("yyyy-MM-dd"),
                            FiledAt = DateTime.Now,
                            Charge = name,
                            Fine = effective,
                            Status = isWarning ? "Warning Issued" : "Pending",
                            IsWarning = isWarning,
                            Narrative = narrative,
                            OfficerName = officerName,
                            OfficerSignature = signature,
                        };
                        // Warnings are records only and are not scheduled for court.
                        if (!isWarning) EltaRen.Court.CourtResolver.Schedule(record);
                        // Stored for both kinds, whether or not it was scheduled for court.
                        EltaRen.Court.CourtCaseStore.Add(record);
                        total += effective;
                        issued++;
                    }
                }
                // Chooses the label used by the log line and the activity title below, according
                // to mode.
                var kind = isWarning ? "Warning issued" : "Citation issued";
                Log.Info(string.Format("{0}: pedId={1}, charges={2}, total=${3}, narrative={4}",
                    kind, pedId, issued, total,
                    string.IsNullOrEmpty(narrative) ? "(none)" : "\"" + narrative.Substring(0, Math.Min(60, narrative.Length)) + (narrative.Length > 60 ? "…" : "") + "\""));
                // Progression counts one citation action per request, not per charge, and none
                // when nothing was issued.
                if (issued > 0) EltaRen.Progression.ProgressionService.NoteAction("citation", 1);
                // The subtitle reads like "2 charges · $225" for citations or "2 warnings on
                // record" for warnings. The entry is written even when issued is 0.
                EltaRen.Activity.ActivityLog.Log(
                    "citation_issued",
                    kind + ": " + (ped.FullName ?? "Unknown"),
                    isWarning ? $"{issued} warning{(issued == 1 ? "" : "s")} on record" : $"{issued} charge{(issued == 1 ? "" : "s")} · ${total}",
                    pedId,
                    ped.FullName
                );

                try
                {
                    // Copies for the fiber's closure. The citation text names
                    // Config.CitationHandKey as the key for handing the ticket over.
                    int notifCount = issued;
                    int notifTotal = total;
                    bool notifIsWarning = isWarning;
                    Rage.GameFiber.StartNew(() =>
                    {
                        try
                        {
                            Rage.Game.DisplayNotification(notifIsWarning
                                ? $"~b~EltaRen~s~~n~Written warning issued: ~y~{notifCount} warning{(notifCount == 1 ? "" : "s")}~s~ on record~n~No fine owed."
                                : $"~b~EltaRen~s~~n~Citation issued: {notifCount} charge{(notifCount == 1 ? "" : "s")}, ${notifTotal}~n~Press ~y~{EltaRen.Core.Config.CitationHandKey}~s~ to hand it over.");
                        }
                        catch (Exception ex) { Log.Warn("DisplayNotification failed: " + ex.Message); }
                    }, "EltaRen Citation Notification");
                }
                catch (Exception ex) { Log.Warn("GameFiber.StartNew failed: " + ex.Message); }

                // Put the ticket in the subject's hand until handed over with CitationHandKey.
                // Warnings never spawn a prop: there is nothing to deliver or remit.
                if (!isWarning)
                {
                    // Spawned once per request, not per charge, and also when issued is 0, since
                    // only isWarning is checked.
                    try { EltaRen.Integration.CitationProp.Spawn(pedId, "Citation"); }
                    catch (Exception ex) { Log.Warn("CitationProp.Spawn failed: " + ex.Message); }
                }

                // total is the sum of effective fines, already 0 for warnings.
                return new Dictionary<string, object> { ["ok"] = true, ["issued"] = issued, ["total"] = total, ["isWarning"] = isWarning };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleIssueCitation threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ------------------------------------------------------------------------
        // Wanted -> PrintWarrant
        // ------------------------------------------------------------------------
        // Officer prints the warrant for a wanted subject; it is logged, announced
        // in-game and handed to the subject as a prop to be served.
        private object HandlePrintWarrant(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // pedId comes through TryGetString, and a blank result is rejected.
                var pedId = TryGetString(args, "pedId");
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "pedId required." };

                var ped = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (ped == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject not found in records." };
                // Only subjects flagged Wanted get a warrant printed. EnsureWarrantGenerated runs
                // after this check and before Warrant is read.
                if (!ped.Wanted) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject has no active warrant." };
                ped.EnsureWarrantGenerated();
                // When Warrant or its fields are null, the reply and notification use the
                // "Outstanding warrant" and "Arrest Warrant" fallbacks instead.
                var chargeName = ped.Warrant?.Charge ?? "Outstanding warrant";
                var warrantType = ped.Warrant?.Type ?? "Arrest Warrant";

                Log.Info("Warrant printed: pedId=" + pedId + ", charge='" + chargeName + "', type='" + warrantType + "'.");
                // Written with the citation_issued type, the same type citations use.
                EltaRen.Activity.ActivityLog.Log(
                    "citation_issued",
                    "Warrant printed: " + (ped.FullName ?? "Unknown"),
                    warrantType + " · " + chargeName,
                    pedId,
                    ped.FullName
                );

                // On-screen confirmation naming the hand-over key.
                try
                {
                    // Copies the type for the fiber's closure. The text names
                    // Config.CitationHandKey as the key to serve the warrant.
                    var ntype = warrantType;
                    Rage.GameFiber.StartNew(() =>
                    {
                        try
                        {
                            Rage.Game.DisplayNotification(
                                $"~b~EltaRen~s~~n~{ntype} printed.~n~Press ~y~{EltaRen.Core.Config.CitationHandKey}~s~ to serve it.");
                        }
                        catch (Exception ex) { Log.Warn("Warrant DisplayNotification failed: " + ex.Message); }
                    }, "EltaRen Warrant Notification");
                }
                catch (Exception ex) { Log.Warn("GameFiber.StartNew failed: " + ex.Message); }

                // Put the warrant in the subject's hand as a serviceable delivery prop —
                // it stays in the hand until served with CitationHandKey.
                try { EltaRen.Integration.CitationProp.Spawn(pedId, "Warrant"); }
                catch (Exception ex) { Log.Warn("CitationProp.Spawn (warrant) failed: " + ex.Message); }

                // No court case is filed and no progression action is noted for a warrant print.
                // The reply echoes the charge and type actually used, including any fallback.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["charge"] = chargeName,
                    ["type"] = warrantType,
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandlePrintWarrant threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Pushes progression after a change. As in OnCourtCasesChanged, the outer catch covers
        /// queuing and the inner one covers building and pushing the payload on the dispatcher.
        /// </summary>
        private void OnProgressionChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("progressionUpdated", SerialiseProgression());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushProgression failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnProgressionChanged marshal failed.", ex);
            }
        }

        /// <summary>
        /// Pushes settings and then the officer roster after a settings change. The outer catch
        /// covers only queuing the dispatcher action.
        /// </summary>
        private void OnSettingsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("settingsUpdated", SerialiseSettings());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushSettings failed.", ex);
                    }
                    // A separate try block means a failure building or pushing settings still lets
                    // the roster push go out afterwards.
                    try
                    {
                        SendEvent("officerRosterUpdated", SerialiseOfficerRoster());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushOfficerRosterOnSettings failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnSettingsChanged marshal failed.", ex);
            }
        }
    }
}
