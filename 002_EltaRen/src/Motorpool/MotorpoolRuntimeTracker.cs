using System;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using Rage;
using Rage.Native;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Watches live fleet vehicles for state changes that should be reflected in their
    /// persisted <see cref="MotorpoolVehicleRecord.LastSnapshot"/> — odometer growth,
    /// collision count, and oil-life decay. Runs on its own fiber while the DLL is
    /// alive, ticking every 10 seconds.
    /// </summary>
    internal static class MotorpoolRuntimeTracker
    {
        /// <summary>
        /// TickRepairs also runs on this interval, so repair progress moves in steps of about 10 s.
        /// </summary>
        private const int TickIntervalMs = 10000;
        // Oil-life percentage lost per mile driven.
        private const double OilDecayPerMile = 1.0 / 6.0;
        private const double MetresPerMile = 1609.344;

        private static GameFiber _fiber;
        /// <summary>
        /// volatile so a Stop() from another thread is seen by the loop's while check.
        /// </summary>
        private static volatile bool _running;
        // Bumped by each Start() so a fiber from an earlier start exits instead of looping on.
        private static volatile int _generation;

        /// <summary>
        /// The previous driver-seat position, used for the distance delta. Null means there is no
        /// baseline, so the first tick after a reset adds no mileage.
        /// </summary>
        private static Vector3? _lastPosition;
        private static bool _wasInDriverSeat;
        private static bool _wasTouchingAnything;

        // Publish a fleet-changed event every N ticks (N × TickIntervalMs seconds) so browser
        // views refresh the rotation column without waiting for a user action.
        private const int RotationPushEveryNTicks = 30;
        /// <summary>
        /// At 30 ticks of 10 s, shift wear and the rotation push run about every 5 minutes, not on
        /// every tick.
        /// </summary>
        private static int _rotationTickCounter;
        // Last rotation bucket the tracker processed. Persisted to fleet.json so
        // offline periods get caught up on next login instead of being lost.
        private static int _lastShiftWearBucket = -1;

        // Cap the catch-up so a multi-day gap doesn't push a single check-in
        // past sane status-flip thresholds.
        private const int MaxCatchUpBuckets = 24;

        public static void Start()
        {
            // Start is a no-op while running, so repeated calls never spawn a second fiber.
            if (_running) return;
            _running = true;
            _generation++;
            _fiber = GameFiber.StartNew(Loop, "EltaRen.MotorpoolRuntimeTracker");
            Log.Info("MotorpoolRuntimeTracker: tick loop started.");
        }

        public static void Stop()
        {
            _running = false;
            // Only the reference is dropped; the fiber itself exits on its next check of _running
            // after its sleep ends.
            _fiber = null;
            _lastPosition = null;
            _wasInDriverSeat = false;
            _wasTouchingAnything = false;
            Log.Info("MotorpoolRuntimeTracker: stopped.");
        }

        private static void Loop()
        {
            int generation = _generation;
            GameFiber.Sleep(3000); // small initial delay so we don't fire before game world is loaded
            while (_running && generation == _generation)
            {
                // Each stage has its own try/catch, so a failure in one does not skip the others
                // or kill the loop.
                try { Tick(); }
                catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker tick threw: " + ex.Message); }

                // Repair simulation runs independently of the in-world vehicle watcher
                // — a unit stuck in Maintenance with no plate match or no player still
                // needs to tick its ETA, otherwise it would stay out of rotation.
                try { TickRepairs(); }
                catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker repair tick threw: " + ex.Message); }

                _rotationTickCounter++;
                if (_rotationTickCounter >= RotationPushEveryNTicks)
                {
                    _rotationTickCounter = 0;
                    // Apply any elapsed shift-wear buckets that haven't been processed
                    // yet BEFORE pushing the rotation-changed event so the UI gets the
                    // freshly-wear-bumped snapshot on the same tick.
                    try { HandleShiftWear(); }
                    catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker shift wear threw: " + ex.Message); }
                    // This runs after HandleShiftWear so that listeners read the worn values.
                    try { MotorpoolFleetStore.RaiseChanged(); }
                    catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker rotation push threw: " + ex.Message); }
                }

                GameFiber.Sleep(TickIntervalMs);
            }
        }

        private static void Tick()
        {
            Ped lp = Game.LocalPlayer?.Character;
            if (lp == null || !lp.Exists()) return;

            // With no active profile, the tracker falls back to the "default" profile's assigned
            // unit.
            string profileId = ProfilesStore.Active?.Id ?? "default";
            var rec = MotorpoolFleetStore.ActiveForProfile(profileId);
            if (rec?.Config == null) return;

            Vehicle live = FindVehicleByPlate(rec.Config.PlateText);
            // Losing the unit resets all edge-detection state. That way, re-finding it later
            // cannot add a bogus distance jump or a false collision or seat edge.
            if (live == null || !live.Exists())
            {
                _lastPosition = null;
                _wasInDriverSeat = false;
                _wasTouchingAnything = false;
                return;
            }

            // The player counts as driving only when inside the unit and in its driver seat.
            bool inDriverSeat = false;
            // The native calls can throw on an entity that vanished mid-tick; that case is treated
            // as not driving.
            try { inDriverSeat = lp.IsInVehicle(live, false) && live.Driver == lp; }
            catch { }

            // Fires on the not-driving → driving edge only, so history gets one row per entry, not
            // one every 10 s.
            if (inDriverSeat && !_wasInDriverSeat && rec.Status == MotorpoolStatus.Assigned)
            {
                MotorpoolFleetStore.MutateRecord(rec.Config.Id, r =>
                {
                    // Status is re-checked inside the mutation because the record may have changed
                    // since rec was read.
                    if (r.Status == MotorpoolStatus.Assigned) r.Status = MotorpoolStatus.InService;
                });
                MotorpoolFleetStore.AppendHistory(rec.Config.Id, "StatusChange", rec.CurrentOperator ?? "",
                    "Entered service — driver seat occupied.");
            }
            _wasInDriverSeat = inDriverSeat;

            MotorpoolVehicleStateSnapshot snap;
            try { snap = MotorpoolService.CaptureSnapshot(live); }
            catch (Exception ex)
            {
                Log.Warn("MotorpoolRuntimeTracker.CaptureSnapshot threw: " + ex.Message);
                return;
            }

            // Carry forward odometer, oil life, collision and ticket counts from the
            // stored snapshot; odometer and oil life only advance while the player drives.
            var prev = rec.LastSnapshot ?? new MotorpoolVehicleStateSnapshot();
            // CaptureSnapshot reads the live vehicle, which holds no mileage, oil or counters.
            // Without copying them here, these values would be lost when the snapshot is stored
            // below.
            snap.OdometerMiles = prev.OdometerMiles;
            snap.OilLifePct = prev.OilLifePct;
            snap.CollisionCount = prev.CollisionCount;
            snap.TicketsIssued = prev.TicketsIssued;

            if (inDriverSeat)
            {
                Vector3 pos = live.Position;
                if (_lastPosition.HasValue)
                {
                    double dx = pos.X - _lastPosition.Value.X;
                    double dy = pos.Y - _lastPosition.Value.Y;
                    double dz = pos.Z - _lastPosition.Value.Z;
                    double metres = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Ignore tiny jitters and absurd teleports (>500 m per 10s)
                    if (metres > 0 && metres < 500)
                    {
                        double miles = metres / MetresPerMile;
                        snap.OdometerMiles = snap.OdometerMiles + miles;
                        // Example: 1 mile costs 1/6 of a percent, so 600 miles takes oil life from
                        // 100% to 0.
                        snap.OilLifePct = Math.Max(0, snap.OilLifePct - miles * OilDecayPerMile);
                    }
                }
                // The baseline is kept only while driving, so moving the car with the player
                // outside adds no mileage.
                _lastPosition = pos;
            }
            else
            {
                _lastPosition = null;
            }

            // Touch-detect (no damage math — just a one-tick collision count bump)
            bool touching = false;
            try { touching = NativeFunction.Natives.HAS_ENTITY_COLLIDED_WITH_ANYTHING<bool>(live); }
            catch { }
            // Counted on the rising edge only, so a long scrape over several ticks counts as one
            // collision.
            if (touching && !_wasTouchingAnything) snap.CollisionCount++;
            _wasTouchingAnything = touching;

            MotorpoolFleetStore.MutateRecord(rec.Config.Id, r =>
            {
                // The whole stored snapshot is replaced, including any repair in progress, so the
                // live vehicle state wins for the active unit.
                r.LastSnapshot = snap;
            });
        }

        /// <summary>
        /// Apply any deferred shift-wear that happened since the last processed bucket.
        /// Wear is idempotent across catch-up because we keep a persistent bookmark
        /// in fleet.json — every bucket boundary the tracker missed gets rolled in
        /// exactly once, capped at <see cref="MaxCatchUpBuckets"/> so a multi-day
        /// gap doesn't push a single check-in past sane thresholds.
        ///
        /// Each caught-up bucket produces: per-vehicle wear roll, paired
        /// CheckOut/CheckIn history rows with deterministic-by-continuity
        /// random draws, and status auto-flips. The catch-up is bounded so a
        /// freshly-installed mod with no bookmark doesn't try to roll 10 days
        /// of wear at once: we start the bookmark a couple of buckets back from
        /// "now" the first time the tracker runs.
        /// </summary>
        private static void HandleShiftWear()
        {
            int currentBucket = MotorpoolAiAssignments.CurrentRotationBucket();
            // A negative value means this session has not yet loaded its bookmark.
            if (_lastShiftWearBucket < 0)
            {
                // First-run / fresh-install case. Prefer the persisted bookmark;
                // fall back to "small window back from now" so the first tick
                // doesn't roll dozens of buckets' wear at once.
                int persisted = MotorpoolFleetStore.GetLastShiftWearBucket();
                _lastShiftWearBucket = persisted >= 0
                    ? persisted
                    : Math.Max(0, currentBucket - MaxCatchUpBuckets);
            }
            // A bookmark at or ahead of the current bucket, as after a clock change, applies
            // nothing.
            if (currentBucket <= _lastShiftWearBucket) return; // no new shifts due

            int firstBucket = _lastShiftWearBucket;
            int gap = currentBucket - firstBucket;
            if (gap > MaxCatchUpBuckets)
            {
                int dropped = gap - MaxCatchUpBuckets;
                Log.Info($"MotorpoolRuntimeTracker: shift-wear catch-up gap is {gap} buckets — clamping to last {MaxCatchUpBuckets}, dropping {dropped} older buckets.");
                // Example: bookmark 100 and current 150 give a gap of 50; buckets 126..149 are
                // applied and 100..125 are skipped.
                firstBucket = currentBucket - MaxCatchUpBuckets;
            }

            // The officer name is best-effort; it falls back to a placeholder.
            string officerName = "Unknown Officer";
            try
            {
                Ped lp = Game.LocalPlayer?.Character;
                if (lp != null && lp.Exists())
                {
                    var p = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(lp);
                    if (p != null && !string.IsNullOrWhiteSpace(p.FullName))
                        officerName = p.FullName;
                }
            }
            catch { }
            // Wraps the display name into the roster key that assignment building expects; if this
            // throws, the plain name is kept.
            try { officerName = ProfilesStore.RosterKeyFor(ProfilesStore.Active, officerName); }
            catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker: roster-key wrap threw: " + ex.Message); }

            string budgetTier = "high";
            try
            {
                var s = UserSettingsStore.Snapshot();
                if (s != null && !string.IsNullOrWhiteSpace(s.MotorpoolFleetBudget))
                    budgetTier = s.MotorpoolFleetBudget;
            }
            catch { }

            double budgetMult = MotorpoolVehicleStateSnapshot.BudgetWearMultiplier(budgetTier);
            int totalApplied = 0;
            int bucketsProcessed = 0;
            // The bookmark advances and is persisted after each bucket. A throw part way through
            // keeps the finished buckets, and the failed one is retried on the next pass rather
            // than applied twice.
            for (int b = firstBucket; b < currentBucket; b++)
            {
                int applied = ApplyBucketWear(b, officerName, budgetMult);
                if (applied > 0) totalApplied += applied;
                bucketsProcessed++;
                _lastShiftWearBucket = b + 1;
                MotorpoolFleetStore.SetLastShiftWearBucket(b + 1);
            }
            if (bucketsProcessed > 0)
            {
                bool wasCatchUp = bucketsProcessed > 1;
                Log.Info($"MotorpoolRuntimeTracker: applied shift wear across {bucketsProcessed} bucket(s) ({firstBucket} → {currentBucket - 1}), affected {totalApplied} vehicle-shifts, budget={budgetTier}{(wasCatchUp ? " (offline catch-up)" : "")}.");
            }
        }

        /// <summary>
        /// Shift-wear logic for one rotation bucket: for every assigned
        /// (vehicle, officer) pair, roll wear, re-evaluate the unit's status
        /// (scheduling a repair when it drops into Maintenance), and log
        /// paired CheckOut / CheckIn history rows when an officer is assigned.
        /// Returns the number of vehicles processed.
        /// </summary>
        private static int ApplyBucketWear(int bucket, string officerName, double budgetMult)
        {
            var fleetSnap = MotorpoolFleetStore.Snapshot();
            var assignments = MotorpoolAiAssignments.Build(fleetSnap, officerName, bucket);
            // An empty bucket still counts as processed by the caller, and its bookmark moves past
            // it.
            if (assignments.Count == 0) return 0;

            DateTime bucketStart = MotorpoolAiAssignments.BucketStartUtc(bucket);
            DateTime bucketEnd = MotorpoolAiAssignments.BucketStartUtc(bucket + 1);

            UserSettings settings = null;
            try { settings = UserSettingsStore.Snapshot(); } catch { }
            // This tier is read without the whitespace check used by the caller, so an empty
            // setting gives the 100% cap here.
            string budgetTier = settings?.MotorpoolFleetBudget ?? "high";

            int applied = 0;
            foreach (var kv in assignments)
            {
                string id = kv.Key;
                string officer = kv.Value;
                if (string.IsNullOrWhiteSpace(id)) continue;

                // The seed is fixed per id and bucket, so a replayed bucket draws the same values
                // within one process. string.GetHashCode is not stable across .NET Framework
                // processes or platforms, so draws can differ between sessions.
                var rng = new System.Random(id.GetHashCode() ^ bucket);
                double appliedMiles = 0;
                float appliedEngHp = 0;
                float appliedBodyHp = 0;
                MotorpoolStatus postStatus = MotorpoolStatus.Available;
                string flipReason = "";

                MotorpoolFleetStore.MutateRecord(id, r =>
                {
                    // A record with no snapshot gets no wear, yet it still gets history rows with
                    // zero deltas and still counts as applied.
                    if (r?.LastSnapshot == null) return;
                    float eng  = (float)((4 + rng.Next(7)) * budgetMult);   // 4..10 HP * tier
                    float body = (float)((2 + rng.Next(6)) * budgetMult);   // 2..7 HP * tier
                    float dirt = (float)((0.3 + rng.NextDouble() * 1.5) * budgetMult);
                    double miles = (20.0 + rng.NextDouble() * 70.0) * budgetMult;
                    double oil = rng.NextDouble() * 2.5 * budgetMult;
                    r.LastSnapshot.EngineHealth = Math.Max(0, r.LastSnapshot.EngineHealth - eng);
                    r.LastSnapshot.BodyHealth = Math.Max(0, r.LastSnapshot.BodyHealth - body);
                    // Dirt is capped at 15.
                    r.LastSnapshot.DirtLevel = Math.Min(15, r.LastSnapshot.DirtLevel + dirt);
                    r.LastSnapshot.OdometerMiles += miles;
                    r.LastSnapshot.OilLifePct = Math.Max(0, r.LastSnapshot.OilLifePct - oil);
                    r.LastSnapshot.CapturedAtUtc = DateTime.UtcNow;

                    appliedMiles = miles;
                    appliedEngHp = eng;
                    appliedBodyHp = body;

                    // Auto-evaluate post-wear status.
                    if (r.Status == MotorpoolStatus.Available && settings != null)
                    {
                        var (newStatus, reason) = MotorpoolAutoStatus.Evaluate(
                            r.Status, r.LastSnapshot, settings);
                        if (newStatus != r.Status)
                        {
                            r.Status = newStatus;
                            postStatus = newStatus;
                            flipReason = reason;
                            if (newStatus == MotorpoolStatus.Maintenance)
                                MotorpoolRepairPlanner.StartRepair(r, budgetTier, DateTime.UtcNow);
                        }
                    }
                });

                if (!string.IsNullOrWhiteSpace(officer))
                {
                    try
                    {
                        // CheckOut at the start of the bucket, CheckIn at its end.
                        MotorpoolFleetStore.AppendHistoryAt(id, bucketStart, "CheckOut", officer,
                            "Took the unit out for shift");
                        MotorpoolFleetStore.AppendHistoryAt(id, bucketEnd, "CheckIn", officer,
                            $"Returned after shift — +{appliedMiles:F0} mi, -{appliedEngHp:F0} eng HP, -{appliedBodyHp:F0} body HP");
                        if (!string.IsNullOrWhiteSpace(flipReason))
                        {
                            // The extra second orders the status row after the CheckIn that shares
                            // the bucket's end time.
                            MotorpoolFleetStore.AppendHistoryAt(id, bucketEnd.AddSeconds(1), postStatus == MotorpoolStatus.Destroyed ? "Damage" : "Maintenance",
                                "fleet", flipReason);
                        }
                    }
                    catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker: shift history log threw: " + ex.Message); }
                }
                applied++;
            }
            return applied;
        }

        private static Vehicle FindVehicleByPlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            // The spawned car carries the plate cut to 8 characters, as MotorpoolService.ApplyConfig sets it.
            string want = MotorpoolService.NamespacePlate(plate, null);
            try
            {
                // This is a linear scan of every world vehicle each tick, and the first plate
                // match wins even if duplicates exist.
                foreach (Vehicle v in World.EnumerateVehicles())
                {
                    if (v == null || !v.Exists()) continue;
                    string p = null;
                    try { p = v.LicensePlate; } catch { }
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    if (string.Equals(p.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("MotorpoolRuntimeTracker.FindVehicleByPlate threw: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Iterate every fleet record in Maintenance and advance its repair cycle.
        /// On completion, clears the reason-cosmetic damage and flips status to
        /// Available. Pushes a fleet-changed event so the UI redraws instantly.
        /// </summary>
        private static void TickRepairs()
        {
            DateTime nowUtc = DateTime.UtcNow;
            var all = MotorpoolFleetStore.Snapshot();
            if (all == null) return;

            // Repair shop tier comes from the same fleet budget the shift-wear
            // path uses.
            string budgetTier = "high";
            try
            {
                var s = UserSettingsStore.Snapshot();
                if (s != null && !string.IsNullOrWhiteSpace(s.MotorpoolFleetBudget))
                    budgetTier = s.MotorpoolFleetBudget;
            }
            catch { }

            bool anyCompleted = false;
            foreach (MotorpoolVehicleRecord rec in all)
            {
                if (rec?.Config == null) continue;
                if (rec.Status != MotorpoolStatus.Maintenance) continue;

                // In Maintenance but missing ETA stamps — schedule a repair with
                // the current cap.
                if (!rec.RepairStartedAtUtc.HasValue || !rec.RepairEtaUtc.HasValue)
                {
                    MotorpoolFleetStore.MutateRecord(rec.Config.Id, r =>
                    {
                        // Both conditions are re-checked inside the mutation, since the list is a
                        // snapshot that may be stale.
                        if (r.Status != MotorpoolStatus.Maintenance) return;
                        if (r.RepairStartedAtUtc.HasValue && r.RepairEtaUtc.HasValue) return;
                        MotorpoolRepairPlanner.StartRepair(r, budgetTier, nowUtc);
                    });
                    MotorpoolFleetStore.AppendHistory(rec.Config.Id, "StatusChange", "shop",
                        $"Repair auto-scheduled (budget cap {MotorpoolRepairPlanner.CapPercentForBudget(budgetTier)}%) — picking up stranded Maintenance unit.");
                    anyCompleted = true; // push a fleet-changed event so the UI shows the new ETA
                    continue;
                }

                bool completed = false;
                MotorpoolFleetStore.MutateRecord(rec.Config.Id, r =>
                {
                    if (r.Status != MotorpoolStatus.Maintenance) return;
                    if (!r.RepairStartedAtUtc.HasValue || !r.RepairEtaUtc.HasValue) return;
                    completed = MotorpoolRepairPlanner.Tick(r, nowUtc);
                    if (completed)
                    {
                        // Tick has already restored the health values; Clear wipes the cycle
                        // fields so a later Maintenance entry starts a fresh cycle.
                        r.Status = MotorpoolStatus.Available;
                        MotorpoolRepairPlanner.Clear(r);
                    }
                });
                if (completed)
                {
                    anyCompleted = true;
                    MotorpoolFleetStore.AppendHistory(rec.Config.Id, "StatusChange", "shop",
                        $"Repair complete — back in service (budget cap {rec.RepairCapPct}%).");
                }
            }

            if (anyCompleted)
            {
                try { MotorpoolFleetStore.RaiseChanged(); }
                catch (Exception ex) { Log.Warn("MotorpoolRuntimeTracker repair completion push threw: " + ex.Message); }
            }
        }
    }
}
