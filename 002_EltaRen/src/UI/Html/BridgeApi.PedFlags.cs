/*
 * Connects the page to the host's data stores for personality-flag settings, custom flags,
 * supervision regeneration, the pending-lookup queue, manual callout requests, commercial-vehicle
 * state and inspections. Requests from the page arrive as dictionaries whose "params" entry holds
 * the arguments. The TryGet helpers read loosely typed values from that entry, and each handler
 * returns an ok/error envelope. Change callbacks, which may fire on other threads, queue their
 * work onto _uiDispatcher and push snapshots through SendEvent, because SendEvent and SendResponse
 * are only called from the UI dispatcher here. Supervision regeneration is the one request that
 * runs on a background task and answers later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Wpf;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Host bridge. Dispatches JSON messages from the page to named
    /// handlers and pushes state changes back via SendEvent.
    /// Every handler is in its own try/catch — a crash here doesn't take
    /// the UI down with it.
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>
        /// Queues the profiles push onto the UI dispatcher and returns at once. The outer catch
        /// covers only a failure to queue the work. The inner catch covers serialising or sending,
        /// which happens later on the UI thread.
        /// </summary>
        private void OnProfilesChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // Serialisation runs inside the dispatched action, so the profiles are read
                    // when the UI thread gets to it, not when the change was raised.
                    try { SendEvent("profilesUpdated", SerialiseProfiles()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushProfiles failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnProfilesChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Sends three events, because a department override changes the overrides list, the
        /// department customisation and the settings snapshot as well.
        /// </summary>
        private void OnDepartmentOverridesChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // Each event has its own try/catch, so if one serialiser throws, the other two
                    // events still reach the page.
                    try { SendEvent("departmentOverridesUpdated", SerialiseDepartmentOverrides()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushDepartmentOverrides failed.", ex); }
                    try { SendEvent("departmentsUpdated", SerialiseDepartmentCustomization()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushDepartmentsAfterOverride failed.", ex); }
                    try { SendEvent("settingsUpdated", SerialiseSettings()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushSettingsAfterOverride failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnDepartmentOverridesChanged marshal failed.", ex); }
        }

        /// <summary>
        /// Fired when a personality flag's enable / probability / custom
        /// membership changes. Push the new settings list + re-broadcast
        /// records so the All Records table reflects the change.
        /// </summary>
        private void OnPedFlagSettingsChanged()
        {
            // The whole push is queued on the UI dispatcher; a failure to queue it is only logged,
            // and the page keeps its old state.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // These steps share one try. If the settings push throws, the re-roll and
                        // the records push are both skipped for this change.
                        SendEvent("pedFlagSettingsUpdated", SerialisePedFlagSettings());
                        // Re-roll personality flags on every cached record
                        // so the enable / probability / custom-flag changes
                        // take effect for existing records too, not only
                        // for new ones.
                        ReRollPersonalityFlagsForAllRecords();
                        // Runs after the re-roll so the serialised records carry the newly
                        // generated personality flags.
                        SendEvent("recordsUpdated", SerialiseRecords(RecordsStore.GetRecent()));
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushPedFlagSettings failed.", ex); }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnPedFlagSettingsChanged marshal failed.", ex);
            }
        }

        /// <summary>
        /// Re-roll PersonalityFlags on every PedRecord currently held by
        /// the store. Called when a flag's enable / probability / trigger
        /// changes — without it, existing records keep the personality
        /// they were rolled with.
        /// </summary>
        private static void ReRollPersonalityFlagsForAllRecords()
        {
            // Overwrites PersonalityFlags in place on the record objects returned by
            // RecordsStore.GetRecent, so later serialisations of those records see the new list.
            foreach (PedRecord r in RecordsStore.GetRecent())
            {
                // Each record is wrapped in its own try. A record whose generation throws keeps
                // its previous flags, and the loop moves on to the next record.
                try
                {
                    // Pass the record's stable identity + the live
                    // probation/parole state so the new list respects the
                    // right metadata.
                    r.PersonalityFlags = PedFlagPool.GenerateFor(
                        r.FullName, r.Birthday, r.Wanted,
                        r.OnParole, r.OnProbation,
                        r.CitationHistory, r.ArrestHistory);
                }
                catch (Exception ex)
                {
                    Log.Warn("Re-roll flags for " + r.FullName + " failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Snapshot of the personality-flag settings list. Each entry is
        /// { id, name, description, severity, triggerType, triggerKeywords,
        /// defaultProbability, enabled, probability, isCustom }.
        /// </summary>
        private static object SerialisePedFlagSettings()
        {
            // EffectiveSettings supplies the list that gets sent. Its Count pre-sizes the output
            // list, giving one dictionary per effective entry in the same order.
            var effective = Data.PedFlagSettingsStore.EffectiveSettings();
            var list = new List<object>(effective.Count);
            foreach (var e in effective)
            {
                // A null TriggerType is sent as "Probability" and null TriggerKeywords as an empty
                // list, so the page never receives null for either field.
                list.Add(new Dictionary<string, object?>
                {
                    ["id"]                 = e.Id,
                    ["name"]               = e.Name,
                    ["description"]        = e.Description,
                    ["severity"]           = e.Severity,
                    ["triggerType"]        = e.TriggerType ?? "Probability",
                    ["triggerKeywords"]    = e.TriggerKeywords ?? new List<string>(),
                    ["defaultProbability"] = e.DefaultProbability,
                    ["enabled"]            = e.Enabled,
                    ["probability"]        = e.Probability,
                    ["isCustom"]           = e.IsCustom
                });
            }
            // Returns a plain list of dictionaries rather than the setting objects, so the keys
            // the page sees are the camelCase names written above.
            return list;
        }

        /// <summary>
        /// "Add custom flag" — payload: name + description + severity +
        /// defaultProbability, plus optional triggerType / triggerKeywords.
        /// New flags land in CustomPedFlagsStore.
        /// </summary>
        private object HandleAddPedFlag(Dictionary<string, object?> msg)
        {
            try
            {
                // A missing "params" entry, or one that is not a string-keyed dictionary, ends the
                // request with a "Missing params." error before anything is read.
                var p = msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object?> pd ? pd : null;
                if (p == null) return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing params." };
                // TryGetString turns a non-string value into text, so a name sent as 5 becomes
                // "5". Only a missing, empty or whitespace name is rejected.
                string name = TryGetString(p, "name") ?? "";
                if (string.IsNullOrWhiteSpace(name))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Name is required." };
                string description = TryGetString(p, "description") ?? "";
                // Severity falls back to "Info" only when the key is absent or null. An empty
                // string is passed through as it is.
                string severity    = TryGetString(p, "severity")    ?? "Info";
                // TryGetInt truncates toward zero, and anything it cannot read falls back to 10.
                // For example, 12.7 gives 12, "42" gives 42, and "abc" gives 10.
                int    probability = TryGetInt(p, "defaultProbability") ?? 10;

                // triggerType defaults to "Probability" unless the caller
                // sends one; keywords are taken from an optional list.
                string triggerType = TryGetString(p, "triggerType") ?? "Probability";
                List<string>? keywords = null;
                // Keywords stay null when the key is absent or its value is not enumerable. Within
                // the list, null items are dropped and other non-strings are converted with
                // ToString, so ["a", 3, null] becomes ["a", "3"].
                if (p.TryGetValue("triggerKeywords", out var kwObj) && kwObj is System.Collections.IEnumerable kwEnum)
                {
                    keywords = new List<string>();
                    foreach (object? k in kwEnum)
                    {
                        if (k is string s) keywords.Add(s);
                        else if (k != null) keywords.Add(k.ToString() ?? "");
                    }
                }

                // Add returns the new flag's id. A null result is reported as "Could not add
                // flag." and no change notice is sent.
                string id = Data.CustomPedFlagsStore.Add(name, description, severity, probability,
                                                           triggerType, keywords);
                if (id == null)
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Could not add flag." };
                // NotifyChanged is reached only after the store accepted the flag, and the new id
                // is returned to the page in the envelope.
                Data.PedFlagSettingsStore.NotifyChanged();
                return new Dictionary<string, object?> { ["ok"] = true, ["id"] = id };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleAddPedFlag threw.", ex);
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Delete a custom flag by id. Built-in flags refuse — the user
        /// toggles them off via UpdatePedFlagSetting instead. Cascades the
        /// per-flag override out of PedFlagSettingsStore so a re-added
        /// flag with the same id starts from defaults.
        /// </summary>
        private object HandleRemovePedFlag(Dictionary<string, object?> msg)
        {
            try
            {
                // Uses the same params unwrapping as the add handler; the id goes through
                // TryGetString, so a numeric id is converted to text before the checks.
                var p = msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object?> pd ? pd : null;
                if (p == null) return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing params." };
                string? id = TryGetString(p, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "id is required." };
                // The IsCustom check comes before Remove, so an id that is not custom gets the
                // "disable them instead" message rather than "Flag not found."
                if (!Data.CustomPedFlagsStore.IsCustom(id))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Built-in flags cannot be deleted — disable them instead." };
                // A false result from Remove stops the handler before ClearOverride, so nothing is
                // changed in the settings store.
                if (!Data.CustomPedFlagsStore.Remove(id))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Flag not found." };
                // Clears the override before NotifyChanged, so anything reacting to the notice
                // already sees the flag without its old override.
                Data.PedFlagSettingsStore.ClearOverride(id);
                Data.PedFlagSettingsStore.NotifyChanged();
                return new Dictionary<string, object?> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRemovePedFlag threw.", ex);
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Async wrapper for the supervision regeneration handler. The
        /// heavy lifting goes to a background task; a marshalled
        /// continuation sends the response and pushes refreshed records
        /// back to the page.
        /// </summary>
        private void HandleRegenerateSupervisionAsync(int requestId, Dictionary<string, object?> msg)
        {
            // pedId stays null when "params" is missing or has the wrong type. Unlike the other
            // handlers, this one falls through to the "pedId required" reply instead of a "Missing
            // params." error.
            string? pedId = null;
            if (msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object?> p)
                pedId = TryGetString(p, "pedId");

            if (string.IsNullOrWhiteSpace(pedId))
            {
                SendResponse(requestId, new Dictionary<string, object?>
                {
                    ["ok"]    = false,
                    ["error"] = "pedId required"
                });
                return;
            }

            // Find the ped in the recent-records cache. Bail if we don't
            // know about them — the supervision details live on the
            // PedRecord, and we need them as context for generation.
            var ped = RecordsStore.GetRecent().FirstOrDefault(r => r.IdentityKey == pedId);
            // The ped is matched by IdentityKey against the recent-records cache only. A ped that
            // has dropped out of GetRecent cannot be regenerated, even if it existed earlier.
            if (ped == null)
            {
                SendResponse(requestId, new Dictionary<string, object?>
                {
                    ["ok"]    = false,
                    ["error"] = "Ped not found in recent records."
                });
                return;
            }
            // The request is refused only when both OnParole and OnProbation are false; either one
            // alone lets it through.
            if (!ped.OnParole && !ped.OnProbation)
            {
                SendResponse(requestId, new Dictionary<string, object?>
                {
                    ["ok"]    = false,
                    ["error"] = "Ped is not on parole or probation."
                });
                return;
            }

            // Last-resort guard: bail if the records server isn't configured.
            if (!Secrets.IsConfigured)
            {
                SendResponse(requestId, new Dictionary<string, object?>
                {
                    ["ok"]    = false,
                    ["error"] = "Records server unavailable. Try again in a moment."
                });
                return;
            }

            // Every failed check above sends its reply and returns before this point. Past here,
            // the reply is sent once, by the continuation queued at the end of this task.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                object response;
                try
                {
                    // Generate runs on a thread-pool thread, so a slow or failing call does not
                    // block the UI dispatcher.
                    var result = Reports.SupervisionAiService.Generate(ped);
                    // Mutate the cached ped so subsequent broadcasts /
                    // re-opens see the fresh terms.
                    ped.Supervision = result;
                    // On success the reply carries only ok and aiGenerated. The new terms reach
                    // the page through the recordsUpdated push that follows, not in the reply
                    // itself.
                    response = new Dictionary<string, object?>
                    {
                        ["ok"]          = true,
                        ["aiGenerated"] = true
                    };
                    Log.Info("Supervision AI regenerated for " + ped.FullName + ".");
                }
                catch (Exception ex)
                {
                    // Whatever exception occurred, the page gets the same fixed error text; only
                    // the log keeps the actual exception.
                    Log.Error("Supervision regen failed for " + ped.FullName + ".", ex);
                    response = new Dictionary<string, object?>
                    {
                        ["ok"]    = false,
                        ["error"] = "Couldn't reach the Department of Corrections."
                    };
                }

                // response is always set by either the try or the catch above, so the queued
                // action always has a reply to send.
                try
                {
                    _uiDispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The reply goes out before the records push. If SendResponse throws,
                            // the shared catch also skips the recordsUpdated push.
                            SendResponse(requestId, response);

                            // Push refreshed records so the HTML cache
                            // reflects the new terms even if the officer
                            // doesn't navigate away.
                            SendEvent("recordsUpdated",
                                      SerialiseRecords(RecordsStore.GetRecent()));
                        }
                        catch (Exception ex) { Log.Error("HandleRegenerateSupervisionAsync: SendResponse failed.", ex); }
                    }));
                }
                catch (Exception ex) { Log.Error("HandleRegenerateSupervisionAsync: marshal failed.", ex); }
            });
        }

        /// <summary>
        /// Returns null only when the key is absent or its value is null; any other value is turned
        /// into text, so true becomes "True" and 7 becomes "7".
        /// </summary>
        private static string? TryGetString(Dictionary<string, object?> p, string key)
            => p.TryGetValue(key, out var v) ? v as string ?? v?.ToString() : null;

        /// <summary>
        /// Returns null when the key is absent, the value is null, the type is not listed, or a
        /// string does not parse as an int.
        /// </summary>
        private static int? TryGetInt(Dictionary<string, object?> p, string key)
        {
            if (!p.TryGetValue(key, out var v) || v == null) return null;
            // Decimal, double and long values are cast to int, which drops any fraction toward
            // zero; for example, -2.9 becomes -2.
            return v switch
            {
                int i     => i,
                decimal d => (int)d,
                double x  => (int)x,
                long l    => (int)l,
                string s when int.TryParse(s, out var i) => i,
                _ => (int?)null
            };
        }

        /// <summary>
        /// Works like TryGetInt but keeps fractions, and also accepts float values.
        /// </summary>
        private static double? TryReadDouble(Dictionary<string, object?> p, string key)
        {
            if (!p.TryGetValue(key, out var v) || v == null) return null;
            // Strings are parsed with NumberStyles.Any and the invariant culture, so "3.5" gives
            // 3.5 whatever the machine's locale.
            return v switch
            {
                double d => d,
                decimal dec => (double)dec,
                int i => i,
                long l => l,
                float f => f,
                string s when double.TryParse(s, System.Globalization.NumberStyles.Any,
                                              System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                _ => (double?)null
            };
        }

        private object HandleUpdatePedFlagSetting(Dictionary<string, object?> msg)
        {
            try
            {
                // The id must be an actual string here. A numeric id that TryGetString would
                // accept elsewhere gets "Missing id." from this handler.
                var p = msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object?> pd ? pd : null;
                if (p == null) return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing params." };
                if (!p.TryGetValue("id", out var idObj) || !(idObj is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing id." };

                bool? enabled = null;
                // enabled stays null when the key is absent or not a bool, so a string "true" is
                // not accepted as a value.
                if (p.TryGetValue("enabled", out var enObj) && enObj is bool b) enabled = b;

                int? probability = null;
                // Reads probability itself instead of using TryGetInt. Only int, decimal and
                // double are read, and fractions are truncated, so a numeric string leaves
                // probability null.
                if (p.TryGetValue("probability", out var prObj))
                {
                    if      (prObj is int i)     probability = i;
                    else if (prObj is decimal d) probability = (int)d;
                    else if (prObj is double x)  probability = (int)x;
                }

                // Optional keyword trigger array. JS sends either null
                // or an array of strings.
                List<string>? triggerKeywords = null;
                // Uses the same keyword rules as the add handler: null items are dropped, other
                // items are converted with ToString, and an absent or non-enumerable value leaves
                // the list null.
                if (p.TryGetValue("triggerKeywords", out var kwObj) && kwObj is System.Collections.IEnumerable kwEnum)
                {
                    triggerKeywords = new List<string>();
                    foreach (object? k in kwEnum)
                    {
                        if (k is string s) triggerKeywords.Add(s);
                        else if (k != null) triggerKeywords.Add(k.ToString() ?? "");
                    }
                }

                // Each field the page left out, or sent with another type, is passed as null.
                // Unlike the add and remove handlers, this handler does not call NotifyChanged
                // itself.
                Data.PedFlagSettingsStore.SetOverride(id, enabled, probability, triggerKeywords);
                return new Dictionary<string, object?> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdatePedFlagSetting threw.", ex);
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleResetPedFlagSettings()
        {
            try
            {
                // Any exception from ResetAll is returned to the page as the error text instead of
                // being thrown.
                Data.PedFlagSettingsStore.ResetAll();
                return new Dictionary<string, object?> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleResetPedFlagSettings threw.", ex);
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---- Dispatch queue + LLM callout ----

        /// <summary>
        /// Called by the in-page poller. Returns the next unconsumed
        /// pending lookup, or null if the queue is empty.
        /// </summary>
        private object? HandleTakePendingLookup()
        {
            try
            {
                // TakeNext is called on each poll, and a null result is passed straight back as
                // null.
                var p = Integration.DispatchQueue.TakeNext();
                if (p == null) return null;
                // Kind is converted with ToString and lowercased, so an enum member named Foo is
                // sent as "foo". Null text fields are sent as "" and QueuedAt is sent in
                // round-trip "o" format.
                return new Dictionary<string, object?>
                {
                    ["kind"]        = p.Kind.ToString().ToLowerInvariant(),
                    ["identityKey"] = p.IdentityKey ?? "",
                    ["displayName"] = p.DisplayName ?? "",
                    ["queuedAt"]    = p.QueuedAt.ToString("o"),
                    ["reason"]      = p.Reason ?? "",
                    ["source"]      = p.Source ?? "",
                    ["priority"]    = p.Priority ?? "",
                    ["note"]        = p.Note ?? ""
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleTakePendingLookup threw.", ex);
                // An error also returns null, so the poller sees it the same as an empty queue;
                // only the log shows the difference.
                return null;
            }
        }

        /// <summary>
        /// Manual dispatch trigger fired by the in-MDT "Request LLM
        /// Callout" button. Tries the jurisdiction dispatcher first and
        /// falls back to starting the callout directly. Returns a small
        /// envelope so the page can surface diagnostic info.
        /// </summary>
        private object HandleRequestLlmCallout()
        {
            try
            {
                // When the dispatcher reports that it fired, the direct StartCallout path is not
                // tried.
                bool fired = Integration.JurisdictionDispatcher.TriggerManualRequest("MDT button");
                if (fired)
                    return new Dictionary<string, object?> { ["fired"] = true, ["reason"] = "dispatcher" };

                // Dispatcher didn't engage on our behalf — fire LSPDFR's
                // callout API directly.
                try
                {
                    // The direct call has its own catch, so its failure is reported as
                    // "start_callout_threw" rather than "handler_threw".
                    LSPD_First_Response.Mod.API.Functions.StartCallout("Dispatch Call (LLM)");
                    Log.Info("BridgeApi.requestLlmCallout: fired LLM callout directly (dispatcher not engaged).");
                    return new Dictionary<string, object?> { ["fired"] = true, ["reason"] = "direct" };
                }
                catch (Exception cex)
                {
                    Log.Warn("BridgeApi.requestLlmCallout: direct StartCallout threw — " + cex.Message);
                    return new Dictionary<string, object?> { ["fired"] = false, ["reason"] = "start_callout_threw" };
                }
            }
            catch (Exception ex)
            {
                // The page receives one of four reasons: "dispatcher", "direct",
                // "start_callout_threw" or this "handler_threw".
                Log.Error("BridgeApi.HandleRequestLlmCallout threw.", ex);
                return new Dictionary<string, object?> { ["fired"] = false, ["reason"] = "handler_threw" };
            }
        }

        // ---- Commercial Vehicle: live state push + manual-activate handler ----

        private void OnCommercialVehicleChanged()
        {
            try
            {
                // Like the other change callbacks, this one queues the push on the UI dispatcher
                // and only logs if serialising or sending fails.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("commercialVehicleUpdated", SerialiseCommercialVehicle()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushCommercialVehicle failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnCommercialVehicleChanged marshal failed.", ex); }
        }

        private static object? SerialiseCommercialVehicle()
        {
            // A null Current is sent as a null payload, so the page gets an explicit "no vehicle"
            // state instead of an error.
            var s = Integration.CommercialVehicleTracker.Current;
            if (s == null) return null;
            // The uint handle is sent as a double, which holds every uint value exactly. The page
            // sends it back later as the "handle" parameter of the manual-activate request.
            return new Dictionary<string, object?>
            {
                ["handle"]           = (double)s.Handle,
                ["plate"]            = s.Plate ?? "",
                ["make"]             = s.Make ?? "",
                ["model"]            = s.Model ?? "",
                ["vehicleClass"]     = s.VehicleClass ?? "",
                ["ownerName"]        = s.OwnerName,
                ["trailerType"]      = s.TrailerType,
                ["isAutoEligible"]   = s.IsAutoEligible,
                ["isManuallyMarked"] = s.IsManuallyMarked,
                ["isEligible"]       = s.IsEligible
            };
        }

        private object HandleSetCveManualActivate(Dictionary<string, object?> msg)
        {
            try
            {
                var p = msg.TryGetValue("params", out var pObj) && pObj is Dictionary<string, object?> pd ? pd : null;
                if (p == null) return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing params." };

                // The handle stays 0 when the key is missing or the value has another type, such
                // as a string, and that is then rejected as "Missing or zero handle."
                uint handle = 0;
                if (p.TryGetValue("handle", out var hObj))
                {
                    // Numbers are cast straight to uint, so a double like 123.9 becomes 123.
                    if      (hObj is int i)    handle = (uint)i;
                    else if (hObj is decimal d) handle = (uint)d;
                    else if (hObj is double dd) handle = (uint)dd;
                    else if (hObj is long l)    handle = (uint)l;
                }
                if (handle == 0) return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Missing or zero handle." };

                // on defaults to true, so a request without it, or with a non-bool value, marks
                // the vehicle as eligible.
                bool on = true;
                if (p.TryGetValue("on", out var onObj) && onObj is bool b) on = b;

                // The new eligibility is not returned here; the page only receives ok true.
                Integration.CommercialVehicleTracker.MarkManuallyEligible(handle, on);
                return new Dictionary<string, object?> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSetCveManualActivate threw.", ex);
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---- Vehicle Inspection: live state push + corpus query ----

        /// <summary>
        /// Fired when the player's on-foot state changes. Hops back to the
        /// UI dispatcher so the HTML message lands via SendEvent.
        /// </summary>
        private void OnPlayerStanceChanged()
        {
            try
            {
                // IsOnFoot is read when the queued action runs on the UI thread, not at the moment
                // the change was raised.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The payload carries only the onFoot bool, read from PlayerStanceTracker.
                        SendEvent("playerStanceChanged", new Dictionary<string, object?>
                        {
                            ["onFoot"] = Integration.PlayerStanceTracker.IsOnFoot
                        });
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushPlayerStance failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnPlayerStanceChanged marshal failed.", ex); }
        }

        private void OnInspectionChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The active inspection is sent first and the history second. They share
                        // one try, so if the first send throws, the history push is skipped.
                        SendEvent("inspectionUpdated", SerialiseInspection(CommercialInspectionStore.Active));
                        SendEvent("inspectionHistoryUpdated", SerialiseInspectionHistory());
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushInspection failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnInspectionChanged marshal failed.", ex); }
        }

        private static object? SerialiseInspection(CommercialInspection? ins)
        {
            // A null inspection is sent as null, so inspectionUpdated with a null payload means
            // there is no active inspection.
            if (ins == null) return null;
            // Builds the whole inspection as nested dictionaries. Timestamps use the round-trip
            // "o" format, manifest dates use yyyy-MM-dd, and optional timestamps stay null.
            // Missing items, violations, lists and drug panel become empty collections, a null
            // InspectionLevel becomes "II", and a missing Final, Manifest or Review section
            // becomes null.
            return new Dictionary<string, object?>
            {
                ["id"]            = ins.Id,
                ["reportNumber"]  = ins.ReportNumber ?? "",
                ["status"]        = ins.Status ?? "",
                ["startedAt"]     = ins.StartedAt.ToString("o"),
                ["filedAt"]       = ins.FiledAt?.ToString("o"),
                ["vehicle"]       = new Dictionary<string, object?>
                {
                    ["handle"]       = (double)ins.VehicleHandle,
                    ["plate"]        = ins.Plate ?? "",
                    ["make"]         = ins.Make ?? "",
                    ["model"]        = ins.Model ?? "",
                    ["vehicleClass"] = ins.VehicleClass ?? "",
                    ["ownerName"]    = ins.OwnerName
                },
                ["driverName"]    = ins.DriverName,
                ["driverId"]      = ins.DriverId,
                ["items"]         = ins.Items?.Select(it => (object?)new Dictionary<string, object?>
                {
                    // Each checklist item becomes its own dictionary; null id, label and kind are
                    // sent as "", while outcome and notes may stay null.
                    ["id"]        = it.Id ?? "",
                    ["label"]     = it.Label ?? "",
                    ["kind"]      = it.Kind ?? "",
                    ["checked"]   = it.Checked,
                    ["outcome"]   = it.Outcome,
                    ["notes"]     = it.Notes,
                    ["checkedAt"] = it.CheckedAt?.ToString("o")
                }).ToList() ?? new List<object?>(),
                ["final"]         = ins.Final == null ? null : new Dictionary<string, object?>
                {
                    ["inspectionLevel"] = ins.Final.InspectionLevel ?? "II",
                    ["outcome"]         = ins.Final.Outcome,
                    ["narrative"]       = ins.Final.Narrative,
                    ["violations"]      = ins.Final.Violations ?? new List<string>(),
                    ["officerSignature"]= ins.Final.OfficerSignature
                },
                ["driverBac"]     = ins.DriverBac,
                ["drugPanel"]     = ins.DrugPanel ?? new Dictionary<string, string>(),
                ["manifest"]      = ins.Manifest == null ? null : new Dictionary<string, object?>
                {
                    ["billOfLadingNumber"] = ins.Manifest.BillOfLadingNumber ?? "",
                    ["shipperName"]        = ins.Manifest.ShipperName ?? "",
                    ["shipperCity"]        = ins.Manifest.ShipperCity ?? "",
                    ["consigneeName"]      = ins.Manifest.ConsigneeName ?? "",
                    ["consigneeCity"]      = ins.Manifest.ConsigneeCity ?? "",
                    ["commodity"]          = ins.Manifest.Commodity ?? "",
                    ["packageDescription"] = ins.Manifest.PackageDescription ?? "",
                    ["weightLbs"]          = ins.Manifest.WeightLbs,
                    ["isHazmat"]           = ins.Manifest.IsHazmat,
                    ["hazmatClass"]        = ins.Manifest.HazmatClass,
                    ["hazmatUnNumber"]     = ins.Manifest.HazmatUnNumber,
                    ["pickupDate"]         = ins.Manifest.PickupDate.ToString("yyyy-MM-dd"),
                    ["deliveryDate"]       = ins.Manifest.DeliveryDate.ToString("yyyy-MM-dd"),
                    ["trailerType"]        = ins.Manifest.TrailerType ?? ""
                },
                ["officerName"]   = ins.OfficerName,
                ["officerCallsign"]= ins.OfficerCallsign,
                ["supervisorId"]  = ins.SupervisorId,
                ["supervisorName"] = ins.SupervisorName,
                ["supervisorRank"] = ins.SupervisorRank,
                ["reviewStatus"]  = ins.ReviewStatus,
                ["reviewDueAt"]   = ins.ReviewDueAt?.ToString("o"),
                ["reviewedAt"]    = ins.ReviewedAt?.ToString("o"),
                ["review"]        = ins.Review == null ? null : new Dictionary<string, object?>
                {
                    ["greeting"]     = ins.Review.Greeting,
                    ["wins"]         = ins.Review.Wins ?? new List<string>(),
                    ["improvements"] = ins.Review.Improvements ?? new List<string>(),
                    ["take"]         = ins.Review.Take,
                    ["banter"]       = ins.Review.Banter,
                    ["signature"]    = ins.Review.Signature
                }
            };
        }
    }
}
