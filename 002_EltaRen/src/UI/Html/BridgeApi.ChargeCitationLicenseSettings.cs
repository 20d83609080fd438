/*
 * Connects the JS panels to the native callout, dispatch, charge, citation and license data.
 * Handler methods unpack a message's "params" dictionary and call a settings store to override,
 * reset, add or remove an entry. Each handler answers with a dictionary that holds "ok" and, on
 * failure, "error". Change listeners for the callout history, the dispatch queue and the three
 * settings stores move their work onto the UI dispatcher and push events through SendEvent. When
 * charge, citation or license settings change, every cached record's histories or licenses are
 * regenerated before a "recordsUpdated" event, so the records sent to JS already reflect the new
 * settings. Serialiser methods flatten store objects into string-keyed dictionaries and substitute
 * empty strings or fixed defaults for nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Methods the WPF window's <c>HtmlPanel</c> can invoke via
    /// <c>window.external.callNative(JSON.stringify({type:'&lt;name&gt;', params:{...}}))</c>,
    /// and the channel on which we push events back to JS
    /// (<see cref="SendEvent"/>).
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>
        /// Builds the payload for the latest callout, or returns null when the tracker has none.
        /// Nullable accepted and finished times stay null in the payload rather than being
        /// formatted. Every other timestamp uses the "o" round-trip format, which gives an ISO 8601
        /// string.
        /// </summary>
        static object SerialiseCalloutSnapshot()
        {
            var snap = Callouts.CalloutTracker.MostRecent;
            if (snap == null) return null;
            // Current is checked separately from MostRecent because the snapshot can outlive the
            // active callout. A non-null MostRecent with a null Current is still returned, with
            // active set to false.
            bool active = Callouts.CalloutTracker.Current != null;
            return new Dictionary<string, object>
            {
                ["active"] = active,
                ["name"] = snap.Name ?? "Callout",
                ["internalName"] = snap.InternalName ?? "",
                ["status"] = snap.Status ?? "",
                ["displayedAt"] = snap.DisplayedAt.ToString("o"),
                ["acceptedAt"] = snap.AcceptedAt.HasValue ? snap.AcceptedAt.Value.ToString("o") : (object)null,
                ["finishedAt"] = snap.FinishedAt.HasValue ? snap.FinishedAt.Value.ToString("o") : (object)null,
                ["streetName"] = snap.StreetName ?? "",
                ["area"] = snap.Area ?? "",
                ["locationX"] = snap.LocationX,
                ["locationY"] = snap.LocationY,
                ["locationZ"] = snap.LocationZ,
                ["hasCalloutInterfaceData"] = snap.HasCalloutInterfaceData,
                ["description"] = snap.Description ?? "",
                ["priority"] = snap.Priority ?? "",
                ["calloutAddress"] = snap.CalloutAddress ?? "",
                ["county"] = snap.County ?? "",
                ["agency"] = snap.Agency ?? "",
                ["unit"] = snap.Unit ?? "",
                ["incidentStatus"] = snap.IncidentStatus ?? "",
                ["messages"] = snap.Messages ?? new string[0],
                ["notes"] = (snap.Notes ?? new List<Callouts.CalloutNoteEntry>())
                    .Select(n => (object)new Dictionary<string, object>
                    {
                        // A null note text becomes empty and a null source is reported as
                        // "Dispatch". A null Notes list yields an empty array rather than null, so
                        // JS can iterate it without a check.
                        ["text"] = n.Text ?? "",
                        ["source"] = n.Source ?? "Dispatch",
                        ["timestamp"] = n.Timestamp.ToString("o"),
                    }).ToList(),
            };
        }

        /// <summary>
        /// CalloutHistoryStore change handler. Marshals to the WPF
        /// dispatcher and pushes the latest snapshot list to the JS
        /// runtime so an open Callouts panel can re-render without
        /// needing the user to manually re-open it.
        ///
        /// Safe to call from any thread because BeginInvoke is
        /// fire-and-forget.
        /// </summary>
        private void OnCalloutHistoryChanged()
        {
            // The outer try covers only the marshal call. The inner try runs later on the
            // dispatcher thread and covers serialisation and sending. A failure in either is
            // logged instead of propagating to the store that raised the change or out of the
            // dispatcher callback.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // The history is serialised when the queued callback runs, not when the change
                    // was raised. Several rapid changes each queue a push of whatever list is
                    // current at that moment.
                    try { SendEvent("calloutHistoryUpdated", SerialiseCalloutHistory()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushCalloutHistory failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnCalloutHistoryChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Build the snapshot list payload for the `callouts.list()` JS
        /// handler and the push event. Shape:
        ///   {
        ///     entries: [{ id, name, internalName, status, displayedAt,
        ///                 acceptedAt, finishedAt, streetName, area,
        ///                 locationX, locationY, locationZ, messages[], ... }, ...],
        ///     total: N
        ///   }
        /// </summary>
        static object SerialiseCalloutHistory()
        {
            var snapshot = Callouts.CalloutHistoryStore.Snapshot();
            // The list is pre-sized to the snapshot count, which is an upper bound because null
            // entries are dropped below.
            var entries = new List<object>(snapshot.Count);
            foreach (var e in snapshot)
            {
                // Null entries are skipped, so total counts only serialised entries. For example,
                // a snapshot of five items with one null gives total 4.
                if (e == null) continue;
                // Unlike the live snapshot payload, the accepted and finished times are formatted
                // without a null check, so history entries always carry all three timestamps.
                // There is no active flag and no notes in these entries.
                entries.Add(new Dictionary<string, object>
                {
                    ["id"]                      = e.Id ?? "",
                    ["name"]                    = e.Name ?? "Callout",
                    ["internalName"]            = e.InternalName ?? "",
                    ["status"]                  = e.Status ?? "",
                    ["displayedAt"]             = e.DisplayedAtUtc.ToString("o"),
                    ["acceptedAt"]              = e.AcceptedAtUtc.ToString("o"),
                    ["finishedAt"]              = e.FinishedAtUtc.ToString("o"),
                    ["streetName"]              = e.StreetName ?? "",
                    ["area"]                    = e.Area ?? "",
                    ["locationX"]               = e.LocationX,
                    ["locationY"]               = e.LocationY,
                    ["locationZ"]               = e.LocationZ,
                    ["hasCalloutInterfaceData"] = e.HasCalloutInterfaceData,
                    ["description"]             = e.Description ?? "",
                    ["priority"]                = e.Priority ?? "",
                    ["calloutAddress"]          = e.CalloutAddress ?? "",
                    ["county"]                  = e.County ?? "",
                    ["agency"]                  = e.Agency ?? "",
                    ["unit"]                    = e.Unit ?? "",
                    ["incidentStatus"]          = e.IncidentStatus ?? "",
                    ["messages"]                = e.Messages ?? new string[0],
                });
            }
            // total always equals entries.Count. It is sent alongside the array so JS does not
            // need to measure the array itself.
            return new Dictionary<string, object>
            {
                ["entries"] = entries,
                ["total"]   = entries.Count,
            };
        }

        /// <summary>
        /// DispatchQueue change handler. Marshals to the WPF dispatcher
        /// before posting the queued lookup to JS.
        /// </summary>
        private void OnDispatchLookupQueued(Integration.DispatchQueue.PendingLookup entry)
        {
            try
            {
                // A null entry is dropped before marshalling, so nothing is queued on the
                // dispatcher for it.
                if (entry == null) return;
                // The closure captures entry itself, so its fields are read on the UI thread when
                // the callback runs, not at the moment it was queued.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // kind is the lowercased ToString of entry.Kind; a value printing as "ABC"
                        // becomes "abc". Null strings become empty, and queuedAt uses the
                        // round-trip "o" format.
                        var payload = new Dictionary<string, object>
                        {
                            ["kind"]        = entry.Kind.ToString().ToLowerInvariant(),
                            ["identityKey"] = entry.IdentityKey ?? "",
                            ["displayName"] = entry.DisplayName ?? "",
                            ["queuedAt"]    = entry.QueuedAt.ToString("o"),
                            ["reason"]      = entry.Reason ?? "",
                            ["source"]      = entry.Source ?? "",
                            ["priority"]    = entry.Priority ?? "",
                            ["note"]        = entry.Note ?? "",
                        };
                        // One event is sent per queued entry, with no batching, so a burst of
                        // lookups produces the same number of pendingLookup events.
                        SendEvent("pendingLookup", payload);
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushDispatchLookup failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnDispatchLookupQueued marshal failed.", ex); }
        }

        /// <summary>
        /// License settings store listener. On the UI dispatcher it sends the settings event,
        /// re-rolls licenses for every cached record, then pushes the full record list.
        /// </summary>
        private void OnLicenseSettingsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Settings are pushed before the re-roll. If the re-roll or the record
                        // serialisation then throws, JS already has the new settings and the
                        // failure is logged under PushLicenseSettings.
                        SendEvent("licenseSettingsUpdated", SerialiseLicenseSettings());
                        // Re-roll every cached driver license so the next
                        // ID lookup reflects the user's new weights /
                        // probability tweaks. Without this, settings
                        // changes only affect newly-spawned peds — the
                        // user sees no change on the driver they're
                        // currently stopping.
                        ReRollLicensesForAllRecords();
                        // This is sent after the re-roll so the serialised records carry the
                        // regenerated licenses; sending it first would push the previous ones.
                        // GetRecent is called again here rather than reusing the re-roll's
                        // enumeration.
                        SendEvent("recordsUpdated", SerialiseRecords(RecordsStore.GetRecent()));
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushLicenseSettings failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnLicenseSettingsChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Charge settings store listener. Pushes a fresh snapshot of
        /// the charge catalogue to JS AND re-rolls every cached record
        /// so the user sees the new charges immediately. Without the
        /// re-roll, arrest history is computed once at lookup time and
        /// stays pinned to the charges-at-lookup-time catalogue — a
        /// new charge enable would only affect the NEXT blip the user
        /// scans, not the driver they're currently looking at.
        /// </summary>
        private void OnChargeSettingsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // This follows the same three-step order as the license listener:
                        // catalogue event, in-place history regeneration on each cached record,
                        // then the records event.
                        SendEvent("chargeSettingsUpdated", SerialiseChargeSettings());
                        ReRollHistoryForAllRecords();
                        // This has to come after ReRollHistoryForAllRecords; before it, the
                        // serialised records would still hold the old citation and arrest lists.
                        SendEvent("recordsUpdated", SerialiseRecords(RecordsStore.GetRecent()));
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.OnChargeSettingsChanged push failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnChargeSettingsChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Citation settings listener, mirroring the charge listener. Both call the same history
        /// re-roll because GenerateHistory produces citations and arrests together in one call.
        /// </summary>
        private void OnCitationSettingsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("citationSettingsUpdated", SerialiseCitationSettings());
                        // Re-roll so the history reflects the new
                        // citation settings.
                        ReRollHistoryForAllRecords();
                        // Sent after the re-roll, as in the charge listener, so JS receives the
                        // regenerated histories.
                        SendEvent("recordsUpdated", SerialiseRecords(RecordsStore.GetRecent()));
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.OnCitationSettingsChanged push failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnCitationSettingsChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Regenerate the citation + arrest history for every record in
        /// the cache using the current settings — same pattern
        /// <see cref="ReRollLicensesForAllRecords"/> uses.
        /// </summary>
        private static void ReRollHistoryForAllRecords()
        {
            // Each record runs in its own try, so one failure is logged as a warning and the loop
            // continues. A failed record keeps its previous histories, because both properties are
            // assigned only after GenerateHistory returns.
            foreach (var rec in Data.RecordsStore.GetRecent())
            {
                try
                {
                    // Regeneration takes only the name, birthday and the probation, parole and
                    // wanted flags. Licenses are not regenerated here, and they are generated from
                    // the record's arrest history.
                    var (cites, arrests) = Data.RecordPool.GenerateHistory(
                        rec.FullName,
                        rec.Birthday,
                        rec.OnProbation,
                        rec.OnParole,
                        rec.Wanted
                    );
                    rec.CitationHistory = cites;
                    rec.ArrestHistory   = arrests;
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the exception object, so no stack
                    // trace reaches the log.
                    Log.Warn("Re-roll history for " + rec.FullName + " failed: " + ex.Message);
                }
            }
        }

        static object SerialiseChargeSettings()
        {
            // Produces one row per charge returned by EffectiveSettings. A null severity is
            // reported as "misdemeanor", the same default HandleAddCustomCharge uses for a new
            // charge.
            var effective = ChargeSettingsStore.EffectiveSettings();
            var rows = new List<object>(effective.Count);
            foreach (var c in effective)
            {
                // id and the numeric and boolean fields pass through unchanged; only group, name
                // and severity get null substitutes.
                rows.Add(new Dictionary<string, object>
                {
                    ["id"]             = c.Id,
                    ["group"]          = c.Group ?? "",
                    ["name"]           = c.Name ?? "",
                    ["enabled"]        = c.Enabled,
                    ["weight"]         = c.Weight,
                    ["severity"]       = c.Severity ?? "misdemeanor",
                    ["citable"]        = c.Citable,
                    ["citationFine"]   = c.CitationFine,
                    ["isBuiltIn"]      = c.IsBuiltIn,
                });
            }
            return rows;
        }

        static object SerialiseCitationSettings()
        {
            // Citation counterpart of the charge rows. It has no severity or citable field, and
            // the amount is sent as "fine" rather than "citationFine".
            var effective = Data.CitationSettingsStore.EffectiveSettings();
            var rows = new List<object>(effective.Count);
            foreach (var c in effective)
            {
                rows.Add(new Dictionary<string, object>
                {
                    ["id"]        = c.Id,
                    ["group"]     = c.Group ?? "",
                    ["name"]      = c.Name ?? "",
                    ["enabled"]   = c.Enabled,
                    ["fine"]      = c.Fine,
                    ["weight"]    = c.Weight,
                    ["isBuiltIn"] = c.IsBuiltIn,
                });
            }
            return rows;
        }

        /// <summary>
        /// `settings.charges.update` — single-charge override merge.
        /// Sparse semantics: each call may carry any subset of
        /// {enabled, weight, severity, citable, citationFine}; the rest
        /// are left untouched.
        /// </summary>
        object HandleUpdateChargeSetting(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                // Both checks sit in one condition: params must be present and must be a
                // Dictionary<string, object>. A JSON array or scalar in params fails the pattern
                // and gets the same "Missing params." reply.
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                object idv;
                // The id must be a non-blank string. A numeric id in the JSON fails the type
                // pattern and is reported as missing.
                if (!prm.TryGetValue("id", out idv) || !(idv is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing charge id." };

                // These nullable locals carry the sparse update. Null means the field was absent
                // or unusable, and it is passed to SetOverride as null.
                bool? enabled = null;
                int? weight = null;
                string severity = null;
                bool? citable = null;
                int? citationFine = null;

                object ev;
                // enabled is taken only when JSON sent a boolean. A string such as "true" leaves
                // it null, the same as omitting it.
                if (prm.TryGetValue("enabled", out ev) && ev is bool eb) enabled = eb;
                object wv;
                // The key's presence alone triggers the assignment, but through ToInt. A string
                // "5" therefore still ends up null, and so does a boolean.
                if (prm.TryGetValue("weight", out wv)) weight = ToInt(wv);
                object sv;
                // Any string is accepted as severity; no set of allowed values is checked here.
                if (prm.TryGetValue("severity", out sv) && sv is string ss) severity = ss;
                object cv;
                if (prm.TryGetValue("citable", out cv) && cv is bool cb) citable = cb;
                object fv;
                if (prm.TryGetValue("citationFine", out fv)) citationFine = ToInt(fv);

                // Exceptions thrown by the store are caught below and returned as ok false with
                // the exception's message.
                ChargeSettingsStore.SetOverride(id, enabled, weight, severity, citable, citationFine);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdateChargeSetting threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleResetChargeSettings()
        {
            try
            {
                // Reset takes no parameters, so the dispatcher calls it without the message.
                ChargeSettingsStore.ResetAllOverrides();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleResetChargeSettings threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleAddCustomCharge(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                object nv;
                // An absent or non-string name is passed on as empty, and rejecting it is left to
                // AddCustom. A missing group defaults to "Custom" and a missing severity to
                // "misdemeanor".
                string name = (prm.TryGetValue("name", out nv) && nv is string ns) ? ns : "";
                object gv;
                string group = (prm.TryGetValue("group", out gv) && gv is string gs) ? gs : "Custom";
                object sv;
                string severity = (prm.TryGetValue("severity", out sv) && sv is string ss) ? ss : "misdemeanor";

                // Numeric defaults apply both when a key is absent and when ToInt cannot convert
                // it. For example, weight "abc" gives 5 and citationFine true gives 0.
                int weight = 5;
                bool citable = false;
                int citationFine = 0;
                object ov;
                if (prm.TryGetValue("weight", out ov)) weight = ToInt(ov) ?? 5;
                object cv;
                if (prm.TryGetValue("citable", out cv) && cv is bool cb) citable = cb;
                object fv;
                if (prm.TryGetValue("citationFine", out fv)) citationFine = ToInt(fv) ?? 0;

                // AddCustom takes group before name, the reverse of the order in which they are
                // parsed above.
                string id = ChargeSettingsStore.AddCustom(group, name, weight, severity, citable, citationFine);
                // A null or empty id from the store is reported as an invalid name. On success the
                // new id is returned so JS can address the charge in later update or remove calls.
                if (string.IsNullOrEmpty(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Invalid charge name." };
                return new Dictionary<string, object> { ["ok"] = true, ["id"] = id };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleAddCustomCharge threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleRemoveCustomCharge(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                object idv;
                if (!prm.TryGetValue("id", out idv) || !(idv is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing charge id." };

                // A false result from RemoveCustom covers both an unknown id and a built-in
                // charge, and the reply does not tell them apart.
                if (!ChargeSettingsStore.RemoveCustom(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Charge not found or is built-in." };
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRemoveCustomCharge threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// `settings.citations.update` — single-citation override merge.
        /// Sparse semantics, same as charges: each call may carry any
        /// subset of {enabled, fine, weight}; the rest are left untouched.
        /// </summary>
        object HandleUpdateCitationSetting(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                object idv;
                if (!prm.TryGetValue("id", out idv) || !(idv is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing citation id." };

                // This is the same sparse pattern as the charge update; here both fine and weight
                // go through ToInt.
                bool? enabled = null;
                int? fine     = null;
                int? weight   = null;

                object ev;
                if (prm.TryGetValue("enabled", out ev) && ev is bool eb) enabled = eb;
                object fv;
                if (prm.TryGetValue("fine", out fv)) fine = ToInt(fv);
                object wv;
                if (prm.TryGetValue("weight", out wv)) weight = ToInt(wv);

                // Arguments are passed as id, enabled, fine, weight, with fine ahead of weight.
                CitationSettingsStore.SetOverride(id, enabled, fine, weight);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdateCitationSetting threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleResetCitationSettings()
        {
            try
            {
                // Clears every citation override in one call. The citation listener then
                // regenerates histories in the same way as after a single update.
                CitationSettingsStore.ResetAllOverrides();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleResetCitationSettings threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleAddCustomCitation(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                object nv;
                string name = (prm.TryGetValue("name", out nv) && nv is string ns) ? ns : "";
                object gv;
                // Defaults are name "" (left to AddCustom to reject), group "Custom", fine 0 and
                // weight 5. Citations have no severity or citable flag.
                string group = (prm.TryGetValue("group", out gv) && gv is string gs) ? gs : "Custom";

                int fine   = 0;
                int weight = 5;
                object fv;
                if (prm.TryGetValue("fine",   out fv)) fine   = ToInt(fv) ?? 0;
                object wv;
                if (prm.TryGetValue("weight", out wv)) weight = ToInt(wv) ?? 5;

                string id = CitationSettingsStore.AddCustom(group, name, fine, weight);
                // As with charges, a null or empty id is reported as an invalid name.
                if (string.IsNullOrEmpty(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Invalid citation name." };
                return new Dictionary<string, object> { ["ok"] = true, ["id"] = id };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleAddCustomCitation threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleRemoveCustomCitation(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                object idv;
                if (!prm.TryGetValue("id", out idv) || !(idv is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing citation id." };

                // The reply does not distinguish an unknown id from a built-in citation.
                if (!CitationSettingsStore.RemoveCustom(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Citation not found or is built-in." };
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRemoveCustomCitation threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Converts the numeric boxes a JSON deserialiser can produce to int; strings, booleans and
        /// other types give null. A decimal is truncated toward zero, while a double is rounded
        /// with Math.Round's default round-half-to-even rule. For example, decimal 7.9 gives 7,
        /// double 7.9 gives 8, double 2.5 gives 2 and double 3.5 gives 4.
        /// </summary>
        static int? ToInt(object v)
        {
            if (v == null) return null;
            if (v is int i) return i;
            if (v is decimal dec) return (int)dec;
            if (v is double dbl) return (int)Math.Round(dbl);
            if (v is long l) return (int)l;
            return null;
        }

        /// <summary>
        /// Regenerates the licenses of every cached record. ArrestHistory is read as the record
        /// currently holds it, so results follow the last history re-roll, and the vehicle hint is
        /// always Unknown here. A failing record is logged and keeps its previous licenses while
        /// the loop continues.
        /// </summary>
        static void ReRollLicensesForAllRecords()
        {
            foreach (var rec in RecordsStore.GetRecent())
            {
                try
                {
                    rec.OtherLicenses = LicensePool.GenerateFor(
                        rec.FullName, rec.Birthday, rec.Gender,
                        rec.ArrestHistory, rec.PersonalityFlags,
                        DriverVehicleHint.Unknown);
                }
                catch (Exception ex)
                {
                    Log.Warn("Re-roll licenses for " + rec.FullName + " failed: " + ex.Message);
                }
            }
        }

        static object SerialiseLicenseSettings()
        {
            // Both defaultProbability and probability are sent, so JS receives the default value
            // next to the current one. name is passed without a null substitute, unlike prefix and
            // classes.
            var effective = LicenseSettingsStore.EffectiveSettings();
            var rows = new List<object>(effective.Count);
            foreach (var l in effective)
            {
                rows.Add(new Dictionary<string, object>
                {
                    ["id"]                = l.Id,
                    ["name"]              = l.Name,
                    ["defaultProbability"] = l.DefaultProbability,
                    ["probability"]       = l.Probability,
                    ["enabled"]           = l.Enabled,
                    ["minAge"]            = l.MinAge,
                    ["prefix"]            = l.Prefix ?? "",
                    ["classes"]           = l.Classes ?? new List<string>(),
                    ["isBuiltIn"]         = l.IsBuiltIn,
                });
            }
            return rows;
        }

        object HandleUpdateLicenseSetting(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                object idv;
                if (!prm.TryGetValue("id", out idv) || !(idv is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing license id." };

                // Only enabled and probability can be changed through this handler; the other
                // license fields have no override path here.
                bool? enabled = null;
                int? probability = null;

                object ev;
                if (prm.TryGetValue("enabled", out ev) && ev is bool eb)
                    enabled = eb;

                object pv;
                // Probability is parsed inline here rather than through ToInt. Any type other than
                // int, decimal or double, a string included, leaves probability null.
                if (prm.TryGetValue("probability", out pv))
                {
                    // JavaScriptSerializer deserialises numbers as int / decimal
                    // / double depending on size. Drop the fraction silently —
                    // probabilities are integer percentages.
                    if      (pv is int   pi) probability = pi;
                    else if (pv is decimal pd) probability = (int)pd;
                    else if (pv is double pdd) probability = (int)Math.Round(pdd);
                }

                // Argument order is id, enabled, probability; null for either value is passed on
                // as is.
                LicenseSettingsStore.SetOverride(id, enabled, probability);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdateLicenseSetting threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleResetLicenseSettings()
        {
            try
            {
                // Clears every license override in one call; the license listener then re-rolls
                // licenses on all cached records.
                LicenseSettingsStore.ResetAllOverrides();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleResetLicenseSettings threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        object HandleAddCustomLicense(Dictionary<string, object> msg)
        {
            try
            {
                object p;
                if (!msg.TryGetValue("params", out p) || !(p is Dictionary<string, object> prm))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                object nv;
                // Defaults are name "", prefix "", probability 10 and minAge 16. Each numeric
                // default survives when the value is not an int, decimal or double.
                string name = (prm.TryGetValue("name", out nv) && nv is string ns) ? ns : "";
                object pvv;
                string prefix = (prm.TryGetValue("prefix", out pvv) && pvv is string ps) ? ps : "";

                int probability = 10;
                object probV;
                if (prm.TryGetValue("probability", out probV))
                {
                    // This is the same conversion as the update handler: decimal 12.7 gives 12 by
                    // truncation, double 12.5 gives 12 and double 13.5 gives 14 under half-to-even
                    // rounding.
                    if      (probV is int   pi) probability = pi;
                    else if (probV is decimal pd) probability = (int)pd;
                    else if (probV is double pdd) probability = (int)Math.Round(pdd);
                }

                int minAge = 16;
                object ageV;
                if (prm.TryGetValue("minAge", out ageV))
                {
                    if      (ageV is int   ai) minAge = ai;
                    else if (ageV is decimal ad) minAge = (int)ad;
                    else if (ageV is double add) minAge = (int)Math.Round(add);
                }

                var classes = new List<string>();
                object clsV;
                if (prm.TryGetValue("classes", out clsV))
                {
                    // classes accepts any enumerable. Non-string items and blank strings are
                    // skipped, and the rest are trimmed while order and duplicates are kept; for
                    // example ["A", " B ", "", 3] becomes ["A", "B"]. A bare string is enumerable
                    // too, but it yields chars, which fail the string test, so it produces an
                    // empty list.
                    var arr = clsV as System.Collections.IEnumerable;
                    if (arr != null)
                        foreach (var x in arr)
                            if (x is string s && !string.IsNullOrWhiteSpace(s))
                                classes.Add(s.Trim());
                }

                // AddCustom takes name, probability, prefix, classes, minAge, which is not the
                // order they are parsed in above.
                string id = LicenseSettingsStore.AddCustom(name, probability, prefix, classes, minAge);
                // Only a null id is treated as a rejected name here; any other id is returned to
                // JS as the new license's id.
                if (id == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Invalid name." };
                return new Dictionary<string, object> { ["ok"] = true, ["id"] = id };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleAddCustomLicense threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
