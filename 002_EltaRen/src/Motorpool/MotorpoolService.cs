using System;
using System.Collections.Generic;
using System.Threading;
using EltaRen.Core;
namespace EltaRen.Motorpool
{
    /// <summary>
    /// Motorpool spawn / configure / check-out / check-in orchestrator.
    /// Spawns the configured patrol car when the patrol-screen
    /// "Take Vehicle" card is clicked, configures it deterministically
    /// (livery / colors / extras / plate), persists current-holder
    /// pinning, and captures + restores per-vehicle state across
    /// sessions.
    /// </summary>
    internal static class MotorpoolService
    {
        // Cap on wheels / windows / doors we probe each capture / restore.
        // Probing more than a vehicle has is harmless (each is a no-op
        // native call returning false).
        private const int MaxProbedWheels  = 8;
        private const int MaxProbedWindows = 8;
        private const int MaxProbedDoors   = 6;

        /// <summary>
        /// One-time hook: subscribes ProfilesStore.ProfilesChanged so the
        /// fleet follows the active profile, and despawns the prior
        /// profile's checked-out vehicle when the active profile actually
        /// changes.
        /// </summary>
        private static bool _profileHookInstalled;
        /// <summary>
        /// Starts empty, so the first ProfilesChanged event always counts as a change. It has no
        /// previous profile, so nothing is despawned.
        /// </summary>
        private static string _lastSeenProfileId = "";
        /// <summary>
        /// Idempotent. If subscribing throws, the flag stays false, so a later Start call tries
        /// again.
        /// </summary>
        public static void Start()
        {
            if (_profileHookInstalled) return;
            try
            {
                ProfilesStore.ProfilesChanged += OnProfileChanged;
                _profileHookInstalled = true;
                Log.Info("MotorpoolService: profile-change handler installed.");
            }
            catch (Exception ex)
            {
                Log.Warn("MotorpoolService.Start hook failed: " + ex.Message);
            }
        }
        public static void Stop()
        {
            if (!_profileHookInstalled) return;
            // The flag is cleared even when unsubscribing throws, so a following Start subscribes
            // again.
            try { ProfilesStore.ProfilesChanged -= OnProfileChanged; } catch {}
            _profileHookInstalled = false;
        }
        /// <summary>
        /// Fires on any profile-store change. Work is done only when the active id differs
        /// case-insensitively from the last one seen. A null active profile counts as "default".
        /// </summary>
        private static void OnProfileChanged()
        {
            try
            {
                string nowProfile = ProfilesStore.Active?.Id ?? "default";
                if (string.Equals(nowProfile, _lastSeenProfileId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return; // no actual change
                }
                string prev = _lastSeenProfileId;
                // Updated before any despawn work. A repeat event for the same profile returns
                // early even if the despawn below fails.
                _lastSeenProfileId = nowProfile;

                // Resolve the prior profile's checked-out vehicle before
                // switching the fleet pointer.
                MotorpoolVehicleRecord orphan = string.IsNullOrEmpty(prev)
                    ? null
                    : MotorpoolFleetStore.ActiveForProfile(prev);

                // Runs after the orphan lookup on purpose. A failed switch is logged and the prior
                // profile's vehicle is still despawned.
                try { MotorpoolFleetStore.SwitchActiveProfileIfChanged(); }
                catch (Exception ex)
                {
                    Log.Warn("Motorpool: per-profile fleet switch threw: " + ex.Message);
                }

                // Nothing to despawn when the prior profile had no checked-out vehicle. The
                // orphan's fleet record itself is left untouched here.
                if (orphan?.Config == null) return;
                MainThreaded(() =>
                {
                    try
                    {
                        // The only link between the fleet record and the live car is the plate.
                        // The first in-world vehicle whose plate matches is the one deleted.
                        Rage.Vehicle v = FindByPlate(orphan.Config.PlateText);
                        if (v != null && v.Exists())
                        {
                            try { v.Delete(); }
                            catch (Exception ex) { Log.Warn("Motorpool: profile-switch despawn threw: " + ex.Message); }
                            Log.Info("Motorpool: despawned '" + orphan.Config.Id +
                                "' (was on profile '" + prev + "', now '" + nowProfile + "').");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Motorpool.OnProfileChanged work threw.", ex);
                    }
                });
            }
            catch (Exception ex) { Log.Error("MotorpoolService.OnProfileChanged threw.", ex); }
        }

        /// <summary>
        /// Check out the named fleet vehicle. Spawns at the player,
        /// configures, persists, pins holder. <paramref name="vehicleId"/>
        /// is the fleet record id (not the MotorpoolVehicle model name).
        /// Returns true on success; false with <paramref name="error"/>.
        /// </summary>
        public static bool CheckOut(string vehicleId, string operatorName,
                                    string profileId, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(vehicleId))
            {
                error = "Vehicle id required.";
                return false;
            }
            // A blank operator name does not fail the check-out. It is recorded as "Unknown
            // Officer" in the record and history.
            if (string.IsNullOrWhiteSpace(operatorName))
                operatorName = "Unknown Officer";

            MotorpoolVehicleRecord record = MotorpoolFleetStore.Find(vehicleId);
            if (record?.Config == null)
            {
                error = "No vehicle with id '" + vehicleId + "'.";
                return false;
            }
            // Server-side status guards even if the UI hid them.
            if (record.Status == MotorpoolStatus.Destroyed)
            {
                error = "This vehicle is destroyed and cannot be checked out — reset it in Settings.";
                return false;
            }
            if (record.Status == MotorpoolStatus.OutOfService ||
                record.Status == MotorpoolStatus.Impounded ||
                record.Status == MotorpoolStatus.PendingInspection)
            {
                error = $"Vehicle is currently {record.Status} and not available for check-out.";
                return false;
            }

            // ok and finalError are written on the game fiber and read after MainThreaded returns.
            // If the 5 s ceiling elapses first, the caller gives up the claim and the fiber removes
            // any vehicle it spawns instead of assigning it.
            bool ok = false;
            string finalError = null;
            int claim = 0;
            MainThreaded(() =>
            {
                try
                {
                    Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                    if (player == null || !player.Exists())
                    {
                        finalError = "Player not in-world.";
                        return;
                    }

                    Rage.Model model = new Rage.Model(record.Config.ModelName);
                    // Load the model if it isn't resident yet; bail with a
                    // clean error instead of spawning from an unloaded model.
                    if (!model.IsLoaded)
                    {
                        // A load failure is only logged. The IsLoaded / IsValid test below decides
                        // whether to spawn.
                        try { model.LoadAndWait(); }
                        catch (Exception exL)
                        {
                            Log.Warn("Motorpool: model load threw for '" +
                                record.Config.ModelName + "': " + exL.Message);
                        }
                    }
                    if (!model.IsLoaded || !model.IsValid)
                    {
                        finalError = $"Model '{record.Config.ModelName}' isn't loaded — check it's a valid vehicle model.";
                        return;
                    }

                    // Spawn at the player's position and heading.
                    Rage.Vector3 playerPos = player.Position;
                    float heading = player.Heading;
                    Rage.Vehicle veh;
                    try
                    {
                        veh = new Rage.Vehicle(model, playerPos, heading);
                    }
                    catch (Exception exC)
                    {
                        finalError = "Spawn failed: " + exC.Message;
                        return;
                    }
                    if (veh == null || !veh.Exists())
                    {
                        finalError = "Spawn returned an invalid vehicle.";
                        return;
                    }
                    // Config is applied before the snapshot restore, so restored damage lands on
                    // the configured car. A throw in either step is logged and the check-out still
                    // proceeds.
                    try { ApplyConfig(veh, record.Config, record.Config.Id, profileId); }
                    catch (Exception exA) { Log.Warn("Motorpool: config apply threw: " + exA.Message); }

                    // Restore last-known state — dirt, damage, doors, tires.
                    try { RestoreSnapshot(veh, record.LastSnapshot); }
                    catch (Exception exR) { Log.Warn("Motorpool: snapshot restore threw: " + exR.Message); }

                    // Warp the player into the driver seat.
                    try { player.WarpIntoVehicle(veh, -1); }
                    catch (Exception exW) { Log.Warn("Motorpool: WarpIntoVehicle threw: " + exW.Message); }

                    if (Interlocked.CompareExchange(ref claim, 1, 0) != 0)
                    {
                        try { veh.Delete(); } catch {}
                        return;
                    }
                    // Persist the holder pinning. ShiftStartSnapshot is the
                    // from-side anchor for the auto-status baseline deltas.
                    DateTime now = DateTime.UtcNow;
                    // Cloned so that later writes to LastSnapshot cannot change this shift-start
                    // baseline. A null LastSnapshot yields an empty snapshot rather than null.
                    MotorpoolVehicleStateSnapshot shiftStart = CloneSnapshot(record.LastSnapshot);
                    // The record becomes Assigned only after a live vehicle exists. An earlier
                    // return in this fiber leaves the status unchanged.
                    MotorpoolFleetStore.MutateRecord(record.Config.Id, r =>
                    {
                        r.Status = MotorpoolStatus.Assigned;
                        r.CurrentOperator = operatorName;
                        r.CurrentOperatorIsPlayer = true;
                        r.OperatorProfileId = profileId ?? "";
                        r.LastCheckOutAtUtc = now;
                        r.ShiftStartSnapshot = shiftStart;
                    });
                    MotorpoolFleetStore.AppendHistory(record.Config.Id, "CheckOut", operatorName,
                        "Checked out by " + operatorName);
                    Log.Info("Motorpool: '" + record.Config.Id + "' (" +
                        record.Config.DisplayName + ") checked out by " + operatorName + ".");
                    ok = true;
                }
                catch (Exception ex)
                {
                    finalError = "Unexpected error: " + ex.Message;
                    Log.Error("Motorpool.CheckOut threw.", ex);
                }
            });
            // A fiber that already claimed the commit counts as success; otherwise a timeout
            // reports its own error.
            if (!ok && finalError == null)
            {
                if (Interlocked.CompareExchange(ref claim, 2, 0) == 1) ok = true;
                else error = "Check-out did not finish in time.";
            }
            if (!ok && finalError != null) error = finalError;
            return ok;
        }

        /// <summary>
        /// True when the profile's assigned vehicle is present in-world
        /// (plate-matched). Used by the mid-traffic-stop resume prompt.
        /// </summary>
        public static bool IsAssignedVehicleInWorld(string profileId)
        {
            // Looked up on the calling thread. Only the plate scan is marshalled onto the game
            // fiber.
            MotorpoolVehicleRecord active = MotorpoolFleetStore.ActiveForProfile(profileId);
            if (active?.Config == null) return false;
            bool found = false;
            MainThreaded(() =>
            {
                Rage.Vehicle v = FindByPlate(active.Config.PlateText);
                found = v != null && v.Exists();
            });
            return found;
        }

        /// <summary>
        /// Mid-stop vehicle-resume respawn. Spawns the record's vehicle at
        /// the player's position + warps them in, without the check-out
        /// bookkeeping. Used by the resume prompt when the saved
        /// traffic-stop snapshot expects the officer to still be in their
        /// assigned vehicle but that vehicle is gone (destroyed, despawned
        /// by cleanup, etc.).
        /// </summary>
        public static bool Respawn(string vehicleId, string operatorName,
                                    string profileId, out string error)
        {
            error = null;
            MotorpoolVehicleRecord record = MotorpoolFleetStore.Find(vehicleId);
            if (record?.Config == null)
            {
                error = "Vehicle not found.";
                return false;
            }
            // Unlike CheckOut, this method does not block OutOfService, Impounded or
            // PendingInspection records. Only Destroyed is refused.
            if (record.Status == MotorpoolStatus.Destroyed)
            {
                error = "Vehicle is destroyed — turn it in instead.";
                return false;
            }

            bool ok = false;
            string finalError = null;
            int claim = 0;
            MainThreaded(() =>
            {
                try
                {
                    Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                    if (player == null || !player.Exists())
                    {
                        finalError = "Player not in-world.";
                        return;
                    }
                    Rage.Model model = new Rage.Model(record.Config.ModelName);
                    if (!model.IsLoaded)
                    {
                        try { model.LoadAndWait(); } catch {}
                    }
                    if (!model.IsLoaded || !model.IsValid)
                    {
                        finalError = $"Model '{record.Config.ModelName}' isn't loaded.";
                        return;
                    }
                    Rage.Vector3 playerPos = player.Position;
                    float heading = player.Heading;
                    Rage.Vehicle veh;
                    try { veh = new Rage.Vehicle(model, playerPos, heading); }
                    catch (Exception exC) { finalError = "Spawn failed: " + exC.Message; return; }
                    if (veh == null || !veh.Exists())
                    {
                        finalError = "Spawn returned an invalid vehicle.";
                        return;
                    }
                    // Failures in config, restore and warp are swallowed. The respawn still counts
                    // as successful once the vehicle exists.
                    try { ApplyConfig(veh, record.Config, record.Config.Id, profileId); } catch {}
                    try { RestoreSnapshot(veh, record.LastSnapshot); } catch {}
                    try { player.WarpIntoVehicle(veh, -1); }
                    catch (Exception exW)
                    {
                        Log.Warn("Motorpool: Respawn WarpIntoVehicle threw: " + exW.Message);
                    }
                    if (Interlocked.CompareExchange(ref claim, 1, 0) != 0)
                    {
                        try { veh.Delete(); } catch {}
                        return;
                    }
                    ok = true;
                }
                catch (Exception ex)
                {
                    finalError = "Unexpected error: " + ex.Message;
                    Log.Error("Motorpool.Respawn threw.", ex);
                }
            });
            // Nothing is persisted when the spawn failed or the fiber did not finish within the
            // ceiling; a fiber that already claimed the spawn counts as success.
            if (!ok && finalError == null && Interlocked.CompareExchange(ref claim, 2, 0) == 1) ok = true;
            if (!ok) { error = finalError ?? "Respawn did not finish in time."; return false; }
            // Status is left as-is (this is a recovery, not a check-out);
            // only seed ShiftStartSnapshot when it's missing.
            MotorpoolFleetStore.MutateRecord(vehicleId, r =>
            {
                // An existing shift-start baseline from the original check-out is kept, so the
                // return report still measures from the start of the shift.
                if (r.ShiftStartSnapshot == null) r.ShiftStartSnapshot = CloneSnapshot(r.LastSnapshot);
            });
            MotorpoolFleetStore.AppendHistory(vehicleId, "Note",
                operatorName ?? "", "Respawned by resume prompt.");
            Log.Info("Motorpool: '" + vehicleId + "' respawned via resume.");
            return true;
        }

        /// <summary>
        /// Deep-copies the three damage lists so the copy shares no list with its source. A null
        /// source gives a default snapshot.
        /// </summary>
        private static MotorpoolVehicleStateSnapshot CloneSnapshot(MotorpoolVehicleStateSnapshot src)
        {
            if (src == null) return new MotorpoolVehicleStateSnapshot();
            return new MotorpoolVehicleStateSnapshot
            {
                CapturedAtUtc  = src.CapturedAtUtc,
                EngineHealth   = src.EngineHealth,
                BodyHealth     = src.BodyHealth,
                TankHealth     = src.TankHealth,
                DirtLevel      = src.DirtLevel,
                TireBursts     = src.TireBursts != null ? new List<bool>(src.TireBursts) : new List<bool>(),
                WindowsSmashed = src.WindowsSmashed != null ? new List<bool>(src.WindowsSmashed) : new List<bool>(),
                DoorsDetached  = src.DoorsDetached != null ? new List<bool>(src.DoorsDetached) : new List<bool>(),
                OdometerMiles  = src.OdometerMiles,
                OilLifePct     = src.OilLifePct,
                CollisionCount = src.CollisionCount,
                TicketsIssued  = src.TicketsIssued,
            };
        }

        /// <summary>
        /// Check the active inventory vehicle back in. Captures state,
        /// deletes the spawned vehicle when found, flips the fleet record
        /// to the derived status. Returns false (with error) when the
        /// player doesn't have a vehicle checked out for this profile.
        /// When no in-world vehicle matches the plate, the last snapshot
        /// is kept so the next check-out can restore from it.
        /// </summary>
        public static bool CheckIn(string profileId, out string error)
        {
            // CheckIn succeeds even when the car is gone from the world. The record is still
            // released and re-statused.
            error = null;
            MotorpoolVehicleRecord active = MotorpoolFleetStore.ActiveForProfile(profileId);
            if (active?.Config == null)
            {
                error = "No vehicle checked out for this profile.";
                return false;
            }

            bool ok = false;
            string finalError = null;
            MotorpoolVehicleStateSnapshot finalSnap = null;
            MainThreaded(() =>
            {
                try
                {
                    Rage.Vehicle v = ResolveCheckInTarget(active.Config.PlateText);
                    if (v != null && v.Exists())
                    {
                        try
                        {
                            finalSnap = CaptureSnapshot(v);
                            // The live vehicle holds no mileage, oil or counters: carry them forward from the stored snapshot.
                            var prev = active.LastSnapshot ?? new MotorpoolVehicleStateSnapshot();
                            (finalSnap.OdometerMiles, finalSnap.OilLifePct, finalSnap.CollisionCount, finalSnap.TicketsIssued) = (prev.OdometerMiles, prev.OilLifePct, prev.CollisionCount, prev.TicketsIssued);
                        }
                        catch (Exception ex) { Log.Warn("Motorpool: capture threw: " + ex.Message); }
                        try
                        {
                            // Persistence is cleared before Delete so the game is not left holding
                            // a persistent handle if Delete throws.
                            try { v.IsPersistent = false; } catch {}
                            v.Delete();
                            Log.Info($"Motorpool.CheckIn: despawned '{active.Config.DisplayName}' (plate '{active.Config.PlateText}').");
                        }
                        catch (Exception ex) { Log.Warn("Motorpool: delete threw: " + ex.Message); }
                    }
                    else
                    {
                        // Vehicle was destroyed / despawned in-world. Keep the
                        // last snapshot as the baseline for the next checkout.
                        finalSnap = active.LastSnapshot;
                        Log.Info($"Motorpool.CheckIn: no live vehicle found for '{active.Config.DisplayName}' (plate '{active.Config.PlateText}'). May already be despawned or destroyed.");
                    }
                    ok = true;
                }
                catch (Exception ex)
                {
                    finalError = "Unexpected error: " + ex.Message;
                    Log.Error("Motorpool.CheckIn threw.", ex);
                }
            });
            if (!ok && finalError != null) { error = finalError; return false; }

            // Evaluate auto-status against the captured snapshot + settings,
            // from an Available baseline.
            UserSettings settings = UserSettingsStore.Snapshot();
            // The evaluation always starts from Available, not from the record's stored status.
            // The resulting status depends only on the snapshot and the settings.
            MotorpoolStatus priorStatus = MotorpoolStatus.Available;
            var (finalStatus, statusReason) = MotorpoolAutoStatus.Evaluate(
                priorStatus, finalSnap, settings);

            MotorpoolVehicleStateSnapshot shiftStart = active.ShiftStartSnapshot;
            // Maintenance schedules a timed repair; the budget tier
            // resolves from UserSettings.MotorpoolFleetBudget.
            string budgetTier = settings?.MotorpoolFleetBudget ?? "high";
            MotorpoolFleetStore.MutateRecord(active.Config.Id, r =>
            {
                // A null capture keeps the previous LastSnapshot instead of wiping it.
                if (finalSnap != null) r.LastSnapshot = finalSnap;
                r.Status = finalStatus;
                r.CurrentOperator = "";
                r.CurrentOperatorIsPlayer = false;
                r.OperatorProfileId = "";
                r.LastCheckInAtUtc = DateTime.UtcNow;
                // Cleared so the next check-out or respawn seeds a fresh baseline.
                r.ShiftStartSnapshot = null;
                // Any status other than Maintenance clears pending repair state, so a stale timed
                // repair does not survive a clean return.
                if (finalStatus == MotorpoolStatus.Maintenance)
                    EltaRen.Motorpool.MotorpoolRepairPlanner.StartRepair(r, budgetTier, DateTime.UtcNow);
                else
                    EltaRen.Motorpool.MotorpoolRepairPlanner.Clear(r);
            });
            MotorpoolFleetStore.AppendHistory(active.Config.Id, "CheckIn",
                active.CurrentOperator ?? "",
                "Checked in by " + (active.CurrentOperator ?? "operator"));
            // A reason is logged only for non-Available outcomes. An Available return adds no
            // StatusChange entry.
            if (finalStatus != MotorpoolStatus.Available && !string.IsNullOrEmpty(statusReason))
            {
                MotorpoolFleetStore.AppendHistory(active.Config.Id, "StatusChange",
                    "system", statusReason);
            }
            // shiftStart was read before MutateRecord nulled the record's ShiftStartSnapshot, so
            // the report still has the from-side anchor.
            VehicleReturnReportComposer.Compose(active, shiftStart, finalSnap, finalStatus,
                active.CurrentOperator ?? "");
            Log.Info($"Motorpool: '{active.Config.Id}' ({active.Config.DisplayName}) checked in → {finalStatus}.");
            return true;
        }

        /// <summary>
        /// Snapshot the vehicle's current state. Probes native calls per
        /// wheel / window / door so each is wrapped in its own try — a
        /// malformed or non-car vehicle won't break the rest of the
        /// snapshot.
        /// </summary>
        public static MotorpoolVehicleStateSnapshot CaptureSnapshot(Rage.Vehicle veh)
        {
            MotorpoolVehicleStateSnapshot snap = new MotorpoolVehicleStateSnapshot
            {
                CapturedAtUtc = DateTime.UtcNow,
            };
            // A missing vehicle still yields a snapshot stamped with the capture time, with
            // default health values and empty lists.
            if (veh == null || !veh.Exists()) return snap;

            try { snap.EngineHealth = veh.EngineHealth; } catch {}
            try { snap.BodyHealth   = veh.Health;       } catch {}
            try { snap.TankHealth   = Rage.Native.NativeFunction.Natives.GET_VEHICLE_PETROL_TANK_HEALTH<float>(veh); } catch {}
            try { snap.DirtLevel    = Rage.Native.NativeFunction.Natives.GET_VEHICLE_DIRT_LEVEL<float>(veh);          } catch {}

            // Each list always gets exactly MaxProbed entries, one per index. RestoreSnapshot then
            // replays by index.
            for (int i = 0; i < MaxProbedWheels; i++)
            {
                bool burst = false;
                try
                {
                    burst = Rage.Native.NativeFunction.Natives.IS_VEHICLE_TYRE_BURST<bool>(veh, i, false);
                }
                catch {}
                snap.TireBursts.Add(burst);
            }
            for (int i = 0; i < MaxProbedWindows; i++)
            {
                // A window that isn't intact is recorded as smashed.
                bool intact = true;
                try { intact = Rage.Native.NativeFunction.Natives.IS_VEHICLE_WINDOW_INTACT<bool>(veh, i); }
                catch {}
                snap.WindowsSmashed.Add(!intact);
            }
            for (int i = 0; i < MaxProbedDoors; i++)
            {
                bool detached = false;
                try { detached = Rage.Native.NativeFunction.Natives.IS_VEHICLE_DOOR_DAMAGED<bool>(veh, i); }
                catch {}
                snap.DoorsDetached.Add(detached);
            }

            return snap;
        }

        /// <summary>
        /// Restore a captured snapshot onto a freshly-spawned vehicle. Each
        /// field is wrapped in its own try so a single native failure
        /// doesn't block the rest of the restore.
        /// </summary>
        public static void RestoreSnapshot(Rage.Vehicle veh, MotorpoolVehicleStateSnapshot snap)
        {
            if (veh == null || !veh.Exists() || snap == null) return;

            // Values are clamped before they are written back. A NaN becomes the low bound, so a
            // corrupt 0/0 health restores as 0. A stored 1200 becomes 1000.
            try { veh.EngineHealth = Clamp(snap.EngineHealth, 0f, 1000f); } catch {}
            try { veh.Health       = (int)Clamp(snap.BodyHealth, 0f, 1000f); } catch {}
            try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_PETROL_TANK_HEALTH(veh, Clamp(snap.TankHealth, 0f, 1000f)); } catch {}
            // Dirt uses a 0–15 scale, not 0–1000. For example, a stored 20 restores as 15.
            try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_DIRT_LEVEL(veh, Clamp(snap.DirtLevel, 0f, 15f)); } catch {}

