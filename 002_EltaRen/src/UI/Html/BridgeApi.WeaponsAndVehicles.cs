/*
 * Handles dashboard requests for manual property entries, weapon records, vehicle user flags and
 * live plate searches, and pushes change events for weapons, vehicles, ALPR reads and reports back
 * to the page. Most synchronous handlers pull their arguments out of msg["params"], validate them,
 * call a static store, and return a string-keyed dictionary or list; failures come back as
 * ok=false or found=false with error text instead of as exceptions. The serialisers turn records
 * into wire dictionaries, with null strings replaced by "" and timestamps written in the
 * round-trip "o" format. Change callbacks queue SendEvent through _uiDispatcher. The plate search
 * runs on a GameFiber and replies later through SendResponse, keyed by the request id. Each
 * vehicle row combines its stored fields with flags derived live from the owner's PedRecord and
 * with officer flags from VehicleUserFlagsStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Evidence;
using EltaRen.Weapons;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// The C#↔JS bridge. Each request posted from the dashboard lands in
    /// one of the handlers here, which read their arguments from the
    /// message's "params" dictionary and return a Dictionary/List shape
    /// that goes back to JS as JSON. Store change notifications are
    /// marshalled to the UI thread and pushed to the page as events.
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>
        /// Manual-entry handler for Processing > Property. Builds an EvidenceItem
        /// directly from a JS params dict and hands it to EvidenceStore.Add.
        ///
        /// Expected params: { pedId, itemName, category, quantity, notes }
        /// </summary>
        private object HandleAddEvidence(Dictionary<string, object> msg)
        {
            // Any exception from building the item or from the store is logged and turned into the
            // same ok=false shape as a validation failure, with the exception message as the error
            // text.
            try
            {
                // params must be a Dictionary<string, object>. A message without it, or with
                // another shape such as a list, is rejected before any field is read.
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // Each field is read with TryGetValue and then "as string". An absent key gives
                // the fallback after the colon, but a key that is present with a non-string value
                // gives null, which the checks and the ?? operators below then handle.
                string pedId    = args.TryGetValue("pedId",    out object v1) ? v1 as string : null;
                string itemName = args.TryGetValue("itemName", out object v2) ? v2 as string : null;
                // The "Other" fallback here only covers an absent key. A category that is present
                // but blank or non-string is turned into "Other" in the initializer below.
                string category = args.TryGetValue("category", out object v3) ? v3 as string : "Other";
                string quantity = args.TryGetValue("quantity", out object v4) ? v4 as string : "";
                string notes    = args.TryGetValue("notes",    out object v5) ? v5 as string : "";

                // Only pedId and itemName are mandatory, and whitespace-only values count as
                // missing. Nothing here checks pedId against any records store.
                if (string.IsNullOrWhiteSpace(pedId) || string.IsNullOrWhiteSpace(itemName))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "pedId and itemName required." };

                // The Id is a fresh GUID in "N" format (32 hex digits, no hyphens). Source is
                // fixed to "Manual", and FoundAt uses the local clock.
                var item = new EvidenceItem
                {
                    Id       = System.Guid.NewGuid().ToString("N"),
                    PedId    = pedId,
                    ItemName = itemName,
                    Category = string.IsNullOrWhiteSpace(category) ? "Other" : category,
                    Quantity = quantity ?? "",
                    Source   = "Manual",
                    FoundAt  = System.DateTime.Now,
                    Notes    = notes ?? "",
                };

                // The reply reports what EvidenceStore.Add returns. A null result means ok=false
                // and item=null; otherwise the returned object, not the local item, is serialised.
                var added = EvidenceStore.Add(item);
                return new Dictionary<string, object>
                {
                    ["ok"]   = added != null,
                    ["item"] = added == null ? null : SerialiseEvidenceItem(added),
                };
            }
            catch (System.Exception ex)
            {
                Log.Error("HandleAddEvidence threw.", ex);
                return new Dictionary<string, object>
                {
                    ["ok"]    = false,
                    ["error"] = ex.Message,
                };
            }
        }

        /// <summary>
        /// Remove a property item by its id. JS expects { ok: true } or
        /// { ok: false, error }.
        /// </summary>
        private object HandleRemoveEvidence(Dictionary<string, object> msg)
        {
            try
            {
                // id stays null when params is missing or has the wrong shape, so both cases
                // collapse into the single "id required." error.
                string id = null;
                if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                    id = args.TryGetValue("id", out object v) ? v as string : null;

                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };

                // ok simply mirrors the store's boolean. A false result carries no error text.
                bool removed = EvidenceStore.Remove(id);
                return new Dictionary<string, object> { ["ok"] = removed };
            }
            catch (System.Exception ex)
            {
                Log.Error("HandleRemoveEvidence threw.", ex);
                return new Dictionary<string, object>
                {
                    ["ok"]    = false,
                    ["error"] = ex.Message,
                };
            }
        }

        // ── Unit Actions > Weapons ──────────────────────────────────────
        //
        // Bridge handlers for the Weapons MDC page.
        //
        // runSerial — JS entry point. Matches a normalised serial against
        //             WeaponsStore. On match, returns the serialised record.
        //             On miss, returns { found: false }.
        // getWeapon — by id.
        // addWeapon — manual entry. Optional pedId param links the record
        //             to the pedestrian it was found on.
        // removeWeapon — deletes the record by id.

        private void OnWeaponsChanged()
        {
            // Store callbacks only queue work here. BeginInvoke returns without waiting, and the
            // push happens later on the dispatcher's thread.
            try
            {
                // weaponsUpdated is sent with a null payload, so unlike the vehicle and ALPR
                // events it carries no list.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    // This inner try is needed because the delegate runs later, outside the outer
                    // try. Without it, a SendEvent failure would escape into the dispatcher
                    // instead of being logged.
                    try
                    {
                        SendEvent("weaponsUpdated", null);
                    }
                    catch (System.Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushWeapons failed.", ex);
                    }
                }));
            }
            catch (System.Exception ex)
            {
                // This catch covers only the queueing call itself, not the later push.
                EltaRen.Core.Log.Error("BridgeApi.OnWeaponsChanged marshal failed.", ex);
            }
        }

        /// <summary>Serialise a WeaponRecord to its Dictionary wire form.</summary>
        private static object SerialiseWeapon(EltaRen.Weapons.WeaponRecord w)
        {
            // A null record serialises to null, which is how HandleGetWeapon returns a null
            // payload for an unknown id.
            if (w == null) return null;
            // Null strings become "" and Status is sent as its enum member name. DiscoveredAt uses
            // the "o" round-trip format so the page can parse it back exactly.
            return new Dictionary<string, object>
            {
                ["id"]                  = w.Id                  ?? "",
                ["serialNumber"]        = w.SerialNumber        ?? "",
                ["status"]              = w.Status.ToString(),
                ["make"]                = w.Make                ?? "",
                ["model"]               = w.Model               ?? "",
                ["type"]                = w.Type                ?? "",
                ["caliber"]             = w.Caliber             ?? "",
                ["ownerName"]           = w.OwnerName           ?? "",
                ["ownerDob"]            = w.OwnerDob            ?? "",
                ["ownerHasCcw"]         = w.OwnerHasCcw,
                ["ownerIsCarrier"]      = w.OwnerIsCarrier,
                ["ownerPedId"]          = w.OwnerPedId          ?? "",
                ["discoveredAt"]        = w.DiscoveredAt.ToString("o"),
                ["discoveredFromPedId"] = w.DiscoveredFromPedId ?? "",
                ["discoveredFromName"]  = w.DiscoveredFromName  ?? "",
                ["discoveredVia"]       = w.DiscoveredVia       ?? "",
                ["notes"]               = w.Notes               ?? "",
            };
        }

        /// <summary>Up to 30 most-recent weapon records, serialised.</summary>
        private object SerialiseRecentWeapons()
        {
            // The store is asked for at most 30 records, and each one goes through SerialiseWeapon
            // as a method group.
            return EltaRen.Weapons.WeaponsStore.GetRecent(30)
                .Select(SerialiseWeapon)
                .ToList();
        }

        /// <summary>
        /// JS bridge handler: getWeapon.
        /// Expects params = { id: string }. Returns the serialised record
        /// or a null payload when missing.
        /// </summary>
        private object HandleGetWeapon(Dictionary<string, object> msg)
        {
            try
            {
                // id stays null when params is absent or malformed.
                string id = null;
                if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                    id = args.TryGetValue("id", out object v) ? v as string : null;
                // A blank id returns null rather than an error dictionary. A null payload
                // therefore means "no id", "not found" or "threw" alike.
                if (string.IsNullOrWhiteSpace(id)) return null;
                // ById's result is passed straight through, so a miss becomes null inside
                // SerialiseWeapon.
                return SerialiseWeapon(EltaRen.Weapons.WeaponsStore.ById(id));
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleGetWeapon threw.", ex);
                return null;
            }
        }

        /// <summary>
        /// JS bridge handler: runSerial.
        /// Expects params = { serial: string }. The serial is trimmed and
        /// upper-cased before lookup. Returns a payload with
        /// { found: bool, weapon: WeaponRecord? }.
        /// </summary>
        private object HandleRunSerial(Dictionary<string, object> msg)
        {
            try
            {
                string serial = null;
                if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                    serial = args.TryGetValue("serial", out object v) ? v as string : null;
                // A blank serial gives found=false plus an error string. This tells the page apart
                // from a genuine miss, which carries normalisedSerial instead.
                if (string.IsNullOrWhiteSpace(serial))
                {
                    return new Dictionary<string, object>
                    {
                        ["found"] = false,
                        ["error"] = "Serial number required.",
                    };
                }
                // Example: " ab-123 " becomes "AB-123"; inner characters are left untouched. The
                // store is queried only with this normalised form.
                string normalised = serial.Trim().ToUpperInvariant();
                var hit = EltaRen.Weapons.WeaponsStore.BySerial(normalised);
                if (hit == null)
                {
                    // The miss reply echoes the normalised serial that was searched, not the raw
                    // input.
                    return new Dictionary<string, object>
                    {
                        ["found"]            = false,
                        ["normalisedSerial"] = normalised,
                    };
                }
                return new Dictionary<string, object>
                {
                    ["found"]  = true,
                    ["weapon"] = SerialiseWeapon(hit),
                };
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleRunSerial threw.", ex);
                return new Dictionary<string, object>
                {
                    ["found"] = false,
                    ["error"] = ex.Message,
                };
            }
        }

        /// <summary>
        /// JS bridge handler: addWeapon.
        /// Manual entry from the Weapons MDC page. Optional pedId param
        /// links the record to the matching RecordsStore entry; owner
        /// fields come from WeaponOwnerResolver.
        /// </summary>
        private object HandleAddWeapon(Dictionary<string, object> msg)
        {
            // Any exception from classification, owner resolution or the store ends here as
            // ok=false with the exception message.
            try
            {
                // A message without a params dictionary is rejected before any field is read.
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "params required." };

                // Every field falls back to null when absent or non-string. Blank ones may be
                // filled by the classifier below or stay null on the record, which SerialiseWeapon
                // later sends as "".
                string serial    = args.TryGetValue("serialNumber", out object v1) ? v1 as string : null;
                string make      = args.TryGetValue("make",         out object v2) ? v2 as string : null;
                string model     = args.TryGetValue("model",        out object v3) ? v3 as string : null;
                string type      = args.TryGetValue("type",         out object v4) ? v4 as string : null;
                string caliber   = args.TryGetValue("caliber",      out object v5) ? v5 as string : null;
                string statusStr = args.TryGetValue("status",       out object v6) ? v6 as string : null;
                string notes     = args.TryGetValue("notes",        out object v7) ? v7 as string : null;
                string pedId     = args.TryGetValue("pedId",        out object v8) ? v8 as string : null;

                // Only the serial is mandatory for a manual weapon entry.
                if (string.IsNullOrWhiteSpace(serial))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Serial number required." };

                // Clean is the status used when none is sent. A supplied status is parsed ignoring
                // case, so lower-case member names from the page match.
                WeaponStatus status = WeaponStatus.Clean;
                if (!string.IsNullOrEmpty(statusStr)) System.Enum.TryParse(statusStr, true, out status);

                // Auto-classify if caller didn't supply make/model; only
                // the blank fields are filled from the guess.
                bool classifyOnly = string.IsNullOrWhiteSpace(make) || string.IsNullOrWhiteSpace(model);
                // Classification runs when make or model is blank. Example: make "Colt" with a
                // blank model sends "Colt" as the name, keeps make, and fills model from the
                // guess. type and caliber are filled from the guess only inside this branch, so if
                // both make and model are supplied, a blank type or caliber stays as sent.
                if (classifyOnly)
                {
                    // The name is make and model joined by a space and trimmed, so it is "" when
                    // both are blank. The serial is passed as typed, not normalised.
                    var guess = EltaRen.Weapons.WeaponCatalog.ClassifyByName(
                        ((make ?? "") + " " + (model ?? "")).Trim(), serial);
                    make    = string.IsNullOrWhiteSpace(make)    ? guess.Make    : make;
                    model   = string.IsNullOrWhiteSpace(model)   ? guess.Model   : model;
                    type    = string.IsNullOrWhiteSpace(type)    ? guess.Type    : type;
                    caliber = string.IsNullOrWhiteSpace(caliber) ? guess.Caliber : caliber;
                }

                // Resolve the optional pedestrian target.
                EltaRen.Data.PedRecord targetPed = null;
                // pedId is matched case-insensitively against IdentityKey, and only among
                // RecordsStore.GetRecent() entries. An id not found there leaves targetPed null
                // with no error, and the record is saved unlinked.
                if (!string.IsNullOrWhiteSpace(pedId))
                {
                    targetPed = EltaRen.Data.RecordsStore.GetRecent()
                        .FirstOrDefault(r => string.Equals(
                            r.IdentityKey, pedId, StringComparison.OrdinalIgnoreCase));
                }

                // Resolve gets a possibly null ped, the parsed status and the raw serial. Its
                // result supplies the four owner fields below.
                var res = EltaRen.Weapons.WeaponOwnerResolver.Resolve(targetPed, status, serial);

                // SerialNumber is stored in the same trimmed upper-case form that HandleRunSerial
                // searches with. DiscoveredFromPedId and DiscoveredFromName are null when no ped
                // matched.
                var record = new EltaRen.Weapons.WeaponRecord
                {
                    Id                  = Guid.NewGuid().ToString("N"),
                    SerialNumber        = serial.Trim().ToUpperInvariant(),
                    Status              = status,
                    Make                = make,
                    Model               = model,
                    Type                = type,
                    Caliber             = caliber,
                    OwnerName           = res.OwnerName,
                    OwnerDob            = res.OwnerDob,
                    OwnerHasCcw         = res.OwnerHasCcw,
                    OwnerIsCarrier      = res.OwnerIsCarrier,
                    DiscoveredAt        = DateTime.Now,
                    DiscoveredFromPedId = targetPed?.IdentityKey,
                    DiscoveredFromName  = targetPed?.FullName,
                    DiscoveredVia       = "Manual",
                    Notes               = notes,
                };
                // OwnerPedId is set only after construction because EnsureOwnerRecord takes the
                // built record; whatever it returns becomes the owner link.
                record.OwnerPedId = EltaRen.Weapons.WeaponOwnerResolver.EnsureOwnerRecord(record);

                // When Add returns null, ok is false but the page still receives the locally built
                // record, serialised in place of the stored one.
                var added = EltaRen.Weapons.WeaponsStore.Add(record);
                return new Dictionary<string, object>
                {
                    ["ok"]     = added != null,
                    ["weapon"] = SerialiseWeapon(added ?? record),
                };
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleAddWeapon threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS bridge handler: removeWeapon.
        /// Removes a record by id. Expects params = { id: string }.
        /// </summary>
        private object HandleRemoveWeapon(Dictionary<string, object> msg)
        {
            try
            {
                // id stays null when params is absent or malformed, which leads to the "id
                // required." reply below.
                string id = null;
                if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                    id = args.TryGetValue("id", out object v) ? v as string : null;
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };

                // ok mirrors WeaponsStore.Remove's boolean, with no error text when it is false.
                bool removed = EltaRen.Weapons.WeaponsStore.Remove(id);
                return new Dictionary<string, object> { ["ok"] = removed };
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleRemoveWeapon threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS bridge handler: getPedWeapons.
        /// Returns every weapon WeaponsStore links to a pedestrian.
        /// Expects params = { pedId: string }.
        /// </summary>
        private object HandleGetPedWeapons(Dictionary<string, object> msg)
        {
            try
            {
                string pedId = null;
                if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                    pedId = args.TryGetValue("pedId", out object v) ? v as string : null;
                // A blank pedId, like an exception, yields an empty list, so the page receives the
                // same reply as for a ped with no weapons.
                if (string.IsNullOrWhiteSpace(pedId))
                    return new List<object>();
                // Every record ForPed returns is serialised in the order the store gives.
                var hits = EltaRen.Weapons.WeaponsStore.ForPed(pedId);
                return hits.Select(SerialiseWeapon).ToList();
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleGetPedWeapons threw.", ex);
                return new List<object>();
            }
        }

        // ── Unit Actions > Vehicles ──────────────────────────────────
        // JS subscribes to a vehiclesUpdated event carrying the recent
        // vehicle list.

        private void OnVehiclesChanged()
        {
            try
            {
                // The vehicle list is built inside the queued delegate. It therefore reflects the
                // store when the delegate runs, not when the change fired.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        SendEvent("vehiclesUpdated", SerialiseRecentVehicles());
                    }
                    catch (System.Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushVehicles failed.", ex);
                    }
                }));
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.OnVehiclesChanged marshal failed.", ex);
            }
        }

        /// <summary>The most-recent vehicle records, shaped for the
        /// Vehicles tab list rows.</summary>
        private static object SerialiseRecentVehicles()
        {
            // GetRecent is called without a count here, unlike the weapon list's cap of 30.
            return EltaRen.Data.VehiclesStore.GetRecent()
                .Select(SerialiseVehicle)
                .ToList();
        }

        /// <summary>
        /// Pushes the full AlprStore.GetAll() list on every change, serialised on the dispatcher
        /// thread like the other change handlers.
        /// </summary>
        private void OnAlprReadsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        SendEvent("alprReadsUpdated", SerialiseAlprReads());
                    }
                    catch (System.Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushAlprReads failed.", ex);
                    }
                }));
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.OnAlprReadsChanged marshal failed.", ex);
            }
        }

        private static object SerialiseAlprReads()
        {
            return EltaRen.Data.AlprStore.GetAll()
                .Select(SerialiseAlprRead)
                .ToList();
        }

        private static object SerialiseAlprRead(EltaRen.Data.AlprRead r)
        {
            // readAtRelative is fixed at serialisation time, whereas readAt keeps the exact
            // round-trip timestamp. A null Flags list becomes an empty array, and each flag is
            // sent as its enum name in lower case.
            return new Dictionary<string, object>
            {
                ["id"]                  = r.Id                  ?? "",
                ["plate"]               = r.Plate               ?? "",
                ["readAt"]              = r.ReadAt.ToString("o"),
                ["readAtRelative"]      = RelativeTime(r.ReadAt),
                ["street"]              = r.Street              ?? "",
                ["displayMake"]         = r.DisplayMake         ?? "",
                ["displayModel"]        = r.DisplayModel        ?? "",
                ["displayColor"]        = r.DisplayColor        ?? "",
                ["displayOwner"]        = r.DisplayOwner        ?? "",
                ["vehicleIdentityKey"]  = r.VehicleIdentityKey  ?? "",
                ["flags"]               = (r.Flags ?? new List<EltaRen.Data.AlprFlag>())
                                            .Select(f => f.ToString().ToLowerInvariant())
                                            .ToList(),
                ["hasHits"]             = r.HasHits,
            };
        }

        /// <summary>
        /// Casts truncate rather than round. For example, 59.9 s gives "59s ago", 90 s gives "1m
        /// ago", and 3 h 59 m gives "3h ago". Anything from 24 hours on switches to a
        /// month/day/time string in the current culture.
        /// </summary>
        private static string RelativeTime(DateTime when)
        {
            try
            {
                // The difference uses the local clock, so when must also be local time for these
                // thresholds to mean elapsed time.
                TimeSpan d = DateTime.Now - when;
                if (d.TotalSeconds < 60) return ((int)d.TotalSeconds) + "s ago";
                if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + "m ago";
                if (d.TotalHours   < 24)  return ((int)d.TotalHours)   + "h ago";
                return when.ToString("MMM d, h:mm tt");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Nullable expiry dates become "yyyy-MM-dd" or "". Each row also triggers two store
        /// lookups for its flag lists, so serialising the whole list costs one lookup pair per
        /// vehicle.
        /// </summary>
        private static object SerialiseVehicle(EltaRen.Data.VehicleRecord v)
        {
            return new Dictionary<string, object>
            {
                ["id"]                  = v.IdentityKey,
                ["plate"]               = v.Plate                ?? "",
                ["vin"]                 = v.Vin                  ?? "",
                ["make"]                = v.Make                 ?? "",
                ["model"]               = v.Model                ?? "",
                ["class"]               = v.Class                ?? "",
                ["primaryColor"]        = v.PrimaryColor         ?? "",
                ["secondaryColor"]      = v.SecondaryColor       ?? "",
                ["ownerName"]           = v.OwnerName            ?? "",
                ["ownerDob"]            = v.OwnerDob             ?? "",
                ["ownerType"]           = v.OwnerType            ?? "",
                ["isStolen"]            = v.IsStolen,
                ["hasBolo"]             = v.HasBolo,
                ["registrationStatus"]  = v.RegistrationStatus   ?? "",
                ["registrationExpiration"] = v.RegistrationExpiration?.ToString("yyyy-MM-dd") ?? "",
                ["registrationNumber"]  = v.RegistrationNumber   ?? "",
                ["insuranceStatus"]     = v.InsuranceStatus      ?? "",
                ["insuranceExpiration"] = v.InsuranceExpiration?.ToString("yyyy-MM-dd") ?? "",
                ["insurancePolicyNumber"] = v.InsurancePolicyNumber ?? "",
                ["insuranceCoverageType"] = v.InsuranceCoverageType ?? "",
                ["vinStatus"]           = v.VinStatus            ?? "",
                ["contactedAt"]         = v.ContactedAt.ToString("o"),
                ["contactType"]         = v.ContactType          ?? "",
                // Inherited flags derived live from the owner's
                // PedRecord. Not persisted on the vehicle.
                ["ownerFlags"]          = SerialiseOwnerDerivedFlags(v),

                // Officer-managed custom flags persisted in
                // VehicleUserFlagsStore.
                ["userFlags"]           = SerialiseUserFlagsForPlate(v.Plate),
            };
        }

        /// <summary>
        /// Pull every VehicleUserFlag for this plate out of
        /// VehicleUserFlagsStore and shape them for the wire format
        /// the page's renderers expect (id / name / severity / addedAt).
        /// Always returns an array (possibly empty) — never null.
        /// </summary>
        private static List<object> SerialiseUserFlagsForPlate(string plate)
        {
            // The list is created before the try, so any flags collected before an exception are
            // still returned.
            var result = new List<object>();
            try
            {
                // Flags are looked up by the raw plate string as the vehicle record holds it.
                foreach (var f in EltaRen.Data.VehicleUserFlagsStore.GetForPlate(plate))
                {
                    // Null entries are skipped, and a missing severity is sent as "info".
                    if (f == null) continue;
                    result.Add(new Dictionary<string, object>
                    {
                        ["id"]       = f.Id       ?? "",
                        ["name"]     = f.Name     ?? "",
                        ["severity"] = f.Severity ?? "info",
                        ["addedAt"]  = f.AddedAtUtc.ToString("o"),
                    });
                }
            }
            catch (System.Exception ex) { EltaRen.Core.Log.Warn("SerialiseUserFlagsForPlate threw: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// JS bridge handler: addVehicleUserFlag.
        /// Expects params = { plate, name, severity? }.
        /// Returns the persisted flag dict on success.
        /// </summary>
        private object HandleAddVehicleUserFlag(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // plate and name come through TryGetString. severity falls back to "info" only
                // when that yields null, and it is not checked against any fixed set here.
                string plate    = TryGetString(args, "plate");
                string name     = TryGetString(args, "name");
                string severity = TryGetString(args, "severity") ?? "info";
                // plate is checked before name, so a request missing both reports "plate
                // required.".
                if (string.IsNullOrWhiteSpace(plate))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "plate required." };
                if (string.IsNullOrWhiteSpace(name))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "name required." };

                // A null from the store is reported as "Add failed.". On success, the reply's flag
                // has the same four keys SerialiseUserFlagsForPlate produces.
                var added = EltaRen.Data.VehicleUserFlagsStore.Add(plate, name, severity);
                if (added == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Add failed." };

                return new Dictionary<string, object>
                {
                    ["ok"]   = true,
                    ["flag"] = new Dictionary<string, object>
                    {
                        ["id"]       = added.Id,
                        ["name"]     = added.Name,
                        ["severity"] = added.Severity,
                        ["addedAt"]  = added.AddedAtUtc.ToString("o"),
                    },
                };
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleAddVehicleUserFlag threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// JS bridge handler: removeVehicleUserFlag.
        /// Expects params = { plate, flagId }. A missing flag returns
        /// ok=false.
        /// </summary>
        private object HandleRemoveVehicleUserFlag(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> args))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // Both plate and flagId are needed; plate is checked first.
                string plate  = TryGetString(args, "plate");
                string flagId = TryGetString(args, "flagId");
                if (string.IsNullOrWhiteSpace(plate))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "plate required." };
                if (string.IsNullOrWhiteSpace(flagId))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "flagId required." };

                // Remove returns false for a flag that doesn't exist, which becomes ok=false
                // without error text.
                bool removed = EltaRen.Data.VehicleUserFlagsStore.Remove(plate, flagId);
                return new Dictionary<string, object> { ["ok"] = removed };
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("HandleRemoveVehicleUserFlag threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Re-push the full recent vehicles list so the page rerenders
        /// against the current user-flag state. Marshals to the UI thread.
        /// </summary>
        private void OnVehicleUserFlagsChanged()
        {
            try
            {
                // Queues a full rebuild of the recent vehicle list. Every row's userFlags is
                // re-read, not just the rows for the plate that changed.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // This builds the same list as SerialiseRecentVehicles and reuses the
                        // vehiclesUpdated event, so the page gets one event shape for both kinds
                        // of change.
                        SendEvent("vehiclesUpdated", VehiclesStore.GetRecent()
                            .Select(SerialiseVehicle)
                            .ToList());
                    }
                    catch (System.Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushVehicleUserFlagsChange failed.", ex);
                    }
                }));
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.OnVehicleUserFlagsChanged marshal failed.", ex);
            }
        }

        private static List<object> SerialiseOwnerDerivedFlags(EltaRen.Data.VehicleRecord v)
        {
            // The list is created before the try, so hard flags added before an exception are kept
            // and returned.
            var result = new List<object>();
            try
            {
                // An empty list is returned for a null vehicle, a missing owner name or DOB, or an
                // owner type of "Government" in any letter case.
                if (v == null) return result;
                // Need the owner's name and DOB to match against
                // RecordsStore entries. Bail gracefully if either is missing.
                if (string.IsNullOrWhiteSpace(v.OwnerName) || string.IsNullOrWhiteSpace(v.OwnerDob))
                    return result;
                if (string.Equals(v.OwnerType, "Government", StringComparison.OrdinalIgnoreCase))
                    return result;

                // RecordsStore keys by PedRecord.IdentityKey. We
                // reconstruct it here from name + DOB.
                string key = v.OwnerName + "|" + v.OwnerDob;
                // The key is OwnerName and OwnerDob joined by "|". It is compared
                // case-insensitively, and only against recent RecordsStore entries, so an owner
                // absent from that list contributes no flags.
                var ped = EltaRen.Data.RecordsStore.GetRecent()
                    .FirstOrDefault(r => string.Equals(r.IdentityKey, key, StringComparison.OrdinalIgnoreCase));
                if (ped == null) return result;

                // Hard-flag convenience properties on PedRecord.
                if (ped.Wanted)
                    result.Add(new Dictionary<string, object>
                    {
                        ["id"]       = "owner-wanted",
                        ["name"]     = "Owner — Wanted",
                        ["severity"] = "Critical",
                    });
                // The list order follows these checks: wanted, parole, probation, then personality
                // flags in PedRecord order.
                if (ped.OnParole)
                    result.Add(new Dictionary<string, object>
                    {
                        ["id"]       = "owner-parole",
                        ["name"]     = "Owner — On Parole",
                        ["severity"] = "Warning",
                    });
                if (ped.OnProbation)
                    result.Add(new Dictionary<string, object>
                    {
                        ["id"]       = "owner-probation",
                        ["name"]     = "Owner — On Probation",
                        ["severity"] = "Warning",
                    });

                // Personality flags on the owner's PedRecord. Each id maps
                // back to a definition (via PedFlagDefinitions.CatalogById)
                // so we have the human name + severity for the chip label.
                try { ped.EnsurePersonalityFlagsGenerated(); }
                catch (System.Exception exGen)
                { EltaRen.Core.Log.Warn("SerialiseOwnerDerivedFlags: EnsurePersonalityFlagsGenerated threw: " + exGen.Message); }
                // Generation is attempted first, but its failure is only warned. The hard flags
                // already added survive, and any existing PersonalityFlags are still read.
                if (ped.PersonalityFlags != null)
                {
                    foreach (var flagId in ped.PersonalityFlags)
                    {
                        // Ids without a catalogue definition are skipped. Each chip id gets an
                        // "owner-" prefix, the name falls back to the definition's Id, and
                        // severity falls back to "Info".
                        var def = EltaRen.Data.PedFlagDefinitions.CatalogById(flagId);
                        if (def == null) continue;
                        result.Add(new Dictionary<string, object>
                        {
                            ["id"]       = "owner-" + def.Id,
                            ["name"]     = "Owner — " + (def.Name ?? def.Id),
                            ["severity"] = def.Severity ?? "Info",
                        });
                    }
                }
            }
            catch (System.Exception ex) { EltaRen.Core.Log.Warn("SerialiseOwnerDerivedFlags threw: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// JS bridge handler: searchPlate.
        /// Manual plate lookup from the Vehicles tab. Scans the live world
        /// vehicles for a matching plate and, on a hit, returns a fresh
        /// snapshot of that vehicle.
        /// </summary>
        private void HandleSearchPlateAsync(int requestId, Dictionary<string, object> msg)
        {
            // Returns nothing directly. The reply goes through SendResponse with requestId, either
            // at once for a blank plate or later from the fiber.
            string plate = null;
            if (msg.TryGetValue("params", out object p) && p is Dictionary<string, object> args)
                plate = args.TryGetValue("plate", out object v) ? v as string : null;
            if (string.IsNullOrWhiteSpace(plate))
            {
                SendResponse(requestId, new Dictionary<string, object>
                {
                    ["found"] = false,
                    ["error"] = "plate required",
                });
                return;
            }
            // Example: " ab 123 " becomes "AB 123". Inner spaces are kept, so only a live plate
            // with exactly that trimmed upper-case form will match.
            string normalised = plate.Trim().ToUpperInvariant();
            EltaRen.Core.Log.Info("searchPlate: looking up '" + normalised + "'");

            // Dispatch the search on a GameFiber so the Rage.World
            // enumeration runs on the game thread. The reply hops back
            // to the UI thread via the Dispatcher before SendResponse.
            GameFiber.StartNew(() =>
            {
                // result is declared outside the try so that the success, miss and error branches
                // all assign it before the reply is marshalled.
                object result;
                try
                {
                    Rage.Vehicle hit = null;
                    // A linear scan over every world vehicle; the break makes the first matching
                    // plate win.
                    foreach (Rage.Vehicle v in Rage.World.GetAllVehicles())
                    {
                        // Null handles and vehicles that EntityExtensions.Exists rejects are
                        // skipped before their plates are read.
                        if (v == null || !EntityExtensions.Exists(v)) continue;
                        string liveName = (v.LicensePlate ?? "").Trim().ToUpperInvariant();
                        if (liveName == normalised) { hit = v; break; }
                    }

                    if (hit != null)
                    {
                        // The snapshot is taken from the live vehicle with the label "Plate
                        // Lookup". This method doesn't add it to VehiclesStore; it only serialises
                        // it into the reply.
                        var fresh = EltaRen.Data.VehicleRecord.SnapshotFrom(hit, "Plate Lookup");
                        result = new Dictionary<string, object>
                        {
                            ["found"]   = true,
                            ["vehicle"] = SerialiseVehicle(fresh),
                        };
                        EltaRen.Core.Log.Info("searchPlate: hit on '" + normalised + "' — owner=" + (fresh.OwnerName ?? "?"));
                        // This call runs after result is set but still inside the try. If it
                        // throws, the catch replaces the found reply with found=false and the
                        // error message.
                        EltaRen.Integration.StopThePedBridge.CaptureVehicleOwner(fresh, null);
                    }
                    else
                    {
                        // A miss carries no error key, which tells the page apart from a failed
                        // search.
                        result = new Dictionary<string, object> { ["found"] = false };
                        EltaRen.Core.Log.Info("searchPlate: no vehicle on file for '" + normalised + "'");
                    }
                }
                catch (System.Exception gfEx)
                {
                    EltaRen.Core.Log.Error("HandleSearchPlateAsync: search failed.", gfEx);
                    result = new Dictionary<string, object>
                    {
                        ["found"] = false,
                        ["error"] = gfEx.Message,
                    };
                }

                // If queueing the reply fails, the failure is only logged and SendResponse is
                // never called for this requestId.
                try
                {
                    _uiDispatcher.BeginInvoke((Action)(() =>
                    {
                        try { SendResponse(requestId, result); }
                        catch (System.Exception e) { EltaRen.Core.Log.Error("HandleSearchPlateAsync: SendResponse failed.", e); }
                    }));
                }
                catch (System.Exception marshalEx)
                {
                    EltaRen.Core.Log.Error("HandleSearchPlateAsync: marshal failed.", marshalEx);
                }
            }, "EltaRen Plate Search");
        }

        /// <summary>
        /// Pushes reportsUpdated with whatever SerialiseReports returns, built on the dispatcher
        /// thread when the queued delegate runs.
        /// </summary>
        private void OnReportsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        SendEvent("reportsUpdated", SerialiseReports());
                    }
                    catch (System.Exception ex)
                    {
                        EltaRen.Core.Log.Error("BridgeApi.PushReports failed.", ex);
                    }
                }));
            }
            catch (System.Exception ex)
            {
                EltaRen.Core.Log.Error("BridgeApi.OnReportsChanged marshal failed.", ex);
            }
        }
    }
}
