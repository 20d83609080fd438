/*
 * Connects the report, archive and inbox stores to the React front end over the bridge. The
 * serialisers turn store records into dictionaries of strings, booleans, lists and nested
 * dictionaries that the bridge sends as events or replies. The command handlers read a "params"
 * dictionary from each message, validate it and change or query a store. Each handler returns a
 * dictionary with "ok" and, on failure, "error" instead of throwing. The change callbacks for the
 * inbox and motorpool queue work on the UI dispatcher, because SendEvent is only ever called from
 * inside those queued actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Court;
using System.Net.Http;
using System.Web.Script.Serialization;
using EltaRen.Inbox;
using EltaRen.Activity;
using EltaRen.Progression;
using EltaRen.Data;
using EltaRen.Reports;

namespace EltaRen.UI.Html
{
    internal partial class BridgeApi : IDisposable
    {
        // -----------------------------------------------------------
        // Dispatch-panel subscriptions (mirrors the other Pushers).
        // Every handler marshals to the UI thread and pushes a typed
        // event the React Dispatch workspace listens for.
        // -----------------------------------------------------------

        private void OnInboxChanged()
        {
            // The outer try only covers queuing the work. The inner try covers serialising and
            // sending, which run later on the UI thread, so an exception there never reaches this
            // outer catch and needs its own.
            try
            {
                // BeginInvoke returns at once, so the inbox snapshot is taken when the queued
                // action runs, not when the change was raised. Several quick changes can therefore
                // each push the same latest state.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("inboxUpdated", SerialiseInbox()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushInbox failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnInboxChanged marshal failed.", ex); }
        }

        // ---- Serialisers ----

        private static object SerialiseReports()
        {
            // Lists only Report records, newest FiledAt first, each shaped by SerialiseReport.
            // Court cases and inspections are not included here, unlike in SerialiseAllReports.
            return ReportStore.All()
                .OrderByDescending(r => r.FiledAt)
                .Select(SerialiseReport)
                .ToList();
        }

        // For the Archive browse list — everything ever filed, merging the three
        // production stores (Reports / Court cases / CVE inspections) into one
        // uniform list, most-recent first.
        //
        // Every record is projected into its own small display summary here, so
        // this never serialises the full record object graph.
        private static object SerialiseAllReports()
        {
            // Every entry in all three branches gets the same ten keys. The final sort depends on
            // each "filedAt" value being a string.
            var arr = new List<Dictionary<string, object>>();
            foreach (EltaRen.Reports.Report r in EltaRen.Reports.ReportStore.All())
            {
                // The subject prefers the first entry in LinkedSubjects. It falls back to the
                // single LinkedPedName field, and then to "" when neither is set.
                string subj = "";
                if (r.LinkedSubjects != null && r.LinkedSubjects.Count > 0)
                    subj = r.LinkedSubjects[0].PedName ?? "";
                else
                    subj = r.LinkedPedName ?? "";
                arr.Add(new Dictionary<string, object>
                {
                    { "id", r.Id ?? "" },
                    { "kind", "report" },
                    { "kindLabel", EltaRen.Reports.ReportTypes.Label(r.Type) },
                    { "reportNumber", r.ReportNumber ?? "" },
                    { "title", string.IsNullOrWhiteSpace(r.Title) ? EltaRen.Reports.ReportTypes.Label(r.Type) : r.Title },
                    { "subjectName", subj },
                    { "officerName", r.OfficerName ?? "" },
                    { "filedAt", r.FiledAt.ToString("o") },
                    { "status", r.Status ?? "" }
                });
            }
            // Every filed case becomes either an arrest or a citation. No third kind is produced.
            foreach (EltaRen.Court.FiledCase fc in EltaRen.Court.CourtCaseStore.All())
            {
                // The comparison ignores case, and a null or any other Type counts as a citation.
                // For example, "ARREST" is an arrest, while "warrant" or null is a citation.
                bool fcIsArrest = string.Equals(fc.Type, "arrest", StringComparison.OrdinalIgnoreCase);
                // Arrests take their title from PrimaryCharge and citations from Charge, with a
                // blank value falling back to the kind name. An arrest with no PrimaryCharge is
                // therefore titled "Arrest".
                string ctitle = fcIsArrest ? (string.IsNullOrWhiteSpace(fc.PrimaryCharge) ? "Arrest" : fc.PrimaryCharge)
                                           : (string.IsNullOrWhiteSpace(fc.Charge) ? "Citation" : fc.Charge);
                // Arrest status comes from Outcome, and citation status from Status. Either one
                // shows "Pending" when blank.
                string cstatus = fcIsArrest ? (string.IsNullOrWhiteSpace(fc.Outcome) ? "Pending" : fc.Outcome)
                                            : (string.IsNullOrWhiteSpace(fc.Status) ? "Pending" : fc.Status);
                // Label uses the same Type-only check as the ctitle ternary above, so
                // the label and the title always agree.
                string clabel = fcIsArrest ? "Arrest" : "Citation";
                arr.Add(new Dictionary<string, object>
                {
                    { "id", fc.Id ?? "" },
                    { "kind", fcIsArrest ? "arrest" : "citation" },
                    { "kindLabel", clabel },
                    { "reportNumber", fc.ReportNumber ?? "" },
                    { "title", ctitle },
                    { "subjectName", fc.PedName ?? "" },
                    { "officerName", fc.OfficerName ?? "" },
                    { "filedAt", fc.FiledAt.ToString("o") },
                    { "status", cstatus }
                });
            }
            // Inspection history can hold entries that are not yet filed. Only entries whose
            // Status equals "Filed", ignoring case, reach the archive.
            foreach (EltaRen.Data.CommercialInspection ins in EltaRen.Data.CommercialInspectionStore.History)
            {
                if (!string.Equals(ins.Status, "Filed", StringComparison.OrdinalIgnoreCase)) continue;
                // Trim drops the trailing space left by a missing model. Make "Vapid" with an
                // empty Model gives "CVE Inspection — Vapid".
                string ititle = ("CVE Inspection — " + ins.Make + " " + ins.Model).Trim();
                // When a final outcome exists, it replaces the make/model title completely. The
                // title becomes "CVE Inspection · " followed by the outcome.
                if (!string.IsNullOrWhiteSpace(ins.Final?.Outcome))
                    ititle = "CVE Inspection · " + ins.Final.Outcome;
                // The subject is the driver, then the owner if DriverName is null. An inspection
                // with no FiledAt is dated by StartedAt, so it still has a sortable "filedAt".
                arr.Add(new Dictionary<string, object>
                {
                    { "id", ins.Id ?? "" },
                    { "kind", "inspection" },
                    { "kindLabel", "CVE Inspection" },
                    { "reportNumber", ins.ReportNumber ?? "" },
                    { "title", ititle },
                    { "subjectName", ins.DriverName ?? ins.OwnerName ?? "" },
                    { "officerName", ins.OfficerCallsign ?? "" },
                    { "filedAt", (ins.FiledAt ?? ins.StartedAt).ToString("o") },
                    { "status", ins.Final?.Outcome ?? "Filed" }
                });
            }
            // The sort is ordinal on the ISO 8601 round-trip text rather than on DateTime values.
            // Same-format timestamps sort character by character in time order, so "2024…T10"
            // comes before "2024…T09" when descending.
            return arr.OrderByDescending(d => (string)d["filedAt"], StringComparer.Ordinal).Cast<object>().ToList();
        }

        // Serialise a Report exactly as React consumes it.
        private static object SerialiseReport(EltaRen.Reports.Report r)
        {
            // Missing collections are sent as empty lists or dictionaries so React can iterate
            // without null checks. The optional timestamps and the review block are sent as null
            // when absent.
            var map = new Dictionary<string, object>
            {
                { "id", r.Id },
                { "reportNumber", r.ReportNumber ?? "" },
                { "type", r.Type },
                { "typeLabel", EltaRen.Reports.ReportTypes.Label(r.Type) },
                { "title", r.Title ?? "" },
                { "officerName", r.OfficerName ?? "" },
                { "filedAt", r.FiledAt.ToString("o") },
                { "linkedSubjects", (r.LinkedSubjects ?? new List<EltaRen.Reports.LinkedSubject>())
                    .Select(s => (object)new Dictionary<string, object>
                    {
                        { "pedId", s.PedId ?? "" },
                        { "pedName", s.PedName ?? "" },
                        { "role", s.Role ?? "Subject" }
                    })
                    .ToList() },
                { "linkedPedId", r.LinkedSubjects != null && r.LinkedSubjects.Count > 0
                    ? (r.LinkedSubjects[0].PedId ?? "")
                    : (r.LinkedPedId ?? "") },
                { "linkedPedName", r.LinkedSubjects != null && r.LinkedSubjects.Count > 0
                    ? (r.LinkedSubjects[0].PedName ?? "")
                    : (r.LinkedPedName ?? "") },
                { "linkedCitationIds", r.LinkedCitationIds ?? new List<string>() },
                { "linkedArrestIds", r.LinkedArrestIds ?? new List<string>() },
                { "linkedReportIds", r.LinkedReportIds ?? new List<string>() },
                { "fields", r.Fields ?? new Dictionary<string, string>() },
                { "narrative", r.Narrative ?? "" },
                { "officerSignature", r.OfficerSignature ?? "" },
                { "status", r.Status ?? "" },
                { "phaseStartedAt", r.PhaseStartedAt?.ToString("o") },
                { "reviewDueAt", r.ReviewDueAt?.ToString("o") },
                { "reviewedAt", r.ReviewedAt?.ToString("o") },
                { "supervisorId", r.SupervisorId ?? "" },
                { "supervisorName", r.SupervisorName ?? "" },
                { "supervisorRank", r.SupervisorRank ?? "" },
                { "review", r.Review == null ? null : new Dictionary<string, object>
                    {
                        { "greeting", r.Review.Greeting ?? "" },
                        { "wins", r.Review.Wins ?? new List<string>() },
                        { "improvements", r.Review.Improvements ?? new List<string>() },
                        { "take", r.Review.Take ?? "" },
                        { "banter", r.Review.Banter },
                        { "signature", r.Review.Signature ?? "" }
                    }
                },
                { "lastError", r.LastError ?? "" }
            };
            // Returned as a plain dictionary. The bridge serialises whatever keys are put in the
            // map above.
            return map;
        }

        /// <summary>
        /// Keeps the order InboxStore.All returns. No sorting is applied here, unlike the report
        /// lists.
        /// </summary>
        private static object SerialiseInbox()
        {
            return InboxStore.All().Select(SerialiseInboxItem).ToList();
        }

        private static object SerialiseInboxItem(InboxItem i)
        {
            // Stays null for items without a warrant, so React receives warrantPayload: null
            // rather than an empty object.
            object warrant = null;
            if (i.WarrantPayload != null)
            {
                // A missing WarrantType defaults to "Arrest". searchScope and pedId are passed
                // through as stored, with no null substitution.
                warrant = new Dictionary<string, object>
                {
                    { "warrantType", i.WarrantPayload.WarrantType ?? "Arrest" },
                    { "subject", i.WarrantPayload.Subject ?? "" },
                    { "probableCause", i.WarrantPayload.ProbableCause ?? "" },
                    { "searchScope", i.WarrantPayload.SearchScope },
                    { "nightServiceEndorsed", i.WarrantPayload.NightServiceEndorsed },
                    { "issuingJudge", i.WarrantPayload.IssuingJudge ?? "" },
                    { "printed", i.WarrantPayload.Printed },
                    { "pedId", i.WarrantPayload.PedId }
                };
            }
            // Sent both as the item list in the "inboxUpdated" event and through any caller of
            // SerialiseInbox. The keys match the review fields on a report, so the same display
            // code can render either.
            return new Dictionary<string, object>
            {
                { "id", i.Id },
                { "receivedAt", i.ReceivedAt.ToString("o") },
                { "from", i.From ?? "" },
                { "fromRank", i.FromRank ?? "" },
                { "fromUnit", i.FromUnit ?? "" },
                { "subject", i.Subject ?? "" },
                { "greeting", i.Greeting ?? "" },
                { "wins", i.Wins ?? new List<string>() },
                { "improvements", i.Improvements ?? new List<string>() },
                { "take", i.Take ?? "" },
                { "banter", i.Banter },
                { "signature", i.Signature ?? "" },
                { "plainBody", i.PlainBody ?? "" },
                { "relatedReportId", i.RelatedReportId ?? "" },
                { "isRead", i.IsRead },
                { "warrantPayload", warrant }
            };
        }

        // ---- Command handlers ----

        // Read-only preview of the next number, so the UI can show it when a form
        // opens. params: { kind } where kind ∈ report | citation | arrest | inspection
        // (or cve).
        private object HandlePeekReportNumber(Dictionary<string, object> msg)
        {
            try
            {
                // "report" is the default when params, the kind key or a usable string is missing.
                // In all of those cases the prefix ends up as "R".
                string kind = "report";
                // The pattern match skips a non-string kind, such as a number from JSON, instead
                // of throwing. Trimming and lowercasing let " Citation " match.
                if (msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object> p &&
                    p.TryGetValue("kind", out var k) && k is string s && !string.IsNullOrWhiteSpace(s))
                    kind = s.Trim().ToLowerInvariant();

                string prefix;
                // "inspection" and "cve" share the "I" prefix. Any unknown kind, for example
                // "incident", falls through to "R".
                switch (kind)
                {
                    case "arrest": prefix = "A"; break;
                    case "citation": prefix = "C"; break;
                    case "inspection":
                    case "cve": prefix = "I"; break;
                    default: prefix = "R"; break;
                }
                // The prefix picks which number sequence ReportNumberStore reads.
                // HandleSubmitReport does not assign a ReportNumber itself.
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "reportNumber", EltaRen.Reports.ReportNumberStore.Peek(prefix) }
                };
            }
            catch (Exception ex)
            {
                // Any exception from ReportNumberStore.Peek becomes an ok=false reply carrying the
                // exception message.
                Log.Error("BridgeApi.HandlePeekReportNumber threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // Payload from React:
        // { type, title, linkedSubjects?, linkedCitationIds?, linkedArrestIds?,
        //   linkedReportIds?, fields: {...}, narrative, officerSignature }
        //
        // Every report is assigned a supervisor and scheduled for review.
        private object HandleSubmitReport(Dictionary<string, object> msg)
        {
            try
            {
                // Nothing is validated further without a params dictionary. A missing or
                // non-object params fails straight away.
                if (!msg.TryGetValue("params", out var pObj) || !(pObj is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                // A non-string type becomes null through "as" and is rejected along with blank
                // values. Membership in ReportTypes.All is checked with the list's own Contains.
                var type = p.TryGetValue("type", out var tObj) ? tObj as string : null;
                if (string.IsNullOrWhiteSpace(type) || !EltaRen.Reports.ReportTypes.All.Contains(type))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Invalid or missing report type." } };

                // Title, narrative and signature are optional. A missing key or a non-string value
                // leaves them null.
                var title = p.TryGetValue("title", out var titObj) ? titObj as string : null;

                var narrative = p.TryGetValue("narrative", out var natObj) ? natObj as string : null;
                var sig = p.TryGetValue("officerSignature", out var sigObj) ? sigObj as string : null;
                // Field keys ignore case, so "Location" and "location" in the payload collapse
                // into one entry, and the later value wins. Each value is turned into text with
                // ToString, and null values become "".
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (p.TryGetValue("fields", out var fObj) && fObj is Dictionary<string, object> fDict)
                    foreach (var kvp in fDict) fields[kvp.Key] = kvp.Value?.ToString() ?? "";

                // The first linked subject is also stored in the legacy
                // LinkedPedId/LinkedPedName fields.
                var subjects = ExtractLinkedSubjects(p);
                // The three id lists come from ExtractStringList. The supervisor weighting below
                // checks them for null before use.
                var citationIds = ExtractStringList(p, "linkedCitationIds");
                var arrestIds = ExtractStringList(p, "linkedArrestIds");
                var reportIds = ExtractStringList(p, "linkedReportIds");
                var pid = subjects.Count > 0 ? subjects[0].PedId : null;
                var pname = subjects.Count > 0 ? subjects[0].PedName : null;
                // The officer name is the key passed to the supervisor roster. The display name is
                // what gets stored on the report.
                var officerId = CurrentOfficerName();
                var officerDisplay = CurrentOfficerDisplayName();

                // Weight the supervising sergeant by the linked cases' supervisors.
                var og = new System.Collections.Generic.List<string>();
                // A failed lookup only logs at info level. Filing continues with whatever
                // supervisors were collected before the failure, possibly none.
                try
                {
                    // Ids that no longer resolve, or cases without a supervisor, add nothing.
                    // Citation and arrest ids are both looked up in CourtCaseStore.
                    if (reportIds != null) foreach (var rid in reportIds) { var c = ReportStore.ById(rid); if (c != null && !string.IsNullOrEmpty(c.SupervisorId)) og.Add(c.SupervisorId); }
                    if (citationIds != null) foreach (var cid in citationIds) { var k = EltaRen.Court.CourtCaseStore.ById(cid); if (k != null && !string.IsNullOrEmpty(k.SupervisorId)) og.Add(k.SupervisorId); }
                    if (arrestIds != null) foreach (var aid in arrestIds) { var k = EltaRen.Court.CourtCaseStore.ById(aid); if (k != null && !string.IsNullOrEmpty(k.SupervisorId)) og.Add(k.SupervisorId); }
                }
                catch (Exception ge) { Log.Info("Linked-supervisor lookup threw — " + ge.Message); }
                // Passes the officer, report type and collected supervisor ids to the roster. Id,
                // Title and Rank of the returned supervisor are copied onto the report.
                var supervisor = EltaRen.Reports.SupervisorRoster.Supervise(officerId, type, og);

                // The id is a 32-character hex GUID without hyphens. FiledAt uses local time,
                // which the serialisers then emit in round-trip format.
                var report = new EltaRen.Reports.Report
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Type = type,
                    Title = title,
                    OfficerName = officerDisplay,
                    FiledAt = DateTime.Now,
                    LinkedPedId = pid,
                    LinkedPedName = pname,
                    LinkedSubjects = subjects,
                    LinkedCitationIds = citationIds,
                    LinkedArrestIds = arrestIds,
                    LinkedReportIds = reportIds,
                    Fields = fields,
                    Narrative = narrative,
                    OfficerSignature = sig,
                    SupervisorId = supervisor.Id,
                    SupervisorName = supervisor.Title, // full title — for AI prompts
                    SupervisorRank = supervisor.Rank   // "Sgt." — for badge label
                };

                // ReviewDueAt is not set in the initializer above, so the value logged and
                // returned afterwards comes from these two calls. Schedule runs before Add, so the
                // report is already scheduled when it enters the store.
                EltaRen.Reports.SupervisorReviewService.Schedule(report);
                EltaRen.Reports.ReportStore.Add(report);

                // Logs the due time as HH:mm:ss. It prints nothing for the time if ReviewDueAt is
                // still null.
                Log.Info($"Report submitted: type={type}, supervisor={supervisor.Title}, dueAt={report.ReviewDueAt:HH:mm:ss}");

                // Progression: filing a report = 1 point.
                ProgressionService.NoteAction("report", 1);

                // Shift activity: "filed a report."
                EltaRen.Activity.ActivityLog.Log("case_resolved", "Report filed: " + EltaRen.Reports.ReportTypes.Label(type),
                    "Awaiting review by " + supervisor.Title, pid, pname);

                // The reply carries the new id, the supervisor title and the review due time,
                // which is null if none was set.
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "id", report.Id },
                    { "supervisorName", supervisor.Title },
                    { "reviewDueAt", report.ReviewDueAt?.ToString("o") }
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSubmitReport threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // Edit a report the player filed but hasn't been reviewed yet.
        // { id, title?, linkedSubjects?, linkedCitationIds?, linkedArrestIds?,
        //   linkedReportIds?, fields?, narrative?, officerSignature? }
        // Only works while Status == "Pending Review" — after that the report
        // is locked.
        private object HandleUpdateReport(Dictionary<string, object> msg)
        {
            try
            {
                // Same params check as submit. The id is checked next, and the report must exist
                // before any field is touched.
                if (!msg.TryGetValue("params", out var pObj) || !(pObj is Dictionary<string, object> p))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Missing params." } };

                var id = p.TryGetValue("id", out var idObj) ? idObj as string : null;
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "id required." } };

                var report = ReportStore.ById(id);
                if (report == null)
                    return new Dictionary<string, object> { { "ok", false }, { "error", "Report not found." } };

                // Exact, case-sensitive comparison. Any status other than "Pending Review" is
                // echoed back in the error text and leaves the report unchanged.
                if (report.Status != "Pending Review")
                    return new Dictionary<string, object>
                    {
                        { "ok", false },
                        {
                            "error", "Report is " + report.Status + " and can no longer be edited."
                        }
                    };

                // Absent title, subjects, linked id lists, fields, narrative or signature
                // keep their previous values.
                if (p.TryGetValue("title", out var tObj))
                    report.Title = tObj as string;
                // Replacing the subjects also recomputes the legacy single-subject fields. Sending
                // an empty list clears both to null.
                if (p.ContainsKey("linkedSubjects"))
                {
                    report.LinkedSubjects = ExtractLinkedSubjects(p);
                    report.LinkedPedId = report.LinkedSubjects.Count > 0 ? report.LinkedSubjects[0].PedId : null;
                    report.LinkedPedName = report.LinkedSubjects.Count > 0 ? report.LinkedSubjects[0].PedName : null;
                }
                // These lists are overwritten only when sent, so a payload that omits them keeps
                // the existing links.
                if (p.ContainsKey("linkedCitationIds"))
                    report.LinkedCitationIds = ExtractStringList(p, "linkedCitationIds");
                if (p.ContainsKey("linkedArrestIds"))
                    report.LinkedArrestIds = ExtractStringList(p, "linkedArrestIds");
                // Drops any link from the report to itself, ignoring case, so a report cannot list
                // its own id among its related reports.
                if (p.ContainsKey("linkedReportIds"))
                    report.LinkedReportIds = ExtractStringList(p, "linkedReportIds")
                                            .FindAll(rid => !string.Equals(rid, report.Id, StringComparison.OrdinalIgnoreCase));
                // A sent fields object replaces the whole dictionary rather than merging. Keys
                // left out of the payload are removed.
                if (p.TryGetValue("fields", out var fObj) && fObj is Dictionary<string, object> fDict)
                {
                    var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in fDict) fields[kvp.Key] = kvp.Value?.ToString() ?? "";
                    report.Fields = fields;
                }
                // Like title, a narrative or signature key that is present but not a string sets
                // the value to null.
                if (p.TryGetValue("narrative", out var natObj))
                    report.Narrative = natObj as string;
                if (p.TryGetValue("officerSignature", out var sigObj))
                    report.OfficerSignature = sigObj as string;

                // The report was changed in place, so the store is told explicitly. Nothing else
                // here signals the edit.
                EltaRen.Reports.ReportStore.NotifyChanged();

                // Logs the current status, which passed the check above and so is "Pending
                // Review".
                Log.Info("Report updated: id=" + id + ", type=" + report.Type + ", status=" + report.Status);
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdateReport threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // Triggers the supervisor review early. { reportId }.
        private object HandleReviewReportNow(Dictionary<string, object> msg)
        {
            try
            {
                // Only reportId is read. A missing or non-string value gives the "reportId
                // required." error.
                string reportId = null;
                if (msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object> p)
                {
                    reportId = p.TryGetValue("reportId", out var v) ? v as string : null;
                }
                if (string.IsNullOrWhiteSpace(reportId))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "reportId required." } };

                // The reply's ok is whatever ReviewNow returns. A false result comes back without
                // an error message.
                var ok = EltaRen.Reports.SupervisorReviewService.ReviewNow(reportId);
                return new Dictionary<string, object> { { "ok", ok } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleReviewReportNow threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // The officer's inbox lives on the Dispatch panel. OnInboxChanged pushes
        //   inboxUpdated      → InboxItem[]
        // which React's DispatchPanel picks up.

        // params: { id, read? }
        private object HandleMarkInboxRead(Dictionary<string, object> msg)
        {
            try
            {
                string id = null;
                // read defaults to true, so { id } alone marks the item read. Only a real boolean
                // overrides it, and a string such as "false" is ignored.
                bool read = true;
                if (msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object> p)
                {
                    id = p.TryGetValue("id", out var i) ? i as string : null;
                    if (p.TryGetValue("read", out var r) && r is bool b) read = b;
                }
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "id required." } };
                // ok reflects InboxStore.MarkRead's result, for example when no item matches the
                // id.
                var ok = InboxStore.MarkRead(id, read);
                return new Dictionary<string, object> { { "ok", ok } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleMarkInboxRead threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // params: { id }
        private object HandleDeleteInboxItem(Dictionary<string, object> msg)
        {
            try
            {
                string id = null;
                if (msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object> p)
                {
                    id = p.TryGetValue("id", out var i) ? i as string : null;
                }
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { { "ok", false }, { "error", "id required." } };
                // ok reflects InboxStore.Delete's result. An unknown id gives ok=false without an
                // error message.
                var ok = InboxStore.Delete(id);
                return new Dictionary<string, object> { { "ok", ok } };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleDeleteInboxItem threw.", ex);
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        // -----------------------------------------------------------
        // Motorpool — push only. These handlers marshal to the UI thread and
        // push the fleet and unit-type events.
        // -----------------------------------------------------------
        private void OnMotorpoolFleetChanged()
        {
            // Same two-level try as OnInboxChanged. Failures while queuing and failures from the
            // queued fleet push are logged separately.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("motorpoolFleetUpdated", SerialiseMotorpoolFleet()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushMotorpoolFleet failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnMotorpoolFleetChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Same pattern for unit types. The snapshot is read when the queued action runs, not when
        /// the change was raised.
        /// </summary>
        private void OnMotorpoolUnitTypesChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("motorpoolUnitTypesUpdated", SerialiseMotorpoolUnitTypes()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushMotorpoolUnitTypes failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnMotorpoolUnitTypesChanged marshal failed.", ex); }
        }
    }
}