            // Only damaged entries are replayed. A false entry never repairs anything, since the
            // vehicle is freshly spawned.
            if (snap.TireBursts != null)
            {
                for (int i = 0; i < snap.TireBursts.Count; i++)
                {
                    if (!snap.TireBursts[i]) continue;
                    try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_TYRE_BURST(veh, i, true, 1000f); }
                    catch {}
                }
            }
            if (snap.WindowsSmashed != null)
            {
                for (int i = 0; i < snap.WindowsSmashed.Count; i++)
                {
                    if (!snap.WindowsSmashed[i]) continue;
                    try { Rage.Native.NativeFunction.Natives.SMASH_VEHICLE_WINDOW(veh, i); }
                    catch {}
                }
            }
            if (snap.DoorsDetached != null)
            {
                for (int i = 0; i < snap.DoorsDetached.Count; i++)
                {
                    if (!snap.DoorsDetached[i]) continue;
                    try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_DOOR_BROKEN(veh, i, true); }
                    catch {}
                }
            }
        }

        /// <summary>
        /// Operator-driven preview spawn. On a new game fiber, spawns the
        /// configured vehicle 6m ahead and 2.5m to the right of the player,
        /// turned 90° so the livery / color / extras can be framed, then
        /// applies the configuration. Auto-deletes after 60s.
        /// </summary>
        public static bool SpawnPreview(MotorpoolVehicle cfg)
        {
            // A false return here means nothing was started. A true return only means the fiber
            // was started, not that the car spawned.
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.ModelName))
                return false;
            bool spawned = false;
            try
            {
                Rage.GameFiber.StartNew(() =>
                {
                    Rage.Vehicle veh = null;
                    try
                    {
                        Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                        if (player == null || !player.Exists()) return;
                        Rage.Vector3 playerPos = player.Position;
                        float heading = player.Heading;
                        Rage.Vector3 fwd = player.ForwardVector;
                        Rage.Vector3 right = player.RightVector;
                        // For example, with the player at the origin facing +Y, the preview lands
                        // at (2.5, 6, 0) and is rotated 90° from the player.
                        Rage.Vector3 spawnPos = playerPos + fwd * 6.0f + right * 2.5f;

                        Rage.Model model = new Rage.Model(cfg.ModelName);
                        // Unlike CheckOut, the model is not loaded here first. Only validity is
                        // checked before spawning.
                        if (!model.IsValid)
                        {
                            Log.Warn("MotorpoolService.SpawnPreview: model '" + cfg.ModelName + "' is invalid — bailing.");
                            return;
                        }
                        veh = new Rage.Vehicle(model, spawnPos, heading - 90f);
                        if (veh == null || !veh.Exists())
                        {
                            Log.Warn("MotorpoolService.SpawnPreview: Vehicle ctor returned null.");
                            return;
                        }
                        // "preview" is passed as both the vehicle id and the profile id, so no
                        // fleet record is touched.
                        ApplyConfig(veh, cfg, "preview", "preview");
                        // Non-persistent, so the game may also clean the preview up before the 60
                        // s timer runs.
                        veh.IsPersistent = false;

                        spawned = true;
                        Log.Info($"MotorpoolService.SpawnPreview: spawned '{cfg.ModelName}' preview (livery={cfg.Livery}, p={cfg.PrimaryColor}, s={cfg.SecondaryColor}, extras=[{string.Join(",", cfg.Extras ?? new List<int>())}]).");
                        Rage.Game.DisplayNotification("~b~Preview spawned~w~~n~" + cfg.ModelName + " — auto-cleanup in 60s.");

                        // Auto-delete after 60 s so stray previews don't accumulate.
                        Rage.GameFiber.StartNew(() =>
                        {
                            try
                            {
                                // Runs on its own fiber so the 60 s sleep does not hold the
                                // spawning fiber.
                                Rage.GameFiber.Sleep(60_000);
                                if (veh != null && veh.Exists())
                                    veh.Delete();
                                Log.Info("MotorpoolService.SpawnPreview: preview vehicle auto-deleted.");
                            }
                            catch {}
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("MotorpoolService.SpawnPreview fiber threw — " + ex.Message);
                        // Removes a half-configured preview when any step after the spawn throws.
                        try { if (veh != null && veh.Exists()) veh.Delete(); } catch {}
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("MotorpoolService.SpawnPreview outer threw.", ex);
                return false;
            }
        }

        // ── Internals ───────────────────────────────────────────────────────

        /// <summary>
        /// Apply the per-fleet-record configured livery + colors + extras +
        /// plate to the spawned vehicle, and silence the siren.
        /// </summary>
        private static void ApplyConfig(Rage.Vehicle veh, MotorpoolVehicle cfg,
                                        string vehicleId, string profileId)
        {
            if (veh == null || !veh.Exists() || cfg == null) return;
            string plate = NamespacePlate(cfg.PlateText, profileId);
            if (!string.IsNullOrWhiteSpace(plate))
            {
                try { veh.LicensePlate = plate; } catch {}
            }
            // A negative livery means "leave as spawned".
            if (cfg.Livery >= 0)
            {
                try
                {
                    // The mod kit has to be set before SET_VEHICLE_MOD takes effect. The livery is
                    // written through both the livery native and the mod slot.
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_MOD_KIT(veh, 0);
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_LIVERY(veh, cfg.Livery);
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_MOD(veh, 48, cfg.Livery, false);
                }
                catch {}
            }
            if (cfg.PrimaryColor >= 0 || cfg.SecondaryColor >= 0)
            {
                try
                {
                    int currentP = 0, currentS = 0;
                    Rage.Native.NativeFunction.Natives.GET_VEHICLE_COLOURS(veh, out currentP, out currentS);
                    // A negative colour keeps the spawned value. For example, primary 5 with
                    // secondary -1 gives (5, current secondary).
                    int p = cfg.PrimaryColor >= 0 ? cfg.PrimaryColor : currentP;
                    int s = cfg.SecondaryColor >= 0 ? cfg.SecondaryColor : currentS;
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_COLOURS(veh, p, s);
                }
                catch {}
            }
            // Extras 1–15 that exist on the model are forced to match this set. Any that are
            // listed but don't exist are ignored, and duplicates collapse.
            HashSet<int> desired = cfg.Extras != null ? new HashSet<int>(cfg.Extras) : new HashSet<int>();
            for (int e = 1; e <= 15; e++)
            {
                bool exists = false;
                try { exists = Rage.Native.NativeFunction.Natives.DOES_EXTRA_EXIST<bool>(veh, e); }
                catch {}
                if (!exists) continue;
                bool wantOn = desired.Contains(e);
                try
                {
                    // The native's flag is inverted: 0 turns the extra on and 1 turns it off.
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_EXTRA(veh, e, wantOn ? 0 : 1);
                }
                catch {}
            }
            // Mute siren audio; emergency lights remain usable.
            try { veh.IsSirenSilent = true; } catch {}
        }

        /// <summary>
        /// Normalize the configured plate: trimmed, upper-cased and
        /// truncated to the 8-char plate limit. The profile id is not
        /// part of the plate.
        /// </summary>
        internal static string NamespacePlate(string plate, string profileId)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            string p = plate.Trim().ToUpperInvariant();
            // For example, " ab12cd345 " becomes "AB12CD34". A blank plate returns null, and
            // ApplyConfig then leaves the spawned plate untouched.
            return p.Length > 8 ? p.Substring(0, 8) : p;
        }

        /// <summary>
        /// Find the player's checked-out vehicle for CheckIn, in order:
        /// 1. <c>LocalPlayer.CurrentVehicle</c> when its plate matches.
        /// 2. <c>LocalPlayer.LastVehicle</c> when its plate matches.
        /// 3. Plate-scan of the world (FindByPlate).
        /// 4. <c>FindByPlatePrefix</c> for legacy plates that carry the
        ///    configured plate as a prefix.
        /// </summary>
        private static Rage.Vehicle ResolveCheckInTarget(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            string want = NamespacePlate(plate, null);
            try
            {
                Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                if (player != null && player.Exists())
                {
                    Rage.Vehicle current = null;
                    try { current = player.CurrentVehicle; } catch {}
                    if (current != null && current.Exists())
                    {
                        string cp = null;
                        try { cp = current.LicensePlate; } catch {}
                        if (!string.IsNullOrWhiteSpace(cp) &&
                            string.Equals(cp.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        {
                            return current;
                        }
                    }
                    Rage.Vehicle last = null;
                    try { last = player.LastVehicle; } catch {}
                    if (last != null && last.Exists())
                    {
                        string lp = null;
                        try { lp = last.LicensePlate; } catch {}
                        if (!string.IsNullOrWhiteSpace(lp) &&
                            string.Equals(lp.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        {
                            return last;
                        }
                    }
                }
            }
            catch {}

            // Exact plate match anywhere in the world.
            Rage.Vehicle direct = FindByPlate(plate);
            if (direct != null) return direct;
            // Prefix fallback for legacy namespaced plates.
            return FindByPlatePrefix(plate);
        }

        /// <summary>
        /// Plate-match a live in-world vehicle. Positive match only: returns
        /// the first vehicle whose plate equals the configured plate
        /// (case-insensitive), otherwise null.
        /// </summary>
        private static Rage.Vehicle FindByPlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            // As in ApplyConfig, the configured plate is truncated to 8 characters.
            string want = NamespacePlate(plate, null);
            try
            {
                Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                if (player == null || !player.Exists()) return null;
                foreach (Rage.Vehicle v in Rage.World.EnumerateVehicles())
                {
                    if (v == null || !v.Exists()) continue;
                    string lp = null;
                    try { lp = v.LicensePlate; } catch {}
                    if (string.IsNullOrWhiteSpace(lp)) continue;
                    // Both sides are trimmed and compared case-insensitively.
                    if (string.Equals(lp.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            catch (Exception ex) { Log.Warn("Motorpool.FindByPlate threw: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Legacy fallback: returns the first live vehicle whose plate is
        /// longer than the configured plate and starts with it (plates
        /// written by older builds with extra characters appended).
        /// </summary>
        private static Rage.Vehicle FindByPlatePrefix(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            string want = plate.Trim().ToUpperInvariant();
            try
            {
                Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                if (player == null || !player.Exists()) return null;
                foreach (Rage.Vehicle v in Rage.World.EnumerateVehicles())
                {
                    if (v == null || !v.Exists()) continue;
                    string lp = null;
                    try { lp = v.LicensePlate; } catch {}
                    if (string.IsNullOrWhiteSpace(lp)) continue;
                    string vp = lp.Trim().ToUpperInvariant();
                    // The strict length test excludes exact matches, which FindByPlate handles.
                    // For example, config "AB12" matches "AB12X9" but not "AB12".
                    if (vp.Length > want.Length && vp.StartsWith(want, StringComparison.Ordinal))
                    {
                        Log.Info($"Motorpool.FindByPlatePrefix: matched live plate '{vp}' to config plate '{want}' (legacy namespaced vehicle).");
                        return v;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Motorpool.FindByPlatePrefix threw: " + ex.Message); }
            return null;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            // NaN fails both comparisons below, so it has to be mapped explicitly or it would pass
            // through unchanged.
            if (float.IsNaN(v)) return lo;
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Run an action on a game fiber so vehicle natives are called from
        /// the game's own scheduler, and block the caller until it finishes
        /// or a 5s ceiling elapses.
        /// </summary>
        private static void MainThreaded(Action work)
        {
            // The caller is blocked for at most 5 s. When the work runs longer, it keeps running
            // on its fiber after this returns, and its results are not seen by the caller.
            if (work == null) return;
            ManualResetEventSlim wait = new ManualResetEventSlim(false);
            Rage.GameFiber.StartNew(() =>
            {
                try { work(); }
                catch (Exception ex) { Log.Error("MotorpoolService.MainThreaded work threw.", ex); }
                finally { wait.Set(); }
            }, "EltaRen.Motorpool.MainThreaded");
            // The event is never disposed, and the fiber's Set may fire after the wait has already
            // timed out.
            wait.Wait(5_000);
        }
    }
}
