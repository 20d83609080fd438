using System;
using System.Linq;
using Rage;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using EltaRen.Data;
using EltaRen.Core;
using EltaRen.Evidence;

namespace EltaRen.Integration
{
    /// <summary>
    /// Subscribes to StopThePed's public event API so EltaRen captures records
    /// automatically when the user uses StopThePed's keybinds (N = ID, M = License,
    /// K = Passenger ID).
    ///
    /// Wire-up: EltaRen.csproj has a HintPath reference to StopThePed.dll with
    /// Private=False, so we link against its public types. Events
    /// askIdEvent / askDriverLicenseEvent / askPassengerIdEvent are static events
    /// of type STPPedEventHandler / STPVehicleEventHandler exposed from
    /// StopThePed.API.Events.
    /// </summary>
    internal static class StopThePedBridge
    {
        private static bool _subscribed = false;

        public static void Initialize()
        {
            // Guards against subscribing twice, which would attach each handler again and fire
            // every capture twice.
            if (_subscribed) return;
            try
            {
                StopThePed.API.Events.askIdEvent += OnAskId;
                StopThePed.API.Events.askDriverLicenseEvent += OnAskDriverLicense;
                StopThePed.API.Events.askPassengerIdEvent += OnAskPassengerId;
                StopThePed.API.Events.patDownPedEvent += OnPatDown;
                // askReg / askInsurance were added in STP 3.x later builds. Their
                // events aren't present on older STP install — guard via try/catch
                // so subscribing to askIdEvent etc. still works on the older DLL.
                try { StopThePed.API.Events.askRegistrationEvent += OnAskRegistration; }
                catch (Exception exReg) { Log.Warn("STP askRegistrationEvent unavailable: " + exReg.Message); }
                try { StopThePed.API.Events.askInsuranceEvent += OnAskInsurance; }
                catch (Exception exIns) { Log.Warn("STP askInsuranceEvent unavailable: " + exIns.Message); }
                // This is set only when the four core subscriptions succeed. The optional
                // registration and insurance subscriptions can fail without clearing it, even
                // though the log line below names them.
                _subscribed = true;
                Log.Info("StopThePed event bridge initialised (askId, askDriverLicense, askPassengerId, patDown, askReg, askInsurance).");
            }
            catch (Exception ex)
            {
                // A throw from any core subscription leaves _subscribed false, so calling
                // Initialize again retries. Handlers attached before the throw stay attached.
                Log.Error("Failed to subscribe to StopThePed events. Is StopThePed installed?", ex);
            }
        }

        public static void Shutdown()
        {
            // Without a successful Initialize there is nothing to detach, so this returns early.
            if (!_subscribed) return;
            try
            {
                StopThePed.API.Events.askIdEvent -= OnAskId;
                StopThePed.API.Events.askDriverLicenseEvent -= OnAskDriverLicense;
                StopThePed.API.Events.askPassengerIdEvent -= OnAskPassengerId;
                StopThePed.API.Events.patDownPedEvent -= OnPatDown;
                // The optional events are detached silently to match their optional subscription.
                // A missing event on an older STP build must not stop the bridge from
                // unsubscribing.
                try { StopThePed.API.Events.askRegistrationEvent -= OnAskRegistration; } catch { }
                try { StopThePed.API.Events.askInsuranceEvent -= OnAskInsurance; } catch { }
                // If a core removal throws, the flag stays true and a later Shutdown tries again.
                _subscribed = false;
                Log.Info("StopThePed event bridge unsubscribed.");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to unsubscribe StopThePed events.", ex);
            }
        }

        private static void OnAskId(Ped ped)
        {
            Capture(ped, contactType: "ID Check");
        }

        private static void OnAskDriverLicense(Ped ped)
        {
            Capture(ped, contactType: "License Check");
        }

        private static void OnAskPassengerId(Vehicle veh)
        {
            CapturePassengerIn(veh);
        }

