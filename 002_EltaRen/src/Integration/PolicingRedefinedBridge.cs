/*
 * Carries Policing Redefined (PR) events into EltaRen's stores. Initialize attaches nine handlers
 * to PR's EventsAPI and Shutdown detaches them, with _subscribed keeping either call from running
 * twice. Identification and dispatch ped checks go to StopThePedBridge.Capture with a contact-type
 * label. Pat-downs and dead-ped searches snapshot the ped, turn each PR search item into an
 * evidence item and, where it looks like a firearm, a weapon record, and fall back to EvidencePool
 * when PR returns nothing and the user setting allows it. Vehicle stops and dispatch vehicle
 * checks snapshot the vehicle and look up the driver's LSPDFR persona as owner; arrests snapshot
 * the ped and write an activity entry.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>Subscribes to Policing Redefined's events.</summary>
    internal static class PolicingRedefinedBridge
    {
        /// <summary>
        /// Becomes true only after all nine subscriptions succeed, and false only after all nine
        /// removals succeed.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// Does nothing while already subscribed, so a repeat call cannot attach each handler a
        /// second time and make it run twice per event.
        /// </summary>
        public static void Initialize()
        {
            if (_subscribed) return;
            // A failure while subscribing is logged as a warning rather than thrown; _subscribed
            // stays false, so a later call tries again.
            try
            {
                PolicingRedefined.API.EventsAPI.OnIdentificationGiven        += OnIdentificationGiven;
                PolicingRedefined.API.EventsAPI.OnDriverIdentificationGiven  += OnDriverIdentificationGiven;
                // PR's occupant event goes to the passenger handler, which uses a fixed contact
                // type.
                PolicingRedefined.API.EventsAPI.OnOccupantIdentificationGiven += OnPassengerIdentificationGiven;
                PolicingRedefined.API.EventsAPI.OnPedPatDown                 += OnPedPatDown;
                PolicingRedefined.API.EventsAPI.OnDeadPedSearched            += OnDeadPedSearched;
                PolicingRedefined.API.EventsAPI.OnVehicleStopped             += OnVehicleStopped;
                PolicingRedefined.API.EventsAPI.OnPedArrested                += OnPedArrested;
                PolicingRedefined.API.EventsAPI.OnRequestPedCheck            += OnRequestPedCheck;
                PolicingRedefined.API.EventsAPI.OnRequestVehicleCheck        += OnRequestVehicleCheck;
                _subscribed = true;
                Core.Log.Info("Policing Redefined event bridge initialised (id, license, passenger, patDown, vehicleStop, arrest, dispatch).");
            }
            catch (Exception ex)
            {
                Core.Log.Warn("Failed to subscribe to Policing Redefined events. Is PR installed? " + ex.Message);
            }
        }

        /// <summary>
        /// Mirror of Initialize; it does nothing unless Initialize completed.
        /// </summary>
        public static void Shutdown()
        {
            // This guard stops Shutdown from detaching handlers that were never attached, for
            // example after Initialize failed.
            if (!_subscribed) return;
            try
            {
                PolicingRedefined.API.EventsAPI.OnIdentificationGiven        -= OnIdentificationGiven;
                PolicingRedefined.API.EventsAPI.OnDriverIdentificationGiven  -= OnDriverIdentificationGiven;
                PolicingRedefined.API.EventsAPI.OnOccupantIdentificationGiven -= OnPassengerIdentificationGiven;
                PolicingRedefined.API.EventsAPI.OnPedPatDown                 -= OnPedPatDown;
                PolicingRedefined.API.EventsAPI.OnDeadPedSearched            -= OnDeadPedSearched;
                PolicingRedefined.API.EventsAPI.OnVehicleStopped             -= OnVehicleStopped;
                PolicingRedefined.API.EventsAPI.OnPedArrested                -= OnPedArrested;
                PolicingRedefined.API.EventsAPI.OnRequestPedCheck            -= OnRequestPedCheck;
                PolicingRedefined.API.EventsAPI.OnRequestVehicleCheck        -= OnRequestVehicleCheck;
                // On a failure this line is skipped and the flag stays true, so Shutdown can be
                // called again.
                _subscribed = false;
                Core.Log.Info("Policing Redefined event bridge unsubscribed.");
            }
            catch (Exception ex)
            {
                Core.Log.Error("Failed to unsubscribe Policing Redefined events.", ex);
            }
        }

        /// <summary>
        /// Used for identification outside a traffic stop, so both driver and passenger flags are
        /// false.
        /// </summary>
        private static void OnIdentificationGiven(Ped ped, PolicingRedefined.API.EGivenIdentification given)
        {
            StopThePedBridge.Capture(ped, ContactTypeFor(given, false, false));
        }

        private static void OnDriverIdentificationGiven(Ped ped, PolicingRedefined.API.EGivenIdentification given)
        {
            StopThePedBridge.Capture(ped, ContactTypeFor(given, true, false));
        }

        /// <summary>
        /// Passengers always get "Passenger ID", whichever identification PR says was given.
        /// </summary>
        private static void OnPassengerIdentificationGiven(Ped ped, PolicingRedefined.API.EGivenIdentification given)
        {
            StopThePedBridge.Capture(ped, "Passenger ID");
        }

        /// <summary>
        /// Only the given value picks the label: License gives "License Check", and every other
        /// value gives "ID Check".
        /// </summary>
        private static string ContactTypeFor(PolicingRedefined.API.EGivenIdentification given, bool isDriver, bool isPassenger)
        {
            if (given == PolicingRedefined.API.EGivenIdentification.License) return "License Check";
            return "ID Check";
        }

        /// <summary>
        /// Both events share CapturePatDown; the alive flag changes only the label used in log
        /// lines.
        /// </summary>
        private static void OnPedPatDown(Ped ped)      { CapturePatDown(ped, alive: true); }
        private static void OnDeadPedSearched(Ped ped) { CapturePatDown(ped, alive: false); }

        /// <summary>
        /// Pat-down pipeline: snapshot the ped, record PR's search items as evidence, catalogue
        /// firearms, and fill from EvidencePool if PR returned nothing. It ends with one
        /// activity-log entry.
        /// </summary>
        private static void CapturePatDown(Ped ped, bool alive)
        {
            try
            {
                // Returns before any record is made, so a ped that has despawned leaves no trace
                // in the stores.
                if (ped == null || !ped.Exists())
                {
                    Core.Log.Warn("PR pat-down event fired but ped doesn't exist.");
                    return;
                }

                // The snapshot comes first because its IdentityKey links every evidence item and
                // weapon record made below to this ped.
                Data.PedRecord rec = Data.PedRecord.SnapshotFrom(ped, "Search");
                Data.RecordsStore.Add(rec);
                // Links the stored identity to the live ped in the world.
                LivePedTracker.Track(rec.IdentityKey, ped);

                // Pull real items from Policing Redefined.
                List<PolicingRedefined.Interaction.Assets.SearchItem> searchItems;
                // A failure in PR's item lookup becomes an empty list, so the pat-down still
                // counts as zero items and the EvidencePool fallback below can run.
                try { searchItems = PolicingRedefined.API.SearchItemsAPI.GetPedSearchItems(ped); }
                catch (Exception ex)
                {
                    Core.Log.Warn("PR GetPedSearchItems failed for " + rec.FullName + ": " + ex.Message);
                    searchItems = new List<PolicingRedefined.Interaction.Assets.SearchItem>();
                }

                // Counts only items that EvidenceStore.Add accepted (returned non-null), not every
                // item PR listed.
                int added = 0;
                int weaponAdds = 0;  // count of firearm-class items we minted into the WeaponsStore
                // A null list from PR is treated like an empty one here, in the log count
                // (searchItems?.Count ?? 0) and in the fallback test.
                if (searchItems != null)
                {
                    foreach (var si in searchItems)
                    {
                        if (si == null) continue;
                        // ToEvidenceItem returns null for labels that are blank after tag
                        // stripping; the continue then also skips the firearm step, so such items
                        // leave no record at all.
                        Evidence.EvidenceItem item = ToEvidenceItem(si, rec.IdentityKey, "PR Pat-down");
                        if (item == null) continue;
                        if (Evidence.EvidenceStore.Add(item) != null) added++;

                        // Auto-mint into the central WeaponsStore so the
                        // /weapons catalogue reflects what the player has
                        // encountered in the world.
                        var w = TryMintWeaponRecord(si, rec, "PR Pat-down");
                        if (w != null)
                        {
                            // weaponAdds rises only when WeaponsStore accepts the record; it feeds
                            // the optional "firearm(s) catalogued" clause of the log line.
                            if (Weapons.WeaponsStore.Add(w) != null) weaponAdds++;
                        }
                    }
                }

                string label = alive ? "PR pat-down" : "PR dead-ped search";
                // Example: PR lists 3 items, 2 are accepted and 1 is a firearm, giving "PR
                // pat-down on {name}: 2 of 3 item(s) recorded, 1 firearm catalogued."
                Core.Log.Info($"{label} on {rec.FullName}: {added} of {searchItems?.Count ?? 0} item(s) recorded" +
                              (weaponAdds > 0 ? $", {weaponAdds} firearm{(weaponAdds == 1 ? "" : "s")} catalogued" : "") + ".");

                // In-game fallback when PR returned nothing, gated by
                // UserSettings.AutoFillEvidenceWhenEmpty — see Evidence.EvidencePool.
                if (searchItems == null || searchItems.Count == 0)
                {
                    // A null settings snapshot is treated as the setting being off.
                    Core.UserSettings us = Core.UserSettingsStore.Snapshot();
                    if (us != null && us.AutoFillEvidenceWhenEmpty)
                    {
                        Core.Log.Info($"{label} on {rec.FullName}: PR returned zero items — falling back to EltaRen's EvidencePool (AutoFillEvidenceWhenEmpty=ON).");
                        // Generated items are keyed to the same identity and use the ped's wanted,
                        // parole and probation flags from the snapshot.
                        List<Evidence.EvidenceItem> generated = Evidence.EvidencePool.GenerateFor(
                            rec.IdentityKey, rec.FullName, rec.Birthday, "PR Pat-down",
                            rec.Wanted, rec.OnParole, rec.OnProbation);
                        int fallbackAdded = 0;
                        foreach (var g in generated) if (Evidence.EvidenceStore.Add(g) != null) fallbackAdded++;
                        Core.Log.Info($"{label} on {rec.FullName}: fallback EvidencePool added {fallbackAdded} item(s).");
                        // Fallback items count toward the total, so the activity entry reports
                        // them as found.
                        added += fallbackAdded;
                    }
                    else
                    {
                        Core.Log.Info($"{label} on {rec.FullName}: PR returned zero items, AutoFillEvidenceWhenEmpty is OFF — leaving empty.");
                    }
                }

                // Pat-downs are logged under the "id_check" activity type. The summary reads "No
                // items found" for 0, "1 item found" for 1 and "N items found" otherwise.
                Activity.ActivityLog.Log("id_check",
                    "Pat-down: " + (rec.FullName ?? "Unknown"),
                    added == 0 ? "No items found" : $"{added} item{(added == 1 ? "" : "s")} found",
                    rec.IdentityKey, rec.FullName);
            }
            catch (Exception ex)
            {
                // Any failure in the pipeline is logged here, so the exception never leaves the
                // handler into PR's event call.
                Core.Log.Error("PR CapturePatDown failed.", ex);
            }
        }

        /// <summary>
        /// Snapshot the stopped vehicle with contact type "Traffic Stop", then record its owner.
        /// </summary>
        private static void OnVehicleStopped(Vehicle veh)
        {
            try
            {
                // Vehicles that no longer exist are ignored without logging.
                if (veh == null || !veh.Exists()) return;
                Data.VehicleRecord vrec = Data.VehicleRecord.SnapshotFrom(veh, "Traffic Stop");
                Data.VehiclesStore.Add(vrec);
                // This log line shows the owner as taken in the snapshot, before the persona
                // lookup below.
                Core.Log.Info("PR vehicle stop captured: plate=" + vrec.Plate + ", owner=" + (vrec.OwnerName ?? "?"));

                // Use the driver's LSPDFR persona as the owner name when
                // available; any failure simply leaves the owner unknown.
                string owner = null;
                // The inner catch keeps a persona lookup failure from stopping the owner capture;
                // the owner is then passed as null.
                try
                {
                    Rage.Ped driver = veh.Driver;
                    if (driver != null && driver.Exists())
                    {
                        var p = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(driver);
                        if (p != null) owner = p.FullName;
                    }
                }
                catch { }
                // Runs whether or not the lookup found a name, so the vehicle record always
                // reaches the owner-capture step.
                StopThePedBridge.CaptureVehicleOwner(vrec, owner);
            }
            catch (Exception ex)
            {
                Core.Log.Warn("PR OnVehicleStopped failed: " + ex.Message);
            }
        }

        // Ped arrested. We snapshot the ped into RecordsStore and log the
        // arrest in the activity log.
        private static void OnPedArrested(Ped ped, Ped officer, bool frontCuffs)
        {
            try
            {
                // No snapshot, context push or log entry is made for a ped that no longer exists.
                if (ped == null || !ped.Exists()) return;
                Data.PedRecord rec = Data.PedRecord.SnapshotFrom(ped, "Arrest");
                Data.RecordsStore.Add(rec);
                LivePedTracker.Track(rec.IdentityKey, ped);
                // Refresh the NPCAI context with this arrest.
                NpcaiContextPusher.PushPedRecord(ped, rec, "Arrest");
                // The detail line records the cuff style from PR: "Front-cuffed (PR)" when
                // frontCuffs is true, otherwise "Cuffed (PR)".
                Activity.ActivityLog.Log("arrest_logged",
                    "Arrest: " + (rec.FullName ?? "Unknown"),
                    frontCuffs ? "Front-cuffed (PR)" : "Cuffed (PR)",
                    rec.IdentityKey, rec.FullName);
                Core.Log.Info(string.Format(
                    "PR arrest event: {0} (frontCuffs={1}).",
                    rec.FullName, frontCuffs));
            }
            catch (Exception ex)
            {
                Core.Log.Error("PR OnPedArrested failed.", ex);
            }
        }

        // Dispatch-initiated ped check. Fires our snapshot pipeline with a
        // distinguishing contact type.
        private static void OnRequestPedCheck(Ped ped)
        {
            // Goes through the same Capture path as identification events; only the contact-type
            // label differs.
            StopThePedBridge.Capture(ped, "Dispatch Ped Check");
        }

        // Same idea for dispatch vehicle checks — covers both plate and VIN
        // variants. Routes through the same owner-capture path as the
        // traffic stop.
        private static void OnRequestVehicleCheck(Vehicle veh, bool fromVin)
        {
            // Same flow as OnVehicleStopped, except for the contact type and the log text.
            try
            {
                if (veh == null || !veh.Exists()) return;
                // fromVin picks the contact type: true gives "VIN Check", false gives "Plate
                // Check".
                Data.VehicleRecord rec = Data.VehicleRecord.SnapshotFrom(veh, fromVin ? "VIN Check" : "Plate Check");
                Data.VehiclesStore.Add(rec);
                Core.Log.Info("PR vehicle dispatch check (" + (fromVin ? "VIN" : "plate") + "): plate=" + rec.Plate);

                string owner = null;
                try
                {
                    Rage.Ped driver = veh.Driver;
                    if (driver != null && driver.Exists())
                    {
                        var p = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(driver);
                        if (p != null) owner = p.FullName;
                    }
                }
                catch { }
                StopThePedBridge.CaptureVehicleOwner(rec, owner);
            }
            catch (Exception ex)
            {
                Core.Log.Warn("PR OnRequestVehicleCheck failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------

        internal static Evidence.EvidenceItem ToEvidenceItem(
            PolicingRedefined.Interaction.Assets.SearchItem si,
            string pedId, string source)
        {
            // Labels are stripped of colour tags first; a label that is null or blank afterwards
            // gives no evidence item.
            string name = StripColorTags(si.Value ?? "");
            if (string.IsNullOrWhiteSpace(name)) return null;

            string category;
            string notes = null;

            // FirearmItem is tested before WeaponItem so that firearms get stolen and serial
            // notes; a plain WeaponItem gets the category alone.
            if (si is PolicingRedefined.Interaction.Assets.FirearmItem fi)
            {
                category = "Weapon";
                List<string> bits = new List<string>();
                if (fi.IsStolen)                                       bits.Add("stolen");
                // A missing-serial state beats a known serial. A stolen gun with serial X gives
                // "stolen; SN X", and a stolen gun with a missing serial gives "stolen; scratched
                // SN".
                if (fi.FirearmState == PolicingRedefined.Interaction.Assets.EFirearmState.MISSING_SERIAL)
                                                                       bits.Add("scratched SN");
                else if (!string.IsNullOrEmpty(fi.FirearmSn))           bits.Add("SN " + fi.FirearmSn);
                if (bits.Count > 0) notes = string.Join("; ", bits);
            }
            else if (si is PolicingRedefined.Interaction.Assets.WeaponItem)
            {
                category = "Weapon";
            }
            else if (si is PolicingRedefined.Interaction.Assets.DrugItem drug)
            {
                category = "Drug";
                // Drug items of type NONE get no note; any other type is written as the enum name.
                if (drug.DrugType != PolicingRedefined.Interaction.Assets.EDrugType.NONE) notes = drug.DrugType.ToString();
            }
            else
            {
                // Items of any other class are sorted by keywords in their label.
                category = InferCategoryFromName(name);
            }

            // Each item gets a new 32-hex-digit GUID ("N" format) and a local-time timestamp; the
            // quantity is left unset.
            return new Evidence.EvidenceItem
            {
                Id = Guid.NewGuid().ToString("N"),
                PedId = pedId,
                ItemName = name,
                Category = category,
                Quantity = null,
                Source = source,
                FoundAt = DateTime.Now,
                Notes = notes
            };
        }

        /// <summary>
        /// Converts a PR search item that turned out to be a firearm into a
        /// <see cref="Weapons.WeaponRecord"/>, ready to drop into
        /// <see cref="Weapons.WeaponsStore"/>. Returns null when the item
        /// isn't recognisable as a firearm.
        /// </summary>
        internal static Weapons.WeaponRecord TryMintWeaponRecord(
            PolicingRedefined.Interaction.Assets.SearchItem si,
            Data.PedRecord carrier, string source)
        {
            // Null items give no weapon record.
            if (si == null) return null;

            // If PR tagged it explicitly as a firearm, we have rich data
            // (is_stolen flag, serial number, firearm state). Trust it.
            if (si is PolicingRedefined.Interaction.Assets.FirearmItem fi)
            {
                return MintFromFirearmItem(fi, carrier, source);
            }

            // Otherwise mint a synthesised record only when the item label
            // smells like a firearm (keyword-matched by the StopThePed
            // bridge's list).
            string cleanName = StripColorTags(si.Value ?? "");
            // Blank labels cannot be matched by keyword, so they give no weapon record.
            if (string.IsNullOrWhiteSpace(cleanName)) return null;

            // The label is lowercased before it goes to StopThePedBridge's firearm keyword check.
            string lower = cleanName.ToLowerInvariant();
            if (!StopThePedBridge.IsLikelyFirearm(lower)) return null;

            // Items that are not FirearmItem but match a firearm keyword get a record made up from
            // the label.
            return MintSynthesizedFirearm(cleanName, carrier, source);
        }

        private static Weapons.WeaponRecord MintFromFirearmItem(
            PolicingRedefined.Interaction.Assets.FirearmItem fi,
            Data.PedRecord carrier, string source)
        {
            // A FirearmItem with a blank label is still catalogued, under the name "Firearm".
            string rawName = StripColorTags(fi.Value ?? "");
            if (string.IsNullOrWhiteSpace(rawName)) rawName = "Firearm";

            Weapons.WeaponStatus status;
            // A missing serial ranks above stolen: a stolen gun with a missing serial gets
            // ScratchedSN, not Stolen.
            if (fi.FirearmState == PolicingRedefined.Interaction.Assets.EFirearmState.MISSING_SERIAL)
                status = Weapons.WeaponStatus.ScratchedSN;
            else if (fi.IsStolen)
                status = Weapons.WeaponStatus.Stolen;
            else
                status = Weapons.WeaponStatus.Clean;

            // Prefer PR's actual SN when present; only fall back to a
            // synthesised seed when PR didn't tell us one.
            string realSn = (status == Weapons.WeaponStatus.ScratchedSN) ? null : fi.FirearmSn;

            // Resolve Make/Model/Type/Caliber by raw name.
            Weapons.WeaponCatalog.Entry cat = Weapons.WeaponCatalog.ClassifyByName(rawName,
                realSn ?? rawName);

            // realSn is null when the serial is scratched, so the catalogue lookup above is then
            // seeded by the raw name. Here the seed is PR's serial when one exists, and otherwise
            // is built from the carrier key, name and source.
            string seed = !string.IsNullOrEmpty(realSn)
                ? realSn
                : Weapons.WeaponSerialPool.BuildSeed(carrier?.IdentityKey, rawName, source);

            // Owner details depend on the carrier, the status and the seed.
            var ownerRes = Weapons.WeaponOwnerResolver.Resolve(carrier, status, seed);

            // SerialNumber keeps realSn as is: it is null for scratched guns and whatever PR sent
            // otherwise, never a made-up serial.
            var rec = new Weapons.WeaponRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                SerialNumber = realSn,
                Status = status,
                Make = cat.Make,
                Model = cat.Model,
                Type = cat.Type,
                Caliber = cat.Caliber,
                OwnerName = ownerRes.OwnerName,
                OwnerDob = ownerRes.OwnerDob,
                OwnerHasCcw = ownerRes.OwnerHasCcw,
                OwnerIsCarrier = ownerRes.OwnerIsCarrier,
                DiscoveredAt = DateTime.Now,
                DiscoveredFromPedId = carrier?.IdentityKey,
                DiscoveredFromName = carrier?.FullName,
                DiscoveredVia = source,
                Notes = null
            };

            // Last: ensure the owner has a registry row.
            rec.OwnerPedId = Weapons.WeaponOwnerResolver.EnsureOwnerRecord(rec);
            return rec;
        }

        /// <summary>
        /// Generates a fully-synthesised firearm record from a generic-item
        /// label like "9mm Pistol", seeded per (carrier, item-name, source).
        /// </summary>
        private static Weapons.WeaponRecord MintSynthesizedFirearm(
            string rawName,
            Data.PedRecord carrier, string source)
        {
            // This one seed drives the status, serial, catalogue entry and owner resolution below.
            string seed = Weapons.WeaponSerialPool.BuildSeed(carrier?.IdentityKey, rawName, source);

            // Status is derived from the seed; ScratchedSN leaves the serial null, and any other
            // status gets a serial made from the same seed.
            Weapons.WeaponStatus status = Weapons.WeaponSerialPool.SynthesizeStatus(seed);
            string serial = (status == Weapons.WeaponStatus.ScratchedSN)
                ? null
                : Weapons.WeaponSerialPool.SynthesizeSerial(seed);

            Weapons.WeaponCatalog.Entry cat = Weapons.WeaponCatalog.ClassifyByName(rawName, seed);

            var ownerRes = Weapons.WeaponOwnerResolver.Resolve(carrier, status, seed);

            var rec = new Weapons.WeaponRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                SerialNumber = serial,
                Status = status,
                Make = cat.Make,
                Model = cat.Model,
                Type = cat.Type,
                Caliber = cat.Caliber,
                OwnerName = ownerRes.OwnerName,
                OwnerDob = ownerRes.OwnerDob,
                OwnerHasCcw = ownerRes.OwnerHasCcw,
                OwnerIsCarrier = ownerRes.OwnerIsCarrier,
                DiscoveredAt = DateTime.Now,
                DiscoveredFromPedId = carrier?.IdentityKey,
                DiscoveredFromName = carrier?.FullName,
                DiscoveredVia = source,
                Notes = "PR generic-item synthesis from \"" + rawName + "\""
            };

            // OwnerPedId is set after the record is built because EnsureOwnerRecord takes the
            // filled-in record.
            rec.OwnerPedId = Weapons.WeaponOwnerResolver.EnsureOwnerRecord(rec);
            return rec;
        }

        // Strip the `~xyz~` color tags PR sprinkles into labels (e.g.,
        // "~g~$5.4k~s~ Cash") so downstream keyword checks see plain text.
        private static readonly Regex _rageColorTags = new Regex("~[a-zA-Z]+~", RegexOptions.Compiled);
        /// <summary>
        /// Null or empty input comes back unchanged. Otherwise each run of letters between tildes
        /// is removed and the result trimmed, e.g. "~g~$5.4k~s~ Cash" gives "$5.4k Cash"; tags with
        /// digits, such as "~1~", are kept.
        /// </summary>
        internal static string StripColorTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return _rageColorTags.Replace(s, "").Trim();
        }

        /// <summary>
        /// Currency keywords are checked before paraphernalia ones, so "cash and lighter" is
        /// Currency; "lighter" alone is Paraphernalia, and anything without a keyword is Property.
        /// </summary>
        private static string InferCategoryFromName(string name)
        {
            // Empty names give "Other".
            if (string.IsNullOrEmpty(name)) return "Other";
            string n = name.ToLowerInvariant();
            if (n.Contains("$") || n.Contains("cash") || n.Contains("dollar") || n.Contains("bills")) return "Currency";
            if (n.Contains("pipe") || n.Contains("bong") || n.Contains("syringe") || n.Contains("baggie") || n.Contains("rolling paper") || n.Contains("lighter")) return "Paraphernalia";
            return "Property";
        }
    }
}
