/*
 * Connects the HTML UI to the owner-messaging, phone, phone-settings and meetup stores, and turns
 * driver-compliance records into plain dictionaries. Each Handle method reads string arguments
 * from the message's nested "params" dictionary through ParamString and validates them. It then
 * calls a static store or service, usually keyed by CurrentOfficerName(), and returns either "ok"
 * true with a payload or "ok" false with an "error" text; exceptions are caught, logged and
 * returned in that same failure shape. The Serialise methods write timestamps as round-trip "o"
 * strings and calendar dates as yyyy-MM-dd. The On...Changed methods queue a SendEvent push onto
 * the UI dispatcher so events reach JS from the UI thread.
 */
using System;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Bridge between the HTML UI (loaded into a WebView2) and C#.
    /// Handlers return plain dictionaries that are serialised back to JS.
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        // ------------------------------------------------------------------
        // Owner messages
        // ------------------------------------------------------------------
        private object HandleSendOwnerMessage(System.Collections.Generic.Dictionary<string, object> msg)
        {
            // Both inputs are checked before any store lookup, so a blank plate or body never
            // touches VehiclesStore. Every exit, including a thrown exception, returns a
            // dictionary keyed by "ok", so JS can branch on that one flag.
            try
            {
                string rawPlate = ParamString(msg, "plate");
                string body = ParamString(msg, "body");
                // ParamString yields null for a missing key and also for a non-string value, so a
                // numeric reason arrives as null rather than as text.
                string reason = ParamString(msg, "reason"); // optional
                if (string.IsNullOrWhiteSpace(rawPlate))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing plate." };
                if (string.IsNullOrWhiteSpace(body))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Message body is empty." };

                // Trim and upper-case the plate, e.g. " ab12cd " becomes "AB12CD". Only the trim
                // changes whether a record matches, because the comparison below already ignores
                // case.
                string plateKey = rawPlate.Trim().ToUpperInvariant();
                // Linear scan over the recent-vehicle list only, and the first match wins. A plate
                // that is not in GetRecent() gives "Vehicle not found." even if it exists
                // elsewhere.
                var rec = System.Linq.Enumerable.FirstOrDefault(
                    Data.VehiclesStore.GetRecent(),
                    v => string.Equals(v.IdentityKey, plateKey, StringComparison.OrdinalIgnoreCase));
                if (rec == null)
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle not found." };

                // A message needs an owner to receive it, so a record with a blank OwnerName is
                // refused before the service is called.
                if (string.IsNullOrWhiteSpace(rec.OwnerName))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle has no registered owner on file." };

                // The service may return null. The reply is still "ok" true in that case, with
                // "message" set to null instead of a serialised record.
                var msgRec = Data.VehicleOwnerService.OnOfficerMessage(CurrentOfficerName(), rec, body, reason);
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["message"] = msgRec == null ? null : SerialiseOwnerMessage(msgRec)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSendOwnerMessage threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Marks a whole owner thread read for the current officer. There is no vehicle lookup
        /// here; the plate is only trimmed and upper-cased, the same way the send handler forms its
        /// key.
        /// </summary>
        private object HandleMarkOwnerThreadRead(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                string rawPlate = ParamString(msg, "plate");
                if (string.IsNullOrWhiteSpace(rawPlate))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing plate." };
                string officer = CurrentOfficerName();
                string key = rawPlate.Trim().ToUpperInvariant();
                Data.OwnerThreadStore.MarkAllRead(officer, key);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleMarkOwnerThreadRead threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ------------------------------------------------------------------
        // Owner persona serialisers
        // ------------------------------------------------------------------
        private static object SerialiseOwnerPersona(Data.VehicleOwnerPersona p, Data.VehicleRecord v)
        {
            // The persona fields are copied as they are, and the vehicle-derived fields fall back
            // to empty strings when v is null. vehicleLabel drops blank parts before joining, so
            // colour "Red", make "" and model "Sultan" give "Red Sultan" without a double space.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["id"] = p.Id,
                ["fullName"] = p.FullName,
                ["lastName"] = p.LastName,
                ["archetype"] = p.Archetype,
                ["archetypeDescription"] = p.ArchetypeDescription,
                ["occupationHint"] = p.OccupationHint,
                ["vehicleRelationship"] = p.VehicleRelationship,
                ["cooperative"] = p.Cooperative,
                ["plate"] = v?.Plate ?? "",
                ["vehicleLabel"] = v == null ? "" :
                    string.Join(" ", new[] { v.PrimaryColor, v.Make, v.Model }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
            };
        }

        private static object SerialiseOwnerThread(Data.OwnerThread t)
        {
            // A null Messages list becomes an empty list, so JS always gets an array. Each entry
            // reuses SerialiseOwnerMessage, so a thread's messages have the same shape as the
            // single message returned by the send handler.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["officerName"]    = t.OfficerName,
                ["plate"]          = t.Plate,
                ["ownerName"]      = t.OwnerName,
                ["ownerPersonaId"] = t.OwnerPersonaId,
                ["ownerLabel"]     = t.OwnerLabel,
                ["lastActivityAt"] = t.LastActivityAt.ToString("o"),
                ["messages"]       = t.Messages?.Select(m => (object)SerialiseOwnerMessage(m)).ToList()
                                     ?? new System.Collections.Generic.List<object>()
            };
        }

        private static object SerialiseOwnerMessage(Data.OwnerMessage m)
        {
            // DeliveredAt is nullable, so "deliveredAt" is null until delivery and an "o"
            // timestamp after it. "reason" is the value that was passed in when the message was
            // sent.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["id"]          = m.Id,
                ["from"]        = m.From,
                ["body"]        = m.Body,
                ["sentAt"]      = m.SentAt.ToString("o"),
                ["status"]      = m.Status,
                ["deliveredAt"] = m.DeliveredAt?.ToString("o"),
                ["isRead"]      = m.IsRead,
                ["reason"]      = m.Reason
            };
        }

        // ==================================================================
        // Phone handlers
        // ==================================================================

        /// <summary>Hops to the UI thread and pokes the bridge with a
        /// <c>phoneThreadsChanged</c> event.</summary>
        private void OnPhoneThreadsChanged()
        {
            // The event carries only the local time, not the thread data, so a listener must call
            // HandleGetPhoneThreads to see the changes.
            try
            {
                // BeginInvoke only queues the lambda and returns at once. The outer catch
                // therefore covers only failures to queue; errors from SendEvent happen later on
                // the UI thread and need the inner catch.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // DateTime.Now is local time, so the "o" string includes the local offset
                        // rather than a Z suffix.
                        SendEvent("phoneThreadsChanged", new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["at"] = DateTime.Now.ToString("o")
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushPhoneThreads failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnPhoneThreadsChanged marshal failed.", ex);
            }
        }

        /// <summary>Pushes the latest phone settings snapshot to JS on the UI thread.</summary>
        private void OnPhoneSettingsChanged()
        {
            try
            {
                // The settings are serialised when the queued action runs, not when the change
                // fired, so the pushed snapshot is the store's state at dispatch time.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try { SendEvent("phoneSettingsUpdated", SerialisePhoneSettings()); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushPhoneSettings failed.", ex); }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnPhoneSettingsChanged marshal failed.", ex);
            }
        }

        private object HandleGetPhoneThreads()
        {
            try
            {
                // deep: false leaves out the full messages array and sends only the unread count
                // and last-message preview for each thread.
                var list = PhoneThreadStore.AllThreadsForOfficer(CurrentOfficerName());
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["threads"] = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(list, t => (object)SerialisePhoneThread(t, deep: false)))
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleGetPhoneThreads threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetPhoneThread(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                string rawPhone = ParamString(msg, "phone");
                // A null from Normalize is treated as invalid input. The lookup is then done with
                // the normalised form, not the raw text.
                string normalized = PhonePool.Normalize(rawPhone);
                if (normalized == null)
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Invalid phone number." };
                // A missing thread is not an error: the reply is "ok" true with "thread" null.
                var thread = PhoneThreadStore.GetThread(CurrentOfficerName(), normalized);
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["thread"] = thread == null ? null : SerialisePhoneThread(thread, deep: true)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleGetPhoneThread threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleSendPhoneMessage(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                string rawPhone = ParamString(msg, "phone");
                string body = ParamString(msg, "body");
                // Only blankness is checked here. The raw number goes straight to PhoneService,
                // and a null result from it is reported with the normalisation error text.
                if (string.IsNullOrWhiteSpace(rawPhone))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing phone." };
                if (string.IsNullOrWhiteSpace(body))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Message body is empty." };

                var result = PhoneService.OnOfficerMessage(CurrentOfficerName(), rawPhone, body);
                if (result == null)
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Number didn't normalize to 10 digits." };
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["message"] = SerialisePhoneMessage(result)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSendPhoneMessage threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleMarkPhoneThreadRead(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                // Unlike the send handler, this normalises before calling the store, so MarkRead
                // always gets the normalised form or is not called at all.
                string normalized = PhonePool.Normalize(ParamString(msg, "phone"));
                if (normalized == null)
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Invalid phone number." };
                PhoneThreadStore.MarkRead(CurrentOfficerName(), normalized);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleMarkPhoneThreadRead threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Validates a phone number using PhonePool.Normalize + PhonePool.Display so
        /// JS needs no parallel validation logic.</summary>
        private object HandleValidatePhoneNumber(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                // The reply is "ok" true even for an invalid number, because the result is in
                // "valid". The && means IsReserved runs only on a non-null normalised value, so
                // "reserved" is false for invalid input. "display" is null in that case.
                string raw = ParamString(msg, "phone");
                string normalized = PhonePool.Normalize(raw);
                bool valid = normalized != null;
                bool reserved = valid && PhonePool.IsReserved(normalized);
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"]         = true,
                    ["valid"]      = valid,
                    ["reserved"]   = reserved,
                    ["normalized"] = normalized,
                    ["display"]    = normalized == null ? null : PhonePool.Display(normalized)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleValidatePhoneNumber threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Looks up the phone number linked to a ped identity; null phone means
        /// not linked.</summary>
        private object HandleLookupPhoneForPed(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                // The identity key is passed as sent, with no trimming or case change, unlike the
                // plate handling above.
                string identityKey = ParamString(msg, "identityKey");
                if (string.IsNullOrWhiteSpace(identityKey))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing identityKey." };
                // A null phone means no link. It still returns "ok" true, with both "phone" and
                // "display" null.
                string phone = PhoneRegistry.LookupByIdentity(identityKey);
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["phone"] = phone,
                    ["display"] = phone == null ? null : PhonePool.Display(phone)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleLookupPhoneForPed threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---------- Phone settings handlers ----------

        private static object SerialisePhoneSettings()
        {
            // Snapshot() may return null. The s?. accesses then fall back to the default area
            // codes and to ShowOnPedLookup = true.
            var s = PhoneSettingsStore.Snapshot();
            // If the saved list is null/empty, send the canonical defaults so the picker
            // never shows zero chips.
            var codes = s?.AreaCodes;
            // new List<string>(...) copies the defaults, so the lists handed to the serialiser are
            // new lists and not PhonePool.DefaultAreaCodes itself.
            if (codes == null || codes.Count == 0)
                codes = new System.Collections.Generic.List<string>(PhonePool.DefaultAreaCodes);
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["areaCodes"]          = codes,
                ["defaultAreaCodes"]   = new System.Collections.Generic.List<string>(PhonePool.DefaultAreaCodes),
                ["showOnPedLookup"]    = s?.ShowOnPedLookup ?? true
            };
        }

        private object HandleUpdatePhoneSettings(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                // Reads "params" directly rather than through ParamString, because it needs a list
                // value and a bool value, not just strings.
                if (!msg.TryGetValue("params", out var p) || !(p is System.Collections.Generic.Dictionary<string, object> pd))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                System.Collections.Generic.List<string> newCodes = null;
                // newCodes stays null when "areaCodes" is absent, which leaves the saved list
                // unchanged. A present list, even an empty one, replaces it, and
                // SerialisePhoneSettings then shows an empty saved list as the defaults. Entries
                // are filtered: a number such as 212 is skipped as a non-string, and " 310 " is
                // trimmed to "310" before IsValidAreaCode decides.
                if (pd.TryGetValue("areaCodes", out var ac) && ac is System.Collections.IEnumerable acEnumerable)
                {
                    newCodes = new System.Collections.Generic.List<string>();
                    foreach (var item in acEnumerable)
                    {
                        // A plain string value for "areaCodes" is itself IEnumerable; its items
                        // are chars, not strings, so every item is skipped and the result is an
                        // empty list.
                        if (!(item is string s)) continue;
                        var trimmed = s.Trim();
                        if (PhonePool.IsValidAreaCode(trimmed)) newCodes.Add(trimmed);
                        // Invalid codes are silently dropped at write time.
                    }
                }
                bool? newShow = null;
                // Only a real bool is accepted. A string "true" leaves newShow null, so the saved
                // flag is kept.
                if (pd.TryGetValue("showOnPedLookup", out var show) && show is bool b) newShow = b;

                // The update lambda changes only the fields that were supplied. The reply then
                // re-reads the store through SerialisePhoneSettings, so JS gets the stored result,
                // including any defaults fallback.
                PhoneSettingsStore.Update(s =>
                {
                    if (newCodes != null) s.AreaCodes = newCodes;
                    if (newShow.HasValue) s.ShowOnPedLookup = newShow.Value;
                });
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"]       = true,
                    ["settings"] = SerialisePhoneSettings()
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUpdatePhoneSettings threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ---------- Phone serialisers ----------

        private static object SerialisePhoneThread(PhoneThread t, bool deep)
        {
            // Only unread messages from "ped" count, compared without case. For example, [ped
            // unread, officer unread, PED unread, ped read] gives 2; the officer's own messages
            // never count.
            int unread = 0;
            foreach (var m in t.Messages ?? new System.Collections.Generic.List<PhoneMessage>())
                if (!m.IsRead && string.Equals(m.From, "ped", StringComparison.OrdinalIgnoreCase)) unread++;
            // lastMessage is what the inbox row preview shows: the final message in the list.
            PhoneMessage last = t.Messages != null && t.Messages.Count > 0 ? t.Messages[t.Messages.Count - 1] : null;

            // Every field of the shallow form is built for both list and detail use; phoneDisplay
            // is derived from t.Phone through PhonePool.Display.
            var d = new System.Collections.Generic.Dictionary<string, object>
            {
                ["officerName"]     = t.OfficerName,
                ["phone"]           = t.Phone,
                ["phoneDisplay"]    = PhonePool.Display(t.Phone),
                ["kind"]            = t.Kind,
                ["contactLabel"]    = t.ContactLabel,
                ["pedIdentityKey"]  = t.PedIdentityKey,
                ["lastActivityAt"]  = t.LastActivityAt.ToString("o"),
                ["unread"]          = unread,
                ["lastBody"]        = last?.Body,
                ["lastFrom"]        = last?.From
            };
            // Only the deep form adds the full messages array, again with a null list turned into
            // an empty one.
            if (deep)
            {
                d["messages"] = t.Messages?.Select(m => (object)SerialisePhoneMessage(m)).ToList()
                                ?? new System.Collections.Generic.List<object>();
            }
            return d;
        }

        private static object SerialisePhoneMessage(PhoneMessage m)
        {
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["id"]          = m.Id,
                ["from"]        = m.From,
                ["body"]        = m.Body,
                ["sentAt"]      = m.SentAt.ToString("o"),
                ["status"]      = m.Status,
                ["deliveredAt"] = m.DeliveredAt?.ToString("o"),
                ["isRead"]      = m.IsRead
            };
        }

        // ------------------------------------------------------------------
        // Meetups
        // ------------------------------------------------------------------
        private void OnMeetupsChanged()
        {
            try
            {
                // Follows the same queue-then-send pattern as the phone events. Only a local
                // timestamp is pushed, so a listener must call HandleGetMeetups for the data.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try { SendEvent("meetupsChanged", new System.Collections.Generic.Dictionary<string, object> { ["at"] = DateTime.Now.ToString("o") }); }
                    catch (Exception ex) { Log.Error("BridgeApi.PushMeetups failed.", ex); }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnMeetupsChanged marshal failed.", ex);
            }
        }

        private object HandleRequestPhoneMeetup(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                string phone = ParamString(msg, "phone");
                string reason = ParamString(msg, "reason");
                if (string.IsNullOrWhiteSpace(phone))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing phone." };
                // The raw number is passed to MeetupService. A null result covers every refusal
                // the service reports, which is why the error text names two possible causes.
                var result = MeetupService.OnOfficerRequest(CurrentOfficerName(), phone, reason);
                if (result == null)
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Couldn't request — number isn't a known ped, or is reserved." };
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"]      = true,
                    ["message"] = SerialisePhoneMessage(result)
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleRequestPhoneMeetup threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleGetMeetups()
        {
            try
            {
                // Each meetup for the current officer is serialised in the order AllForOfficer
                // returns them.
                var list = MeetupStore.AllForOfficer(CurrentOfficerName());
                return new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ok"]       = true,
                    ["meetups"]  = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(list, m => (object)SerialiseMeetup(m)))
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleGetMeetups threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleCancelMeetup(System.Collections.Generic.Dictionary<string, object> msg)
        {
            try
            {
                string id = ParamString(msg, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing meetup id." };
                // Cancellation is a status change to the literal "Cancelled", which JS then sees
                // in SerialiseMeetup's "status" field. Nothing returned by SetStatus is checked
                // before "ok" true is sent.
                MeetupStore.SetStatus(id, "Cancelled");
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleCancelMeetup threw.", ex);
                return new System.Collections.Generic.Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static object SerialiseMeetup(ScheduledMeetup m)
        {
            // The nullable ArrivedAt and EngagedAt become null until they are set, and the
            // location is sent as three separate coordinates.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["id"]              = m.Id,
                ["pedIdentityKey"]  = m.PedIdentityKey,
                ["pedFullName"]     = m.PedFullName,
                ["phone"]           = m.Phone,
                ["phoneDisplay"]    = PhonePool.Display(m.Phone),
                ["landmarkId"]      = m.LandmarkId,
                ["landmarkLabel"]   = m.LandmarkLabel,
                ["locationX"]       = m.LocationX,
                ["locationY"]       = m.LocationY,
                ["locationZ"]       = m.LocationZ,
                ["requestedAt"]     = m.RequestedAt.ToString("o"),
                ["scheduledFor"]    = m.ScheduledFor.ToString("o"),
                ["reason"]          = m.Reason,
                ["status"]          = m.Status,
                ["arrivedAt"]       = m.ArrivedAt?.ToString("o"),
                ["engagedAt"]       = m.EngagedAt?.ToString("o"),
                ["followUpSent"]    = m.FollowUpSent
            };
        }

        private static object SerialiseCdl(CdlRecord c)
        {
            // Issue and expiry dates are sent as yyyy-MM-dd with no time part. Null endorsement
            // and restriction lists become empty arrays.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["driverName"]      = c.DriverName,
                ["licenseNumber"]   = c.LicenseNumber,
                ["class"]           = c.Class,
                ["endorsements"]    = c.Endorsements ?? new System.Collections.Generic.List<string>(),
                ["restrictions"]    = c.Restrictions ?? new System.Collections.Generic.List<string>(),
                ["issuedOn"]        = c.IssuedOn.ToString("yyyy-MM-dd"),
                ["expiresOn"]       = c.ExpiresOn.ToString("yyyy-MM-dd"),
                ["status"]          = c.Status,
                ["statusReason"]    = c.StatusReason,
                ["issuingState"]    = c.IssuingState
            };
        }

        private static object SerialiseMedicalCert(MedicalCertRecord m)
        {
            // A default DateTime (0001-01-01) counts as not recorded and is sent as null.
            // SerialiseCdl, by contrast, formats its dates whatever their value.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["driverName"]                       = m.DriverName,
                ["certificateNumber"]                = m.CertificateNumber,
                ["examDate"]                         = m.ExamDate == default ? null : m.ExamDate.ToString("yyyy-MM-dd"),
                ["expiresOn"]                        = m.ExpiresOn == default ? null : m.ExpiresOn.ToString("yyyy-MM-dd"),
                ["examinerName"]                     = m.ExaminerName,
                ["examinerNationalRegistryNumber"]   = m.ExaminerNationalRegistryNumber,
                ["restrictions"]                     = m.Restrictions ?? new System.Collections.Generic.List<string>(),
                ["status"]                           = m.Status,
                ["statusReason"]                     = m.StatusReason
            };
        }

        private static object SerialiseDriverLog(DriverLog log)
        {
            // Hour totals are rounded to two decimals, e.g. 10.4567 becomes 10.46. The rule flags
            // are passed through as stored, not recomputed here.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["driverName"]               = log.DriverName,
                ["weekStartDate"]            = log.WeekStartDate.ToString("yyyy-MM-dd"),
                ["weeklyDrivingHours"]       = Math.Round(log.WeeklyDrivingHours, 2),
                ["weeklyOnDutyHours"]        = Math.Round(log.WeeklyOnDutyHours, 2),
                ["longestShiftDrivingHours"] = Math.Round(log.LongestShiftDrivingHours, 2),
                ["violates11HourRule"]       = log.Violates11HourRule,
                ["violates60HourRule"]       = log.Violates60HourRule,
                ["days"] = log.Days?.Select(d => (object)new System.Collections.Generic.Dictionary<string, object>
                {
                    // DayOfWeek.ToString() gives the enum name, e.g. "Monday", regardless of
                    // culture. Null locations become "" so JS never sees null strings.
                    ["date"]            = d.Date.ToString("yyyy-MM-dd"),
                    ["dayOfWeek"]       = d.Date.DayOfWeek.ToString(),
                    ["startLocation"]   = d.StartLocation ?? "",
                    ["endLocation"]     = d.EndLocation   ?? "",
                    ["drivingHours"]    = Math.Round(d.DrivingHours,   2),
                    ["onDutyHours"]     = Math.Round(d.OnDutyHours,    2),
                    ["sleeperHours"]    = Math.Round(d.SleeperHours,   2),
                    ["offDutyHours"]    = Math.Round(d.OffDutyHours,   2),
                    ["segments"]        = d.Segments?.Select(s => (object)new System.Collections.Generic.Dictionary<string, object>
                    {
                        // Segment times keep only the hour and minute in 24-hour form, e.g. 14:05;
                        // the date comes from the parent day.
                        ["status"]      = s.Status,
                        ["startTime"]   = s.StartTime.ToString("HH:mm"),
                        ["endTime"]     = s.EndTime.ToString("HH:mm"),
                        ["location"]    = s.Location ?? "",
                        ["remarks"]     = s.Remarks  ?? ""
                    }).ToList() ?? new System.Collections.Generic.List<object>()
                }).ToList() ?? new System.Collections.Generic.List<object>()
            };
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static string ParamString(System.Collections.Generic.Dictionary<string, object> msg, string key)
        {
            // Returns null when msg is null, when "params" is missing or not a Dictionary<string,
            // object>, when the key is absent, or when the value is not a string. For example, a
            // numeric phone 5551234 comes back as null, and callers then treat it like a blank
            // value.
            if (msg == null) return null;
            if (!msg.TryGetValue("params", out var p) || !(p is System.Collections.Generic.Dictionary<string, object> pd)) return null;
            return pd.TryGetValue(key, out var v) && v is string s ? s : null;
        }

        private void OnCalloutSnapshotChanged()
        {
            try
            {
                // Same two-stage pattern as the other pushes: the outer catch handles queuing, and
                // the inner catch handles errors from the later send.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // The callout snapshot is serialised when the queued action runs on the UI
                        // thread, so it reflects state at dispatch time.
                        SendEvent("calloutUpdated", SerialiseCalloutSnapshot());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushCallout failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnCalloutSnapshotChanged marshal failed.", ex);
            }
        }
    }
}