        private static void OnPatDown(Ped ped)
        {
            // STP fires patDownPedEvent AFTER it's already rolled the RNG and
            // populated ped.Metadata.searchPed with per-item names. Capture
            // the ped record and copy STP's items directly into EvidenceStore.
            CaptureStpPatDown(ped);
        }

        /// <summary>
        /// Subscribed to STP's ask-registration event (added in STP 3.x). Fires when
        /// the player presses Y / Shift+Y on a vehicle during the traffic-stop chain.
        /// STP rolls the RNG on its own — we just refresh the cached vehicle record so
        /// the MDT shows the status STP has assigned (or will assign on completion).
        /// </summary>
        private static void OnAskRegistration(Ped ped)
        {
            RefreshVehicleStpStatusFromPed(ped, "Registration");
        }

        private static void OnAskInsurance(Ped ped)
        {
            RefreshVehicleStpStatusFromPed(ped, "Insurance");
        }

        private static void RefreshVehicleStpStatusFromPed(Ped ped, string contactType)
        {
            try
            {
                // A dead ped has no vehicle to read, so a missing or despawned ped is ignored
                // without logging.
                if (ped == null || !ped.Exists()) return;
                Vehicle veh = null;
                try { veh = ped.CurrentVehicle; } catch { }
                // Unlike TryCaptureDriverVehicle, this tries CurrentVehicle first and falls back
                // to LastVehicle only when the ped is not in a live vehicle.
                if (veh == null || !veh.Exists())
                {
                    try { veh = ped.LastVehicle; } catch { }
                }
                if (veh == null || !veh.Exists()) return;
                RefreshVehicleStpStatus(veh, contactType);
            }
            catch (Exception ex)
            {
                Log.Warn("StopThePedBridge.RefreshVehicleStpStatusFromPed threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-reads the vehicle's current STP metadata and updates the matching plate's
        /// entry in VehiclesStore. STP applies RNG-rolled status onto the Vehicle's
        /// metadata when the player runs Registration / Insurance, so once STP has
        /// finished its roll the metadata reflects reality — overlaying here puts the
        /// same updated state into our record so the MDT detail strip shows current
        /// state if the user is looking at that plate.
        /// </summary>
        private static void RefreshVehicleStpStatus(Vehicle veh, string contactType)
        {
            try
            {
                if (veh == null || !veh.Exists()) return;
                string plate = null;
                try { plate = veh.LicensePlate; } catch { }
                // A blank or unreadable plate skips the lookup, so it always creates a new
                // snapshot instead of overlaying an existing one. Plates are matched
                // case-insensitively.
                VehicleRecord existing = !string.IsNullOrWhiteSpace(plate)
                    ? VehiclesStore.GetRecent().FirstOrDefault(v =>
                        string.Equals(v.Plate, plate, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (existing != null)
                {
                    // Overlay — STP has just landed its RNG assignment, so the
                    // metadata is now authoritative regardless of what our
                    // baseline empty was.
                    VehicleRecord.TryOverlayStpVehicleStatus(existing, veh);
                    // Re-Add re-runs the runtime propagation block so the refreshed
                    // RegistrationStatus / InsuranceStatus flow onto the matching
                    // LSPDFR Vehicle.RegistrationStatus and InsuranceStatus fields
                    // (otherwise LSPDFR's native Y panel keeps showing whatever it
                    // had at hook-fire time, which is the broken pre-RNG state).
                    VehiclesStore.Add(existing);
                    // The plate may be null here when it could not be read, and it is logged as
                    // such.
                    Log.Info("STP " + contactType + " check on plate '" + plate + "' — refreshed status: reg=" + existing.RegistrationStatus + " ins=" + existing.InsuranceStatus);
                }
                else
                {
                    // We hadn't captured this vehicle yet — treat the check as a
                    // first encounter and add a fresh snapshot reflecting the
                    // just-rolled status.
                    VehicleRecord snap = VehicleRecord.SnapshotFrom(veh, "STP " + contactType + " Check");
                    VehiclesStore.Add(snap);
                    Log.Info("STP " + contactType + " check on plate '" + plate + "' — captured new VehicleRecord (reg=" + snap.RegistrationStatus + " ins=" + snap.InsuranceStatus + ").");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("StopThePedBridge.RefreshVehicleStpStatus threw: " + ex.Message);
            }
        }

        private static void CaptureStpPatDown(Ped ped)
        {
            try
            {
                if (ped == null || !ped.Exists())
                {
                    Log.Warn("STP patDown event fired but ped doesn't exist.");
                    return;
                }

                // Always add the ped record so the user has the basic info to
                // reference even if STP's metadata read fails.
                var record = PedRecord.SnapshotFrom(ped, contactType: "Search");
                // The record is stored and tracked before the metadata is read, so a parse failure
                // further down still leaves the person on file.
                RecordsStore.Add(record);
                LivePedTracker.Track(record.IdentityKey, ped);

                // Push context for AI awareness (free function — works regardless
                // of which AI plugin is active).
                NpcaiContextPusher.PushPedRecord(ped, record, "Search");

                // Pull STP's per-item result out of its metadata.
                string searchPed = ReadMetadataString(ped, "searchPed");
                // An empty or whitespace metadata value is handled the same way as a missing key,
                // because ReadMetadataString returns null in both cases.
                if (string.IsNullOrWhiteSpace(searchPed))
                {
                    // STP didn't roll a result. Two common causes:
                    //   (1) StopThePed's auto-search-result generation is disabled
                    //       in the user's STP INI (randomItemsForceGenerate = false).
                    //   (2) The ped model has no STP entry and STP skipped its
                    //       own generation.
                    // The user can flip AutoFillEvidenceWhenEmpty in EltaRen Settings
                    // as a fallback — that path stuffs random items from EvidencePool.
                    Log.Info("STP pat-down on " + record.FullName + ": STP's ped.Metadata.searchPed was empty. (Common causes: StopThePed's auto-search-result generation is disabled in the StopThePed INI, or this ped model has no STP entry.)");
                    int fallbackCount = 0;
                    var s = UserSettingsStore.Snapshot();
                    // Snapshot may return null. A null settings object is treated as the setting
                    // being off, so no fallback items are generated.
                    if (s != null && s.AutoFillEvidenceWhenEmpty)
                    {
                        foreach (var evItem in EvidencePool.GenerateFor(record.IdentityKey, record.FullName, record.Birthday, "STP Pat-down", record.Wanted, record.OnParole, record.OnProbation))
                        {
                            if (EvidenceStore.Add(evItem) != null) fallbackCount++;
                        }
                        Log.Info("STP pat-down on " + record.FullName + ": fallback EvidencePool produced " + fallbackCount + " item(s) (AutoFillEvidenceWhenEmpty=ON).");
                    }
                    else
                    {
                        Log.Info("STP pat-down on " + record.FullName + ": AutoFillEvidenceWhenEmpty is OFF — leaving result empty (turn on in Settings if you want EltaRen to back-fill).");
                    }
                    // Still log a pat-down activity entry so the timeline shows the search happened
                    Activity.ActivityLog.Log("id_check",
                        "Pat-down: " + (record.FullName ?? "Unknown"),
                        fallbackCount == 0 ? "No items found" : $"{fallbackCount} item{(fallbackCount == 1 ? "" : "s")} found",
                        record.IdentityKey, record.FullName);
                    return;
                }

                // Entries with a null or blank name are skipped below, so parsed.Count can be
                // higher than the number of items recorded. The log line reports "added of
                // parsed".
                var parsed = StpMetadataParser.Parse(searchPed);
                int addedCount = 0;
                int firearmCount = 0;
                foreach (var s in parsed)
                {
                    if (s == null || string.IsNullOrWhiteSpace(s.Name)) continue;
                    var item = new EvidenceItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PedId = record.IdentityKey,
                        ItemName = s.Name,                // preserve STP's name verbatim
                        Category = s.SuggestedCategory,
                        Source = "STP Pat-down",
                        FoundAt = DateTime.Now,
                        Notes = s.Color != null ? "STP severity " + s.Color : null,
                    };
                    // An item counts only when EvidenceStore.Add returns non-null. The same rule
                    // applies to WeaponsStore.Add below, so the counts reflect what the stores
                    // accepted.
                    var added = EvidenceStore.Add(item);
                    if (added != null) addedCount++;

                    // Cross-store hook: any STP item that classifies as a firearm
                    // also gets minted as a deterministic WeaponRecord tied back
                    // to this carrier — the status seed comes off (carrierIdKey,
                    // itemName) so the same handgun on the same ped hashes to the
                    // same outcome every time. Re-searching the same ped can
                    // therefore never roll a fresh "STOLEN!" against the same gun.
                    var minted = TryMintStpWeapon(s, record, "STP Pat-down");
                    if (minted != null)
                    {
                        var storedWeapon = Weapons.WeaponsStore.Add(minted);
                        if (storedWeapon != null) firearmCount++;
                    }
                }
                Log.Info("STP pat-down on " + record.FullName + ": " + addedCount + " of " + parsed.Count + " item(s) recorded" + (firearmCount > 0 ? string.Format(", {0} firearm{1} catalogued", firearmCount, firearmCount == 1 ? "" : "s") : "") + ".");

                Activity.ActivityLog.Log("id_check",
                    "Pat-down: " + (record.FullName ?? "Unknown"),
                    addedCount == 0 ? "No items found" : $"{addedCount} item{(addedCount == 1 ? "" : "s")} found (STP)",
                    record.IdentityKey, record.FullName);
            }
            catch (Exception ex)
            {
                Log.Error("STP CaptureStpPatDown failed.", ex);
            }
        }

        /// <summary>
        /// Mint a <see cref="Weapons.WeaponRecord"/> for an STP-detected firearm,
        /// or return null if the parsed item isn't a firearm.
        ///
        /// Deterministic status fork — seeded off (carrierPed, itemName) via
        /// <see cref="Weapons.WeaponSerialPool"/> so:
        ///   • Same gun on the same person always rolls the same outcome —
        ///     re-searching can't flip a gun from CLEAR to STOLEN.
        ///   • Different guns or different people get independent rolls.
        /// </summary>
        internal static Weapons.WeaponRecord TryMintStpWeapon(StpMetadataParser.ParsedItem parsed, PedRecord carrier, string source)
        {
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.Name)) return null;
            // The category must be "Weapon", compared case-insensitively. The name test below then
            // narrows this to firearm-like names.
            if (!string.Equals(parsed.SuggestedCategory, "Weapon", StringComparison.OrdinalIgnoreCase)) return null;
            // Defensive — STP's metadata occasionally calls knives "Weapon" or
            // bats "Implement" loosely. Only mint firearms so the MDT weapon
            // view isn't polluted with switchblades and baseball bats.
            if (!IsLikelyFirearm(parsed.Name.ToLowerInvariant())) return null;

            // The seed includes the source string as well as the carrier key and item name. The
            // same gun on the same ped therefore only repeats its outcome when the source text is
            // the same.
            var seed = Weapons.WeaponSerialPool.BuildSeed(carrier?.IdentityKey, parsed.Name, source);
            var status = Weapons.WeaponSerialPool.SynthesizeStatus(seed);
            bool isScratched = status == Weapons.WeaponStatus.ScratchedSN;
            // A scratched serial status has no serial number, so SerialNumber is left null for
            // those weapons.
            string serial = isScratched ? null : Weapons.WeaponSerialPool.SynthesizeSerial(seed);
            var entry = Weapons.WeaponCatalog.ClassifyByName(parsed.Name, seed);
            var owner = Weapons.WeaponOwnerResolver.Resolve(carrier, status, seed);

            var weapon = new Weapons.WeaponRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                SerialNumber = serial,
                Status = status,
                Make = entry.Make,
                Model = entry.Model,
                Type = entry.Type,
                Caliber = entry.Caliber,
                OwnerName = owner.OwnerName,
                OwnerDob = owner.OwnerDob,
                OwnerHasCcw = owner.OwnerHasCcw,
                OwnerIsCarrier = owner.OwnerIsCarrier,
                DiscoveredAt = DateTime.Now,
            };
            weapon.DiscoveredFromPedId = carrier?.IdentityKey;
            weapon.DiscoveredFromName = carrier?.FullName;
            weapon.DiscoveredVia = source;
            weapon.Notes = parsed.Color != null ? "STP severity " + parsed.Color : null;
            // This runs after the owner fields are set on the record, because the resolver
            // receives the finished record.
            weapon.OwnerPedId = Weapons.WeaponOwnerResolver.EnsureOwnerRecord(weapon);
            return weapon;
        }

        internal static bool IsLikelyFirearm(string lower)
        {
            if (string.IsNullOrEmpty(lower)) return false;
            // Reject anything that smells like a melee / improvised weapon.
            if (lower.Contains("knife") || lower.Contains("blade") || lower.Contains("machete")
                || lower.Contains("baton") || lower.Contains("knuckle") || lower.Contains("sword")
                || lower.Contains("bat ") || lower.EndsWith(" bat") || lower.Contains("club"))
            {
                return false;
            }
            // Plain substring matches are used here, so short tokens such as "sig", "clip", "colt"
            // or ".22" also match inside longer, unrelated words.
            return lower.Contains("gun") || lower.Contains("pistol") || lower.Contains("rifle")
                || lower.Contains("shotgun") || lower.Contains("revolver") || lower.Contains("firearm")
                || lower.Contains("smg") || lower.Contains("submachine") || lower.Contains("handgun")
                || lower.Contains("ammo") || lower.Contains("ammunition") || lower.Contains("magazine") || lower.Contains("clip")
                || lower.Contains("glock") || lower.Contains("beretta") || lower.Contains("colt")
                || lower.Contains("sig") || lower.Contains("ak-") || lower.Contains("ak47")
                || lower.Contains("ar-") || lower.Contains("ar15") || lower.Contains("mp5")
                || lower.Contains("uzi") || lower.Contains("9mm") || lower.Contains(".40")
                || lower.Contains(".45") || lower.Contains(".22") || lower.Contains(".38")
                || lower.Contains(".357") || lower.Contains("magnum");
        }

        /// <summary>
        /// Read a metadata key that STP set on a ped. Returns null when the key
        /// is missing or its value isn't a string.
        /// </summary>
        internal static string ReadMetadataString(Ped ped, string key)
        {
            try
            {
                if (ped == null || !ped.Exists()) return null;
                dynamic metadata = ped.Metadata;
                if (metadata == null) return null;
                // If Contains throws, the failure is swallowed and the indexer is tried directly.
                // Any error there falls through to the outer catch and returns null.
                try
                {
                    if (!metadata.Contains(key)) return null;
                }
                catch { }
                // Using "as string" turns non-string values, such as booleans, into null rather
                // than throwing.
                return metadata[key] as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Read a metadata key off a vehicle. STP stamps several boolean flags
        /// onto every stopped vehicle (OwnerExists, registration, insurance,
        /// stolen, isWanted, wantedDetails, enteredMS, personalUpdated).
        /// Returns null when the key is missing or its value isn't a string.
        /// </summary>
        internal static string ReadMetadataString(Vehicle veh, string key)
        {
            try
            {
                if (veh == null || !veh.Exists()) return null;
                dynamic metadata = veh.Metadata;
                if (metadata == null) return null;
                // This follows the same lookup pattern as the ped overload. A key that holds a
                // boolean rather than a string comes back as null.
                try
                {
                    if (!metadata.Contains(key)) return null;
                }
                catch { }
                return metadata[key] as string;
            }
            catch { return null; }
        }

        private static void CapturePassengerIn(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists())
                {
                    Log.Warn("askPassengerIdEvent fired but vehicle is invalid.");
                    return;
                }
                // StopThePed's PassengerLogic asks about the passenger that's currently
                // looking at the local player. We don't have direct access to its
                // queue, so we approximate with "the passenger nearest the local player
                // that ISN'T the driver". If both passengers exist, that's a decent first-pick.
                Ped best = null;
                // The player ped can be null during a load or transition. In that case no
                // distances are used and the first eligible occupant is chosen.
                Ped localPlayerPed = Game.LocalPlayer?.Character;
                float bestDist = float.MaxValue;
                foreach (var occupant in veh.Occupants)
                {
                    if (occupant == null || !occupant.Exists()) continue;
                    // Skipping the driver keeps a passenger ID from recording the same person that
                    // askIdEvent already recorded.
                    if (occupant == veh.Driver) continue;
                    if (best == null) best = occupant;
                    if (localPlayerPed != null && localPlayerPed.Exists())
                    {
                        // Distance is measured from the player ped to each occupant's position.
                        // The smallest distance wins, and on a tie the earlier occupant is kept
                        // because the comparison is strict.
                        float d = localPlayerPed.DistanceTo(occupant.Position);
                        if (d < bestDist)
                        {
                            best = occupant;
                            bestDist = d;
                        }
                    }
                }
                // A car with only a driver, or with no live occupants, comes back as null here.
                // The event is then logged and dropped.
                if (best == null)
                {
                    Log.Info("askPassengerIdEvent: no passenger in vehicle to capture.");
                    return;
                }
                Capture(best, contactType: "Passenger ID");
            }
            catch (Exception ex)
            {
                Log.Error("CapturePassengerIn failed.", ex);
            }
        }

        /// <summary>
        /// This is public because it is the shared entry for ID, licence and passenger events. All
        /// failures are caught and logged and never rethrown to the STP caller.
        /// </summary>
        public static void Capture(Ped ped, string contactType)
        {
            try
            {
                if (ped == null || !ped.Exists())
                {
                    Log.Warn(contactType + " event fired but ped doesn't exist.");
                    return;
                }
                var record = PedRecord.SnapshotFrom(ped, contactType);
                // The record is added and tracked before the vehicle and owner steps. The owner
                // dedup lookup in RecordsStore can then see this driver by name.
                RecordsStore.Add(record);
                LivePedTracker.Track(record.IdentityKey, ped);
                Log.Info(string.Format(
                    "{0}: {1} (recent count: {2})",
                    contactType, record.FullName, RecordsStore.Count));
                // Skip survey push if the player has enabled lazy mode (only push when the
                // record is opened in MDT).
                if (!UserSettingsStore.Snapshot().NpcaiPushOnRecordOpen)
                    NpcaiContextPusher.PushPedRecord(ped, record, contactType);

                // Vehicle ✕ driver: STP fires askIdEvent / askDriverLicenseEvent with the driver
                // ped when player ID's someone in a vehicle. Grab the vehicle too so the
                // indicator ladder flips and the MDT can show the plate. Skip for passenger
                // ID events (the vehicle has already been logged on the driver fire).
                if (contactType != "Passenger ID")
                {
                    TryCaptureDriverVehicle(ped, contactType);
                }

                // Activity timeline — id_check covers Name/Passenger, license check covers the
                // License-button press. Tone is intentionally muted.
                string actType;
                // Only "License Check" maps to license_check. "ID Check", "Passenger ID" and any
                // other contact type all fall to id_check.
                switch (contactType)
                {
                    case "License Check": actType = "license_check"; break;
                    case "Passenger ID": actType = "id_check"; break;
                    default: actType = "id_check"; break;
                }
                Activity.ActivityLog.Log(actType,
                    contactType + ": " + (record.FullName ?? "Unknown"),
                    string.Format("DOB {0:yyyy-MM-dd} · {1}", record.Birthday, record.Gender),
                    record.IdentityKey, record.FullName);
            }
            catch (Exception ex)
            {
                Log.Error("Error capturing " + contactType + " record.", ex);
            }
        }

        /// <summary>
        /// Synthesizes a "Registered Owner" PedRecord from a VehicleRecord when the
        /// driver IS NOT the registered owner. The synthetic record stubs in
        /// basic demographics (from the cached OwnerDob / a hash-derived stand-in)
        /// and is tagged 'Registered Owner' and marked search-only so the MDT
        /// knows this is the owner pulled from the vehicle, not the actual driver.
        ///
        /// No-op if the vehicle's OwnerName is empty (STP doesn't always emit one)
        /// or the owner is already on file.
        /// </summary>
        /// <param name="vehicle">The just-captured VehicleRecord.</param>
        /// <param name="knownDriverName">Optional — if we know the driver's name
        /// explicitly (e.g. from a Persona), pass it here; when it matches the
        /// owner no synthetic record is created.</param>
        public static void CaptureVehicleOwner(VehicleRecord vehicle, string knownDriverName = null)
        {
            try
            {
                if (vehicle == null) return;
                string ownerName = vehicle.OwnerName;
                if (string.IsNullOrWhiteSpace(ownerName)) return;

                // Dedup: if the owner is actually the just-IDed driver, no synthesis needed — the driver's
                // record already captures whatever the user sees for that person.
                var ownerKey = ownerName.Trim();
                // The name match is trimmed and case-insensitive. "john doe " therefore matches
                // "John Doe", and no owner stub is made.
                if (!string.IsNullOrWhiteSpace(knownDriverName) &&
                    string.Equals(knownDriverName.Trim(), ownerKey, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("Owner '" + ownerName + "' (plate " + vehicle.Plate + ") is the just-IDed driver — skipping synthetic owner record.");
                    return;
                }

                // Also skip if we already have this owner on file — LE already id'd them previously
                // and the UI would just show a duplicate stub.
                if (RecordsStore.GetRecent().Any(r => string.Equals((r.FullName ?? "").Trim(), ownerKey, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Info("Owner '" + ownerName + "' (plate " + vehicle.Plate + ") already on file — skipping synthetic owner record.");
                    return;
                }

                // Use captured OwnerDob if present, else synthesize one from the name hash.
                // Consistent (same hash → same DOB) so pressing through the MDT twice doesn't
                // make the same owner appear with two different ages.
                DateTime dob = DateTime.TryParse(vehicle.OwnerDob, out var parsedDob)
                    ? parsedDob
                    : PedRecord.SynthesizeDob(ownerName);
                LSPD_First_Response.Gender g = PedRecord.SynthesizeGender(ownerName);

                PedRecord ownerRecord = PedRecord.FromIdentity(ownerName, dob, g, contactType: "Registered Owner");
                // Mark as search-only — user only saw the vehicle plate, never the actual owner.
                ownerRecord.SearchableOnly = true;
                RecordsStore.Add(ownerRecord);

                Log.Info("Registered owner looked up: " + ownerRecord.FullName + " (plate " + vehicle.Plate + ") → search-only record added.");
                Activity.ActivityLog.Log("license_check",
                    "Owner lookup: " + (ownerRecord.FullName ?? "Unknown"),
                    "Registered owner of " + vehicle.Plate,
                    ownerRecord.IdentityKey, ownerRecord.FullName);
            }
            catch (Exception ex)
            {
                Log.Warn("CaptureVehicleOwner failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Capture an arbitrary ped as a new PedRecord (used by the NPCAI owner-id button).
        /// Skips regular Capture's StopThePed-event-specific logic.
        /// </summary>
        public static void CaptureSearch(Ped ped, string source)
        {
            try
            {
                if (ped == null || !ped.Exists())
                {
                    Log.Warn(source + " event fired but ped doesn't exist.");
                    return;
                }
                var record = PedRecord.SnapshotFrom(ped, contactType: "Search");
                RecordsStore.Add(record);
                LivePedTracker.Track(record.IdentityKey, ped);
                NpcaiContextPusher.PushPedRecord(ped, record, "Search");
                // Encounter hook: generate the items a search of this ped
                // produces and record them as evidence.
                var found = EvidencePool.GenerateFor(
                    record.IdentityKey, record.FullName, record.Birthday, source,
                    record.Wanted, record.OnParole, record.OnProbation);
                int added = 0;
                foreach (var item in found)
                {
                    if (EvidenceStore.Add(item) != null) added++;
                }
                Log.Info(string.Format("{0} on {1}: {2} evidence item(s) recorded.", source, record.FullName, added));

                // Activity timeline
                Activity.ActivityLog.Log("id_check",
                    source + ": " + (record.FullName ?? "Unknown"),
                    added == 0 ? "No items found" : $"{added} item{(added == 1 ? "" : "s")} found",
                    record.IdentityKey, record.FullName);
            }
            catch (Exception ex)
            {
                Log.Error("CaptureSearch (" + source + ") failed.", ex);
            }
        }

        /// <summary>
        /// Among the STP askIdEvent / askDriverLicenseEvent fires we get a Ped —
        /// if that ped is the driver and they're in a vehicle, snapshot the
        /// vehicle alongside so the ✕ indicator flips. Piggybacks on existing
        /// capture events; no new STP subscription needed.
        /// </summary>
        private static void TryCaptureDriverVehicle(Ped ped, string contactType)
        {
            try
            {
                // Two paths: (a) ped's still in the vehicle → use ped.CurrentVehicle;
                // (b) ped just stepped out for the stop and LSPDFR has spilled them
                //     into the world → ped.LastVehicle remembers which ride they came
                //     from. Driver-ID and License-Check events typically fire AFTER
                //     LSPDFR has already pulled the driver out, so path (b) catches
                //     the common case — without it we'd miss them entirely.
                Vehicle veh = null;
                // LastVehicle is read before CurrentVehicle, which is the reverse of
                // RefreshVehicleStpStatusFromPed. A ped still seated in a car normally reports
                // that car through either property. Once the ped has stepped out, only LastVehicle
                // still points at it. Each property read is wrapped on its own, so a throw from
                // one still lets the other be tried.
                try { veh = ped.LastVehicle; } catch { }
                if (veh == null || !veh.Exists())
                {
                    try { veh = ped.CurrentVehicle; } catch { }
                }
                if (veh == null || !veh.Exists()) return;
                var driver = veh.Driver;
                // Only fire for the actual driver — passengers' vehicle would be
                // attributed to the wrong person. (Passengers go through
                // CapturePassengerIn which doesn't call here.)
                if (driver != null && driver.Exists() && driver != ped) return;

                var vsrc = contactType == "License Check" ? "License Check" : "Driver ID";
                // Every driver ID or licence press takes a fresh snapshot and adds it.
                // VehiclesStore.Add receives one snapshot per press, even when the plate is
                // repeated.
                var vsnap = VehicleRecord.SnapshotFrom(veh, vsrc);
                VehiclesStore.Add(vsnap);
                Log.Info("Vehicle captured (" + vsrc + "): plate=" + vsnap.Plate + ", owner=" + (vsnap.OwnerName ?? "?"));

                // Auto-lookup the registered owner — if the just-IDed driver is NOT the
                // owner, synthesize a 'Registered Owner'-tagged PedRecord so the MDT can
                // show the user who owns the vehicle. If driver IS the owner, the
                // synthesized record is redundant with the just-written driver record and
                // CaptureVehicleOwner skips it.
                string driverName = null;
                try
                {
                    Persona lspPersona = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped);
                    if (lspPersona != null) driverName = lspPersona.FullName;
                }
                catch { }
                // driverName stays null when LSPDFR has no persona, or when GetPersonaForPed
                // throws. In that case the owner is deduplicated only by the name check against
                // RecordsStore.
                CaptureVehicleOwner(vsnap, driverName);
            }
            catch (Exception ex)
            {
                Log.Warn("TryCaptureDriverVehicle failed: " + ex.Message);
            }
        }
    }
}
