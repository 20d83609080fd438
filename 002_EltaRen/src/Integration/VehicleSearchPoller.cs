using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Evidence;
using EltaRen.Weapons;
using PolicingRedefined.API;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Polls nearby vehicles for newly-discoverable items written by PR's vehicle-search routine
    /// and by STP's vehicle search metadata.
    ///
    /// This service tracks per-vehicle item-count deltas across vehicles within 25m of the player.
    /// When the count grows past the last observed value, it reads only the tail of the bag
    /// (the new items), maps each via <see cref="PolicingRedefinedBridge"/>, and persists.
    ///
    /// Linking: PR vehicle-search items are owned by the vehicle, not the ped. So we need an
    /// IdentityKey to attach to the evidence record. Resolution order:
    ///   1. Driver of the search-target vehicle via LSPDFR &rarr; existing PedRecord (by full name),
    ///      or a fresh snapshot of the driver.
    ///   2. Vehicle's license plate &rarr; known vehicle record owner &rarr; existing PedRecord (by full name).
    ///   3. Most-recent IDed ped within a 3-minute age window (orphan match).
    ///   4. Otherwise the items are stored without a subject.
    ///
    /// Tracking entries are evicted 60s after a vehicle was last seen within range.
    /// </summary>
    internal static class VehicleSearchPoller
    {
        private const int PollIntervalMs = 500;
        private const float ScanRadius = 25f;
        private const int StaleAfterMs = 60000; // drop nearby-tracker entries 60s after last in-range observation

        private static GameFiber _fiber;
        private static volatile bool _running;

        private class VehicleState
        {
            /// <summary>
            /// This is the PR bag size at the last capture, baseline or shrink, and it is used as the start
            /// index of the new items.
            /// </summary>
            public int LastSeenItemCount;
            /// <summary>
            /// These hold the raw STP metadata strings from the last tick, and each is compared
            /// independently.
            /// </summary>
            public string LastStpDriver;
            public string LastStpPassenger;
            public string LastStpTrunk;
            public DateTime LastInRangeAt;
        }
        private static readonly Dictionary<uint, VehicleState> _state
            = new Dictionary<uint, VehicleState>();
        private static readonly object _lock = new object();
        private static readonly HashSet<uint> _prApiFailLogged = new HashSet<uint>();

        private enum StpBucket
        {
            Driver = 0,
            Passenger = 1,
            Trunk = 2,
        }

        // STP posts three independent search-type metadata keys on the vehicle:
        //   searchDriver    — items from a driver search
        //   searchPassenger — items from a passenger search
        //   searchTrunk     — items from a trunk / boot search
        // We diff each independently so a trunk search captured later doesn't re-fire the driver bucket.

        public static void Start()
        {
            // A second Start while the loop is running is ignored, so only one polling fiber
            // exists.
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.VehicleSearchPoller");
            Log.Info("VehicleSearchPoller: started (polling PR vehicle search + STP vehicle metadata).");
        }

        public static void Stop()
        {
            // The loop sees the volatile flag after its current sleep and exits. Clearing the
            // state means the next Start takes fresh baselines.
            _running = false;
            _fiber = null;
            lock (_lock) { _state.Clear(); }
            Log.Info("VehicleSearchPoller: stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                // An exception in a tick is logged and the loop keeps running, so one bad vehicle
                // cannot stop polling.
                try { Tick(); }
                catch (Exception ex) { Log.Warn("VehicleSearchPoller tick threw: " + ex.Message); }
                GameFiber.Sleep(PollIntervalMs);
            }
        }

        private static void Tick()
        {
            // Anchor the nearby scan on the PLAYER's position, not the car they're driving.
            Ped player = null;
            // Reads of game entities can throw when a handle has gone invalid. Each read is
            // guarded, and the tick ends quietly when the player cannot be read.
            try { player = Game.LocalPlayer?.Character; } catch { }
            if (player == null) return;
            try
            {
                if (!player.Exists()) return;
            }
            catch { return; }

            Vector3 playerPos;
            try { playerPos = player.Position; } catch { return; }

            // Iterate every vehicle in the world, filtered to the 25m radius manually.
            Vehicle[] all;
            try { all = World.GetAllVehicles(); }
            catch { return; }

            var now = DateTime.UtcNow;
            // Distances are compared squared so no square root is needed per vehicle: a 25m radius
            // becomes 625, and a car 20m away (400) passes while one 30m away (900) is skipped.
            const float ScanRadiusSq = ScanRadius * ScanRadius;
            foreach (var veh in all)
            {
                if (veh == null) continue;
                bool exists;
                try { exists = veh.Exists(); } catch { exists = false; }
                if (!exists) continue;

                float distSq;
                uint handle;
                try
                {
                    var pos = veh.Position;
                    float dx = pos.X - playerPos.X;
                    float dy = pos.Y - playerPos.Y;
                    float dz = pos.Z - playerPos.Z;
                    distSq = dx * dx + dy * dy + dz * dz;
                }
                catch { continue; }

                if (distSq > ScanRadiusSq) continue;
                // The entity handle is the tracking key for all per-vehicle state, including the
                // once-per-handle PR skip log.
                handle = veh.Handle.Value;

                // The PR check must run before the STP check. On a first sighting it creates the
                // state entry with the current STP strings as the baseline, so the STP check then
                // sees nothing new. The STP check treats a vehicle as newly seen only when the PR
                // call threw and created no entry.
                CheckOneVehicle(veh, handle, now);
                CheckOneVehicleStp(veh, handle, now);
            }

            // Eviction runs after every vehicle in range has refreshed its LastInRangeAt, so a
            // vehicle still nearby is never dropped in the same tick.
            EvictStale(now);
        }

        /// <summary>Walks PR's per-vehicle item bag and picks up newly-added entries since the
        /// last observation. New entries are run through the standard bridge → store → weapon-mint
        /// path only when the count actually grew (i.e. PR added items).</summary>
        private static void CheckOneVehicle(Vehicle veh, uint handle, DateTime now)
        {
            List<PolicingRedefined.Interaction.Assets.SearchItem> bag;
            try { bag = SearchItemsAPI.GetVehicleSearchItems(veh); }
            catch (Exception)
            {
                // PR doesn't track this vehicle — common for random traffic, parked cars, etc.
                // Log at most once per session per handle so the log stays useful.
                lock (_lock)
                {
                    // HashSet.Add returns false when the handle is already present. Later failures
                    // on the same handle are therefore silent, and this set is not cleared by Stop
                    // or by eviction.
                    if (_prApiFailLogged.Add(handle))
                    {
                        string skipPlate = null;
                        try { skipPlate = veh.LicensePlate; } catch { }
                        Log.Info($"VehicleSearchPoller: PR does not track vehicle 0x{handle:X} (plate '{skipPlate ?? "?"}'); silently skipping. Subsequent skips on this handle suppressed.");
                    }
                }
                return;
            }

            int count = bag?.Count ?? 0;
            VehicleState s;
            int lastSeen;
            lock (_lock)
            {
                // A vehicle's first sighting only records a baseline. Its whole existing bag and
                // its STP strings count as already seen, and nothing is captured this tick.
                if (!_state.TryGetValue(handle, out s))
                {
                    s = new VehicleState
                    {
                        LastSeenItemCount = count,
                        LastStpDriver = StopThePedBridge.ReadMetadataString(veh, "searchDriver"),
                        LastStpPassenger = StopThePedBridge.ReadMetadataString(veh, "searchPassenger"),
                        LastStpTrunk = StopThePedBridge.ReadMetadataString(veh, "searchTrunk"),
                        LastInRangeAt = now,
                    };
                    _state[handle] = s;
                    // First-time observation: don't fire captures, just baseline. Otherwise
                    // entering range with a pre-populated bag would replay the entire history.
                    return;
                }
                lastSeen = s.LastSeenItemCount;
                s.LastInRangeAt = now;
            }

            // Only growth is captured. When the bag shrinks, the stored count drops to the new size,
            // so items added after the shrink are read from the right index.
            if (count <= lastSeen)
            {
                lock (_lock) { s.LastSeenItemCount = count; }
                return;
            }

            // Example: the stored count is 3 and the bag now holds 5. That gives 2 new items,
            // taken from indexes 3 and 4. This assumes PR appends to the end of the bag.
            int newCount = count - lastSeen;
            var newItems = bag.Skip(lastSeen).Take(newCount).ToList();

            // Resolve a search-subject pedId. Order:
            //   1. Vehicle's in-world driver -> existing PedRecord match by full name (or a new snapshot)
            //   2. Vehicle's license plate -> known owner -> existing PedRecord by full name
            //   3. ORPHAN MATCH: bind to the most-recent IDed ped (within 3 min window)
            string subjectPedId = null;
            string subjectName = null;
            try
            {
                var liveDriver = veh.Driver;
                // Attribution stops at the first step that yields an IdentityKey. Later steps run
                // only while subjectPedId is still null.
                if (liveDriver != null && liveDriver.Exists())
                {
                    var liveP = Functions.GetPersonaForPed(liveDriver);
                    if (liveP != null)
                    {
                        subjectName = liveP.FullName;
                        // Matching is by full name, case-insensitive, and takes the first hit in
                        // GetRecent order. Two records with the same name resolve to whichever
                        // comes first.
                        var existing = RecordsStore.GetRecent()
                            .FirstOrDefault(r => string.Equals(r.FullName, subjectName, StringComparison.OrdinalIgnoreCase));
                        if (existing != null) subjectPedId = existing.IdentityKey;
                        else
                        {
                            // Coalesce-on-miss: the driver isn't in RecordsStore yet, so snapshot
                            // and store now so this tick can evidence to them.
                            var snap = PedRecord.SnapshotFrom(liveDriver, "Vehicle Search");
                            RecordsStore.Add(snap);
                            LivePedTracker.Track(snap.IdentityKey, liveDriver);
                            subjectPedId = snap.IdentityKey;
                            subjectName = snap.FullName;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn($"VehicleSearchPoller: driver resolve failed — {ex.Message}"); }

            string plate = null;
            try { plate = veh.LicensePlate; } catch { }
            if (subjectPedId == null && !string.IsNullOrEmpty(plate))
            {
                var vrec = VehiclesStore.GetRecent()
                    .FirstOrDefault(v => string.Equals(v.Plate, plate, StringComparison.OrdinalIgnoreCase));
                if (vrec != null && !string.IsNullOrWhiteSpace(vrec.OwnerName))
                {
                    var pmatch = RecordsStore.GetRecent()
                        .FirstOrDefault(r => string.Equals(r.FullName, vrec.OwnerName, StringComparison.OrdinalIgnoreCase));
                    if (pmatch != null) { subjectPedId = pmatch.IdentityKey; subjectName = pmatch.FullName; }
                }
            }

            if (subjectPedId == null)
            {
                // Orphan match: bind to the most-recent IDed ped within a 3-minute window.
                var ageCutoff = DateTime.UtcNow.AddMinutes(-3);
                var orphan = RecordsStore.GetRecent()
                    .FirstOrDefault(r => !r.SearchableOnly && r.ContactedAt >= ageCutoff);
                if (orphan != null)
                {
                    subjectPedId = orphan.IdentityKey;
                    subjectName = orphan.FullName;
                    Log.Info($"VehicleSearchPoller: PR vehicle evidence orphaned (no driver/owner) — binding to most-recent IDed '{subjectName}' (within 3-min window).");
                }
            }
            int captured = 0;
            int firearmsCaptured = 0;
            // Resolve the matched ped once; firearm synthesiser needs the full PedRecord for snapshot context.
            PedRecord subjectPed = null;
            // The full record is looked up once, outside the item loop, because the weapon minting
            // needs it for every item.
            if (!string.IsNullOrEmpty(subjectPedId))
                subjectPed = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, subjectPedId, StringComparison.OrdinalIgnoreCase));
            foreach (var si in newItems)
            {
                if (si == null) continue;
                var ev = PolicingRedefinedBridge.ToEvidenceItem(si, subjectPedId, "PR Vehicle Search");
                // When the bridge returns null for an item, the item gets no evidence row and no
                // weapon record.
                if (ev == null) continue;
                if (!string.IsNullOrEmpty(plate))
                {
                    string vp = "From vehicle plate " + plate;
                    // The plate is appended to any notes the bridge produced, separated by " · ",
                    // rather than replacing them.
                    ev.Notes = string.IsNullOrWhiteSpace(ev.Notes) ? vp : ev.Notes + " · " + vp;
                }
                var stored = EvidenceStore.Add(ev);
                if (stored != null) captured++;

                // Firearms register additionally as WeaponRecords.
                var wep = PolicingRedefinedBridge.TryMintWeaponRecord(si, subjectPed, "PR Vehicle Search");
                // A firearm counts only when WeaponsStore.Add returns non-null. Items the store
                // rejects are not counted.
                if (wep != null && WeaponsStore.Add(wep) != null) firearmsCaptured++;
            }

            // The baseline moves to the new count only after every new item has been handled. An
            // exception thrown earlier in this method leaves the old count, so those items are
            // read again on the next tick.
            lock (_lock) { s.LastSeenItemCount = count; }

            if (captured > 0)
            {
                // The log subject falls back to the plate and then to a fixed label. It is shown
                // only when at least one evidence row was stored.
                string subj = subjectName ?? (plate != null ? "plate " + plate : "unknown subject");
                string wepTail = firearmsCaptured > 0 ? $" ({firearmsCaptured} firearm{(firearmsCaptured == 1 ? "" : "s")} catalogued)" : "";
                Log.Info($"PR vehicle search captured {captured} item(s) on {subj}{wepTail}.");
                Activity.ActivityLog.Log("id_check", "Vehicle search: " + subj,
                    captured == 1 ? "1 item found" : $"{captured} items found", subjectPedId, subjectName);
            }
        }

        /// <summary>
        /// STP-path companion: diffs the three search-type metadata keys (`searchDriver`,
        /// `searchPassenger`, `searchTrunk`) on the vehicle and captures each bucket whose
        /// content changed since the last observation.
        /// </summary>
        private static void CheckOneVehicleStp(Vehicle veh, uint handle, DateTime now)
        {
            // The three keys are read on every tick, outside the lock, and compared below with the
            // baseline taken under the lock.
            string curDriver = StopThePedBridge.ReadMetadataString(veh, "searchDriver");
            string curPass = StopThePedBridge.ReadMetadataString(veh, "searchPassenger");
            string curTrunk = StopThePedBridge.ReadMetadataString(veh, "searchTrunk");

            string prevDriver, prevPass, prevTrunk;
            bool freshObservation;
            VehicleState s;

            lock (_lock)
            {
                if (!_state.TryGetValue(handle, out s))
                {
                    s = new VehicleState
                    {
                        LastSeenItemCount = 0,
                        LastStpDriver = curDriver,
                        LastStpPassenger = curPass,
                        LastStpTrunk = curTrunk,
                        LastInRangeAt = now,
                    };
                    _state[handle] = s;
                    // First observation: baseline, but still honour any non-empty values
                    // already present on the vehicle.
                    freshObservation = true;
                    prevDriver = curDriver;
                    prevPass = curPass;
                    prevTrunk = curTrunk;
                }
                else
                {
                    freshObservation = false;
                    prevDriver = s.LastStpDriver;
                    prevPass = s.LastStpPassenger;
                    prevTrunk = s.LastStpTrunk;
                    s.LastInRangeAt = now;
                }
            }

            // On a first sighting, any non-blank value counts as new. Otherwise the parser's
            // content comparison decides, so equivalent strings that differ only in form do not
            // re-fire.
            bool driverChanged = freshObservation ? !string.IsNullOrWhiteSpace(curDriver) : !StpMetadataParser.ContentEquals(prevDriver, curDriver);
            bool passChanged = freshObservation ? !string.IsNullOrWhiteSpace(curPass) : !StpMetadataParser.ContentEquals(prevPass, curPass);
            bool trunkChanged = freshObservation ? !string.IsNullOrWhiteSpace(curTrunk) : !StpMetadataParser.ContentEquals(prevTrunk, curTrunk);

            if (freshObservation && (driverChanged || passChanged || trunkChanged))
            {
                Log.Info($"VehicleSearchPoller: first-observation STP capture on 0x{handle:X} (driver:{driverChanged} passenger:{passChanged} trunk:{trunkChanged}).");
            }

            // A bucket that was cleared to blank counts as changed but captures nothing. Its blank
            // value still becomes the new baseline.
            if (driverChanged && !string.IsNullOrWhiteSpace(curDriver))
                CaptureStpVehicleBucket(veh, curDriver, "STP Vehicle (Driver)", StpBucket.Driver);
            if (passChanged && !string.IsNullOrWhiteSpace(curPass))
                CaptureStpVehicleBucket(veh, curPass, "STP Vehicle (Passenger)", StpBucket.Passenger);
            if (trunkChanged && !string.IsNullOrWhiteSpace(curTrunk))
                CaptureStpVehicleBucket(veh, curTrunk, "STP Vehicle (Trunk)", StpBucket.Trunk);

            // The baselines are overwritten even when a capture logged a failure. That content is
            // not retried unless the string changes again.
            lock (_lock)
            {
                s.LastStpDriver = curDriver;
                s.LastStpPassenger = curPass;
                s.LastStpTrunk = curTrunk;
            }
        }

        /// <summary>Captures one STP vehicle search bucket into EvidenceStore + WeaponsStore.
        ///
        /// Attribution per bucket:
        ///   - Driver bucket    → veh.Driver (with a live LSPDFR persona)
        ///   - Passenger bucket → nearest non-driver persona-bearing ped in the vehicle
        ///   - Trunk bucket     → veh.Driver, then vehicle owner via plate → existing PedRecord
        ///   - otherwise orphan-match
        /// </summary>
        private static void CaptureStpVehicleBucket(Vehicle veh, string raw, string source, StpBucket bucket)
        {
            try
            {
                var parsed = StpMetadataParser.Parse(raw);
                // A string that parses to no entries produces neither evidence nor a log line.
                if (parsed == null || parsed.Count == 0) return;

                string subjectPedId;
                string subjectName;
                // Attribution is resolved once per bucket, and every item in the bucket shares the
                // result.
                ResolveStpBucketTarget(veh, bucket, out subjectPedId, out subjectName);
                PedRecord subjectRec = null;
                if (!string.IsNullOrEmpty(subjectPedId))
                    subjectRec = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, subjectPedId, StringComparison.OrdinalIgnoreCase));

                string plateForNote = null;
                try { plateForNote = veh.LicensePlate; } catch { }

                int captured = 0;
                int firearmsCaptured = 0;
                foreach (var p in parsed)
                {
                    // Entries without a name are skipped, so the count of stored rows can be lower
                    // than the number of parsed entries.
                    if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;

                    // Evidence row records the bucket, plate and Color (severity) into Notes.
                    var ev = new EvidenceItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PedId = subjectPedId,
                        ItemName = p.Name,
                        Category = p.SuggestedCategory,
                        Source = source,
                        FoundAt = DateTime.Now
                    };
                    // The Notes value is built from scratch: bucket label, then the plate and
                    // severity only when present. For example, "STP trunk · plate ABC · severity
                    // red".
                    string stpDetail = "STP " + BucketLabel(bucket);
                    if (!string.IsNullOrEmpty(plateForNote)) stpDetail += " · plate " + plateForNote;
                    if (!string.IsNullOrEmpty(p.Color)) stpDetail += " · severity " + p.Color;
                    ev.Notes = stpDetail;
                    var stored = EvidenceStore.Add(ev);
                    if (stored != null) captured++;

                    string origin = source;
                    // Weapon minting runs for every named entry, whether or not its evidence row
                    // was stored.
                    var weapon = StopThePedBridge.TryMintStpWeapon(p, subjectRec, origin);
                    if (weapon != null && WeaponsStore.Add(weapon) != null) firearmsCaptured++;
                }

                if (captured > 0)
                {
                    string who = subjectName ?? (plateForNote != null ? "plate " + plateForNote : "unknown subject");
                    string wepTail = firearmsCaptured > 0 ? $" ({firearmsCaptured} firearm{(firearmsCaptured == 1 ? "" : "s")} catalogued)" : "";
                    Log.Info($"STP vehicle search ({BucketLabel(bucket)}) captured {captured} item(s) on {who}{wepTail}.");
                    Activity.ActivityLog.Log("id_check", "Vehicle search: " + who,
                        captured == 1 ? "1 item found (" + BucketLabel(bucket) + ")" : $"{captured} items found ({BucketLabel(bucket)})",
                        subjectPedId, subjectName);
                }
            }
            catch (Exception ex) { Log.Warn("STP vehicle bucket capture failed: " + ex.Message); }
        }

        private static string BucketLabel(StpBucket b)
        {
            switch (b)
            {
                case StpBucket.Driver: return "driver";
                case StpBucket.Passenger: return "passenger";
                case StpBucket.Trunk: return "trunk";
                default: return "vehicle";
            }
        }

        /// <summary>
        /// Resolves the per-bucket subject ped: passenger bucket → nearest non-driver persona-bearing
        /// ped in the vehicle; driver and trunk buckets → veh.Driver seat ped, then vehicle owner via
        /// plate lookup; orphan-match fallback if nothing else matched.
        /// </summary>
        private static void ResolveStpBucketTarget(Vehicle veh, StpBucket bucket, out string pedId, out string subjectName)
        {
            pedId = null;
            subjectName = null;
            try
            {
                Ped target = null;
                // Passenger buckets never use the driver, and they skip the plate-owner fallback
                // further down.
                if (bucket == StpBucket.Passenger) target = FindClosestPassenger(veh);
                else
                {
                    // Driver and trunk buckets both attribute to the driver first.
                    Ped liveDriver = null;
                    try { liveDriver = veh.Driver; } catch { }
                    // The Exists check guards against a stale driver reference. A failed read
                    // leaves the target null and falls through to the fallbacks.
                    if (liveDriver != null && liveDriver.Exists()) target = liveDriver;
                }

                if (target != null && target.Exists())
                {
                    var liveP = Functions.GetPersonaForPed(target);
                    // A target without an LSPDFR persona falls through to the owner and orphan
                    // fallbacks, just like having no target at all.
                    if (liveP != null)
                    {
                        string personaName = liveP.FullName;
                        var existing = RecordsStore.GetRecent()
                            .FirstOrDefault(r => string.Equals(r.FullName, personaName, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            pedId = existing.IdentityKey;
                            subjectName = personaName;
                        }
                        else
                        {
                            var snap = PedRecord.SnapshotFrom(target, "Vehicle Search");
                            RecordsStore.Add(snap);
                            LivePedTracker.Track(snap.IdentityKey, target);
                            pedId = snap.IdentityKey;
                            subjectName = snap.FullName;
                        }
                        // A persona match ends resolution here, so the owner and orphan fallbacks
                        // are skipped.
                        return;
                    }
                }

                // Driver/trunk fallback: vehicle owner via plate.
                if (bucket == StpBucket.Driver || bucket == StpBucket.Trunk)
                {
                    string plate = null;
                    try { plate = veh.LicensePlate; } catch { }
                    if (!string.IsNullOrEmpty(plate))
                    {
                        var vrec = VehiclesStore.GetRecent()
                            .FirstOrDefault(v => string.Equals(v.Plate, plate, StringComparison.OrdinalIgnoreCase));
                        // The owner step only binds to an existing record and never creates a
                        // snapshot, unlike the seated-ped step.
                        if (vrec != null && !string.IsNullOrWhiteSpace(vrec.OwnerName))
                        {
                            var existing = RecordsStore.GetRecent()
                                .FirstOrDefault(r => string.Equals(r.FullName, vrec.OwnerName, StringComparison.OrdinalIgnoreCase));
                            if (existing != null) { pedId = existing.IdentityKey; subjectName = existing.FullName; }
                        }
                    }
                }

                // Orphan-match fallback.
                if (string.IsNullOrEmpty(pedId))
                {
                    var ageCutoff = DateTime.UtcNow.AddMinutes(-3);
                    var orphan = RecordsStore.GetRecent()
                        .FirstOrDefault(r => !r.SearchableOnly && r.ContactedAt >= ageCutoff);
                    if (orphan != null)
                    {
                        pedId = orphan.IdentityKey;
                        subjectName = orphan.FullName;
                        Log.Info($"VehicleSearchPoller: STP {bucket} bucket orphaned — binding to most-recent IDed '{subjectName}' (within 3-min window).");
                    }
                }
            }
            catch (Exception ex) { Log.Warn("ResolveStpBucketTarget failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns the closest existing human Ped within 8m that is seated in the vehicle,
        /// excluding the vehicle's current driver, or null if none.
        /// </summary>
        private static Ped FindClosestPassenger(Vehicle veh)
        {
            try
            {
                Ped driver = null;
                try { driver = veh.Driver; } catch { }
                var vehPos = veh.Position;

                // The 8m search around the vehicle's origin limits the candidates. Only peds
                // actually seated in this vehicle are kept, which drops bystanders and occupants
                // of other cars nearby.
                var ents = World.GetEntities(vehPos, 8.0f, GetEntitiesFlags.ConsiderHumanPeds | GetEntitiesFlags.ExcludePlayerPed);
                Ped best = null;
                float bestDist = float.MaxValue;
                foreach (var e in ents)
                {
                    var p = e as Ped;
                    if (p == null || !p.Exists()) continue;
                    // The driver is excluded so the passenger bucket cannot fall back onto the
                    // driver seat.
                    if (driver != null && p == driver) continue;
                    Vehicle occ = null;
                    try { occ = p.CurrentVehicle; } catch { }
                    if (occ == null || occ != veh) continue;
                    var pos = p.Position;
                    float dx = pos.X - vehPos.X, dy = pos.Y - vehPos.Y, dz = pos.Z - vehPos.Z;
                    // Squared distances are enough to find the nearest seated ped. With none
                    // found, the result is null and the caller moves on to the orphan match.
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < bestDist) { bestDist = d; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        private static void EvictStale(DateTime now)
        {
            lock (_lock)
            {
                if (_state.Count == 0) return;
                var toRemove = _state
                    .Where(kv => (now - kv.Value.LastInRangeAt).TotalMilliseconds > StaleAfterMs)
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (var k in toRemove) _state.Remove(k);
            }
        }
    }
}
