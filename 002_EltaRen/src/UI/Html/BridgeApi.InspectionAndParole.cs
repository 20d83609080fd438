/*
 * These bridge handlers serve the HTML UI's commercial vehicle inspection, parole officer and
 * vehicle owner screens. Each handler returns a string-keyed dictionary with "ok" plus either a
 * payload or an "error" message. An inspection starts from the tracked pulled-over vehicle, and a
 * successful CDL search attaches the driver. The medical certificate and log lookups fall back to
 * that driver, item outcomes are recorded, and filing needs the store to report ReadyToFile.
 * Filing then assigns a supervisor, shows a notification on a game fiber and spawns a citation
 * prop. The parole and owner routes look up personas and message threads keyed by the current
 * officer plus a ped identity key or a normalised plate, and their change events are marshalled
 * onto the UI dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Media;
using System.Windows.Threading;

namespace EltaRen.UI.Html
{
    internal partial class BridgeApi : IDisposable
    {
        // ---- Start / Cancel ----

        private object HandleStartInspection(Dictionary<string, object> msg)
        {
            try
            {
                // Only an unfiled active inspection blocks a start. An Active whose Status is
                // "Filed" falls through to Start.
                if (Data.CommercialInspectionStore.Active != null
                    && Data.CommercialInspectionStore.Active.Status != "Filed")
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "An inspection is already active."
                    };
                }
                // This check comes after the active-inspection check, so a tablet user who already
                // has an open inspection gets the "already active" message instead of this one.
                if (TabletMode) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Start the inspection from the in-vehicle MDT (close the tablet first)." };
                // A null snapshot and an ineligible one get the same reply. The snapshot supplies
                // every vehicle detail passed to Start below.
                var snap = Integration.CommercialVehicleTracker.Current;
                if (snap == null || !snap.IsEligible)
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "No eligible commercial vehicle pulled over."
                    };
                }
                // This is an optional guard. When the UI echoes the handle it was showing and the
                // tracker now reports a different vehicle, the start is refused instead of opening
                // an inspection on the wrong target.
                if (msg.TryGetValue("params", out var p) && p is Dictionary<string, object> pd)
                {
                    if (pd.TryGetValue("handle", out var h) && h != null)
                    {
                        // JSON numbers can arrive as int, decimal or double, so each is converted.
                        // Any other type leaves wantHandle at 0. For example, 5123.0 as a double
                        // becomes 5123u, and it is refused if the snapshot handle is 5124.
                        uint wantHandle = 0;
                        if (h is int hi) wantHandle = (uint)hi;
                        else if (h is decimal hd) wantHandle = (uint)hd;
                        else if (h is double hdbl) wantHandle = (uint)hdbl;
                        // Zero stands for "no handle sent", so a zero or unconvertible handle
                        // never blocks the start.
                        if (wantHandle != 0 && wantHandle != snap.Handle)
                        {
                            return new Dictionary<string, object>
                            {
                                ["ok"] = false,
                                ["error"] = "Pullover target changed — re-pull and try again."
                            };
                        }
                    }
                }
                // Copies the details from the same snapshot whose handle was just compared, so the
                // inspection is tied to the vehicle that passed the checks.
                var ins = Data.CommercialInspectionStore.Start(
                    snap.Handle, snap.Plate, snap.Make, snap.Model,
                    snap.VehicleClass,
                    ownerName: snap.OwnerName,
                    trailerType: snap.TrailerType);
                // A null from Start gets a generic reply, and no reason from the store is
                // surfaced.
                if (ins == null)
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Could not start inspection."
                    };
                }
                // Success returns the serialised inspection so the UI can render it without a
                // second request.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["inspection"] = SerialiseInspection(ins)
                };
            }
            catch (Exception ex)
            {
                // Every Handle method in this file ends the same way: the exception is logged and
                // its message is returned with ok=false, so the bridge caller always gets a
                // dictionary.
                Core.Log.Error("BridgeApi.HandleStartInspection threw.", ex);
                return new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = ex.Message
                };
            }
        }

        private object HandleCancelInspection()
        {
            try
            {
                // The reply is ok=true whenever Cancel returns without throwing. This handler does
                // not check for an active inspection itself.
                Data.CommercialInspectionStore.Cancel();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleCancelInspection threw.", ex);
                return new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = ex.Message
                };
            }
        }

        // ---- CDL ----

        private object HandleSearchCdl(Dictionary<string, object> msg)
        {
            try
            {
                var name = ParamString(msg, "name");
                // Blank and whitespace-only names are refused before the pool is queried.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing driver name." };
                }
                var cdl = Data.CdlPool.Lookup(name);
                // A missing record and a record whose Status is "None" both count as not found.
                // The searched name is echoed back so the UI can show who was looked up.
                if (cdl == null || cdl.Status == "None")
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["found"] = false,
                        ["driverName"] = name
                    };
                }
                // Only a found CDL reaches this line. This is what lets the medical certificate
                // and log handlers fall back to the active inspection's driver. The return value
                // of SetDriver is not checked, so the CDL is still returned when no inspection is
                // active.
                Data.CommercialInspectionStore.SetDriver(name, cdl.LicenseNumber);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["found"] = true,
                    ["cdl"] = SerialiseCdl(cdl)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleSearchCdl threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetMedicalCert(Dictionary<string, object> msg)
        {
            try
            {
                // An explicit driverName takes precedence. Otherwise the driver recorded by a
                // successful CDL search is used.
                var driver = ParamString(msg, "driverName");
                if (string.IsNullOrWhiteSpace(driver))
                {
                    driver = Data.CommercialInspectionStore.Active?.DriverName;
                }
                if (string.IsNullOrWhiteSpace(driver))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No driver — run CDL first." };
                }
                var cert = Data.MedicalCertPool.Lookup(driver);
                // A null certificate gives found=false with the driver name echoed back.
                if (cert == null)
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["found"] = false,
                        ["driverName"] = driver
                    };
                }
                // A certificate whose Status is "None" gives found=false but still carries the
                // serialised cert. The UI can therefore get found=false in two shapes, and only
                // this one has a cert.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["found"] = cert.Status != "None",
                    ["cert"] = SerialiseMedicalCert(cert)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetMedicalCert threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetDriverLogs(Dictionary<string, object> msg)
        {
            try
            {
                var driver = ParamString(msg, "driverName");
                if (string.IsNullOrWhiteSpace(driver))
                {
                    driver = Data.CommercialInspectionStore.Active?.DriverName;
                }
                if (string.IsNullOrWhiteSpace(driver))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No driver — run CDL first." };
                }
                // Logs are generated for DateTime.Today, the local date, on each call.
                var log = Data.DriverLogGenerator.Generate(driver, DateTime.Today);
                // Unlike the medical certificate reply, this not-found reply carries no
                // driverName.
                if (log == null)
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["found"] = false
                    };
                }
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["found"] = true,
                    ["log"] = SerialiseDriverLog(log)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetDriverLogs threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---- Inspection items ----

        private object HandleRunMechanicalCheck(Dictionary<string, object> msg)
        {
            try
            {
                var id = ParamString(msg, "itemId");
                // The item id is checked before the active inspection, so a request with no id
                // reports "Missing itemId" even when nothing is active.
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing itemId." };
                }
                var ins = Data.CommercialInspectionStore.Active;
                if (ins == null)
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No active inspection." };
                }
                // The roll is keyed by the inspection's plate and the item id. Its result is only
                // returned here; recording it is left to HandleUpdateInspectionItem.
                var (outcome, detail) = Data.MechanicalCheckRoller.Roll(ins.Plate, id);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["outcome"] = outcome,
                    ["detail"] = detail
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleRunMechanicalCheck threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleUpdateInspectionItem(Dictionary<string, object> msg)
        {
            try
            {
                var id = ParamString(msg, "itemId");
                // Only itemId is required. The outcome and notes are passed to the store as read,
                // which may be null or blank.
                var outcome = ParamString(msg, "outcome");
                var notes = ParamString(msg, "notes");
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing itemId." };
                }
                // A false from the store covers both an unknown item and no active inspection, and
                // the reply cannot tell them apart.
                if (!Data.CommercialInspectionStore.UpdateItem(id, outcome, notes))
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Item not found or no active inspection."
                    };
                }
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleUpdateInspectionItem threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---- File / Clear ----

        private object HandleFileInspection(Dictionary<string, object> msg)
        {
            try
            {
                var ins = Data.CommercialInspectionStore.Active;
                if (ins == null)
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No active inspection." };
                }
                // This handler never sets ReadyToFile itself. The status has to have been reached
                // through the store, presumably as items are resolved via UpdateItem.
                if (ins.Status != "ReadyToFile")
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Resolve every item before filing."
                    };
                }
                // The final entry can only be filed from inside the vehicle. This is checked
                // before the params are read, so an on-foot request gets this message even when
                // its params are missing.
                if (Integration.PlayerStanceTracker.IsOnFoot)
                {
                    return new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Get back in the vehicle to file the final entry."
                    };
                }
                // Unlike the optional params in HandleStartInspection, filing needs a params
                // object.
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> pd))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                }
                // A missing or non-string value falls back to its default. For example, a numeric
                // inspectionLevel of 3 files as "II", and a missing outcome files as "Pass".
                var level = pd.TryGetValue("inspectionLevel", out var l) && l is string ls ? ls : "II";
                var outcome = pd.TryGetValue("outcome", out var o) && o is string os ? os : "Pass";
                var narr = pd.TryGetValue("narrative", out var n) && n is string ns ? ns : "";
                var violations = new List<string>();
                // Any non-string sequence is accepted. A bare string such as "Brakes" enumerates
                // as chars, none of which pass the string test, so it yields no violations. ["
                // Brakes ", "", null, 5] becomes ["Brakes"].
                if (pd.TryGetValue("violations", out var v) && v is IEnumerable ie)
                {
                    foreach (var s in ie)
                    {
                        if (s is string str && !string.IsNullOrWhiteSpace(str))
                        {
                            violations.Add(str.Trim());
                        }
                    }
                }
                // Falls back to the resolved officer name when the form sends no signature.
                var sig = pd.TryGetValue("officerSignature", out var s2) && s2 is string s2s ? s2s : ResolveOfficerSignature();
                // Finalize gets the cleaned form values, and its returned record replaces the
                // active one for the rest of this method. A null means the store refused to file.
                var final = Data.CommercialInspectionStore.Finalize(new Data.CommercialInspectionFinal
                {
                    InspectionLevel = level,
                    Outcome = outcome,
                    Narrative = narr,
                    Violations = violations,
                    OfficerSignature = sig
                });
                if (final == null)
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "File failed." };
                }
                // Supervisor review schedule on the CVE path.
                try
                {
                    // Supervisor assignment is best-effort inside its own try. A failure is only
                    // logged as a warning, and the filing still replies ok=true.
                    string officerFull = CurrentOfficerName();
                    string officerDisplay = CurrentOfficerDisplayName();
                    // The roster is keyed by the full officer name under the "cve" path, while the
                    // display name is what gets written onto the record.
                    var persona = Reports.SupervisorRoster.Supervise(officerFull, "cve");
                    Data.CommercialInspectionStore.Update(final.Id, x =>
                    {
                        // An officer name already on the record is kept. Only a blank one is
                        // filled with the display name.
                        if (string.IsNullOrWhiteSpace(x.OfficerName)) x.OfficerName = officerDisplay;
                        x.SupervisorId = persona.Id;
                        x.SupervisorName = persona.FullName;
                        x.SupervisorRank = persona.Rank;
                    });
                    // Scheduling happens after the supervisor fields have been written through
                    // Update.
                    Reports.SupervisorReviewService.ScheduleInspectionReview(final);
                    // Re-reads the record so the reply carries the supervisor fields. If the
                    // lookup returns null, it falls back to the record returned by Finalize.
                    final = Data.CommercialInspectionStore.ById(final.Id) ?? final;
                }
                catch (Exception ex) { Core.Log.Warn("CVE filing: supervisor review scheduling threw — " + ex.Message); }

                // ---- Post-file: confirmation toast + driver-side prop. Values are captured
                // locally so the fiber closure stays off `this`.
                try
                {
                    // These values are read before the fiber starts. The outcome falls back to the
                    // submitted one if the filed record has no Final block.
                    int violationCount = final.Final?.Violations?.Count ?? 0;
                    string finalOutcome = final.Final?.Outcome ?? outcome;
                    string driverIdForProp = final.DriverId;
                    // The notification runs on a separate game fiber, and this handler does not
                    // wait for it. For example, a count of 1 shows "1 violation cited", 3 shows "3
                    // violations cited", and 0 omits the line.
                    Rage.GameFiber.StartNew(() =>
                    {
                        try
                        {
                            string handKeyHint = $"~n~Press ~y~{Core.Config.CitationHandKey}~s~ to hand it over.";
                            string violMsg = violationCount > 0
                                ? $"~n~~y~{violationCount}~s~ violation{(violationCount == 1 ? "" : "s")} cited"
                                : "";
                            // The ~b~, ~y~, ~s~ and ~n~ tokens are game notification colour and
                            // newline codes. The configured key is shown so the officer knows how
                            // to hand over the printout.
                            Rage.Game.DisplayNotification(
                                "~b~EltaRen~s~~n~CVE Inspection filed — ~y~" + finalOutcome + "~s~" + violMsg + handKeyHint);
                        }
                        catch (Exception ex)
                        {
                            Core.Log.Warn("CVE DisplayNotification failed: " + ex.Message);
                        }
                    }, "EltaRen CVE Filed Notification");

                    // The prop is keyed by the driver id on the filed record. With no driver id
                    // the spawn is skipped and only logged, and the reply is unaffected.
                    if (!string.IsNullOrWhiteSpace(driverIdForProp))
                    {
                        Integration.CitationProp.Spawn(driverIdForProp, "CVE Inspection");
                    }
                    else
                    {
                        Core.Log.Info("HandleFileInspection: skipping prop spawn — driver identity unknown on this inspection.");
                    }
                }
                catch (Exception ex)
                {
                    Core.Log.Warn("CVE post-file print/handoff threw: " + ex.Message);
                }

                // The reply reaches this line even when supervisor scheduling or the post-file
                // steps failed, because both are wrapped in their own catches.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["inspection"] = SerialiseInspection(final)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleFileInspection threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleSetChemicalTesting(Dictionary<string, object> msg)
        {
            try
            {
                // Params are required here, but both fields inside them are optional.
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> pd))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                }
                string driverBac = null;
                if (pd.TryGetValue("driverBac", out var bac))
                {
                    // driverBac stays null when the key is absent. When the key is present it
                    // becomes a string: a null value becomes "", and any non-string value becomes
                    // its ToString text.
                    driverBac = bac is string bs ? bs : (bac?.ToString() ?? "");
                }
                Dictionary<string, string> drugPanel = null;
                if (pd.TryGetValue("drugPanel", out var dp))
                {
                    // When the key is present, drugPanel is at least an empty dictionary, even if
                    // the value is not an object or holds no usable entries. Blank and non-string
                    // values are dropped, so {"THC":"Positive","COC":""} becomes
                    // {"THC":"Positive"}.
                    drugPanel = new Dictionary<string, string>();
                    if (dp is Dictionary<string, object> ddp)
                    {
                        foreach (var kv in ddp)
                        {
                            if (kv.Value is string vs && !string.IsNullOrWhiteSpace(vs))
                            {
                                drugPanel[kv.Key] = vs;
                            }
                        }
                    }
                }
                // Any false from the store is reported as "No active inspection".
                if (!Data.CommercialInspectionStore.SetChemicalTesting(driverBac, drugPanel))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "No active inspection." };
                }
                // The reply re-reads Active after the store update, so it reflects what was stored
                // rather than the raw request values.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["inspection"] = SerialiseInspection(Data.CommercialInspectionStore.Active)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleSetChemicalTesting threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleClearFiledInspection()
        {
            try
            {
                // Like cancel, this replies ok=true whenever ClearFiled returns without throwing.
                Data.CommercialInspectionStore.ClearFiled();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleClearFiledInspection threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// This helper is static and has no catch, so any exception reaches its caller. The list is
        /// pre-sized from Count and keeps the store's order.
        /// </summary>
        private static object SerialiseInspectionHistory()
        {
            var snaps = Data.CommercialInspectionStore.History;
            var list = new List<object>(snaps.Count);
            foreach (var s in snaps) list.Add(SerialiseInspection(s));
            return list;
        }

        // ---- Helpers ----

        // Falls back to the literal string if the officer name can't be resolved.
        private static string ResolveOfficerSignature()
        {
            // Used only when the filing form omits officerSignature. The bare catch turns any
            // failure of CurrentOfficerName into the fallback.
            try { return CurrentOfficerName(); }
            catch { return "Officer"; }
        }

        // ---- Parole Officer routes ----

        // Marshals onto the UI thread and pushes a `poThreadsChanged` event so any open PO
        // popup can refresh its thread without a round trip.
        private void OnPoThreadsChanged()
        {
            try
            {
                // BeginInvoke queues the work and returns at once, so this can be called from any
                // thread. The outer catch covers the dispatch call, and the inner one covers
                // SendEvent on the UI thread. The "at" value is local time in round-trip "o"
                // format.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("poThreadsChanged", new Dictionary<string, object> { ["at"] = DateTime.Now.ToString("o") }); }
                    catch (Exception ex) { Core.Log.Error("BridgeApi.PushPoThreads failed.", ex); }
                }));
            }
            catch (Exception ex) { Core.Log.Error("BridgeApi.OnPoThreadsChanged marshal failed.", ex); }
        }

        // Returns the persona assigned to the ped's supervising PO. Identity-keyed
        // join against RecordsStore — first match wins.
        // Returns ok=true,found=false when the subject isn't on supervision.
        private object HandleGetParoleOfficer(Dictionary<string, object> msg)
        {
            try
            {
                string pedId = ParamString(msg, "pedId");
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing pedId." };
                // Only recent records are searched, with a case-insensitive identity key match. A
                // ped that has dropped out of the recent list gives ok=false.
                var ped = Data.RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (ped == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Ped not found in recent records." };
                // A missing ped gives ok=false, while a ped who is not supervised gives ok=true
                // with found=false.
                if (!ped.OnParole && !ped.OnProbation)
                    return new Dictionary<string, object> { ["ok"] = true, ["found"] = false, ["error"] = "Subject is not on supervision." };
                // The PO is chosen by the ped's full name and supervision flags, not by the
                // identity key.
                var po = Data.ParoleOfficerPool.ForPed(ped.FullName, ped.OnParole, ped.OnProbation);
                if (po == null)
                    return new Dictionary<string, object> { ["ok"] = true, ["found"] = false };
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["found"] = true,
                    ["po"] = SerialisePo(po)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetParoleOfficer threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetPoThread(Dictionary<string, object> msg)
        {
            try
            {
                string pedId = ParamString(msg, "pedId");
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing pedId." };
                string officer = CurrentOfficerName();
                // The thread is keyed by the current officer and the pedId as sent, with no record
                // lookup. A thread can therefore still be read after the ped leaves the recent
                // records, and a missing thread is returned as null with ok=true.
                var t = Data.PoThreadStore.GetThread(officer, pedId);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["thread"] = t == null ? null : SerialisePoThread(t)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetPoThread threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleSendPoMessage(Dictionary<string, object> msg)
        {
            try
            {
                string pedId = ParamString(msg, "pedId");
                string body = ParamString(msg, "body");
                string reason = ParamString(msg, "reason"); // optional
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing pedId." };
                // Sending is stricter than reading. It needs a non-blank body, a ped in the recent
                // records and an active parole or probation flag.
                if (string.IsNullOrWhiteSpace(body))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Message body is empty." };
                var ped = Data.RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                if (ped == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Ped not found." };
                if (!ped.OnParole && !ped.OnProbation)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Subject is not on supervision." };
                // The reply carries only the new message returned by the service, not the whole
                // thread.
                var msg2 = Data.PoService.OnOfficerMessage(CurrentOfficerName(), ped, body, reason);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["message"] = SerialisePoMessage(msg2)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleSendPoMessage threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleMarkPoThreadRead(Dictionary<string, object> msg)
        {
            try
            {
                string pedId = ParamString(msg, "pedId");
                if (string.IsNullOrWhiteSpace(pedId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing pedId." };
                // Keyed like HandleGetPoThread by officer and pedId, with no record or supervision
                // check.
                Data.PoThreadStore.MarkAllRead(CurrentOfficerName(), pedId);
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleMarkPoThreadRead threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---- PO serialisers ----

        private static object SerialisePo(Data.ParoleOfficerRecord po)
        {
            // A flat copy of the record's fields under camelCase keys for the UI.
            return new Dictionary<string, object>
            {
                ["id"] = po.Id,
                ["name"] = po.Name,
                ["gender"] = po.Gender,
                ["age"] = po.Age,
                ["agency"] = po.Agency,
                ["county"] = po.County,
                ["supervisionType"] = po.SupervisionType,
                ["badge"] = po.Badge,
                ["phone"] = po.Phone,
                ["personality"] = po.Personality,
                ["personalityDescription"] = po.PersonalityDescription,
                ["tenure"] = po.Tenure,
                ["caseload"] = po.Caseload
            };
        }

        private static object SerialisePoThread(Data.PoThread t)
        {
            return new Dictionary<string, object>
            {
                ["officerName"] = t.OfficerName,
                ["pedId"] = t.PedId,
                ["pedName"] = t.PedName,
                ["poId"] = t.PoId,
                ["poName"] = t.PoName,
                ["lastActivityAt"] = t.LastActivityAt.ToString("o"),
                ["messages"] = t.Messages?.Select(m => (object)SerialisePoMessage(m)).ToList() ?? new List<object>()
            };
        }

        private static object SerialisePoMessage(Data.PoMessage m)
        {
            return new Dictionary<string, object>
            {
                ["id"] = m.Id,
                ["from"] = m.From,
                ["body"] = m.Body,
                ["sentAt"] = m.SentAt.ToString("o"),
                ["status"] = m.Status,
                ["deliveredAt"] = m.DeliveredAt?.ToString("o"),
                ["isRead"] = m.IsRead,
                ["reason"] = m.Reason
            };
        }

        // ---- Vehicle Owner Persona ----
        // Mirrors the supervised-ped plumbing above. Plate-keyed.

        // Marshals onto the UI thread and pushes a `ownerThreadsChanged` event so any open
        // owner popup refreshes its thread without a round trip. Independent of the PO event
        // so only the matching popup re-renders.
        private void OnOwnerThreadsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try { SendEvent("ownerThreadsChanged", new Dictionary<string, object> { ["at"] = DateTime.Now.ToString("o") }); }
                    catch (Exception ex) { Core.Log.Error("BridgeApi.PushOwnerThreads failed.", ex); }
                }));
            }
            catch (Exception ex) { Core.Log.Error("BridgeApi.OnOwnerThreadsChanged marshal failed.", ex); }
        }

        // Looks up the persona for the plate's owner. Reads OwnerName from
        // VehiclesStore and joins it against the pool.
        private object HandleGetVehicleOwnerPersona(Dictionary<string, object> msg)
        {
            try
            {
                string plate = ParamString(msg, "plate");
                if (string.IsNullOrWhiteSpace(plate))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing plate." };
                // The plate is trimmed and upper-cased before lookup, so " ab12cd " becomes
                // "AB12CD". The comparison is case-insensitive as well.
                string plateKey = plate.Trim().ToUpperInvariant();
                var vehicle = Data.VehiclesStore.GetRecent()
                    .FirstOrDefault(v => string.Equals(v.IdentityKey, plateKey, StringComparison.OrdinalIgnoreCase));
                // Unlike the parole route, a missing vehicle here gives ok=true with found=false.
                if (vehicle == null)
                    return new Dictionary<string, object> { ["ok"] = true, ["found"] = false, ["error"] = "Vehicle not found in recent records." };
                if (string.IsNullOrWhiteSpace(vehicle.OwnerName))
                    return new Dictionary<string, object> { ["ok"] = true, ["found"] = false, ["error"] = "Vehicle has no registered owner on file." };
                // The persona is found by owner name alone. The vehicle record is then passed to
                // the serialiser alongside it.
                var persona = Data.VehicleOwnerPool.ForOwner(vehicle.OwnerName);
                if (persona == null)
                    return new Dictionary<string, object> { ["ok"] = true, ["found"] = false };
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["found"] = true,
                    ["persona"] = SerialiseOwnerPersona(persona, vehicle)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetVehicleOwnerPersona threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetOwnerThread(Dictionary<string, object> msg)
        {
            try
            {
                string plate = ParamString(msg, "plate");
                if (string.IsNullOrWhiteSpace(plate))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing plate." };
                string officer = CurrentOfficerName();
                // Uses the same normalisation as the persona lookup, so " ab12cd" and "AB12CD"
                // reach the thread store as the same key for this officer.
                string plateKey = plate.Trim().ToUpperInvariant();
                // A missing thread is returned as null with ok=true, and no vehicle lookup is
                // needed to read it.
                var t = Data.OwnerThreadStore.GetThread(officer, plateKey);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["thread"] = t == null ? null : SerialiseOwnerThread(t)
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetOwnerThread threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
